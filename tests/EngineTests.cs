/*
 * Runs the engine end to end through Engine.RunAsync and checks its events, exit codes and files
 * as the program's callers read them. Helpers build an archive folder from a manifest and a ZIP
 * image whose SHA-256 the manifest records, copy such a folder, and can flip one byte of the
 * copy's image. They also replay events through JobProgressAggregator or pick out a command's
 * result payload. Each test works in its own new folders; the settings test changes the engine's
 * stored update choice and sets it back to "on" at the end.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DriveArchiverGui.Core;
using Xunit;

namespace DriveArchiverGui.Tests;

/// <summary>The stand-in engine's answers, read as the program's callers read them.</summary>
public class EngineTests
{
    /// <summary>An archive folder as the stand-in engine reads it: manifest.toml and a ZIP image.bin holding the named files.</summary>
    private static string MakeArchive(string parent, string id, params string[] files)
    {
        // Copies keep this "archive-" plus id folder name, so an archive and its copy differ only
        // by parent folder.
        var dir = Path.Combine(parent, "archive-" + id);
        Directory.CreateDirectory(dir);
        var image = Path.Combine(dir, "image.bin");
        // Disposing the ZIP at the end of this block finishes the file before it is hashed, so the
        // hash covers the complete image.
        using (var zip = ZipFile.Open(image, ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                using var writer = new StreamWriter(zip.CreateEntry(file).Open());
                writer.Write("contents of " + file);
            }
        }
        // The manifest records this hash of the finished image, so a copy with one altered byte no
        // longer matches it.
        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(image)));
        // raw_image_size 4096 and the other manifest values are read back by the info test.
        File.WriteAllText(Path.Combine(dir, "manifest.toml"), $"""
            archive_id = "{id}"
            label = "Photos {id}"
            capture_utc = "2026-01-02T03:04:05Z"
            drive_model = "Test Disk"
            drive_serial = "SN-1"
            raw_image_size = 4096
            image_sha256 = "{sha}"
            version = "1.0"
            """);
        return dir;
    }

    /// <summary>A copy of an archive folder under another parent, its image damaged when asked.</summary>
    private static string CopyArchive(string dir, string parent, bool damage)
    {
        var copy = Path.Combine(parent, Path.GetFileName(dir));
        Directory.CreateDirectory(copy);
        // Only top-level files are copied, which is all an archive folder made by MakeArchive
        // holds.
        foreach (var file in Directory.GetFiles(dir))
        {
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        }
        if (damage)
        {
            var bytes = File.ReadAllBytes(Path.Combine(copy, "image.bin"));
            // XOR with 0xFF inverts every bit of the middle byte, so it changes whatever its value
            // was; for a 1000-byte image that is byte 500.
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(Path.Combine(copy, "image.bin"), bytes);
        }
        return copy;
    }

    /// <summary>
    /// Single throws unless exactly one result event names this command, so a missing or repeated
    /// result fails the test. Raw gives the full JSON payload for fields with no typed property.
    /// </summary>
    private static JsonElement Result(List<CliEvent> events, string cmd) =>
        events.OfType<ResultEvent>().Single(r => r.Cmd == cmd).Raw;

    /// <summary>The job screen's view of a run: every event through JobProgressAggregator.</summary>
    private static JobProgressAggregator Aggregate(List<CliEvent> events)
    {
        // Events are applied in the order they arrived, as during a live run.
        var aggregator = new JobProgressAggregator();
        events.ForEach(e => aggregator.Apply(e));
        return aggregator;
    }

    [Fact]
    public async Task ListDrives_GivesADriveEventForEachReadyVolume()
    {
        var (events, code) = await Engine.RunAsync("list-drives");
        var drives = events.OfType<DriveEvent>().ToList();
        Assert.Equal(0, code);
        Assert.IsType<HelloEvent>(events[0]);
        // Drives are numbered from 0, one per ready volume on this machine; with three ready
        // volumes the expected numbers are 0, 1 and 2.
        Assert.Equal(Enumerable.Range(0, DriveInfo.GetDrives().Count(d => d.IsReady)), drives.Select(d => d.Number));
        Assert.All(drives, d => Assert.NotEmpty(d.Model));
    }

    [Fact]
    public async Task AnEndedJob_TakesCancelPauseAndResumeQuietly()
    {
        var job = Engine.Runner.Start(["list-drives"]);
        await foreach (var _ in job.Events.ReadAllAsync()) { }
        Assert.Equal(0, await job.Completion);
        // Once the job has exited, cancelling must not throw, and both pause and resume return
        // false.
        job.RequestCancel();
        Assert.Equal((true, false, false), (job.HasExited, job.RequestPause(), job.RequestResume()));
    }

    [Fact]
    public async Task Info_GivesWhatTheCardsRead_ForAFinishedAndAnUnfinishedArchive()
    {
        var dir = MakeArchive(Engine.NewFolder(), "I1", "a.txt");
        var (events, code) = await Engine.RunAsync("info", dir);
        var info = Result(events, "info");
        Assert.Equal(0, code);
        // The manifest values come back unchanged, and a folder with a manifest reports status
        // "complete".
        Assert.Equal(["I1", "Photos I1", "complete", "2026-01-02T03:04:05Z", "Test Disk", "SN-1", "1.0"],
            new[] { "archive_id", "label", "status", "capture_utc", "drive_model", "drive_serial", "version" }.Select(n => info.GetProperty(n).GetString()));
        // compressed_size equals the length of image.bin, with one chunk and no read errors.
        Assert.Equal([4096UL, (ulong)new FileInfo(Path.Combine(dir, "image.bin")).Length, 1UL, 0UL],
            new[] { "raw_image_size", "compressed_size", "chunks", "read_errors" }.Select(n => info.GetProperty(n).GetUInt64()));
        // No files.tsv catalogue has been built by index-image yet, and a finished archive is not
        // resumable.
        Assert.False(info.GetProperty("files_index").GetBoolean() || info.GetProperty("resumable").GetBoolean());

        // A folder holding only capture-state.toml reads as incomplete and resumable, with its id
        // taken from that file.
        var unfinished = Engine.NewFolder();
        File.WriteAllText(Path.Combine(unfinished, "capture-state.toml"), "archive_id = \"U1\"\n");
        var partial = Result((await Engine.RunAsync("info", unfinished)).Events, "info");
        Assert.Equal(("U1", "incomplete", true), (partial.GetProperty("archive_id").GetString(),
            partial.GetProperty("status").GetString(), partial.GetProperty("resumable").GetBoolean()));
    }

    [Fact]
    public async Task Health_PassesTheIntactCopy_FindsDamageInTheOther_AndWritesHistory()
    {
        var root = Engine.NewFolder();
        var intact = MakeArchive(root, "H1", "a.txt");
        var damaged = CopyArchive(intact, Engine.NewFolder(), damage: true);
        var history = Path.Combine(root, "history.ndjson");

        // Both runs append to the same history file, and only the first asks for --full, as the
        // full column checked below shows.
        var (passed, passedCode) = await Engine.RunAsync("health", intact, "--history", history, "--full");
        var (failed, failedCode) = await Engine.RunAsync("health", damaged, "--history", history);
        // Exit code 0 maps to Succeeded, and exit code 2 from the health check of the damaged copy
        // maps to DamageFound with a non-empty detail.
        Assert.Equal((0, JobOutcome.Succeeded), (passedCode, Aggregate(passed).Outcome));
        Assert.Equal((2, JobOutcome.DamageFound), (failedCode, Aggregate(failed).Outcome));
        Assert.NotEmpty(Aggregate(failed).DamageDetail);

        // The history is one JSON object per line, in the order the runs happened.
        var lines = File.ReadAllLines(history).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.Equal([(intact, "passed", true), (damaged, "failed", false)], lines.Select(l =>
            (l.GetProperty("archive").GetString(), l.GetProperty("outcome").GetString(), l.GetProperty("full").GetBoolean())));
        Assert.All(lines, l =>
        {
            // Both copies share the manifest's archive id, and machine is the local computer name.
            Assert.Equal(("H1", Environment.MachineName), (l.GetProperty("archive_id").GetString(), l.GetProperty("machine").GetString()));
            Assert.True(DateTimeOffset.TryParse(l.GetProperty("utc").GetString(), out _));
            Assert.NotEmpty(l.GetProperty("detail").GetString()!);
        });

        // The card reads the same lines back: the last check of archive H1 failed.
        var summary = VerificationHistory.Load(history).ForArchive("H1", DateTimeOffset.UtcNow, 30, true);
        Assert.True(summary.NeedsAttention);
        Assert.False(summary.Overdue);
    }

    [Fact]
    public async Task Search_FindsACataloguedFileWithEveryCopyAsAReplica_TheMatchedOneFirst()
    {
        var (first, second) = (Engine.NewFolder(), Engine.NewFolder());
        var dir = MakeArchive(first, "S1", "photos/cat.jpg", "docs/letter.txt");
        var copy = CopyArchive(dir, second, damage: false);
        // Only the copy is indexed, so only it holds a catalogue.
        Assert.Equal(0, (await Engine.RunAsync("index-image", copy)).ExitCode);

        // "CAT" matches "photos/cat.jpg" regardless of case, and both roots hold S1, so one file
        // event lists both copies.
        var (events, code) = await Engine.RunAsync("search", "--root", first, "--root", second, "--query", "CAT", "--limit", "500");
        var file = Assert.Single(events.OfType<FileEvent>());
        Assert.Equal((0, "S1", "photos/cat.jpg", "intact", "Photos S1"), (code, file.ArchiveId, file.Path, file.State, file.ArchiveLabel));
        // Size is the uncompressed length of the entry written by MakeArchive.
        Assert.Equal((ulong)"contents of photos/cat.jpg".Length, file.Size);
        Assert.Equal([copy, dir], file.Replicas); // the matched copy, which holds the catalogue, first
        var result = Result(events, "search");
        Assert.Equal((1, false), (result.GetProperty("total_matches").GetInt32(), result.GetProperty("truncated").GetBoolean()));
    }

    [Fact]
    public async Task ExtractFilesAndIndexImage_RefuseADamagedImage()
    {
        var damaged = CopyArchive(MakeArchive(Engine.NewFolder(), "D1", "a.txt"), Engine.NewFolder(), damage: true);
        var folder = Engine.NewFolder();
        // Both commands must fail on the damaged image and leave nothing behind: no extracted
        // a.txt and no files.tsv.
        Assert.NotEqual(0, (await Engine.RunAsync("extract-files", damaged, folder, "a.txt")).ExitCode);
        Assert.NotEqual(0, (await Engine.RunAsync("index-image", damaged)).ExitCode);
        Assert.False(File.Exists(Path.Combine(folder, "a.txt")) || File.Exists(Path.Combine(damaged, "files.tsv")));
    }

    [Fact]
    public async Task ArchiveAndResume_AreRefusedForWantOfALicence()
    {
        var outDir = Engine.NewFolder();
        // archive and resume are run the same way; each should record the licence refusal and a
        // problem, and end Failed.
        foreach (var arguments in new[] { new[] { "archive", "--drive", "0", "--out", outDir }, ["resume", outDir] })
        {
            var (events, code) = await Engine.RunAsync(arguments);
            var job = Aggregate(events);
            Assert.NotEqual(0, code);
            Assert.False(job.LicenceRefusal!.AllowsNewArchive);
            Assert.NotNull(job.Problem);
            Assert.Equal(JobOutcome.Failed, job.Outcome);
        }
        // Neither refused run may have created anything in the output folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(outDir));
    }

    [Fact]
    public async Task Doctor_ForADriveAndADestination_GivesTheChecksAndTheResult()
    {
        var (events, code) = await Engine.RunAsync("doctor", "--drive", "0", "--out", Engine.NewFolder());
        var checks = events.OfType<CheckEvent>().ToList();
        Assert.Equal(0, code);
        // Check names containing ':' are left out, and the rest must appear in this order.
        Assert.Equal(["admin", "drives", "drive", "destination", "output_space"], checks.Select(c => c.Name).Where(n => !n.Contains(':')));
        Assert.Equal(0, checks.Single(c => c.Name == "drive").Raw.GetProperty("number").GetInt32());
        Assert.True(checks.Single(c => c.Name == "destination").Ok);
        // The doctor result's ok is true exactly when every check event reported ok.
        Assert.Equal(checks.TrueForAll(c => c.Ok), Result(events, "doctor").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task License_IsMissing_AndAFileIsRefused()
    {
        var (events, code) = await Engine.RunAsync("license");
        var status = Assert.Single(events.OfType<LicenseEvent>());
        // With no licence installed the status is "missing" and new archives are not allowed.
        Assert.Equal((0, "missing", false), (code, status.Status, status.AllowsNewArchive));

        var file = Path.Combine(Engine.NewFolder(), "license.txt");
        File.WriteAllText(file, "licensee = someone\n");
        // A file that is not a valid licence gives a nonzero exit, a status other than "valid",
        // and still no permission for new archives.
        var (refusedEvents, refusedCode) = await Engine.RunAsync("license", "--license", file);
        var refused = Assert.Single(refusedEvents.OfType<LicenseEvent>());
        Assert.NotEqual(0, refusedCode);
        Assert.NotEqual("valid", refused.Status);
        Assert.False(refused.AllowsNewArchive);
    }

    [Fact]
    public async Task Settings_KeepsTheUpdateChoice()
    {
        var (events, code) = await Engine.RunAsync("settings", "--check-for-updates", "off");
        var settings = Assert.Single(events.OfType<SettingsEvent>());
        Assert.Equal((0, false), (code, settings.CheckForUpdates));
        Assert.True(File.Exists(settings.Path));
        // A second run without the flag reads the stored choice back, showing it was saved; the
        // last line restores "on" so later runs start from that value.
        Assert.False(Assert.Single((await Engine.RunAsync("settings")).Events.OfType<SettingsEvent>()).CheckForUpdates);
        await Engine.RunAsync("settings", "--check-for-updates", "on");
    }

    [Fact]
    public async Task RepairSet_RepairsTheDamagedCopyFromTheHealthyOne()
    {
        var (first, second) = (Engine.NewFolder(), Engine.NewFolder());
        var good = MakeArchive(first, "R1", "a.txt");
        var bad = CopyArchive(good, second, damage: true);

        // Both roots hold archive R1, one intact and one with a damaged image.
        var (events, code) = await Engine.RunAsync("repair-set", "--root", first, "--root", second);
        var result = Result(events, "repair-set");
        Assert.Equal(0, code);
        // The result counts are pinned, and afterwards the damaged image must equal the intact one
        // byte for byte.
        Assert.Equal([1, 2, 0, 0, 1, 0], new[] { "archives", "copies_repaired", "copies_failed", "single_copy_archives",
            "chunks_from_copies", "chunks_from_recovery_data" }.Select(n => result.GetProperty(n).GetInt32()));
        Assert.Equal(File.ReadAllBytes(Path.Combine(good, "image.bin")), File.ReadAllBytes(Path.Combine(bad, "image.bin")));
    }

    [Fact]
    public async Task Report_GivesAPathThatExists()
    {
        var (events, code) = await Engine.RunAsync("report", MakeArchive(Engine.NewFolder(), "P1", "a.txt"));
        Assert.Equal(0, code);
        // The report command's result names a report file that must exist on disk.
        Assert.True(File.Exists(Result(events, "report").GetProperty("report").GetString()));
    }

    [Fact]
    public async Task Inspect_GivesAReportPathThatExists()
    {
        var (events, code) = await Engine.RunAsync("inspect", "--drive", "0");
        Assert.Equal(0, code);
        // inspect on drive 0 likewise reports a path to an existing report file.
        Assert.True(File.Exists(Result(events, "inspect").GetProperty("report").GetString()));
    }

    [Fact]
    public async Task MountAndUnmount_OpenTheImagesFilesThenRemoveThem()
    {
        var dir = MakeArchive(Engine.NewFolder(), "M1", "photos/cat.jpg");
        // Mounting yields a single MountedEvent whose one mount point exposes the image's files as
        // ordinary folders.
        var (events, code) = await Engine.RunAsync("mount", dir);
        var mounted = Assert.Single(events.OfType<MountedEvent>());
        var point = Assert.Single(mounted.MountPoints);
        Assert.Equal((0, dir), (code, mounted.Archive));
        Assert.True(File.Exists(mounted.VhdPath) && File.Exists(Path.Combine(point, "photos", "cat.jpg")));

        // Unmounting by the VHD path removes both the VHD file and the mount point folder.
        Assert.Equal(0, (await Engine.RunAsync("unmount", mounted.VhdPath)).ExitCode);
        Assert.False(File.Exists(mounted.VhdPath) || Directory.Exists(point));
    }
}
