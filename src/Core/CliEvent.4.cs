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
                GetString(raw, "detail"), GetStringArray(raw, "steps"), raw),
            "phase" => new PhaseEvent(
                GetString(raw, "name"), GetInt(raw, "index"), GetInt(raw, "total"), raw),
            "progress" => new ProgressEvent(
                GetString(raw, "phase"), GetDouble(raw, "pct"),
                GetUInt64(raw, "done"), GetUInt64(raw, "total"), raw),
            "read-error" => new ReadErrorEvent(
                GetUInt64(raw, "offset"), GetUInt64(raw, "length"), GetUInt64(raw, "count"), raw),
            "file" => new FileEvent(
                GetString(raw, "archive_id"), GetString(raw, "archive"), GetString(raw, "path"),
                GetString(raw, "sha256"), GetBool(raw, "partial"), GetStringArray(raw, "replicas"), raw),
            "scheduled-health" => new ScheduledHealthEvent(
                GetString(raw, "archive_id"), GetString(raw, "archive"),
                GetString(raw, "outcome"), GetString(raw, "detail"),
                GetUInt64(raw, "files_checked"), raw),
            "capture-state" => new CaptureStateEvent(
                GetString(raw, "state"), GetString(raw, "archive_dir"),
                GetUInt64(raw, "raw_committed"), raw),
            "drive" => new DriveEvent(
                GetInt(raw, "number"), GetString(raw, "model"), GetString(raw, "serial"),
                GetString(raw, "bus"), GetUInt64(raw, "size_bytes"), (uint)GetUInt64(raw, "sector_size"),
                GetBool(raw, "removable"), GetBool(raw, "is_system_drive"),
                GetBool(raw, "unresponsive"), GetString(raw, "media"),
                // Forward-compat (SCHEMA 2.0.x): fields this older CLI may not emit
                // default to "" / empty rather than fail the whole event.
                GetString(raw, "retention_advice"),
                GetStringArray(raw, "notes"), raw),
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
    /// (empty string / 0 / empty list), never a dropped event (M4).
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
public sealed record ProblemEvent(string Code, string Title, string Detail, IReadOnlyList<string> Steps, JsonElement Raw) : CliEvent;
public sealed record PhaseEvent(string Name, int Index, int Total, JsonElement Raw) : CliEvent;
