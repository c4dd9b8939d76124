/*
 * Drives one job window from a CliJob's event stream. The constructor starts ConsumeAsync, which
 * reads each event off the job's channel and hands it through the dispatch callback to
 * ApplyOnUiThread. There the event is fed into a JobProgressAggregator, and change notifications
 * are raised for every property computed from it. Once the stream ends, the process completion
 * code is awaited. If no done event arrived, a synthetic one is applied, all commands are
 * re-queried, and the finished callbacks fire. Cancel, pause and resume requests go straight to
 * the job. The displayed state changes only when the matching events come back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Text.Json;
using System.Collections.ObjectModel;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// One row of the phase list. Its state is copied from the aggregator's phase of the same name by
/// SyncPhases.
/// </summary>
public sealed class PhaseStepViewModel : ObservableObject
{
    public string Name { get; init; } = "";

    PhaseState _state;
    /// <summary>Pending, Active or Done.</summary>
    public PhaseState State
    {
        get => _state;
        // IsActive and IsDone are computed from State, so they are re-announced only when
        // SetProperty reports that the value actually changed.
        set { if (SetProperty(ref _state, value)) { OnPropertyChanged(nameof(IsActive)); OnPropertyChanged(nameof(IsDone)); } }
    }
    public bool IsActive => State == PhaseState.Active;
    public bool IsDone => State == PhaseState.Done;
}

public static class JobProblemCatalog
{
    /// <summary>
    /// Exactly three codes count as a source-lock problem. A null problem gives a null Code, which
    /// matches none of the strings, so the result is false.
    /// </summary>
    public static bool IsSourceLockProblem(ProblemEvent? problem) =>
        problem?.Code is "source-volume-busy" or "source-volume-lock-failed" or "source-volume-dismount-failed";
}

public sealed partial class JobViewModel : ObservableObject
{
    /// <summary>
    /// All job state lives in _agg. The pending flags below are local UI state that the engine does
    /// not report.
    /// </summary>
    private readonly CliJob _job;
    private readonly Action<Action> _dispatch;
    private readonly Action<JobViewModel>? _onFinished;
    private readonly JobProgressAggregator _agg = new(null);
    private readonly bool _canReviewBestEffort;
    /// <summary>
    /// Set only by RequestCancel and never cleared, so once the user confirms, the job stays
    /// "Cancelling…" until it finishes.
    /// </summary>
    private bool _cancelPending;
    /// <summary>
    /// Set when the job accepts a pause request. It is cleared by the next CaptureStateEvent in
    /// ApplyOnUiThread.
    /// </summary>
    private bool _pausePending;
    /// <summary>
    /// Set only in the completion callback. It keeps the source-lock recovery actions hidden until
    /// the process has really ended, even if the problem event arrived earlier.
    /// </summary>
    private bool _completionObserved;

    /// <summary>
    /// Phases mirrors _agg.Phases by name. LogLines holds at most the newest 1000 lines.
    /// </summary>
    public ObservableCollection<PhaseStepViewModel> Phases { get; } = new();
    public ObservableCollection<string> LogLines { get; } = new();

    public JobViewModel(CliJob job, string title, Action<Action> dispatch, Action<JobViewModel>? onFinished = null,
        bool canReviewBestEffort = false)
    {
        _job = job;
        Title = title;
        _dispatch = dispatch;
        _onFinished = onFinished;
        _canReviewBestEffort = canReviewBestEffort;

        // Each CanExecute lambda reads live state, but bound buttons re-query it only when
        // RaiseCanExecuteChanged is called. That is why the state-changing paths raise it
        // explicitly.
        CancelCommand = new RelayCommand(RequestCancel, () => IsRunning && !_cancelPending);
        PauseCommand = new RelayCommand(RequestPause, () => CanPause);
        ResumeCommand = new RelayCommand(RequestResume, () => CanResume);
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty), () => IsFinished);
        OpenResultFolderCommand = new RelayCommand(OpenResultFolder, () => ResultFolder is not null);
        CopyDiagnosticsCommand = new RelayCommand(CopyDiagnostics, () => IsFailed);
        RetrySourceOfflineCommand = new RelayCommand(
            () => RetrySourceOfflineRequested?.Invoke(this, EventArgs.Empty), () => CanRetrySourceOffline);
        ReviewBestEffortCommand = new RelayCommand(
            () => ReviewBestEffortRequested?.Invoke(this, EventArgs.Empty), () => CanReviewBestEffort);
        // Consumption starts as soon as the view model exists. The task is discarded, so the
        // constructor does not wait for the job.
        _ = ConsumeAsync();
    }

    public string Title { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand ResumeCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand OpenResultFolderCommand { get; }
    public RelayCommand CopyDiagnosticsCommand { get; }
    public RelayCommand RetrySourceOfflineCommand { get; }
    public RelayCommand ReviewBestEffortCommand { get; }
    public event EventHandler? CloseRequested;
    public event EventHandler? RetrySourceOfflineRequested;
    public event EventHandler? ReviewBestEffortRequested;

    public Core.JobProgressAggregator State => _agg;
    /// <summary>
    /// Picks the result's "archive_dir" string first, then "archive", then the directory part of
    /// "output". For example, output "E:\Backups\report.json" gives "E:\Backups". With none of
    /// these, or no result yet, the value is null, which also disables OpenResultFolderCommand.
    /// </summary>
    public string? ResultFolder =>
        Result is { } result &&
        result.Raw.TryGetProperty("archive_dir", out var dir) && dir.ValueKind == JsonValueKind.String
            ? dir.GetString()
            : Result is { } resultAgain &&
              resultAgain.Raw.TryGetProperty("archive", out var folder) && folder.ValueKind == JsonValueKind.String
                ? folder.GetString()
                : Result is { } resultAgainAgain &&
                  resultAgainAgain.Raw.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.String
                ? Path.GetDirectoryName(output.GetString())
                : null;

    private void OpenResultFolder()
    {
        if (ResultFolder is { } folder)
        {
            try
            {
                // With shell execution, a folder path opens in the system file browser rather than
                // being run as a program.
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The folder may have been moved or deleted, or be on a drive that is gone.
                MessageBox.Show($"ArchiveHive could not open {folder} ({ex.Message}).", "Open folder",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Builds a plain-text report of the job description, engine version, exit code, any known
    /// problem with its steps, and the aggregator's log tail. It then puts the report on the
    /// clipboard. Setting the clipboard can throw, so failure is reported in a message box.
    /// </summary>
    private void CopyDiagnostics()
    {
        var report = new StringBuilder();
        report.AppendLine("ArchiveHive diagnostic report");
        report.AppendLine($"Job: {_job.Description}");
        report.AppendLine($"Engine version: {_agg.ToolVersion}");
        report.AppendLine($"Exit code: {_agg.ExitCode}");
        if (Problem is { } problem)
        {
            report.AppendLine($"Known problem: {problem.Code}");
            report.AppendLine(problem.Title);
            report.AppendLine(problem.Detail);
            foreach (var step in problem.Steps) report.AppendLine($"- {step}");
        }
        report.AppendLine();
        report.AppendLine("Recent log:");
        foreach (var line in _agg.LogTail) report.AppendLine(line);
        try
        {
            Clipboard.SetText(report.ToString());
            MessageBox.Show("Troubleshooting details and the recent log were copied.", "Diagnostics copied",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Windows could not copy the diagnostics to the clipboard. {ex.Message}",
                "Copy failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Raised once, from the completion callback in ConsumeAsync, after every property and command
    /// has been refreshed.
    /// </summary>
    public event EventHandler? Finished;

    /// <summary>True while the CLI has not reported a result yet.</summary>
    public bool IsRunning => _agg.ExitCode is null;
    /// <summary>
    /// The outcome checks read the aggregator. IsFailed also gates CopyDiagnosticsCommand.
    /// </summary>
    public bool IsFailed => Outcome is JobOutcome.Failed;
    public bool IsDamageFound => Outcome is JobOutcome.DamageFound;

    public JobOutcome Outcome => _agg.Outcome;
    public int? ExitCode => _agg.ExitCode;
    public ResultEvent? Result => _agg.Result;
    public MountedEvent? Mounted => _agg.Mounted;
    public ProblemEvent? Problem => _agg.Problem;
    public bool HasKnownProblem => Problem is not null;
    public string TroubleshootingTitle => Problem?.Title ?? "";
    public string TroubleshootingDetail => Problem?.Detail ?? "";
    public IReadOnlyList<string> TroubleshootingSteps => Problem?.Steps ?? Array.Empty<string>();
    public bool HasSourceLockProblem => JobProblemCatalog.IsSourceLockProblem(Problem);
    /// <summary>
    /// All four conditions must hold: completion observed, an exit code present, a capture job, and
    /// one of the three source-lock codes.
    /// </summary>
    public bool ShowSourceLockRecovery => _completionObserved && IsFinished && IsCaptureJob && HasSourceLockProblem;
    public bool CanRetrySourceOffline => ShowSourceLockRecovery;
    /// <summary>
    /// Also requires the constructor flag. CloseButtonText switches to "Back to archive setup" on
    /// exactly this condition.
    /// </summary>
    public bool CanReviewBestEffort => ShowSourceLockRecovery && _canReviewBestEffort;
    /// <summary>
    /// A failed dismount gets its own wording. Either of the other two lock codes falls through to
    /// the general refusal text.
    /// </summary>
    public string SourceLockRecoverySummary =>
        Problem?.Code == "source-volume-dismount-failed"
            ? "ArchiveHive locked the source volume, but Windows would not take it offline. The lock was released and no source sectors were copied."
            : "ArchiveHive asked Windows to lock and temporarily take the source volume offline. Windows refused because something still has it open, so no source sectors were copied. A NAS save location is supported and does not cause this refusal unless that share is hosted from the same source drive.";
    public string CloseButtonText => CanReviewBestEffort ? "Back to archive setup" : "Close";

    public bool CancelPending => _cancelPending;

    /// <summary>Pause and resume are deliberately limited to source-capture jobs. Other engine subcommands
    /// remain cancellable only, so the UI never invents pause semantics for verification/repair/mounting.</summary>
    public bool IsCaptureJob => _job.Description.StartsWith("archive", StringComparison.OrdinalIgnoreCase) ||
        _job.Description.StartsWith("resume", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Compares against the literal state string reported through the aggregator.
    /// </summary>
    public bool IsPaused => _agg.CaptureState == "paused";
    /// <summary>
    /// Pausing is offered only during the imaging phase and only when no cancel or pause is already
    /// pending. ShowPause leaves the button visible but disabled while a pause is pending.
    /// </summary>
    public bool CanPause => IsCaptureJob && IsRunning && !_cancelPending && !_pausePending && !IsPaused &&
        CurrentPhase == "imaging";
    public bool CanResume => IsCaptureJob && IsRunning && !_cancelPending && IsPaused;
    /// <summary>
    /// The Show properties decide which of the two buttons is visible. The Can properties decide
    /// whether it is enabled.
    /// </summary>
    public bool ShowPause => IsCaptureJob && IsRunning && !IsPaused;
    public bool ShowResume => IsCaptureJob && IsRunning && IsPaused;

    public string CurrentPhase => _agg.CurrentPhase;
    public double Pct => _agg.Pct;
    /// <summary>
    /// One decimal place, so 42.345 is shown as "42.3%".
    /// </summary>
    public string PctText => $"{_agg.Pct:0.0}%";
    /// <summary>"512.0 MB of 50.0 GB" during byte phases, a simple count otherwise.</summary>
    public string ProgressDetail
    {
        get
        {
            // Before any total is known the detail is empty rather than "0 of 0".
            if (_agg.Total == 0) return "";
            return _agg.CurrentPhaseIsBytes
                ? $"{ByteFormat.Human(_agg.Done)} of {ByteFormat.Human(_agg.Total)}"
                : $"{_agg.Done} of {_agg.Total}";
        }
    }
    public string ThroughputText => _agg.CurrentPhaseIsBytes ? ByteFormat.HumanRate(_agg.BytesPerSecond) : "";
    /// <summary>
    /// At one hour or more the hours are the truncated total, so 1h05m gives "1h 05m remaining" and
    /// 26 hours still shows "26h". Below an hour, 4m07s gives "4m 07s remaining". A null ETA gives
    /// an empty string.
    /// </summary>
    public string EtaText => _agg.Eta is { } eta
        ? eta.TotalHours >= 1 ? $"{(int)eta.TotalHours}h {eta.Minutes:00}m remaining" : $"{eta.Minutes}m {eta.Seconds:00}s remaining"
        : "";
    public bool HasReadErrors => _agg.ReadErrorCount > 0;
    /// <summary>
    /// Uses the same count as HasReadErrors, so the text is empty exactly when that flag is false.
    /// </summary>
    public string ReadErrorText => _agg.ReadErrorCount > 0
        ? $"{_agg.ReadErrorCount} unreadable region(s) so far — archived as zeros and listed in the manifest with any affected files."
        : "";
    /// <summary>
    /// While running, the cases are tried in order: a confirmed cancel wins over a paused capture,
    /// which wins over a pending pause. Only a finished outcome reaches DescribeOutcome.
    /// </summary>
    public string OutcomeText => Outcome switch
    {
        JobOutcome.Running when _cancelPending => "Cancelling…",
        JobOutcome.Running when IsPaused => "Paused safely at " + Core.ByteFormat.Human(_agg.RawCommitted) +
            ". Source volumes remain locked; choose Resume to continue.",
        JobOutcome.Running when _pausePending => "Pausing after the current chunk checkpoint…",
        JobOutcome.Running => "Running…",
        _ => DescribeOutcome(Outcome, IsCaptureJob, _agg.ReadErrorCount, HasKnownProblem, ExitCode, _agg.DamageDetail),
    };

    /// <summary>
    /// A pure function of its arguments, so it can be called without a job. Order matters. A
    /// failure with a known problem is matched before the capture-specific failure, so it gets the
    /// short pointer text with no exit code appended. For read errors, 1 gives "1 region … it was"
    /// and 3 gives "3 regions … they were". Unlisted outcomes give an empty string.
    /// </summary>
    public static string DescribeOutcome(
        JobOutcome outcome, bool isCaptureJob, ulong readErrors, bool hasKnownProblem, int? exitCode,
        string? damageDetail = null) => outcome switch
    {
        JobOutcome.DamageFound =>
            "The check finished and found damage" +
            (string.IsNullOrEmpty(damageDetail) ? "." : ": " + damageDetail + ".") +
            " Nothing was changed. Repair damaged archive, on this archive's card, can rebuild the " +
            "damaged piece from the archive's own recovery data or from another copy.",
        JobOutcome.Succeeded when isCaptureJob =>
            "Done. The archive is written, and every piece of it was checked against its own checksum. " +
            "Nothing else is needed.",
        JobOutcome.Succeeded => "Done. Nothing reported a problem.",
        // Deliberately unalarming: a read error is a finding about the source, not a fault in the
        // result, and the run is finalised and verifiable. Real mid-capture failures end up Failed.
        JobOutcome.SucceededWithWarnings when readErrors > 0 =>
            "Done. The archive is written and verified. " +
            $"{readErrors} region{(readErrors == 1 ? "" : "s")} of the source could not be read, so " +
            $"{(readErrors == 1 ? "it was" : "they were")} recorded as zeros and listed in the manifest " +
            "along with any files affected. That is a record of the drive's condition, not a fault in the archive.",
        JobOutcome.SucceededWithWarnings =>
            "Done. The archive is written and verified. Some notes were recorded along the way; the log below has them.",
        JobOutcome.Cancelled when isCaptureJob =>
            "Stopped. Completed chunk checkpoints were retained; use Resume on this incomplete archive to continue.",
        JobOutcome.Cancelled =>
            "Cancelled. No completed archive data was removed.",
        JobOutcome.Failed when hasKnownProblem =>
            "This did not finish. What went wrong, and what to do about it, is below.",
        JobOutcome.Failed when isCaptureJob =>
            "This did not finish, so there is no complete archive to use yet. Nothing on the source drive " +
            "was changed. The log below shows where it stopped." + ReportingCode(exitCode),
        JobOutcome.Failed => "This did not finish, and nothing was changed. The log below shows where it stopped." + ReportingCode(exitCode),
        _ => "",
    };

    /// <summary>
    /// A null code adds nothing. A code of 3 appends " Exit code 3, if you report this."
    /// </summary>
    private static string ReportingCode(int? exitCode) =>
        exitCode is { } code ? $" Exit code {code}, if you report this." : "";

    /// <summary>True when the engine refused to run because the printed control files are newer
    /// than it. Lets the window say "update" instead of repeating the raw message.</summary>
    public bool ProtocolTooNew => _agg.ProtocolTooNew;

    /// <summary>True once the archive's control plane exists on the destination.</summary>
    public bool ManifestWritten =>
        _agg.Phases.Exists(p => p.Name is not ("imaging" or "manifest") && p.State != PhaseState.Pending) ||
        _agg.Phases.Exists(p => p.Name == "manifest" && p.State == PhaseState.Done);

    private void RequestCancel()
    {
        // The warning text depends on the job kind. For non-capture jobs it also depends on
        // whether the manifest exists yet.
        var what = IsCaptureJob
            ? "Completed chunk checkpoints are retained. The Resume action can continue this capture from its last committed boundary."
            : ManifestWritten
                ? "The manifest is already written, so `repair` can resume this archive where it left off."
                : "The command will stop after its current safe cancellation point.";
        var answer = MessageBox.Show(
            "Stop this job?\n\n" + what,
            "Cancel job", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }
        // The UI switches to "Cancelling…" before the job is told, so the button disables at once.
        // The flag is never reset.
        _cancelPending = true;
        CancelCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CancelPending));
        OnPropertyChanged(nameof(OutcomeText));
        _job.RequestCancel();
    }

    private void RequestPause()
    {
        // The pending flag is set only if the job accepted the request. If it did not, the job
        // keeps running and nothing local changes.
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
            "Pause unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// No local flag is set here. The buttons switch only when the engine reports the new capture
    /// state.
    /// </summary>
    private void RequestResume()
    {
        if (!_job.RequestResume())
        {
            MessageBox.Show(
                "The capture process did not accept the resume request. The job remains safely paused.",
                "Resume unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async Task ConsumeAsync()
    {
        // ConfigureAwait(false) keeps this loop off the UI thread. Each event is applied only
        // inside the dispatched action, so the aggregator is touched through _dispatch.
        await foreach (var e in _job.Events.ReadAllAsync().ConfigureAwait(false))
            _dispatch(() => ApplyOnUiThread(e));

        // Awaited only after the event stream has ended. The code is used only if no done event
        // supplied one.
        var code = await _job.Completion.ConfigureAwait(false);
        _dispatch(() =>
        {
            _completionObserved = true;
            // The engine prints a `done` event and exits within milliseconds, and the binary reader
            // can observe the pipe's end-of-stream before it has drained that buffered line. A
            // completion whose code is already known is therefore as authoritative as the line that
            // may not have arrived yet. Without this, a user-cancelled verification could remain
            // "running" with a disabled Close button and no diagnostics.
            if (!_agg.ExitCode.HasValue)
                _agg.Apply(new DoneEvent(code, default));
            // RaiseAll does not cover commands, so each command's CanExecute is refreshed
            // separately here. This is what enables Close and Copy diagnostics after a failure.
            RaiseAll();
            CancelCommand.RaiseCanExecuteChanged();
            PauseCommand.RaiseCanExecuteChanged();
            ResumeCommand.RaiseCanExecuteChanged();
            CloseCommand.RaiseCanExecuteChanged();
            OpenResultFolderCommand.RaiseCanExecuteChanged();
            CopyDiagnosticsCommand.RaiseCanExecuteChanged();
            RetrySourceOfflineCommand.RaiseCanExecuteChanged();
            ReviewBestEffortCommand.RaiseCanExecuteChanged();
            // The event fires before the constructor callback, and both fire after the final
            // refresh.
            Finished?.Invoke(this, EventArgs.Empty);
            _onFinished?.Invoke(this);
        });
    }

    /// <summary>
    /// Events that the aggregator reports as not applied cause no refresh at all.
    /// </summary>
    private void ApplyOnUiThread(CliEvent e)
    {
        var before = _agg.LogTail.Count;
        if (!_agg.Apply(e))
        {
            return;
        }
        // A grown tail means this event added a log line. The newest entry is copied to the bound
        // list.
        if (_agg.LogTail.Count > before)
        {
            LogLines.Add(_agg.LogTail[^1]);
            while (LogLines.Count > 1000) LogLines.RemoveAt(0);
        }
        if (e is PhaseEvent) SyncPhases();
        // Any capture-state report ends the pending pause, whether it says paused or not.
        if (e is CaptureStateEvent) _pausePending = false;
        PauseCommand.RaiseCanExecuteChanged();
        ResumeCommand.RaiseCanExecuteChanged();
        RaiseAll();
    }

    /// <summary>
    /// Matches rows by phase name, adding unknown phases in the aggregator's order and updating the
    /// rest. Rows are never removed.
    /// </summary>
    private void SyncPhases()
    {
        foreach (var p in _agg.Phases)
        {
            PhaseStepViewModel? vm = null;
            foreach (var existing in Phases)
            {
                if (existing.Name == p.Name) { vm = existing; break; }
            }
            if (vm is null)
                Phases.Add(new PhaseStepViewModel { Name = p.Name, State = p.State });
            else
                vm.State = p.State;
        }
    }

    /// <summary>
    /// Every listed property is computed from _agg with no stored copy, so each must be
    /// re-announced after any change. A new property of that kind must be added here or the view
    /// will not update.
    /// </summary>
    private void RaiseAll()
    {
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
        OnPropertyChanged(nameof(TroubleshootingTitle));
        OnPropertyChanged(nameof(TroubleshootingDetail));
        OnPropertyChanged(nameof(TroubleshootingSteps));
        OnPropertyChanged(nameof(HasSourceLockProblem));
        OnPropertyChanged(nameof(ShowSourceLockRecovery));
        OnPropertyChanged(nameof(CanRetrySourceOffline));
        OnPropertyChanged(nameof(CanReviewBestEffort));
        OnPropertyChanged(nameof(SourceLockRecoverySummary));
        OnPropertyChanged(nameof(CloseButtonText));
        OnPropertyChanged(nameof(ResultFolder));
    }
}
