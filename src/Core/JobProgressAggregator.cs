using System.Text.Json;

namespace DriveArchiverGui.Core;

public enum PhaseState
{
    Pending,
    Active,
    Done,
}

public enum JobOutcome
{
    Running,
    Succeeded,
    SucceededWithWarnings,
    DamageFound,
    Cancelled,
    Failed,
}

public sealed class PhaseInfo
{
    /// <summary>
    /// Phases are matched by Name. Index is whatever the first PhaseEvent reported and is not
    /// updated later.
    /// </summary>
    public string Name { get; init; } = "";
    public int Index { get; init; }
    public PhaseState State { get; set; }
}

/// <summary>
/// Derives the state a progress surface needs — current phase, fraction,
/// throughput/ETA, read-error count, phase list, log tail — from a
/// stream of parsed <see cref="CliEvent"/>s. Pure logic, no I/O, so the
/// fraction/rate/ETA math and the phase bookkeeping are testable without
/// ever starting a process.
///
/// Phase list: the CLI emits no explicit phase *end* event, so phases are
/// derived — a new PhaseEvent marks every active phase Done and the new
/// one Active; the final DoneEvent marks the active phase Done only on
/// success or a damage result (see ExitCode below).
/// A phase that never began (no PhaseEvent seen for it) is simply never
/// listed.
///
/// Rate/ETA: samples (done-bytes, timestamp) over roughly the last
/// <see cref="MaxRateSamples"/> ticks of the *current* byte-progress
/// phase. They reset when the phase changes (non-byte phases
/// don't contribute). ETA is only produced when both rate and a
/// non-zero remaining span are known.
/// </summary>
public sealed class JobProgressAggregator
{
    private const int MaxLogLines = 1000;
    private const int MaxRateSamples = 30;

    /// <summary>
    /// Which phases carry byte Done/Total meaning.
    /// Everything else (including unknown phase names) is treated as
    /// having no byte progress to rate against.
    /// </summary>
    private static readonly HashSet<string> BytePhases = new(StringComparer.Ordinal)
    {
        "imaging",
        "extract",
        "verify",
        "verify-image",
    };

    private readonly Func<DateTime> _clock;
    private bool _sawHello;
    /// <summary>
    /// A FIFO window of (time, bytes done). It holds at most MaxRateSamples entries, and all come
    /// from _rateSamplePhase.
    /// </summary>
    private readonly Queue<(DateTime At, ulong Done)> _rateSamples = new();
    private string _rateSamplePhase = "";

