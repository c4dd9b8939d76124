/*
 * Runs the doctor command through the job manager and turns each check event into a row while
 * reading events off the UI thread. The rows and the overall verdict are then published in one
 * step through the injected dispatch action. The running flag gates the run command, and the busy
 * indicator brackets each run. Each row receives a callback that reads the job manager's busy
 * state. Whenever the active job changes, the model re-raises can-execute on every row's restart
 * command.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>The doctor window's model. Runs the readonly doctor command (optionally scoped to a
/// drive) and maps its checks into rows.</summary>
public sealed class DoctorViewModel : ObservableObject
{
    private readonly JobManager _jobs;
    private readonly Action<Action> _dispatch;

    public DoctorViewModel(JobManager jobs, Action<Action> dispatch)
    {
        _jobs = jobs;
        _dispatch = dispatch;
        // A run started from the command has neither drive nor destination scope.
        RunCommand = new AsyncRelayCommand(() => RunAsync(null, null), () => !IsRunning);
        // The rows' restart reads the job slot, so it is re-raised when a job starts or ends.
        _jobs.ActiveJobChanged += (_, _) => _dispatch(() =>
        {
            // Marshalled through dispatch so that Checks is enumerated on the same thread that
            // replaces its contents in RunAsync.
            foreach (var row in Checks) row.RestartAsAdministratorCommand.RaiseCanExecuteChanged();
        });
    }

    public ObservableCollection<CheckRowViewModel> Checks { get; } = new();

    public BusyViewModel Busy { get; } = new();

    public AsyncRelayCommand RunCommand { get; }

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        private set => SetProperty(ref _isRunning, value);
    }

    private bool _hasRun;
    public bool HasRun
    {
        get => _hasRun;
        private set => SetProperty(ref _hasRun, value);
    }

    private bool _allOk;
    public bool AllOk
    {
        get => _allOk;
        private set => SetProperty(ref _allOk, value);
    }

    /// <summary>
    /// Nothing raises this automatically when AllOk changes; RunAsync raises it explicitly after
    /// publishing results.
    /// </summary>
    public string VerdictText =>
        AllOk
            ? "This computer is ready. ArchiveHive will also check the selected source and destination before a capture."
            : "Follow the instruction in each highlighted row, then run the checks again.";

    public async Task RunAsync(int? driveNumber, string? outDir)
    {
        // Set on the calling thread before any await. The command's canExecute reads it to block a
        // second run, and is re-queried here for a scoped run that did not start from the command.
        IsRunning = true;
        RunCommand.RaiseCanExecuteChanged();
        Busy.Start("Running checks…", "A slow or failing drive can take about 15 seconds to answer.");
        try
        {
            var args = new List<string> { "doctor" };
            // Example: driveNumber 2 and outDir "E:\Backups" give doctor --drive 2 --out
            // E:\Backups; a null or whitespace-only outDir adds no --out.
            if (driveNumber is { } n)
            {
                args.Add("--drive");
                args.Add(n.ToString());
            }

            if (!string.IsNullOrWhiteSpace(outDir))
            {
                args.Add("--out");
                args.Add(outDir);
            }

            var job = _jobs.StartQuery(args);
            // Rows are gathered locally and swapped in all at once, so the bound collection is
            // never touched from the reading loop.
            var checks = new List<CheckRowViewModel>();
            var ok = false;

            // ConfigureAwait(false) lets this loop resume off the UI thread, which is why every
            // bound change below goes through _dispatch.
            await foreach (var evt in job.Events.ReadAllAsync().ConfigureAwait(false))
            {
                switch (evt)
                {
                    case CheckEvent check:
                        checks.Add(new CheckRowViewModel(check, () => _jobs.IsBusy));
                        break;
                    // Only a result for "doctor" sets ok; if none arrives, ok stays false and the
                    // verdict cannot be all-ok.
                    case ResultEvent result when result.Cmd == "doctor":
                        ok = result.Raw.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                        break;
                }
            }

            // The process exit code is awaited but not used here; the verdict comes from the
            // result event and the rows.
            await job.Completion.ConfigureAwait(false);

            _dispatch(() =>
            {
                Checks.Clear();
                foreach (var row in checks)
                {
                    Checks.Add(row);
                }

                // Both the command's ok flag and every row's Ok must agree, so an advisory row
                // with Ok false still blocks the all-ok verdict. With zero rows, TrueForAll is
                // true and ok alone decides.
                AllOk = ok && checks.TrueForAll(c => c.Ok);
                HasRun = true;
                OnPropertyChanged(nameof(VerdictText));
            });
        }
        finally
        {
            // Runs even when the job throws, so the indicator stops and the command re-enables;
            // the exception still propagates to the caller.
            _dispatch(() =>
            {
                Busy.Stop();
                IsRunning = false;
                RunCommand.RaiseCanExecuteChanged();
            });
        }
    }
}
