using System.Collections.Generic;
using System.Text.Json;

namespace DriveArchiverGui.Core;

/// <summary>
/// One parsed event from the core's <c>--json</c> stdout stream, one record per line.
///
/// Deliberately <b>not</b> exhaustive over the event set: the core may grow new
/// <c>type</c> values, and <see cref="UnknownEvent"/> /
/// <see cref="MalformedEvent"/> carry such lines so a single
/// unparsable line degrades one entry rather than the whole stream.
/// </summary>
public abstract record CliEvent;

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
