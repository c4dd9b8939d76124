namespace DriveArchiverGui.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>GUI settings — archive roots, mounts, copy memory and the verification
/// schedule. Persisted as JSON.</summary>
public sealed class AppSettings
{
    /// <summary>Set by <see cref="Load"/> if the file existed but could not be read —
    /// the startup screen shows it instead of swallowing it. Not persisted.</summary>
    [JsonIgnore]
    public string? LoadWarning { get; private set; }

    /// <summary>
    /// Paths of archive roots as entered; an empty list is a valid state and is the default when no
    /// file exists.
    /// </summary>
    public List<string> ArchiveRoots { get; set; } = new();

    public List<MountRecord> Mounts { get; set; } = new();

    public bool CopyMemoryExplained { get; set; }

    /// <summary>An opt-in schedule is installed and configured to check this machine's
    /// ready archive roots again on a fixed cadence.</summary>
    public bool VerificationScheduleEnabled { get; set; }

    /// <summary>Expected minimum cadence and task naming for the CLI-installed schedule.</summary>
    public int VerificationEveryDays { get; set; } = 30;
    /// <summary>
    /// Computed at construction, so a settings file without this key still gets a name bound to the
    /// current account rather than an empty one.
    /// </summary>
    public string VerificationTaskName { get; set; } = DefaultVerificationTaskName();
    /// <summary>Local start time of the scheduled check, "HH:mm".</summary>
    public string VerificationStartTime { get; set; } = "03:00";
    public bool VerificationFull { get; set; }
    public bool VerificationRepair { get; set; }

    /// <summary>
    /// Keyed by string; the shown code places no uniqueness rule on the listed values, so
    /// duplicates persist as written.
    /// </summary>
    public Dictionary<string, List<string>> KnownArchiveCopies { get; set; } = new();
    public Dictionary<string, PendingCopyRecord> PendingCopies { get; set; } = new();

    public Dictionary<string, List<string>> RetiredArchiveCopies { get; set; } = new();

    public string CopyMemoryStartedUtc { get; set; } = "";

    public string SignerFingerprint { get; set; } = "";
    public string LastOutputDirectory { get; set; } = "";

    public string VerificationHistoryPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "arch-drive-hive", "verification-history.ndjson");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "arch-drive-hive", "gui-settings.json");

    /// <summary>Task name scoped to the current account (its SID, else the user name).</summary>
    public static string DefaultVerificationTaskName()
    {
        string account;
        try
        {
            // User can be null, and GetCurrent can throw off Windows or under restricted
            // identities; both cases fall through to the user name below.
            account = WindowsIdentity.GetCurrent().User?.Value ?? "";
        }
        catch (SystemException)
        {
            account = "";
        }

        if (string.IsNullOrWhiteSpace(account))
        {
            // Whitespace-only SIDs are treated as missing too, so the task name never ends in "()"
            // unless UserName is itself empty.
            account = Environment.UserName;
        }

        return "ArchiveHive Verification (" + account + ")";
    }

    /// <summary>Read the settings file; a missing file gives defaults, an unreadable one
    /// is copied aside and reported through <see cref="LoadWarning"/>.</summary>
    public static AppSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        // A missing file is a first run, not an error, so no LoadWarning is set.
        if (!File.Exists(path))
        {
            return new AppSettings();
        }

        try
        {
            // The literal "null" deserializes to null; that case gives defaults silently, unlike a
            // parse failure.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            var backup = path + ".broken";
            try
            {
                // Overwrites any earlier .broken copy, so only the most recent unreadable file is
                // kept.
                File.Copy(path, backup, true);
            }
            catch (IOException)
            {
                // Only IOException is caught here; an access-denied copy raises
                // UnauthorizedAccessException and escapes Load.
                backup = "(backup failed)";
            }

            return new AppSettings
            {
                LoadWarning = $"settings file was unreadable ({ex.Message}); "
                              + $"reset to defaults, original kept at {backup}",
            };
        }
    }

    /// <summary>Write through a temporary file, then replace the original.</summary>
    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        // GetDirectoryName returns null for a root path; the null-forgiving operator assumes path
        // always has a parent folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
        // Overwriting move means a crash mid-write leaves the old file intact and at most a stray
        // .tmp beside it.
        File.Move(tmp, path, true);
    }
}
