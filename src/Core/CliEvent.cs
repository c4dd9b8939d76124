namespace DriveArchiverGui.Core;

using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// One parsed porcelain event (SCHEMA 2.0.0). UnknownEvent and
/// MalformedEvent make forward compatibility the default: a new CLI `e` value or a
/// stray non-JSON line is ignorable data, never a crash or a silent drop.
/// </summary>
public abstract record CliEvent
{
    /// <summary>The porcelain protocol this build understands. A differing MAJOR
    /// is refused before any result is trusted (SCHEMA.md — "the single gate that
    /// pins sender and receiver together").</summary>
    public const int SupportedProtocol = 1;

    /// <summary>Parse one porcelain line. Throws FormatException/JsonException on a
    /// line that is not a JSON object at all — use TryParse to keep the raw line.</summary>
    public static CliEvent Parse(string line)
    {
        // JsonDocument must be disposed, which is why the root is cloned below before any event
        // keeps it.
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("porcelain line is not a JSON object");
        }

        // Without a string "e" there is no way to route the line, so it is rejected rather than
        // made an UnknownEvent.
        if (!root.TryGetProperty("e", out var eProp) || eProp.ValueKind != JsonValueKind.String)
        {
            throw new FormatException("porcelain line has no event type");
        }

        // Clone detaches the element from the pooled document, keeping Raw valid after disposal at
        // method exit.
        var raw = root.Clone();
        // Each field read tolerates absence or wrong type, so one missing field never drops the
        // whole event.
        return eProp.GetString() switch
        {
            "hello" => new HelloEvent(
                GetString(raw, "tool"), GetString(raw, "version"),
                GetInt(raw, "protocol"), raw),
            "log" => new LogEvent(GetString(raw, "level"), GetString(raw, "msg"), raw),
            "problem" => new ProblemEvent(
                GetString(raw, "code"), GetString(raw, "title"),
                GetString(raw, "detail"), GetStringArray(raw, "steps"), raw)
            {
                Evidence = GetStringArray(raw, "evidence"),
            },
            "phase" => new PhaseEvent(
                GetString(raw, "name"), GetInt(raw, "index"), GetInt(raw, "total"), raw),
            "progress" => new ProgressEvent(
                GetString(raw, "phase"), GetDouble(raw, "pct"),
                GetUInt64(raw, "done"), GetUInt64(raw, "total"), raw),
            "read-error" => new ReadErrorEvent(
                GetUInt64(raw, "offset"), GetUInt64(raw, "length"), GetUInt64(raw, "count"), raw),
            "file" => new FileEvent(
                GetString(raw, "archive_id"), GetString(raw, "archive"), GetString(raw, "path"),
                GetString(raw, "sha256"), GetBool(raw, "partial"), GetStringArray(raw, "replicas"), raw)
            {
                State = GetString(raw, "state"),
                Volume = GetInt(raw, "volume"),
                Size = raw.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number
                    ? size.GetUInt64()
                    : null,
                ArchiveLabel = GetString(raw, "archive_label"),
            },
            "scheduled-health" => new ScheduledHealthEvent(
                GetString(raw, "archive_id"), GetString(raw, "archive"),
                GetString(raw, "outcome"), GetString(raw, "detail"),
                GetUInt64(raw, "files_checked"), raw),
            "capture-state" => new CaptureStateEvent(
                GetString(raw, "state"), GetString(raw, "archive_dir"),
                GetUInt64(raw, "raw_committed"), raw)
            {
                ArchiveId = GetString(raw, "archive_id"),
            },
            "drive" => new DriveEvent(
                GetInt(raw, "number"), GetString(raw, "model"), GetString(raw, "serial"),
                GetString(raw, "bus"), GetUInt64(raw, "size_bytes"), (uint)GetUInt64(raw, "sector_size"),
                GetBool(raw, "removable"), GetBool(raw, "is_system_drive"),
                GetBool(raw, "unresponsive"), GetString(raw, "media"),
                // Forward-compat (SCHEMA 2.0.x): fields this older CLI may not emit
                // default to "" / empty rather than fail the whole event.
                GetString(raw, "retention_advice"),
                GetStringArray(raw, "notes"), raw)
            {
                EmptyAdvice = GetString(raw, "empty_advice"),
                AdapterAdvice = GetString(raw, "adapter_advice"),
            },
            "check" => new CheckEvent(
                GetString(raw, "name"), GetBool(raw, "ok"), GetString(raw, "detail"), raw),
            "license" => new LicenseEvent(
                GetString(raw, "status"), GetBool(raw, "allows_new_archive"),
                GetString(raw, "licensee"), GetString(raw, "edition"),
                GetString(raw, "license_id"), GetString(raw, "issued"),
                GetInt(raw, "major_version"), GetString(raw, "path"),
                GetString(raw, "detail"), raw),
            "update-check" => new UpdateCheckEvent(
                GetString(raw, "status"), GetString(raw, "current_version"),
                GetString(raw, "latest_version"), GetString(raw, "released"),
                GetBool(raw, "critical"), GetString(raw, "summary"),
                GetString(raw, "releases_url"), GetString(raw, "detail"), raw),
            "activation" => new ActivationEvent(
                GetString(raw, "status"), GetString(raw, "installed_path"),
                GetString(raw, "licensee"), GetString(raw, "edition"),
                GetString(raw, "license_id"), GetString(raw, "issued"),
                GetInt(raw, "major_version"), GetString(raw, "detail"), raw),
            "settings" => new SettingsEvent(
                GetBool(raw, "check_for_updates"), GetString(raw, "last_update_check"),
                GetString(raw, "path"), raw),
            "result" => new ResultEvent(GetString(raw, "cmd"), raw),
            "mounted" => new MountedEvent(
                GetString(raw, "archive"), GetString(raw, "vhd_path"),
                GetString(raw, "device"), GetStringArray(raw, "mount_points"), raw),
            "done" => new DoneEvent(GetInt(raw, "exit_code"), raw),
            _ => new UnknownEvent(eProp.GetString() ?? "", raw),
        };
    }

    /// <summary>Parse, degrading a bad line to MalformedEvent instead of throwing —
    /// the caller's stream must not die on one corrupt record.</summary>
    public static CliEvent TryParse(string line)
    {
        // Only parse failures are degraded; other exceptions, such as an out-of-range number in
        // the field helpers below, still propagate.
        try
        {
            return Parse(line);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // The original line is kept so a corrupt record can still be displayed verbatim.
            return new MalformedEvent(line, ex.Message);
        }
    }

    private protected static string GetString(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? ""
            : "";

    /// <summary>
    /// GetInt32 throws FormatException for fractions or values beyond int range, which TryParse
    /// turns into a MalformedEvent.
    /// </summary>
    private protected static int GetInt(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
            ? p.GetInt32()
            : 0;

    /// <summary>
    /// Fallback helpers for forward-compatibility: a FUTURE CLI may omit a field
    /// this GUI build still displays, and the right behavior is the default
    /// (empty string / 0 / empty list), never a dropped event.
    /// </summary>
    private protected static ulong GetUInt64(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
            ? p.GetUInt64()
            : 0;

    /// <summary>
    /// Any JSON number fits a double, so this helper never throws for a numeric field.
    /// </summary>
    private protected static double GetDouble(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
            ? p.GetDouble()
            : 0;

    /// <summary>
    /// Accepts true or any nonzero integer; strings such as "true" read as false. A fractional
    /// number throws via GetInt32.
    /// </summary>
    private protected static bool GetBool(JsonElement e, string name)
        => e.TryGetProperty(name, out var p)
           && (p.ValueKind == JsonValueKind.True
               || (p.ValueKind == JsonValueKind.Number && p.GetInt32() != 0));

    private protected static IReadOnlyList<string> GetStringArray(JsonElement e, string name)
    {
        // Missing or non-array values give an empty list, never null.
        if (!e.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return System.Array.Empty<string>();
        }

        var list = new List<string>(arr.GetArrayLength());
        foreach (var item in arr.EnumerateArray())
        {
            // Non-string items are skipped silently, so the result can be shorter than the JSON
            // array.
            if (item.ValueKind == JsonValueKind.String)
            {
                list.Add(item.GetString() ?? "");
            }
        }
        return list;
    }
}

public sealed record HelloEvent(string Tool, string Version, int Protocol, JsonElement Raw) : CliEvent;
public sealed record LogEvent(string Level, string Message, JsonElement Raw) : CliEvent;

/// <summary>
/// Actionable diagnostic, parsed from porcelain `problem` events.
/// <param name="Code">Stable diagnostic identifier.</param>
/// <param name="Title">User-readable title.</param>
/// <param name="Detail">Redacted explanation.</param>
/// <param name="Steps">Recovery actions.</param>
/// <param name="Raw">Original porcelain JSON event.</param>
/// </summary>
public sealed record ProblemEvent(string Code, string Title, string Detail, IReadOnlyList<string> Steps, JsonElement Raw) : CliEvent
{
    /// <summary>Facts the engine gathered for the problem (field <c>evidence</c>); empty when none.</summary>
    public IReadOnlyList<string> Evidence { get; init; } = System.Array.Empty<string>();
}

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

public sealed record ScheduledHealthEvent(string ArchiveId, string Archive, string Outcome, string Detail, ulong FilesChecked, JsonElement Raw) : CliEvent;

/// <summary>
/// Positional record: value equality compares every field, including Raw as a JsonElement struct
/// and Notes by list reference, so two drives with equal data may still compare unequal.
/// </summary>
public sealed record DriveEvent(
    int Number,
    string Model,
    string Serial,
    string Bus,
    ulong SizeBytes,
    uint SectorSize,
    bool Removable,
    bool IsSystemDrive,
    bool Unresponsive,
    string Media,
    string RetentionAdvice,
    IReadOnlyList<string> Notes,
    JsonElement Raw
) : CliEvent
{
    /// <summary>Advice for a drive that looks empty (field <c>empty_advice</c>); empty when none.</summary>
    public string EmptyAdvice { get; init; } = string.Empty;

    /// <summary>Advice about the drive's adapter or enclosure (field <c>adapter_advice</c>); empty when none.</summary>
    public string AdapterAdvice { get; init; } = string.Empty;
}

/// <summary>
/// Raw keeps the source JSON next to the typed fields.
/// </summary>
public sealed record CheckEvent(string Name, bool Ok, string Detail, JsonElement Raw) : CliEvent;

public sealed record LicenseEvent(
    string Status,
    bool AllowsNewArchive,
    string Licensee,
    string Edition,
    string LicenseId,
    string Issued,
    int MajorVersion,
    string Path,
    string Detail,
    JsonElement Raw
) : CliEvent;

/// <summary>
/// Versions and Released stay strings, so they are compared as text, not parsed.
/// </summary>
public sealed record UpdateCheckEvent(
    string Status,
    string CurrentVersion,
    string LatestVersion,
    string Released,
    bool Critical,
    string Summary,
    string ReleasesUrl,
    string Detail,
    JsonElement Raw
) : CliEvent;

/// <summary>
/// <c>type</c> = "activation" — current licensing state.
/// </summary>
public sealed record ActivationEvent(
    string Status,
    string InstalledPath,
    string Licensee,
    string Edition,
    string LicenseId,
    string Issued,
    int MajorVersion,
    string Detail,
    JsonElement Raw) : CliEvent;

/// <summary>
/// <c>type</c> = "settings" — the app's own settings.
/// </summary>
public sealed record SettingsEvent(
    bool CheckForUpdates,
    string LastUpdateCheck,
    string Path,
    JsonElement Raw) : CliEvent;

/// <summary>
/// <c>type</c> = "result" — acknowledgement of a subcommand, named by <c>Cmd</c>.
/// </summary>
public sealed record ResultEvent(string Cmd, JsonElement Raw) : CliEvent;

/// <summary>
/// <c>type</c> = "mounted" — an archive was mounted. <c>VhdPath</c> is the disk
/// image backing the mount; <c>Device</c> is the raw disk device
/// (<c>/dev/nbd<c>N</c></c> on Linux, <c>PhysicalDrive<c>N</c></c> on Windows).
/// </summary>
public sealed record MountedEvent(
    string Archive,
    string VhdPath,
    string Device,
    IReadOnlyList<string> MountPoints,
    JsonElement Raw) : CliEvent;

/// <summary>
/// <c>type</c> = "done" — overall exit status of a batch.
/// </summary>
public sealed record DoneEvent(int ExitCode, JsonElement Raw) : CliEvent;

/// <summary>
/// A <c>type</c> this build does not recognise. Kept, never discarded:
/// the core may ship a newer vocabulary than this GUI understands, and an
/// unknown event is not an error.
/// </summary>
public sealed record UnknownEvent(string Type, JsonElement Raw) : CliEvent;

/// <summary>
/// A line that was not valid JSON at all, with the parse error.
/// </summary>
public sealed record MalformedEvent(string Line, string Error) : CliEvent;

/// <summary>
/// One line the child wrote to <c>stderr</c>.
/// </summary>
public sealed record StderrEvent(string Line) : CliEvent;