    public JobProgressAggregator(Func<DateTime>? clock = null)
    {
        // The clock can be injected so tests can control rate and ETA timing. By default it uses
        // UTC, so local clock changes don't skew elapsed time.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public List<PhaseInfo> Phases { get; } = [];

    /// <summary>Current phase's Name, or "" before any PhaseEvent arrives.</summary>
    public string CurrentPhase { get; private set; } = "";

    /// <summary>0-100 from the latest progress tick; 0 before any.</summary>
    public double Pct { get; private set; }

    public ulong Done { get; private set; }
    public ulong Total { get; private set; }

    public bool CurrentPhaseIsBytes => BytePhases.Contains(CurrentPhase);

    /// <summary>Bytes/second at the last recorded tick, or 0 when unknown.</summary>
    public double BytesPerSecond { get; private set; }

    /// <summary>Null when total is unknown, zero, or rate is zero (never a bogus ETA).</summary>
    public TimeSpan? Eta { get; private set; }

    public ulong ReadErrorCount { get; private set; }

    /// <summary>
    /// Live capture state as last reported by the CLI. It is deliberately
    /// independent of <see cref="ReadErrorCount"/>, which carries read
    /// diagnostics.
    /// </summary>
    public string CaptureState { get; private set; } = "running";
    public string CaptureArchiveDir { get; private set; } = "";
    public ulong RawCommitted { get; private set; }

    /// <summary>The last non-empty archive ID that a capture-state event named.</summary>
    public string CaptureArchiveId { get; private set; } = "";

    /// <summary>The <c>license</c> event that refused the job; null when none did.</summary>
    public LicenseEvent? LicenceRefusal { get; private set; }

    public bool ProtocolTooNew { get; private set; }

    public ResultEvent? Result { get; private set; }

    public MountedEvent? Mounted { get; private set; }

    public ProblemEvent? Problem { get; private set; }

    /// <summary>
    /// The latest ~1000 log lines: LogEvents, unparseable output lines, and
    /// any pre-`hello` StderrEvents (stderr seen before the CLI handshake is
    /// treated as a crash trace worth showing; post-hello stderr is not
    /// recorded here — Apply returns false for it and the caller shows it).
    /// </summary>
    public List<string> LogTail { get; } = [];

    /// <summary>Every line ever added to <see cref="LogTail"/>, including those trimmed since.</summary>
    public long LogLinesAdded { get; private set; }

    public string ToolVersion { get; private set; } = "";

    /// <summary>
    /// Set when DoneEvent arrives. 0 = completed, 2 with a damage result =
    /// damage found, 4 = cancelled, anything else = failed.
    /// </summary>
    public int? ExitCode { get; private set; }

    /// <summary>True when the CLI result reported damage independently of process code 2.</summary>
    public bool ResultReportsDamage =>
        Result is not null
        && Result.Raw.TryGetProperty("health", out var health)
        && health.ValueKind == JsonValueKind.String
        && health.GetString() == "fail";

    /// <summary>
    /// Failure detail from the authoritative result, or an empty string.
    /// </summary>
    public string DamageDetail =>
        ResultReportsDamage
        && Result!.Raw.TryGetProperty("failure", out var detail)
        && detail.ValueKind == JsonValueKind.String
            ? detail.GetString() ?? ""
            : "";

    /// <summary>
    /// Exit code 2 without a damage result is reported as Failed, not DamageFound. A zero exit code
    /// with read errors is reported separately from a clean run.
    /// </summary>
    public JobOutcome Outcome =>
        ExitCode switch
        {
            null => JobOutcome.Running,
            0 => ReadErrorCount > 0 ? JobOutcome.SucceededWithWarnings : JobOutcome.Succeeded,
            2 when ResultReportsDamage => JobOutcome.DamageFound,
            4 => JobOutcome.Cancelled,
            _ => JobOutcome.Failed,
        };

    /// <summary>
    /// Fold one event into the aggregate. Returns true if <paramref name="e"/>
    /// changed state; false for an unknown event type or for stderr after
    /// hello, which is left out of the log tail for the caller to show.
    /// </summary>
    public bool Apply(CliEvent e)
    {
        switch (e)
        {
            case HelloEvent hello:
                _sawHello = true;
                ToolVersion = hello.Version;
                // Only protocol 1 is known. A higher number sets a flag but does not stop
                // processing.
                ProtocolTooNew = hello.Protocol > CliEvent.SupportedProtocol;
                return true;

            case PhaseEvent phase:
                // Phases have no end events, so a new PhaseEvent closes whatever is still Active.
                // At most one phase stays Active.
                foreach (var p in Phases)
                {
                    if (p.State == PhaseState.Active)
                    {
                        p.State = PhaseState.Done;
                    }
                }
                var existing = Phases.Find(p => p.Name == phase.Name);
                if (existing is null)
                {
                    Phases.Add(new PhaseInfo
                    {
                        Name = phase.Name,
                        Index = phase.Index,
                        State = PhaseState.Active,
                    });
                }
                else
                {
                    // A phase seen again is reactivated in its original list position and is not
                    // appended a second time.
                    existing.State = PhaseState.Active;
                }
                CurrentPhase = phase.Name;
                Pct = 0;
                Done = 0;
                Total = 0;
                BytesPerSecond = 0;
                Eta = null;
                return true;

            case ProgressEvent progress:
                // Progress may name a phase without a PhaseEvent. CurrentPhase then changes, but
                // Phases does not get an entry.
                CurrentPhase = progress.Phase;
                Pct = progress.Pct;
                Done = progress.Done;
                Total = progress.Total;
                UpdateRate(progress);
                return true;

            case ReadErrorEvent readError:
                // Count is cumulative from the CLI, so it is assigned rather than added.
                ReadErrorCount = readError.Count;
                return true;

            case CaptureStateEvent captureState:
                CaptureState = captureState.State;
                CaptureArchiveDir = captureState.ArchiveDir;
                RawCommitted = captureState.RawCommitted;
                if (captureState.ArchiveId.Length > 0)
                {
                    CaptureArchiveId = captureState.ArchiveId;
                }
                return true;

            case LicenseEvent license:
                if (!license.AllowsNewArchive)
                {
                    LicenceRefusal = license;
                }
                return true;

            case LogEvent log:
                AppendLog($"[{log.Level}] {log.Message}");
                return true;

            case ProblemEvent problem:
                Problem = problem;
                return true;

            case StderrEvent stderr:
                if (_sawHello)
                {
                    // Not recorded in LogTail after hello; the caller
                    // shows it in its live log.
                    return false;
                }
                AppendLog(stderr.Line);
                return true;

            case MalformedEvent malformed:
                AppendLog($"[gui] unparseable output line: {malformed.Line} " +
                          $"({malformed.Error})");
                return true;

            case ResultEvent result:
                Result = result;
                return true;

            case MountedEvent mounted:
                Mounted = mounted;
                return true;

            case DoneEvent done:
                ExitCode = done.ExitCode;
                foreach (var p in Phases)
                {
                    if (p.State == PhaseState.Active)
                    {
                        // ResultReportsDamage depends on a ResultEvent already applied. A result
                        // that arrives after Done won't mark phases Done.
                        if (done.ExitCode == 0 || ResultReportsDamage)
                        {
                            p.State = PhaseState.Done;
                        }
                        // Else stays Active — the job terminated without
                        // finishing; the UI decides how to show it from
                        // ExitCode.
                    }
                }
                return true;

            default:
                return false;
        }
    }

    private void UpdateRate(ProgressEvent progress)
    {
        if (!BytePhases.Contains(progress.Phase))
        {
            BytesPerSecond = 0;
            Eta = null;
            return;
        }

        // Samples from another phase measure a different byte span, so the window restarts when
        // the phase changes.
        if (_rateSamplePhase != progress.Phase)
        {
            _rateSamples.Clear();
            _rateSamplePhase = progress.Phase;
        }

        var now = _clock();
        _rateSamples.Enqueue((now, progress.Done));
        // With 30 samples the rate spans 29 intervals. For example, 29 MB gained over 29 s gives 1
        // MB/s.
        while (_rateSamples.Count > MaxRateSamples)
        {
            _rateSamples.Dequeue();
        }

        if (_rateSamples.Count < 2)
        {
            BytesPerSecond = 0;
            Eta = null;
            return;
        }

        // Compare against the oldest sample in the window, not just the
        // immediately-previous tick — a single tick's timing is too noisy
        // on its own, and rapid-fire ticks (elapsed rounds to 0s) would
        // otherwise underestimate/zero-out the rate.
        var oldest = _rateSamples.Peek();
        var elapsedSeconds = (now - oldest.At).TotalSeconds;
        // A stalled or backwards Done value leaves the previous rate and ETA as they were.
        if (elapsedSeconds <= 0 || progress.Done <= oldest.Done)
        {
            // Keep the last known rate/ETA rather than guessing.
            return;
        }

        BytesPerSecond = (progress.Done - oldest.Done) / elapsedSeconds;
        if (progress.Total > progress.Done && BytesPerSecond > 0)
        {
            // For example, 100 MB left at 2 MB/s gives an ETA of 50 s. When Done reaches or passes
            // Total, the ETA is cleared.
            Eta = TimeSpan.FromSeconds(
                (progress.Total - progress.Done) / BytesPerSecond);
        }
        else
        {
            Eta = null;
        }
    }

    private void AppendLog(string line)
    {
        LogTail.Add(line);
        LogLinesAdded++;
        if (LogTail.Count > MaxLogLines)
        {
            // Removes the oldest lines, so the tail keeps the newest 1000.
            LogTail.RemoveRange(0, LogTail.Count - MaxLogLines);
        }
    }
}
