/*
 * Checks that AppSettings survives a save and load round trip. The object below fills every
 * collection, the schedule fields and a mount record. It is written to a new temporary folder,
 * read back, and both copies are serialized to JSON and compared, so any property that is lost or
 * changed on the way fails the test.
 */
using System.Text.Json;
using DriveArchiverGui.Core;
using Xunit;

namespace DriveArchiverGui.Tests;

public class AppSettingsTests
{
    [Fact]
    public void SaveThenLoad_KeepsTheLibraryAndMounts()
    {
        var path = Path.Combine(Engine.NewFolder(), "gui-settings.json");
        var settings = new AppSettings
        {
            ArchiveRoots = [@"D:\Archives"],
            KnownArchiveCopies = { ["A"] = [@"D:\Archives\A", @"E:\A"] },
            RetiredArchiveCopies = { ["A"] = [@"F:\A"] },
            PendingCopies = { ["A"] = new PendingCopyRecord { ArchiveDir = @"D:\Archives\A", ArchiveName = "Photos", StartedUtc = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), Reminded = true } },
            VerificationScheduleEnabled = true,
            VerificationEveryDays = 7,
            VerificationStartTime = "21:30",
            VerificationRepair = true,
            Mounts = [new MountRecord { ArchiveDir = @"D:\Archives\A", VhdPath = "v.vhdx", Device = "d", MountPoints = [@"X:\"], MountedUtc = new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc) }],
        };
        settings.Save(path);

        var loaded = AppSettings.Load(path);
        // A file that reads back without trouble leaves LoadWarning null.
        Assert.Null(loaded.LoadWarning);
        Assert.Equal("21:30", loaded.VerificationStartTime);
        // Comparing the serialized forms covers every public property at once, nested dictionaries
        // and records included, without AppSettings needing its own equality.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
    }
}
