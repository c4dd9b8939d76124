using System.Globalization;
using System.Text.Json;

namespace DriveArchiverGui.Core;

/// <summary>One line of the verification history that <c>health</c> and <c>scheduled-health</c> append.</summary>
public sealed record VerificationEntry(
    DateTimeOffset Utc, string Machine, string ArchiveId, string Archive, string Outcome, string Detail, bool Full);

/// <summary>What an archive card shows of its checks. Empty when it has never been checked.</summary>
public sealed record VerificationSummary(
    DateTimeOffset? LastCheckedUtc, string Outcome, string Detail,
    DateTimeOffset? AttentionSince, int FailedChecks, bool Overdue, string VerificationText)
{
    public bool EverChecked => LastCheckedUtc is not null;

    /// <summary>The last check did not pass.</summary>
    public bool NeedsAttention => Outcome == "failed";

    /// <summary>"Checked 3 March 2026. Healthy." (the library's reassurance reshapes it).</summary>
    public string LastCheckedText => LastCheckedUtc is { } at
        ? $"Checked {at.UtcDateTime:d MMMM yyyy}. {(NeedsAttention ? "Did not pass." : "Healthy.")}"
        : "";

    public string LastOutcomeText => EverChecked ? $"Last check {Outcome}{(Detail.Length > 0 ? ": " + Detail : ".")}" : "";
}

/// <summary>The verification history file (one JSON object a line).</summary>
public sealed class VerificationHistory
{
    private readonly List<VerificationEntry> _entries;

    private VerificationHistory(List<VerificationEntry> entries) => _entries = entries;

    /// <summary>A missing file is an empty history.</summary>
    public static VerificationHistory Load(string path)
        => new(File.Exists(path) ? Parse(File.ReadLines(path)) : []);

    /// <summary>The readable lines; a line that is not a check of an archive is skipped.</summary>
    public static List<VerificationEntry> Parse(IEnumerable<string> lines)
    {
        var entries = new List<VerificationEntry>();
        foreach (var line in lines)
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                var e = document.RootElement;
                if (e.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                string Text(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
                if (DateTimeOffset.TryParse(Text("utc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var utc)
                    && Text("archive_id").Length > 0 && Text("outcome") is "passed" or "failed" or "cancelled")
                {
                    entries.Add(new VerificationEntry(utc, Text("machine"), Text("archive_id"), Text("archive"), Text("outcome"),
                        Text("detail"), e.TryGetProperty("full", out var full) && full.ValueKind == JsonValueKind.True));
                }
            }
            catch (JsonException)
            {
            }
        }
        return entries;
    }

    /// <summary>
    /// The archive's last finished check (a copy folder's newest failed one before any passed), the
    /// run of that copy's failed checks since its last one that passed,
    /// and whether the schedule has missed it: more calendar days (UTC) since the last check than
    /// the schedule's interval.
    /// </summary>
    public VerificationSummary ForArchive(string archiveId, DateTimeOffset now, int everyDays, bool scheduleEnabled)
    {
        // A cancelled check says nothing about the archive, so only finished ones count.
        var checks = _entries.Where(e => e.ArchiveId == archiveId && e.Outcome != "cancelled").OrderBy(e => e.Utc).ToList();
        if (checks.Count == 0)
        {
            return new VerificationSummary(null, "", "", null, 0, false, "No scheduled verification history.");
        }
        // Each copy folder's newest check counts: the archive needs attention while any of them failed.
        var last = checks.LastOrDefault(e => e.Outcome == "failed" && checks.FindLast(c => c.Archive == e.Archive) == e) ?? checks[^1];
        var ofCopy = checks.FindAll(e => e.Archive == last.Archive);
        var failing = ofCopy.Skip(ofCopy.FindLastIndex(e => e.Outcome == "passed") + 1).ToList();
        bool overdue = scheduleEnabled && (now.UtcDateTime.Date - last.Utc.UtcDateTime.Date).Days > everyDays;
        return new VerificationSummary(
            last.Utc, last.Outcome, last.Detail, failing.FirstOrDefault()?.Utc, failing.Count, overdue,
            $"Last checked {last.Utc.UtcDateTime:d MMMM yyyy}{(last.Full ? " with full-image verification" : "")}."
            + (overdue ? $" It missed its scheduled check (every {everyDays} day{(everyDays == 1 ? "" : "s")})." : ""));
    }
}
