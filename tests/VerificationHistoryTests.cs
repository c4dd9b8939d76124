/*
 * Checks VerificationHistory.Load and ForArchive against a small NDJSON file with two archives, a
 * malformed line and a cancelled run, grading each archive at chosen moments.
 */
using System.Text.Json;
using DriveArchiverGui.Core;
using Xunit;

namespace DriveArchiverGui.Tests;

public class VerificationHistoryTests
{
    /// <summary>
    /// Builds one history line; the anonymous type's property names become the JSON keys, so
    /// archive_id is written with its underscore.
    /// </summary>
    internal static string Line(string utc, string archiveId, string outcome, string machine = "M", string archive = "", string detail = "")
        => JsonSerializer.Serialize(new { utc, machine, archive_id = archiveId, archive, outcome, detail, full = false });

    [Fact]
    public void ForArchive_GradesTheLastFinishedCheckAndTheRunOfFailures()
    {
        var path = Path.Combine(Engine.NewFolder(), "history.ndjson");
        File.WriteAllLines(path,
        [
            Line("2026-03-01T10:00:00Z", "A", "passed"),
            Line("2026-03-05T10:00:00Z", "A", "failed"),
            "not a history line",
            Line("2026-03-09T10:00:00Z", "A", "failed", detail: "2 chunks damaged"),
            Line("2026-03-10T10:00:00Z", "A", "cancelled"),
            Line("2026-03-20T10:00:00Z", "B", "passed"),
        ]);
        var history = VerificationHistory.Load(path);
        var march12 = new DateTimeOffset(2026, 3, 12, 12, 0, 0, TimeSpan.Zero);

        // The cancelled Mar 10 run is not a finished check, so the last check is the Mar 9
        // failure. The failures on Mar 5 and Mar 9, after the Mar 1 pass, count as two failed
        // checks starting Mar 5.
        var failing = history.ForArchive("A", march12, 30, true);
        Assert.True(failing.NeedsAttention);
        Assert.Equal(new DateTimeOffset(2026, 3, 9, 10, 0, 0, TimeSpan.Zero), failing.LastCheckedUtc);
        Assert.Equal((new DateTimeOffset(2026, 3, 5, 10, 0, 0, TimeSpan.Zero), 2), (failing.AttentionSince!.Value, failing.FailedChecks));
        Assert.Equal("Last check failed: 2 chunks damaged", failing.LastOutcomeText);
        Assert.False(failing.Overdue);
        // Mar 12 plus 30 days is 33 days after the Mar 9 check, so it is overdue, but only while
        // the last argument is true.
        Assert.True(history.ForArchive("A", march12.AddDays(30), 30, true).Overdue);
        Assert.False(history.ForArchive("A", march12.AddDays(30), 30, false).Overdue);

        var passed = history.ForArchive("B", march12.AddDays(9), 30, true);
        Assert.False(passed.NeedsAttention);
        Assert.Null(passed.AttentionSince);
        Assert.Equal("Checked 20 March 2026. Healthy.", passed.LastCheckedText);

        File.AppendAllLines(path,
        [
            Line("2026-03-21T10:00:00Z", "B", "failed", archive: @"D:\copy-a"),
            Line("2026-03-22T10:00:00Z", "B", "passed", archive: @"E:\copy-b"),
        ]);
        // Results are kept per copy: copy-b's later pass does not clear copy-a's failure, so
        // attention runs from Mar 21.
        var oneCopyFailing = VerificationHistory.Load(path).ForArchive("B", march12.AddDays(11), 30, true);
        Assert.True(oneCopyFailing.NeedsAttention);
        Assert.Equal(new DateTimeOffset(2026, 3, 21, 10, 0, 0, TimeSpan.Zero), oneCopyFailing.AttentionSince);

        // This history was loaded before the append. An unknown archive and a missing file both
        // report no checks.
        Assert.False(history.ForArchive("C", march12, 30, true).EverChecked);
        Assert.False(VerificationHistory.Load(path + ".missing").ForArchive("A", march12, 30, true).EverChecked);
    }
}
