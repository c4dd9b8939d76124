using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DriveArchiverGui.Core;

/// <summary>
/// Typed view of a single NDJSON event line emitted by a da CLI process.
/// </summary>
public abstract record CliEvent;

/// <summary>
/// Raw keeps the event's JSON element next to the typed fields.
/// </summary>
public sealed record PhaseEvent(string Name, int Index, int Total, JsonElement Raw) : CliEvent;

public sealed record ProgressEvent(string Phase,
                                   double Pct,
                                   System.UInt64 Done,
                                   System.UInt64 Total,
                                   JsonElement Raw) : CliEvent;

public sealed record ReadErrorEvent(System.UInt64 Offset,
                                    System.UInt64 Length,
                                    System.UInt64 Count,
                                    JsonElement Raw) : CliEvent;

public sealed record CaptureStateEvent(string State,
                                       string ArchiveDir,
                                       System.UInt64 RawCommitted,
                                       JsonElement Raw) : CliEvent
{
    /// <summary>
    /// Base32 archive ID this event pertains to. Populated by the GUI when
    /// the CLI doesn't include it on every state event, so the side panel
    /// doesn't have to scan the event log to find the current ID. Empty when
    /// not yet known or not relevant.
    /// </summary>
    public string ArchiveId
    {
        get;

        // Init-only, so it is set through an object initializer or a with expression, which yields
        // a new record instead of changing the received one.
        init;
    } = string.Empty;
}

/// <summary>
/// One record covers add events and list entries; the init-only properties below keep their
/// defaults when a line lacks the matching field.
/// </summary>
public sealed record FileEvent(string ArchiveId,
                               string Archive,
                               string Path,
                               string Sha256,
                               bool Partial,
                               IReadOnlyList<string> Replicas,
                               JsonElement Raw) : CliEvent
{
    /// <summary>
    /// "found" or "missing" on list entries; empty on add events.
    /// </summary>
    public string State
    {
        get;

        init;
    } = string.Empty;

    /// <summary>
    /// 1-based index of the archive on list entries; 0 on add events.
    /// </summary>
    public int Volume
    {
        get;

        init;
    }

    /// <summary>
    /// Archive size in bytes on list continuation lines; null on add events.
    /// </summary>
    public System.UInt64? Size
    {
        // Nullable so an absent size stays distinct from a zero-byte archive.
        get;

        init;
    }

    /// <summary>
    /// Per-archive label when the archive was committed under a label;
    /// empty otherwise. Populated on list-archives and info event lines.
    /// </summary>
    public string ArchiveLabel
    {
        get;

        init;
    } = string.Empty;
}
