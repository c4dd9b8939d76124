/*
 * Checks that PreservationRecord.ApplyHistory fills each remembered copy from verification history
 * lines and that the result survives Save and Read.
 */
using DriveArchiverGui.Core;
using Xunit;

namespace DriveArchiverGui.Tests;

public class PreservationRecordTests
{
    [Fact]
    public void ApplyHistory_TakesTheNewestLineForEachCopyOnThisMachineAndStillSaves()
    {
        var record = new PreservationRecord { ArchiveId = "A", Label = "Photos" };
        record.RememberCopies([@"D:\Archives\A", @"E:\A"], "M");
        record.Copies.Add(new PreservationCopy { Machine = "N", Path = @"D:\Archives\A" });

        // The lines are out of date order and one path differs in case. Only the machine M copy at
        // D:\Archives\A gets a result, taken from its newest line. The N copy and the E:\A copy,
        // whose line belongs to archive B, stay unknown.
        record.ApplyHistory(
        [
            VerificationHistoryTests.Line("2026-03-05T10:00:00Z", "A", "passed", archive: @"d:\archives\a", detail: "All chunks verified"),
            VerificationHistoryTests.Line("2026-03-01T10:00:00Z", "A", "failed", archive: @"D:\Archives\A"),
            VerificationHistoryTests.Line("2026-03-09T10:00:00Z", "A", "failed", machine: "N", archive: @"D:\Archives\A"),
            VerificationHistoryTests.Line("2026-03-09T10:00:00Z", "B", "failed", archive: @"E:\A"),
        ], "M");

        Assert.Equal(("passed", "2026-03-05T10:00:00.0000000+00:00", "All chunks verified"),
            (record.Copies[0].Outcome, record.Copies[0].CheckedUtc, record.Copies[0].Detail));
        Assert.Equal(["unknown", "unknown"], record.Copies.Skip(1).Select(c => c.Outcome));

        var path = Path.Combine(Engine.NewFolder(), "record.json");
        record.Save(path);
        Assert.Equal("passed", PreservationRecord.Read(path, "A").Copies[0].Outcome);
    }
}
