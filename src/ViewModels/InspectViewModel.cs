/*
 * Drives an inspection screen. It lists drives by running a "list-drives" query through the
 * JobManager, lets the user pick one and choose spot-check and tail options, then runs an
 * "inspect" query and loads the report file that the query names. Job events are awaited with
 * ConfigureAwait(false), so every change to bound state (drive list, selection, report, error,
 * busy flags) is posted through the dispatch delegate. RunCommand is enabled only when no run is
 * active and a drive is selected, so the selection setter and RunAsync both raise
 * CanExecuteChanged.
 */
using System.Collections.ObjectModel;

using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

public sealed class InspectViewModel : ObservableObject
{
    private readonly JobManager _jobs;
    /// <summary>
    /// Marshals updates back to the thread that owns the bound collections and properties, because
    /// the continuations after each await may run elsewhere.
    /// </summary>
    private readonly Action<Action> _dispatch;

    private DriveEvent? _selectedDrive;
    private int _spotCheck;
    private bool _readTail;
    private bool _isRunning;
    private string _reportText = "";
    private string _errorText = "";

    public InspectViewModel(JobManager jobs, Action<Action> dispatch)
    {
        _jobs = jobs;
        _dispatch = dispatch;
        RefreshDrivesCommand = new AsyncRelayCommand(RefreshDrivesAsync);
        RunCommand = new AsyncRelayCommand(RunAsync, () => !_isRunning && SelectedDrive is not null);
        // Starts listing drives as soon as the view model is built, without waiting for the
        // result.
        _ = RefreshDrivesAsync();
    }

    public ObservableCollection<DriveEvent> Drives { get; } = new();

    public BusyViewModel Busy { get; } = new();

    public AsyncRelayCommand RefreshDrivesCommand { get; }
    public AsyncRelayCommand RunCommand { get; }

