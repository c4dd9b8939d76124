/*
 * Feeds event lines to JobProgressAggregator and checks what it derives. Under an injected clock
 * it turns progress into phase states, throughput and time remaining. It also totals read errors,
 * keeps the capture state, and sets the final outcome from the exit code together with any health
 * result or licence refusal. The log tail keeps unparsed output only until the engine's hello
 * line.
 */
using DriveArchiverGui.Core;
using Xunit;

namespace DriveArchiverGui.Tests;

public class JobProgressAggregatorTests
{
    /// <summary>
    /// Lines go through TryParse, so text that is not JSON reaches the aggregator as a malformed
    /// event.
    /// </summary>
    private static JobProgressAggregator Run(params string[] lines)
    {
        var agg = new JobProgressAggregator();
        foreach (var line in lines)
        {
            agg.Apply(CliEvent.TryParse(line));
        }
        return agg;
    }

    [Fact]
    public void Stream_TracksPhasesProgressReadErrorsAndCaptureState()
    {
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The clock reads the local variable now, so moving now forward sets the time of later
        // events.
        var agg = new JobProgressAggregator(() => now);
        agg.Apply(CliEvent.TryParse("""{"e":"hello","version":"9","protocol":1}"""));
        agg.Apply(CliEvent.TryParse("""{"e":"phase","name":"preflight","index":0,"total":2}"""));
        agg.Apply(CliEvent.TryParse("""{"e":"phase","name":"imaging","index":1,"total":2}"""));
        agg.Apply(CliEvent.TryParse("""{"e":"progress","phase":"imaging","pct":10,"done":100,"total":1000}"""));
        now = now.AddSeconds(10);
        // Between the two progress events 100 bytes finish in 10 seconds, which is 10 bytes per
        // second; 800 bytes remain, so the ETA is 80 seconds.
        agg.Apply(CliEvent.TryParse("""{"e":"progress","phase":"imaging","pct":20,"done":200,"total":1000}"""));
        agg.Apply(CliEvent.TryParse("""{"e":"read-error","offset":0,"length":512,"count":2}"""));
        agg.Apply(CliEvent.TryParse("""{"e":"capture-state","state":"running","archive_dir":"D","raw_committed":200,"archive_id":"ID1"}"""));
        // This capture-state changes the state to "failed" but has no archive_id, and the earlier
        // ID1 is kept.
        agg.Apply(CliEvent.TryParse("""{"e":"capture-state","state":"failed","archive_dir":"D","raw_committed":200}"""));

        Assert.Equal("9", agg.ToolVersion);
        Assert.Equal([PhaseState.Done, PhaseState.Active], agg.Phases.Select(p => p.State));
        Assert.Equal("imaging", agg.CurrentPhase);
        Assert.Equal(10, agg.BytesPerSecond);
        Assert.Equal(TimeSpan.FromSeconds(80), agg.Eta);
        Assert.Equal(2UL, agg.ReadErrorCount);
        Assert.Equal(("failed", "ID1"), (agg.CaptureState, agg.CaptureArchiveId));
        // The outcome stays Running until a done event arrives.
        Assert.Equal(JobOutcome.Running, agg.Outcome);

        // Exit code 0 after this stream gives SucceededWithWarnings rather than Succeeded, and
        // every phase, the active one included, becomes Done.
        agg.Apply(CliEvent.TryParse("""{"e":"done","exit_code":0}"""));
        Assert.All(agg.Phases, p => Assert.Equal(PhaseState.Done, p.State));
        Assert.Equal(JobOutcome.SucceededWithWarnings, agg.Outcome);
    }

    [Fact]
    public void Outcome_FollowsExitCodeAndResult()
    {
        const string phase = """{"e":"phase","name":"verify","index":0,"total":1}""";
        Assert.Equal(JobOutcome.Succeeded, Run(phase, """{"e":"done","exit_code":0}""").Outcome);

        // Exit code 2 after a failing health result means DamageFound and keeps the failure text;
        // without such a result, exit code 2 is Failed.
        var damage = Run(phase, """{"e":"result","cmd":"health","health":"fail","failure":"hash differs"}""", """{"e":"done","exit_code":2}""");
        Assert.Equal((JobOutcome.DamageFound, "hash differs"), (damage.Outcome, damage.DamageDetail));
        Assert.Equal(PhaseState.Done, damage.Phases[0].State);

        Assert.Equal(JobOutcome.Failed, Run("""{"e":"done","exit_code":2}""").Outcome);
        // Exit code 4 is Cancelled, and the phase in progress stays Active.
        var cancelled = Run(phase, """{"e":"done","exit_code":4}""");
        Assert.Equal((JobOutcome.Cancelled, PhaseState.Active), (cancelled.Outcome, cancelled.Phases[0].State));

        // The later licence event replaces the earlier one, so the refusal carries status
        // "missing".
        var refused = Run("""{"e":"license","status":"ok","allows_new_archive":true}""",
            """{"e":"license","status":"missing","allows_new_archive":false}""", """{"e":"problem","code":"license"}""", """{"e":"done","exit_code":3}""");
        Assert.Equal((JobOutcome.Failed, "missing"), (refused.Outcome, refused.LicenceRefusal?.Status));
    }

    [Fact]
    public void Log_KeepsStderrOnlyBeforeHello()
    {
        // The non-JSON "crash trace" comes before hello and is kept under a [gui] prefix, and
        // protocol 2 sets ProtocolTooNew. The stderr line after hello is not added, so LogTail
        // holds two lines.
        var agg = Run("crash trace", """{"e":"hello","protocol":2}""", """{"e":"log","level":"warn","msg":"m"}""");
        agg.Apply(new StderrEvent("after hello"));
        Assert.True(agg.ProtocolTooNew);
        Assert.Equal(2, agg.LogTail.Count);
        Assert.StartsWith("[gui] unparseable output line: crash trace", agg.LogTail[0]);
        Assert.Equal("[warn] m", agg.LogTail[1]);
    }
}
