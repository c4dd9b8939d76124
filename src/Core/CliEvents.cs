using System.Collections.Generic;
using System.Text.Json;

namespace DriveArchiverGui.Core;

/// <summary>
/// Each record keeps the JSON element it was parsed from, so fields without a typed property can
/// still be read from Raw.
/// </summary>
public sealed record ProgressEvent(string Phase, double Pct, ulong Done, ulong Total, JsonElement Raw) : CliEvent;
public sealed record ReadErrorEvent(ulong Offset, ulong Length, ulong Count, JsonElement Raw) : CliEvent;
public sealed record CaptureStateEvent(string State, string ArchiveDir, ulong RawCommitted, JsonElement Raw) : CliEvent;
/// <summary>
/// Replicas is a read-only list of strings.
/// </summary>
public sealed record FileEvent(string ArchiveId, string Archive, string Path, string Sha256, bool Partial, IReadOnlyList<string> Replicas, JsonElement Raw) : CliEvent;
public sealed record ScheduledHealthEvent(string ArchiveId, string Archive, string Outcome, string Detail, ulong FilesChecked, JsonElement Raw) : CliEvent;