    public DriveEvent? SelectedDrive
    {
        get => _selectedDrive;
        set
        {
            if (SetProperty(ref _selectedDrive, value))
            {
                RunCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public int SpotCheck
    {
        get => _spotCheck;
        set
        {
            // Negative input is stored as 0, so -3 becomes 0. The plan text is re-announced only
            // when the stored value actually changes.
            if (SetProperty(ref _spotCheck, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(InspectionPlanText));
            }
        }
    }

    public bool ReadTail
    {
        get => _readTail;
        set
        {
            if (SetProperty(ref _readTail, value))
            {
                OnPropertyChanged(nameof(InspectionPlanText));
            }
        }
    }

    /// <summary>Explains the exact areas that will be read for the selected inspection options.</summary>
    public string InspectionPlanText => BuildInspectionPlanText(SpotCheck, ReadTail);

    public static string BuildInspectionPlanText(int spotChecks, bool readTail)
    {
        // Clamped again because this static method can be called directly with any value.
        spotChecks = Math.Max(0, spotChecks);
        // For example, spotChecks = 3 gives "3 additional 128 KiB samples will be spaced evenly…".
        var spotCheckText = spotChecks switch
        {
            0 => "No additional samples are selected. This inspection will not check for data beyond the drive head.",
            1 => "One additional 128 KiB sample will be read near the middle of the drive. A non-zero result proves that data exists at that location, but a zero-filled sample does not prove the rest of the drive is blank.",
            _ => $"{spotChecks} additional 128 KiB samples will be spaced "
                 + "evenly across the drive. They can reveal non-zero data at the sampled locations, but even entirely zero-filled samples do not prove that unsampled areas are blank.",
        };
        var tailText = readTail
            ? "The final 1 MiB will also be read. This covers the disk-end area where backup GPT data may be stored and scans it for Windows dynamic-disk metadata. The report does not validate a backup GPT."
            : "The final 1 MiB will not be read. The backup-GPT area will not be covered, and Windows dynamic-disk metadata near the end will not be scanned.";
        return "ArchiveHive always reads the first 128 KiB. "
            + "This area contains the primary partition table and many common whole-drive filesystem signatures.\n\n"
            + spotCheckText + "\n\n" + tailText;
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set => SetProperty(ref _isRunning, value);
    }

    public string ReportText
    {
        get => _reportText;
        private set { if (SetProperty(ref _reportText, value)) OnPropertyChanged(nameof(HasReport)); }
    }

    public bool HasReport => _reportText.Length > 0;

    public string ErrorText
    {
        get => _errorText;
        private set { if (SetProperty(ref _errorText, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => _errorText.Length > 0;

    private async Task RefreshDrivesAsync()
    {
        var job = _jobs.StartQuery(new[] { "list-drives" });
        var found = new List<DriveEvent>();
        // Drains the whole event stream and keeps only DriveEvent items before waiting for the job
        // to finish.
        await foreach (var e in job.Events.ReadAllAsync().ConfigureAwait(false))
        {
            if (e is DriveEvent d)
            {
                found.Add(d);
            }
        }
        // The exit code is not checked here, so a failed listing just produces an empty drive
        // list.
        await job.Completion.ConfigureAwait(false);

        _dispatch(() =>
        {
            // Keeps the current drive number so a refresh reselects the same drive if it is still
            // listed. Otherwise it falls back to the first drive, or to null when none are found.
            var selected = SelectedDrive?.Number;
            Drives.Clear();
            foreach (var d in found)
            {
                Drives.Add(d);
            }
            SelectedDrive = Drives.FirstOrDefault(d => d.Number == selected) ?? Drives.FirstOrDefault();
        });
    }

    private async Task RunAsync()
    {
        // Copied once so that changing the selection mid-run cannot alter this inspection.
        var drive = SelectedDrive;
        if (drive is null)
        {
            return;
        }
        // Set before the first await so RunCommand turns disabled and a second click cannot start
        // a parallel run.
        IsRunning = true;
        Busy.Start("Inspecting drive…", "Reading the drive head, plus spot-check samples and the tail if requested.");
        RunCommand.RaiseCanExecuteChanged();
        try
        {
            // For example, drive 2 with SpotCheck 4 and ReadTail on gives "inspect --drive 2
            // --spot-check 4 --tail". With SpotCheck 0 the spot-check flag is left out.
            var args = new List<string> { "inspect", "--drive", drive.Number.ToString() };
            if (SpotCheck > 0)
            {
                args.Add("--spot-check");
                args.Add(SpotCheck.ToString());
            }
            if (ReadTail)
            {
                args.Add("--tail");
            }
            var job = _jobs.StartQuery(args);
            var reportPath = "";
            var errors = new List<string>();
            await foreach (var e in job.Events.ReadAllAsync().ConfigureAwait(false))
            {
                switch (e)
                {
                    case ResultEvent result when result.Cmd == "inspect":
                        // If several inspect results arrive, the last one wins. A missing or
                        // non-string "report" value leaves the path empty.
                        reportPath = result.Raw.TryGetProperty("report", out var p)
                            && p.ValueKind == System.Text.Json.JsonValueKind.String
                                ? p.GetString() ?? "" : "";
                        break;
                    case LogEvent { Level: "error" } log:
                        errors.Add(log.Message);
                        break;
                }
            }
            var exit = await job.Completion.ConfigureAwait(false);
            var report = "";
            var error = "";
            // A report is shown only when the exit code is 0, a path was given and the file
            // exists. Any other outcome builds an error from the collected error-level log
            // messages.
            if (exit == 0 && reportPath.Length > 0 && File.Exists(reportPath))
            {
                report = await File.ReadAllTextAsync(reportPath).ConfigureAwait(false);
            }
            else
            {
                var detail = string.Join("; ", errors);
                // Messages mentioning administrator privileges or "--porcelain" become elevation
                // guidance. Otherwise the error is a generic line plus the joined messages, or the
                // exit code when there were none.
                error = detail.Contains("administrator privileges required", StringComparison.OrdinalIgnoreCase)
                    || detail.Contains("--porcelain", StringComparison.OrdinalIgnoreCase)
                    ? "ArchiveHive needs administrator access to inspect a physical drive. Choose Restart as administrator in the sidebar, approve the prompt, and try again."
                    : "ArchiveHive could not inspect this drive."
                        + (detail.Length > 0 ? " " + detail : $" The command ended with code {exit}.");
            }
            _dispatch(() =>
            {
                // Both values are assigned together, so a new run replaces any earlier report or
                // error.
                ReportText = report;
                ErrorText = error;
            });
        }
        finally
        {
            // Runs even if reading the report throws, so the busy overlay is cleared and
            // RunCommand becomes available again.
            _dispatch(() =>
            {
                Busy.Stop();
                IsRunning = false;
                RunCommand.RaiseCanExecuteChanged();
            });
        }
    }
}
