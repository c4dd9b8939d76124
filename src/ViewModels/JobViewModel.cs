/*
 * Drives one command-line job for the UI: the constructor starts ConsumeAsync, which reads the
 * job's event stream and passes each event through the dispatch delegate to ApplyOnUiThread.
 * ApplyOnUiThread feeds the event to a JobProgressAggregator, which holds the job's state, then
 * mirrors log lines and phases into observable collections and raises change notifications. Almost
 * every bound property is computed on read from the aggregator, so a notification is all the view
 * needs to refresh it. When the event stream ends, the process's exit code is awaited; the last
 * dispatched step records it if no done event came, refreshes every property and command, and
 * raises Finished and then the onFinished callback. The few pieces of state kept outside the
 * aggregator are the pending-cancel and pending-pause flags and whether completion has been
 * observed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Windows;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// Runs one CLI job and exposes its progress for binding. Events are applied
/// on the UI thread, in the order the process emitted them.
/// </summary>
public sealed partial class JobViewModel : ObservableObject
{
    private readonly CliJob _job;
    private readonly Action<Action> _dispatch;
    private readonly Action<JobViewModel>? _onFinished;
    /// <summary>
    /// Only widens CanReviewBestEffort; source-lock recovery must also be showing for it to matter.
    /// </summary>
    private readonly bool _canReviewBestEffort;
    /// <summary>
    /// Set once the user confirms Cancel and not cleared afterwards; it disables Cancel, Pause and
    /// Resume and makes the running text read "Cancelling…".
    /// </summary>
    private bool _cancelPending;
    /// <summary>
    /// Set only when the job accepts a pause request, and cleared by the next capture state event;
    /// it stops a second pause request in the meantime.
    /// </summary>
    private bool _pausePending;
    /// <summary>
    /// True only after the process's Completion has been awaited, so the source-lock recovery
    /// buttons cannot appear on a done event that arrives before the process has really exited.
    /// </summary>
    private bool _completionObserved;

    public string Title { get; }
    /// <summary>
    /// Sole holder of progress, phase, log and outcome state; the view model reads it and never
    /// keeps its own copy.
    /// </summary>
    private readonly JobProgressAggregator _agg = new(null);

    public ObservableCollection<PhaseStepViewModel> Phases { get; } = new();
    public ObservableCollection<string> LogLines { get; } = new();

    public JobViewModel(CliJob job, string title, Action<Action> dispatch,
        Action<JobViewModel>? onFinished = null, bool canReviewBestEffort = false)
    {
        _job = job;
        Title = title;
        _dispatch = dispatch;
        _onFinished = onFinished;
        _canReviewBestEffort = canReviewBestEffort;
        // Cancel is offered only while no exit code is known and no cancel is already in flight.
        CancelCommand = new RelayCommand(RequestCancel, () => IsRunning && !_cancelPending);
        PauseCommand = new RelayCommand(RequestPause, () => CanPause);
        ResumeCommand = new RelayCommand(RequestResume, () => CanResume);
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty),
            () => IsFinished);
        OpenResultFolderCommand = new RelayCommand(OpenResultFolder, () => ResultFolder != null);
        CopyDiagnosticsCommand = new RelayCommand(CopyDiagnostics, () => IsFailed);
        RetrySourceOfflineCommand = new RelayCommand(
            () => RetrySourceOfflineRequested?.Invoke(this, EventArgs.Empty),
            () => CanRetrySourceOffline);
        ReviewBestEffortCommand = new RelayCommand(
            () => ReviewBestEffortRequested?.Invoke(this, EventArgs.Empty),
            () => CanReviewBestEffort);
        OpenResourceMonitorCommand = new RelayCommand(OpenResourceMonitor, () => ShowSourceLockRecovery);
        InstallLicenceCommand = new RelayCommand(
            () => InstallLicenceRequested?.Invoke(this, EventArgs.Empty));
        BuyLicenceCommand = new RelayCommand(
            () => LicenseViewModel.OpenPurchasePage(LicenceRefusal?.PurchaseUrl ?? ""));
        // The task is discarded; it runs for the job's lifetime and ends in the completion step of
        // ConsumeAsync.
        _ = ConsumeAsync();
    }

    /// <summary>Fires when the running job completes (any outcome).</summary>
    public event EventHandler? Finished;

    public RelayCommand CancelCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand ResumeCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand OpenResultFolderCommand { get; }
    public RelayCommand CopyDiagnosticsCommand { get; }
    public RelayCommand RetrySourceOfflineCommand { get; }
    public RelayCommand ReviewBestEffortCommand { get; }
    public RelayCommand OpenResourceMonitorCommand { get; }
    public RelayCommand InstallLicenceCommand { get; }
    public RelayCommand BuyLicenceCommand { get; }

    public event EventHandler? InstallLicenceRequested;
    public event EventHandler? CloseRequested;
    public event EventHandler? RetrySourceOfflineRequested;
    public event EventHandler? ReviewBestEffortRequested;

    /// <summary>
    /// The archive folder to open, when the finish screen can point somewhere
    /// useful. These returns are the CLI's own report formats.
    /// </summary>
    public string? ResultFolder
    {
        get
        {
            // The result report is checked key by key: archive_dir first, then archive, then the
            // folder of output; e.g. output "E:\backups\disk.img" gives "E:\backups". Keys that
            // are present but not strings are skipped.
            if (Result == null) return null;
            var raw = Result.Raw;
            if (raw.TryGetProperty("archive_dir", out var archiveDir) && archiveDir.ValueKind == System.Text.Json.JsonValueKind.String)
                return archiveDir.GetString();
            if (raw.TryGetProperty("archive", out var archive) && archive.ValueKind == System.Text.Json.JsonValueKind.String)
                return archive.GetString();
            if (raw.TryGetProperty("output", out var output) && output.ValueKind == System.Text.Json.JsonValueKind.String)
                return Path.GetDirectoryName(output.GetString());
            return null;
        }
    }

    private void OpenResultFolder()
    {
        var folder = ResultFolder;
        if (folder == null) return;
        try
        {
            // Shell execute lets a folder path open in the system file browser instead of being
            // run as a program.
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The folder may have been moved or deleted, or be on a drive that is gone.
            System.Windows.MessageBox.Show(
                $"ArchiveHive could not open {folder} ({ex.Message}).",
                "Open folder",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    private static void OpenResourceMonitor()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "resmon.exe",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Windows could not open Resource Monitor. Search Start for resmon and open it yourself. " + ex.Message,
                "Resource Monitor",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    // The support details that help diagnose a problem: what ran, what the
    // tool reported, and the most recent log lines.
    public static string ComposeDiagnosticReport(
        string jobDescription,
        string? engineVersion,
        int? exitCode,
        LicenseEvent? licenceRefusal,
        ProblemEvent? problem,
        System.Collections.Generic.IEnumerable<string> logTail)
    {
        // A null engine version or exit code prints as an empty value after its label. The "Try
        // this:" heading is written only when there is evidence, so without evidence the steps
        // follow the problem detail directly.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("ArchiveHive diagnostic report");
        sb.AppendLine($"Job: {jobDescription}");
        sb.AppendLine($"Engine version: {engineVersion}");
        sb.AppendLine($"Exit code: {exitCode}");
        if (licenceRefusal is { } refusal)
        {
            sb.AppendLine($"Licence refused: {refusal.Status}");
            sb.AppendLine(refusal.Detail);
        }
        if (problem is { } p)
        {
            sb.AppendLine($"Known problem: {p.Code}");
            sb.AppendLine(p.Title);
            sb.AppendLine(p.Detail);
            if (p.Evidence.Count > 0)
            {
                sb.AppendLine("What ArchiveHive found:");
                foreach (var evidence in p.Evidence)
                    sb.AppendLine($"- {evidence}");
                sb.AppendLine("Try this:");
            }
            foreach (var step in p.Steps)
                sb.AppendLine($"- {step}");
        }
        sb.AppendLine();
        sb.AppendLine("Recent log:");
        foreach (var line in logTail)
            sb.AppendLine(line);
        return sb.ToString();
    }

    private void CopyDiagnostics()
    {
        // The raw licence refusal from the aggregator is passed, so it appears in the report even
        // when the LicenceRefusal property is null because the job exited with 0.
        var report = ComposeDiagnosticReport(
            _job.Description, _agg.ToolVersion, _agg.ExitCode,
            _agg.LicenceRefusal, Problem, _agg.LogTail);
        try
        {
            System.Windows.Clipboard.SetText(report);
            System.Windows.MessageBox.Show(
                "Troubleshooting details and the recent log were copied.",
                "Diagnostics copied",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Windows could not copy the diagnostics to the clipboard. " + ex.Message,
                "Copy failed",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    // State lives in JobProgressAggregator; this type is the thin
    // UI wrapper that binds it and drives process I/O.
    public JobProgressAggregator State => _agg;
    /// <summary>
    /// Running means no exit code yet; the code comes from the job's done event, or from the
    /// DoneEvent that ConsumeAsync applies once the process has exited.
    /// </summary>
    public bool IsRunning => !_agg.ExitCode.HasValue;
    public bool IsFinished => !IsRunning;
    public bool IsFailed => Outcome == JobOutcome.Failed;
    public bool IsDamageFound => Outcome == JobOutcome.DamageFound;
    public JobOutcome Outcome => _agg.Outcome;
    public int? ExitCode => _agg.ExitCode;
    public ResultEvent? Result => _agg.Result;
    public MountedEvent? Mounted => _agg.Mounted;
    public ProblemEvent? Problem => _agg.Problem;
    public bool HasKnownProblem => Problem != null;
    /// <summary>
    /// A refusal is surfaced only after a non-zero exit, so a refusal recorded in a run that ended
    /// with 0 shows no licence panel.
    /// </summary>
    public LicenceNotice? LicenceRefusal =>
        IsFinished && ExitCode != 0 && _agg.LicenceRefusal is { } refusal
            ? LicenceNotice.For(refusal)
            : null;
    public bool HasLicenceRefusal => LicenceRefusal != null;
    public bool LicenceRefusalOffersPurchase => LicenceRefusal?.OffersPurchase ?? false;
    public string LicenceRefusalTitle => LicenceRefusal?.Title ?? "";
    public string LicenceRefusalText => LicenceRefusal?.Text ?? "";
    public string LicenceRefusalDetails
    {
        get
        {
            // Reads the aggregator directly, so this text can be non-empty while LicenceRefusal is
            // null.
            if (_agg.LicenceRefusal is not { } reason)
                return "";
            return $"Licence status: {reason.Status} · exit code {ExitCode}";
        }
    }
    public string TroubleshootingTitle => Problem?.Title ?? "";
    public string TroubleshootingDetail => Problem?.Detail ?? "";
    public IReadOnlyList<string> TroubleshootingSteps => Problem?.Steps ?? Array.Empty<string>();
    public IReadOnlyList<string> TroubleshootingEvidence => Problem?.Evidence ?? Array.Empty<string>();
    public bool HasTroubleshootingEvidence => TroubleshootingEvidence.Count > 0;
    public bool HasSourceLockProblem => JobProblemCatalog.IsSourceLockProblem(Problem);
    /// <summary>
    /// All four must hold: completion awaited, exit code known, a capture job, and a problem the
    /// catalogue classes as a source lock.
    /// </summary>
    public bool ShowSourceLockRecovery =>
        _completionObserved && IsFinished && IsCaptureJob && HasSourceLockProblem;
    public bool CanRetrySourceOffline => ShowSourceLockRecovery;
    public bool CanReviewBestEffort => ShowSourceLockRecovery && _canReviewBestEffort;
    public string SourceLockRecoverySummary =>
        Problem?.Code == "source-volume-dismount-failed"
            ? "ArchiveHive locked the source volume, but Windows would not take it offline. The lock was released and no source sectors were copied."
            : "ArchiveHive asked Windows to lock and temporarily take the source volume offline. Windows refused because something still has it open, so no source sectors were copied. A NAS save location is supported and does not cause this refusal unless that share is hosted from the same source drive.";
    /// <summary>
    /// Retry arguments exist only for a failed capture whose directory and id are both known, e.g.
    /// ["resume", "D:\arc", "--retry-archive-id", id]; otherwise null.
    /// </summary>
    public IReadOnlyList<string>? SourceOfflineRetryArguments =>
        _agg.CaptureState == "failed"
            && _agg.CaptureArchiveDir.Length > 0
            && _agg.CaptureArchiveId.Length > 0
                ? new[]
                {
                    "resume",
                    _agg.CaptureArchiveDir,
                    "--retry-archive-id",
                    _agg.CaptureArchiveId
                }
                : null;
    public string CloseButtonText => CanReviewBestEffort ? "Back to archive setup" : "Close";
    public bool CancelPending => _cancelPending;
    /// <summary>
    /// Capture jobs are recognised only by the description's first word, compared without regard to
    /// case, so "Resume capture" counts but "Run archive" does not.
    /// </summary>
    public bool IsCaptureJob =>
        _job.Description.StartsWith("archive", StringComparison.OrdinalIgnoreCase)
        || _job.Description.StartsWith("resume", StringComparison.OrdinalIgnoreCase);
    public bool IsPaused => _agg.CaptureState == "paused";
    /// <summary>
    /// Pause is allowed only during the imaging phase, and never twice before the process reports
    /// its new capture state.
    /// </summary>
    public bool CanPause => IsCaptureJob && IsRunning && !_cancelPending
        && !_pausePending && !IsPaused && CurrentPhase == "imaging";
    public bool CanResume => IsCaptureJob && IsRunning && !_cancelPending && IsPaused;
    public bool ShowPause => IsCaptureJob && IsRunning && !IsPaused;
    public bool ShowResume => IsCaptureJob && IsRunning && IsPaused;

    public string CurrentPhase => _agg.CurrentPhase;
    public double Pct => _agg.Pct;
    public string PctText => $"{_agg.Pct:0.0}%";

    // "4.2 GB of 120 GB" — empty until a phase reports work units, because a
    // 0-of-0 counter reads as a mistake rather than as "not measured yet".
    public string ProgressDetail
    {
        get
        {
            // Example: Done 4.2e9 of Total 1.2e11 in a byte phase reads "4.2 GB of 120 GB"-style;
            // in a counted phase it reads "3 of 10".
            if (_agg.Total == 0) return "";
            return _agg.CurrentPhaseIsBytes
                ? ByteFormat.Human(_agg.Done) + " of " + ByteFormat.Human(_agg.Total)
                : $"{_agg.Done} of {_agg.Total}";
        }
    }

    // Speed and remaining time, while reading. A phase that does not count
    // bytes gets no byte rate.
    public string ThroughputText
        => _agg.CurrentPhaseIsBytes ? ByteFormat.HumanRate(_agg.BytesPerSecond) : "";

    public string EtaText
    {
        get
        {
            if (_agg.Eta is not { } eta) return "";
            // Whole hours come from TotalHours, so 25h 5m shows "25h 05m", not "1h 05m"; under an
            // hour, 4m 7s shows "4m 07s remaining".
            return eta.TotalHours >= 1
                ? $"{(int)eta.TotalHours}h {eta.Minutes:00}m remaining"
                : $"{eta.Minutes}m {eta.Seconds:00}s remaining";
        }
    }

    // Damage to the SOURCE, read and recorded (best-effort). This keeps "some
    // of the drive could not be read" visible on the progress card and the
    // finish card.
    public bool HasReadErrors => _agg.ReadErrorCount > 0;
    public string ReadErrorText => HasReadErrors
        ? $"{_agg.ReadErrorCount} unreadable region(s) so far — archived as zeros and listed in the manifest with any affected files."
        : "";

    // The outcome line, in plain words.
    public string OutcomeText
    {
        get
        {
            // While running, the checks run in a fixed order: a pending cancel wins over a paused
            // state, and a paused state wins over a pending pause.
            if (Outcome == JobOutcome.Running)
            {
                if (_cancelPending) return "Cancelling…";
                if (IsPaused)
                    return "Paused safely at " + ByteFormat.Human(_agg.RawCommitted)
                        + ". Source volumes remain locked; choose Resume to continue.";
                if (_pausePending) return "Pausing after the current chunk checkpoint…";
                return "Running…";
            }
            return DescribeOutcome(Outcome, IsCaptureJob, _agg.ReadErrorCount,
                HasKnownProblem, ExitCode, _agg.DamageDetail, HasLicenceRefusal);
        }
    }

    // The single place that maps "what happened" to the words the user
    // reads. A pure function.
    public static string DescribeOutcome(
        JobOutcome outcome,
        bool isCaptureJob,
        ulong readErrors,
        bool hasKnownProblem,
        int? exitCode,
        string? damageDetail = null,
        bool licenceRefused = false)
        => outcome switch
        {
            JobOutcome.Failed when licenceRefused
                => "No archive was created, and the source drive was not read. Why, and what to do, is below.",
            JobOutcome.Failed when hasKnownProblem
                => "This did not finish. What went wrong, and what to do about it, is below.",
            JobOutcome.Failed when isCaptureJob
                => "This did not finish, so there is no complete archive to use yet. Nothing on the source drive was changed. The log below shows where it stopped."
                   + ReportingCode(exitCode),
            JobOutcome.Failed
                => "This did not finish, and nothing was changed. The log below shows where it stopped."
                   + ReportingCode(exitCode),
            JobOutcome.DamageFound
                => "The check finished and found damage"
                   + (string.IsNullOrEmpty(damageDetail) ? "." : ": " + damageDetail + ".")
                   + " Nothing was changed. Repair damaged archive, on this archive's card, can rebuild the damaged piece from the archive's own recovery data or from another copy.",
            JobOutcome.Succeeded when isCaptureJob
                => "Done. The archive is written, and every piece of it was checked against its own checksum. Nothing else is needed.",
            JobOutcome.Succeeded
                => "Done. Nothing reported a problem.",
            JobOutcome.SucceededWithWarnings when readErrors > 0
                => "Done. The archive is written and verified. "
                   + $"{readErrors} region{(readErrors == 1 ? "" : "s")} of the source could not be read, so "
                   + $"{(readErrors == 1 ? "it was" : "they were")} recorded as zeros and listed in the manifest "
                   + "along with any files affected. That is a record of the drive's condition, not a fault in the archive.",
            JobOutcome.SucceededWithWarnings
                => "Done. The archive is written and verified. Some notes were recorded along the way; the log below has them.",
            JobOutcome.Cancelled when isCaptureJob
                => "Stopped. Completed chunk checkpoints were retained; use Resume on this incomplete archive to continue.",
            JobOutcome.Cancelled
                => "Cancelled. No completed archive data was removed.",
            _ => "",
        };

    // The number support needs, appended to a failure line.
    private static string ReportingCode(int? exitCode)
        => exitCode is { } code ? $" Exit code {code}, if you report this." : "";

    public bool ProtocolTooNew => _agg.ProtocolTooNew;

    public bool ManifestWritten
    {
        get
        {
            // If any phase other than imaging and manifest has left Pending, the manifest is taken
            // as written; otherwise it counts only when the manifest phase itself is Done. E.g.
            // imaging Done, manifest Running, the rest Pending gives false.
            var steps = _agg.Phases;
            if (!steps.Exists(p => p.Name != "imaging" && p.Name != "manifest"
                && p.State != PhaseState.Pending))
                return steps.Exists(p => p.Name == "manifest" && p.State == PhaseState.Done);
            return true;
        }
    }

    private void RequestCancel()
    {
        // The warning depends on the job: capture jobs mention checkpoints, other jobs whose
        // manifest is written mention repair, and the rest get a generic note.
        var note = IsCaptureJob
            ? "Completed chunk checkpoints are retained. The Resume action can continue this capture from its last committed boundary."
            : ManifestWritten
                ? "The manifest is already written, so `repair` can resume this archive where it left off."
                : "The command will stop after its current safe cancellation point.";
        var answer = MessageBox.Show(
            "Stop this job?\n\n" + note,
            "Cancel job",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;
        // The flag and notifications come before the job is told to cancel, so the card already
        // reads "Cancelling…" while the process winds down.
        _cancelPending = true;
        CancelCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CancelPending));
        OnPropertyChanged(nameof(OutcomeText));
        _job.RequestCancel();
    }

    private void RequestPause()
    {
        // The pending flag is set only if the job accepted the request; a refused pause leaves the
        // job running untouched and shows a notice.
        if (_job.RequestPause())
        {
            _pausePending = true;
            PauseCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CanPause));
            OnPropertyChanged(nameof(OutcomeText));
            return;
        }

        MessageBox.Show(
            "The capture process did not expose its pause control event. The job is still running and was not interrupted.",
            "Pause unavailable",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void RequestResume()
    {
        // An accepted resume changes nothing locally; IsPaused clears only when the process
        // reports a new capture state.
        if (_job.RequestResume()) return;
        MessageBox.Show(
            "The capture process did not accept the resume request. The job remains safely paused.",
            "Resume unavailable",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private async Task ConsumeAsync()
    {
        // ConfigureAwait(false) keeps this loop off the UI thread; every state change happens
        // inside the dispatched callbacks, one per event.
        await foreach (var e in _job.Events.ReadAllAsync().ConfigureAwait(false))
        {
            _dispatch(() => ApplyOnUiThread(e));
        }

        // Completion is awaited only after the event stream is drained, so this callback is queued
        // after the callback of every event.
        var exitCode = await _job.Completion.ConfigureAwait(false);
        _dispatch(() =>
        {
            _completionObserved = true;
            // If the stream ended without a done event, the process exit code is recorded here so
            // IsRunning turns false and the outcome can be computed.
            if (_agg.ExitCode == null)
                _agg.Apply(new DoneEvent(exitCode, default));
            RaiseAll();
            CancelCommand.RaiseCanExecuteChanged();
            PauseCommand.RaiseCanExecuteChanged();
            ResumeCommand.RaiseCanExecuteChanged();
            CloseCommand.RaiseCanExecuteChanged();
            OpenResultFolderCommand.RaiseCanExecuteChanged();
            CopyDiagnosticsCommand.RaiseCanExecuteChanged();
            RetrySourceOfflineCommand.RaiseCanExecuteChanged();
            ReviewBestEffortCommand.RaiseCanExecuteChanged();
            OpenResourceMonitorCommand.RaiseCanExecuteChanged();
            // Finished is raised before the constructor's onFinished callback, and both only after
            // every property and command has been refreshed.
            Finished?.Invoke(this, EventArgs.Empty);
            _onFinished?.Invoke(this);
        });
    }

    private void ApplyOnUiThread(CliEvent e)
    {
        // The count of lines ever added is taken before Apply so a newly added log line can be
        // detected, also once the capped tail no longer grows. An event Apply rejects changes
        // nothing on screen, except stderr after hello, which only the live log shows.
        long logBefore = _agg.LogLinesAdded;
        // A rejected event changes no state; only stderr is still shown, in the live log.
        if (!_agg.Apply(e))
        {
            if (e is StderrEvent stderr) AddLogLine(stderr.Line);
            return;
        }

        // Only the newest tail entry is copied, so one added line per event is mirrored into
        // LogLines.
        if (_agg.LogLinesAdded > logBefore) AddLogLine(_agg.LogTail[^1]);

        if (e is PhaseEvent) SyncPhases();
        // Any capture state report ends a pending pause; e.g. after an accepted pause, a "paused"
        // report moves the text from "Pausing…" to "Paused safely…".
        if (e is CaptureStateEvent) _pausePending = false;
        // Keep push-button availability coupled to the aggregate state on the
        // same dispatcher turn as the raw event, before Completion is consumed.
        PauseCommand.RaiseCanExecuteChanged();
        ResumeCommand.RaiseCanExecuteChanged();
        RaiseAll();
    }

    // The newest line is appended, and the live list keeps at most 1000 lines by dropping the oldest.
    private void AddLogLine(string line)
    {
        LogLines.Add(line);
        while (LogLines.Count > 1000) LogLines.RemoveAt(0);
    }

    // Rebind by name instead of recomputing completion from the display order.
    private void SyncPhases()
    {
        // Phases are matched by name with a linear search; unseen names are appended in the
        // aggregator's order and none are ever removed, so existing rows keep their place.
        foreach (var p in _agg.Phases)
        {
            PhaseStepViewModel? vm = null;
            foreach (var x in Phases)
                if (x.Name == p.Name) { vm = x; break; }
            if (vm == null) Phases.Add(new PhaseStepViewModel { Name = p.Name, State = p.State });
            else vm.State = p.State;
        }
    }

    private void RaiseAll()
    {
        // Phases are resynced on every refresh, not only on phase events, so a state change the
        // aggregator makes for another event still reaches the list.
        SyncPhases();
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsFinished));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(IsDamageFound));
        OnPropertyChanged(nameof(Outcome));
        OnPropertyChanged(nameof(ExitCode));
        OnPropertyChanged(nameof(CurrentPhase));
        OnPropertyChanged(nameof(Pct));
        OnPropertyChanged(nameof(PctText));
        OnPropertyChanged(nameof(ProgressDetail));
        OnPropertyChanged(nameof(ThroughputText));
        OnPropertyChanged(nameof(EtaText));
        OnPropertyChanged(nameof(HasReadErrors));
        OnPropertyChanged(nameof(ReadErrorText));
        OnPropertyChanged(nameof(OutcomeText));
        OnPropertyChanged(nameof(ProtocolTooNew));
        OnPropertyChanged(nameof(ManifestWritten));
        OnPropertyChanged(nameof(IsCaptureJob));
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(ShowPause));
        OnPropertyChanged(nameof(ShowResume));
        OnPropertyChanged(nameof(Result));
        OnPropertyChanged(nameof(Mounted));
        OnPropertyChanged(nameof(Problem));
        OnPropertyChanged(nameof(HasKnownProblem));
        OnPropertyChanged(nameof(LicenceRefusal));
        OnPropertyChanged(nameof(HasLicenceRefusal));
        OnPropertyChanged(nameof(LicenceRefusalOffersPurchase));
        OnPropertyChanged(nameof(LicenceRefusalTitle));
        OnPropertyChanged(nameof(LicenceRefusalText));
        OnPropertyChanged(nameof(LicenceRefusalDetails));
        OnPropertyChanged(nameof(TroubleshootingTitle));
        OnPropertyChanged(nameof(TroubleshootingDetail));
        OnPropertyChanged(nameof(TroubleshootingSteps));
        OnPropertyChanged(nameof(TroubleshootingEvidence));
        OnPropertyChanged(nameof(HasTroubleshootingEvidence));
        OnPropertyChanged(nameof(HasSourceLockProblem));
        OnPropertyChanged(nameof(ShowSourceLockRecovery));
        OnPropertyChanged(nameof(CanRetrySourceOffline));
        OnPropertyChanged(nameof(CanReviewBestEffort));
        OnPropertyChanged(nameof(SourceLockRecoverySummary));
        OnPropertyChanged(nameof(CloseButtonText));
        OnPropertyChanged(nameof(ResultFolder));
    }
}
