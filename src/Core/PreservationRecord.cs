/*
 * Holds human-written preservation notes and a list of known copies for one archive, stored as
 * camel-case JSON under a fixed schema string. Each load and export passes through Validate, which
 * binds the record to the expected archive ID and bounds field sizes and copy counts. Parse, Read,
 * ToJson, Clone and Save therefore all refuse a record for another archive. Save writes a
 * validated clone with a fresh SavedUtc. RememberCopies and ApplyHistory update the copy list in
 * place.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DriveArchiverGui.Core;

public sealed class PreservationCopy
{
    public string Machine { get; set; } = "";
    public string Path { get; set; } = "";
    public string Location { get; set; } = "";
    public string CheckedUtc { get; set; } = "";
    public string Outcome { get; set; } = "unknown";
    public string Detail { get; set; } = "";

    /// <summary>
    /// Falls back from Location to Path to a placeholder, so an entry with neither still shows
    /// text.
    /// </summary>
    public override string ToString()
        => Location.Length > 0
            ? Location
            : Path.Length > 0 ? Path : "New copy location";
}

/// <summary>
/// Human (non-sensitive) preservation information. A record is strictly bound
/// to one archive identity.
/// </summary>
public sealed class PreservationRecord
{
    public const string CurrentSchema = "archivehive-preservation-record-v1";

    /// <summary>
    /// Camel case maps Schema to the "schema" key that Parse checks before deserializing; MaxDepth
    /// 16 matches the JsonDocument limit used there.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        MaxDepth = 16
    };

    public string Schema { get; set; } = CurrentSchema;
    public string ArchiveId { get; set; } = "";
    public string Label { get; set; } = "";
    public string SavedUtc { get; set; } = "";
    public List<PreservationCopy> Copies { get; set; } = [];
    public string KeyLocation { get; set; } = "";
    public string RequiredSoftware { get; set; } = "";
    public string RecoveryNotes { get; set; } = "";
    public string ImportantFilesNotes { get; set; } = "";

    public string ToJson()
    {
        // Never export another archive's private record as this archive.
        Validate(ArchiveId);
        return JsonSerializer.Serialize(this, Options);
    }

    /// <summary>
    /// Round-trips through JSON, so it throws when this record fails Validate, and the result
    /// shares no Copies list with this one.
    /// </summary>
    public PreservationRecord Clone() => Parse(ToJson(), ArchiveId);

    public static PreservationRecord Parse(string json, string archiveId)
    {
        // 1 MiB is 1,048,576 bytes; the check counts UTF-8 bytes, not characters, and runs before
        // any parsing.
        if (Encoding.UTF8.GetByteCount(json) > 1_048_576)
        {
            throw new InvalidDataException("The preservation record exceeds 1 MiB.");
        }

        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        // Without this raw check, a file lacking "schema" would deserialize with the default
        // CurrentSchema and pass Validate.
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("schema", out var schemaElement)
            || schemaElement.ValueKind != JsonValueKind.String
            || schemaElement.GetString() != CurrentSchema)
        {
            throw new InvalidDataException("This is not a supported preservation record.");
        }

        var record = JsonSerializer.Deserialize<PreservationRecord>(json, Options)
            ?? throw new InvalidDataException("The preservation record is empty.");
        record.Validate(archiveId);
        return record;
    }

    private void Validate(string archiveId)
    {
        // The archive ID must be non-blank, at most 256 characters, and exactly equal, case
        // included, to the expected one.
        if (Schema != CurrentSchema || string.IsNullOrWhiteSpace(ArchiveId)
            || ArchiveId.Length > 256 || ArchiveId != archiveId)
        {
            throw new InvalidDataException("This record has an unsupported format or belongs to another archive.");
        }

        // At most 256 copies and 32768 characters per text field; a copy's Outcome must be one of
        // four words, a non-empty CheckedUtc must parse as a date, and any outcome but unknown
        // needs a CheckedUtc.
        if (Copies is null || Copies.Count > 256
            || new[] { Label, SavedUtc, KeyLocation, RequiredSoftware, RecoveryNotes, ImportantFilesNotes }
                .Any(s => s is null || s.Length > 32768)
            || Copies.Any(c => c is null || new[] { c.Machine, c.Path, c.Location, c.CheckedUtc, c.Outcome, c.Detail }.Any(s => s is null || s.Length > 32768)
                || !(c.Outcome is "unknown" or "passed" or "failed" or "cancelled")
                || (c.CheckedUtc.Length > 0 && !DateTimeOffset.TryParse(c.CheckedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
                || (c.Outcome != "unknown" && c.CheckedUtc.Length == 0)))
        {
            throw new InvalidDataException("The preservation record contains invalid or oversized fields.");
        }
    }

    public static string LocalPath(string archiveId)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Hashing gives a fixed 64-character lowercase hex file name whatever characters the
        // archive ID contains.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(archiveId));
        return System.IO.Path.Combine(
            root, "arch-drive-hive", "preservation", Convert.ToHexString(bytes).ToLowerInvariant() + ".json");
    }

    public static PreservationRecord Read(string path, string archiveId)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Checks the file length in bytes before reading; Parse then repeats the check on the
        // decoded text.
        if (stream.Length > 1_048_576)
        {
            throw new InvalidDataException("The preservation record exceeds 1 MiB.");
        }
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return Parse(reader.ReadToEnd(), archiveId);
    }

    public void Save(string path)
    {
        // The clone receives the new SavedUtc, so this instance keeps its old value; ToJson
        // validates again.
        var record = Clone();
        record.SavedUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        var json = record.ToJson();
        if (Encoding.UTF8.GetByteCount(json) > 1_048_576)
        {
            throw new InvalidDataException("The preservation record exceeds 1 MiB.");
        }

        var full = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        // A GUID-suffixed name beside the target, opened with CreateNew, keeps two saves from
        // writing the same temporary file.
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var data = Encoding.UTF8.GetBytes(json);
                stream.Write(data);
                stream.Flush(flushToDisk: true);
            }
            // Only a fully written and flushed file is moved over the target; on failure the
            // finally block removes the leftover.
            File.Move(temp, full, true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    public void RememberCopies(IEnumerable<string> paths, string machine)
    {
        foreach (var path in paths)
        {
            // Machine must match exactly while Path ignores case; because Copies grows inside the
            // loop, a path repeated in the input is added once.
            if (!Copies.Any(c => c.Machine == machine && string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                // New entries keep Outcome unknown and an empty CheckedUtc, a pair Validate
                // accepts.
                Copies.Add(new PreservationCopy { Machine = machine, Path = path });
            }
        }
    }

    /// <summary>
    /// Folds the verification history into this machine's copies: a line of this archive sets the
    /// result of the copy at its folder (path ignoring case) when it is newer than the recorded one.
    /// </summary>
    public void ApplyHistory(IEnumerable<string> lines, string machine)
    {
        foreach (var entry in VerificationHistory.Parse(lines).Where(e => e.ArchiveId == ArchiveId && e.Machine == machine))
        {
            foreach (var copy in Copies.Where(c => c.Machine == machine && string.Equals(c.Path, entry.Archive, StringComparison.OrdinalIgnoreCase)))
            {
                // An empty CheckedUtc counts as older than any entry; a copy checked at 10:00 is
                // overwritten by a 10:05 entry but not by a 09:55 one.
                if (copy.CheckedUtc.Length == 0
                    || DateTimeOffset.Parse(copy.CheckedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) < entry.Utc)
                {
                    copy.CheckedUtc = entry.Utc.ToString("O", CultureInfo.InvariantCulture);
                    copy.Outcome = entry.Outcome;
                    // Validate refuses fields over 32768 characters.
                    copy.Detail = entry.Detail.Length > 32768 ? entry.Detail[..32768] : entry.Detail;
                }
            }
        }
    }

    /// <summary>
    /// TrimEnd drops the trailing newline when Detail is empty.
    /// </summary>
    public static string DescribeCheck(PreservationCopy copy)
        => copy.CheckedUtc.Length == 0
            ? "No check recorded for this copy."
            : $"Recorded check: {copy.Outcome} · {copy.CheckedUtc}\n{copy.Detail}".TrimEnd();

    /// <summary>
    /// Only the exact status "complete" reads as completed; any other status, empty included, reads
    /// as not established.
    /// </summary>
    public static string DescribeCapture(string status, ulong errors)
        => (status == "complete" ? "Capture completed." : "Capture completion is not established.")
           + (errors > 0 ? $" {errors} unreadable region(s) were recorded. Those bytes were not preserved." : " No unreadable regions were reported.");
}
