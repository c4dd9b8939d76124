/*
 * Pins the argument list that ArchiveCommandBuilder.Build makes from ArchiveCommandOptions. With
 * default options the list holds only the command, drive, output folder, compression level and
 * frame span. Each changed option adds its flag at a fixed position, with its text trimmed. On the
 * system drive the consistency mode may be rewritten, and the consent flag is added only when it
 * is given.
 */
using DriveArchiverGui.ViewModels;
using Xunit;

namespace DriveArchiverGui.Tests;

public class ArchiveCommandBuilderTests
{
    [Fact]
    public void Build_DefaultOptions_GiveOnlyTheFixedArguments()
    {
        // The zstd level of 12 and the frame span of 256 appear even though no option was changed.
        // Label, notes and the other optional flags are absent.
        Assert.Equal(
            ["archive", "--drive", "2", "--out", @"E:\Archives", "--zstd-level", "12", "--frame-span-mib", "256"],
            ArchiveCommandBuilder.Build(new ArchiveCommandOptions(2, @"E:\Archives")));

        // Blank text fields and consent on a drive that is not the system drive add nothing.
        Assert.Equal(
            ["archive", "--drive", "2", "--out", @"E:\Archives", "--zstd-level", "12", "--frame-span-mib", "256"],
            ArchiveCommandBuilder.Build(new ArchiveCommandOptions(2, @"E:\Archives", Label: "  ", Notes: "\t", SignerFingerprint: " ", AllowSystemDrive: true)));
    }

    [Fact]
    public void Build_ChangedOptions_AddTheirArgumentsWithTextTrimmed()
    {
        // Every option is moved away from its default, so the expected list below shows the whole
        // order in which Build appends flags.
        var args = ArchiveCommandBuilder.Build(new ArchiveCommandOptions(
            DriveNumber: 1,
            OutputDirectory: @"E:\Archives",
            Label: " Old laptop ",
            Notes: "notes ",
            Owner: " Ann",
            Computer: " PC ",
            InUseFrom: " 2009 ",
            InUseTo: " 2015 ",
            WhyArchived: " retired ",
            ContentsSummary: " photos ",
            ZstdLevel: 6,
            ZstdThreads: 2,
            ZstdLongDistance: false,
            ChunkGib: 1,
            FrameSpanMib: 64,
            Par2Redundancy: 50,
            RescueMode: "gentle",
            ConsistencyMode: "best-effort",
            CaptureDriveHealth: false,
            SignerFingerprint: " AB12 "));

        // Leading and trailing whitespace is trimmed, so " Old laptop " becomes "Old laptop". A
        // false ZstdLongDistance becomes the pair "--zstd-long off", and a false
        // CaptureDriveHealth becomes the bare flag "--skip-drive-health".
        Assert.Equal(
            [
                "archive", "--drive", "1", "--out", @"E:\Archives",
                "--label", "Old laptop", "--notes", "notes", "--owner", "Ann", "--computer", "PC",
                "--in-use-from", "2009", "--in-use-to", "2015", "--why-archived", "retired", "--contents-summary", "photos",
                "--zstd-level", "6", "--zstd-threads", "2", "--zstd-long", "off", "--chunk-size-gib", "1",
                "--frame-span-mib", "64", "--par2-redundancy", "50", "--rescue", "gentle",
                "--consistency", "best-effort", "--skip-drive-health", "--signer", "AB12",
            ],
            args);
    }

    [Fact]
    public void Build_SystemDrive_SendsLiveUnlessSnapshotAndConsentOnlyWhenGiven()
    {
        // On the system drive a requested "strict" mode is sent as "live". Without
        // AllowSystemDrive, no consent flag is added.
        var strict = ArchiveCommandBuilder.Build(new ArchiveCommandOptions(0, @"E:\A", ConsistencyMode: "strict", IsSystemDrive: true));
        Assert.Equal(["--consistency", "live"], strict.Skip(strict.Count - 2));
        Assert.DoesNotContain("--allow-system-drive", strict);

        // "snapshot" passes through unchanged, and the consent flag comes just before the
        // consistency pair, so the last three arguments are checked together.
        var snapshot = ArchiveCommandBuilder.Build(new ArchiveCommandOptions(0, @"E:\A", ConsistencyMode: "snapshot", IsSystemDrive: true, AllowSystemDrive: true));
        Assert.Equal(["--allow-system-drive", "--consistency", "snapshot"], snapshot.Skip(snapshot.Count - 3));
    }
}
