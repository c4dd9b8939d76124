/*
 * Runs an inspect command on a chosen drive and shows the report file that the command names. The
 * constructor starts a list-drives query without awaiting it, to fill Drives and pick a selection.
 * RunAsync builds arguments from the selected drive, the spot-check count and the tail option. It
 * collects the report path and error messages from the event stream and reads the report only
 * after a zero exit code. Report and error text are published together, so each run replaces both.
 * InspectionPlanText describes in words what the current options will read.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// Inspects a selected drive: reads its head, optional spot-check samples and,
/// if requested, its tail, then shows the report the command writes.
/// </summary>
public sealed class InspectViewModel : ObservableObject
{
    private readonly JobManager _jobs;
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
        RefreshDrivesCommand = new AsyncRelayCommand(() => RefreshDrivesAsync());
        // Enabled only when a drive is selected and no run is in progress. The SelectedDrive
        // setter re-raises this check.
        RunCommand = new AsyncRelayCommand(() => RunAsync(), () => !_isRunning && SelectedDrive is not null);
        // Not awaited, so an exception from this first load is not observed here.
        _ = RefreshDrivesAsync();
    }

    public ObservableCollection<DriveEvent> Drives { get; } = [];
    public BusyViewModel Busy { get; } = new();
    public AsyncRelayCommand RefreshDrivesCommand { get; }
    public AsyncRelayCommand RunCommand { get; }

    public DriveEvent? SelectedDrive
    {
        get => _selectedDrive;
        set { if (SetProperty(ref _selectedDrive, value)) RunCommand.RaiseCanExecuteChanged(); }
    }

    public int SpotCheck
    {
        get => _spotCheck;
        // A negative value is stored as 0 (for example, -3 becomes 0). The plan text is renotified
        // only when the stored value changes.
        set { if (SetProperty(ref _spotCheck, Math.Max(0, value))) OnPropertyChanged(nameof(InspectionPlanText)); }
    }

    public bool ReadTail
    {
        get => _readTail;
        set { if (SetProperty(ref _readTail, value)) OnPropertyChanged(nameof(InspectionPlanText)); }
    }

    public string InspectionPlanText => BuildInspectionPlanText(SpotCheck, ReadTail);

    /// <summary>
    /// Depends only on its arguments and clamps the count again, so a negative count reads as no
    /// samples. Joins a fixed head paragraph, a sample paragraph chosen by count (0, 1, or more)
    /// and a tail paragraph, separated by blank lines.
    /// </summary>
    public static string BuildInspectionPlanText(int spotChecks, bool readTail)
    {
        spotChecks = Math.Max(0, spotChecks);
        var samples = spotChecks switch
        {
            0 => "No additional samples are selected. This inspection will not check for data beyond the drive head.",
            1 => "One additional 128 KiB sample will be read near the middle of the drive. A non-zero result proves that data exists at that location, but a zero-filled sample does not prove the rest of the drive is blank.",
            _ => $"{spotChecks} additional 128 KiB samples will be spaced "
                + "evenly across the drive. They can reveal non-zero data at the sampled locations, but even entirely zero-filled samples do not prove that unsampled areas are blank.",
        };
        var tail = readTail
            ? "The final 1 MiB will also be read. This covers the disk-end area where backup GPT data may be stored and scans it for Windows dynamic-disk metadata. The report does not validate a backup GPT."
            : "The final 1 MiB will not be read. The backup-GPT area will not be covered, and Windows dynamic-disk metadata near the end will not be scanned.";
        return "ArchiveHive always reads the first 128 KiB. This area contains the "
            + "primary partition table and many common whole-drive filesystem signatures.\n\n"
            + samples + "\n\n" + tail;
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
        var job = _jobs.StartQuery(["list-drives"]);
        var found = new List<DriveEvent>();
        await foreach (var ev in job.Events.ReadAllAsync().ConfigureAwait(false))
        {
            if (ev is DriveEvent drive) found.Add(drive);
        }
        await job.Completion.ConfigureAwait(false);
        _dispatch(() =>
        {
            // Keeps the previous selection by drive number across refreshes. If that number is
            // gone or nothing was selected, the first drive is chosen, or null for an empty list.
            var selected = SelectedDrive?.Number;
            Drives.Clear();
            foreach (var d in found) Drives.Add(d);
            SelectedDrive = Drives.FirstOrDefault(d => d.Number == selected) ?? Drives.FirstOrDefault();
        });
    }

    private async Task RunAsync()
    {
        // Captured once, so changing the selection during a run does not change the drive being
        // inspected.
        var drive = SelectedDrive;
        if (drive is null) return;
        IsRunning = true;
        Busy.Start("Inspecting drive…", "Reading the drive head, plus spot-check samples and the tail if requested.");
        RunCommand.RaiseCanExecuteChanged();
        try
        {
            var args = new List<string> { "inspect", "--drive", drive.Number.ToString() };
            // For example, drive 1 with SpotCheck 4 and ReadTail true gives inspect --drive 1
            // --spot-check 4 --tail. A count of 0 leaves out the spot-check flag.
            if (SpotCheck > 0) { args.Add("--spot-check"); args.Add(SpotCheck.ToString()); }
            if (ReadTail) args.Add("--tail");
            var job = _jobs.StartQuery(args);

            string reportPath = "";
            var errors = new List<string>();
            await foreach (var ev in job.Events.ReadAllAsync().ConfigureAwait(false))
            {
                switch (ev)
                {
                    case ResultEvent { Cmd: "inspect" } result:
                        // A missing or non-string report property leaves the path empty, which
                        // later counts as failure. If several inspect results arrive, the last one
                        // wins.
                        reportPath = result.Raw.TryGetProperty("report", out var rp)
                            && rp.ValueKind == System.Text.Json.JsonValueKind.String
                            ? rp.GetString() ?? "" : "";
                        break;
                    case LogEvent { Level: "error" } log:
                        errors.Add(log.Message);
                        break;
                }
            }
            var code = await job.Completion.ConfigureAwait(false);

            string report = "";
            string error = "";
            // The report is read only when the exit code is 0, a path was reported and the file
            // exists. Every other case goes to the error branch.
            if (code == 0 && reportPath.Length > 0 && File.Exists(reportPath))
            {
                report = await File.ReadAllTextAsync(reportPath).ConfigureAwait(false);
            }
            else
            {
                var joined = string.Join("; ", errors);
                // A match on either phrase anywhere in the joined errors, ignoring case, selects
                // the administrator message. Otherwise the generic message gets the errors, or the
                // exit code when there are none. For example, code 0 with no report path ends with
                // "The command ended with code 0."
                error = joined.Contains("administrator privileges required", StringComparison.OrdinalIgnoreCase)
                    || joined.Contains("--porcelain", StringComparison.OrdinalIgnoreCase)
                    ? "ArchiveHive needs administrator access to inspect a physical drive. Close this copy, reopen ArchiveHive from the Start menu, approve the administrator prompt, and try again."
                    : "ArchiveHive could not inspect this drive."
                    + (joined.Length > 0 ? " " + joined : $" The command ended with code {code}.");
            }

            // Both values are set on every completed run, which clears whichever one does not
            // apply this time.
            _dispatch(() =>
            {
                ReportText = report;
                ErrorText = error;
            });
        }
        finally
        {
            // Runs even when starting the job or reading the report throws. There is no catch, so
            // the exception then reaches the caller.
            _dispatch(() =>
            {
                Busy.Stop();
                IsRunning = false;
                RunCommand.RaiseCanExecuteChanged();
            });
        }
    }
}
