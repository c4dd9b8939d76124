/*
 * Checks CliEvent.TryParse, which turns one output line into a typed event chosen by its "e"
 * field. Each kind the program reads is parsed once, and the fields the program uses are
 * spot-checked, with snake_case keys such as archive_dir and size_bytes landing on the matching
 * properties. A type name it does not know still yields an UnknownEvent that keeps the name. Lines
 * that are not a JSON object with a type become MalformedEvent instead of throwing.
 */
using DriveArchiverGui.Core;
using Xunit;

namespace DriveArchiverGui.Tests;

public class CliEventTests
{
    [Fact]
    public void TryParse_ReadsEachEventKindTheProgramReads()
    {
        Assert.Equal("1.2",
            Assert.IsType<HelloEvent>(CliEvent.TryParse("""{"e":"hello","tool":"t","version":"1.2","protocol":1}""")).Version);
        Assert.Equal("boom", Assert.IsType<LogEvent>(CliEvent.TryParse("""{"e":"log","level":"error","msg":"boom"}""")).Message);

        // The evidence array mixes a string and a number.
        var problem = Assert.IsType<ProblemEvent>(CliEvent.TryParse(
            """{"e":"problem","code":"source-volume-busy","title":"T","detail":"D","steps":["a"],"evidence":["pid 4",7]}"""));
        Assert.Equal(["a"], problem.Steps);
        // Only string evidence is kept: the 7 is dropped, leaving ["pid 4"].
        Assert.Equal(["pid 4"], problem.Evidence);

        var phase = Assert.IsType<PhaseEvent>(CliEvent.TryParse("""{"e":"phase","name":"imaging","index":2,"total":5}"""));
        Assert.Equal((2, 5), (phase.Index, phase.Total));
        var progress = Assert.IsType<ProgressEvent>(CliEvent.TryParse("""{"e":"progress","phase":"imaging","pct":12.5,"done":10,"total":80}"""));
        // pct reads as a double, while done and total read as unsigned 64-bit counts.
        Assert.Equal((12.5, 10UL, 80UL), (progress.Pct, progress.Done, progress.Total));
        Assert.Equal(3UL, Assert.IsType<ReadErrorEvent>(CliEvent.TryParse("""{"e":"read-error","offset":512,"length":512,"count":3}""")).Count);

        var state = Assert.IsType<CaptureStateEvent>(CliEvent.TryParse(
            """{"e":"capture-state","state":"failed","archive_dir":"D","raw_committed":9,"archive_id":"ABC"}"""));
        // All four capture-state fields are read, including the archive id that the aggregator
        // keeps.
        Assert.Equal(("failed", "D", 9UL, "ABC"), (state.State, state.ArchiveDir, state.RawCommitted, state.ArchiveId));

        var file = Assert.IsType<FileEvent>(CliEvent.TryParse(
            """{"e":"file","archive_id":"A","archive":"X","path":"p/q.txt","sha256":"s","replicas":["X","Y"],"state":"found","volume":2,"size":0,"archive_label":"Photos"}"""));
        // Size is nullable: an explicit 0 stays 0, while a file event with no size (below) gives
        // null, so an empty file is told apart from an unknown size.
        Assert.Equal(("found", 2, (ulong?)0, "Photos"), (file.State, file.Volume, file.Size, file.ArchiveLabel));
        Assert.Equal(["X", "Y"], file.Replicas);
        Assert.Null(Assert.IsType<FileEvent>(CliEvent.TryParse("""{"e":"file","path":"p"}""")).Size);

        Assert.Equal("fail", Assert.IsType<ScheduledHealthEvent>(CliEvent.TryParse(
            """{"e":"scheduled-health","archive_id":"A","outcome":"fail","files_checked":4}""")).Outcome);

        var drive = Assert.IsType<DriveEvent>(CliEvent.TryParse(
            """{"e":"drive","number":1,"model":"M","size_bytes":1000,"sector_size":512,"removable":true,"notes":["n"],"empty_advice":"E","adapter_advice":"A"}"""));
        // sector_size reads as an unsigned 32-bit value, shown by 512U, and both advice strings
        // are carried through.
        Assert.Equal((1, "M", 1000UL, 512U, true, "E", "A"),
            (drive.Number, drive.Model, drive.SizeBytes, drive.SectorSize, drive.Removable, drive.EmptyAdvice, drive.AdapterAdvice));

        // The check's "ok" is given as the number 1 and still reads as true.
        Assert.True(Assert.IsType<CheckEvent>(CliEvent.TryParse("""{"e":"check","name":"admin","ok":1}""")).Ok);
        var license = Assert.IsType<LicenseEvent>(CliEvent.TryParse("""{"e":"license","status":"missing","allows_new_archive":false,"major_version":3}"""));
        Assert.Equal(("missing", false, 3), (license.Status, license.AllowsNewArchive, license.MajorVersion));
        Assert.Equal("failed", Assert.IsType<UpdateCheckEvent>(CliEvent.TryParse("""{"e":"update-check","status":"failed"}""")).Status);
        Assert.Equal("refused", Assert.IsType<ActivationEvent>(CliEvent.TryParse("""{"e":"activation","status":"refused"}""")).Status);
        Assert.True(Assert.IsType<SettingsEvent>(CliEvent.TryParse("""{"e":"settings","check_for_updates":true}""")).CheckForUpdates);
        Assert.Equal("info", Assert.IsType<ResultEvent>(CliEvent.TryParse("""{"e":"result","cmd":"info"}""")).Cmd);
        Assert.Equal(["M:"], Assert.IsType<MountedEvent>(CliEvent.TryParse("""{"e":"mounted","vhd_path":"v","mount_points":["M:"]}""")).MountPoints);
        Assert.Equal(2, Assert.IsType<DoneEvent>(CliEvent.TryParse("""{"e":"done","exit_code":2}""")).ExitCode);
    }

    [Fact]
    public void TryParse_KeepsUnknownAndMalformedLines()
    {
        // An unfamiliar event type is kept with its name, so newer output does not break parsing.
        Assert.Equal("future", Assert.IsType<UnknownEvent>(CliEvent.TryParse("""{"e":"future","x":1}""")).Type);
        // The malformed event keeps the raw line text.
        Assert.Equal("not json", Assert.IsType<MalformedEvent>(CliEvent.TryParse("not json")).Line);
        // Valid JSON that is an array, or an object with no "e" field, is also treated as
        // malformed.
        Assert.IsType<MalformedEvent>(CliEvent.TryParse("[1,2]"));
        Assert.IsType<MalformedEvent>(CliEvent.TryParse("""{"no":"type"}"""));
    }
}
