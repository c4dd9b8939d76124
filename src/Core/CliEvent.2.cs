using System.Collections.Generic;
using System.Text.Json;

namespace DriveArchiverGui.Core;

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
) : CliEvent;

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
