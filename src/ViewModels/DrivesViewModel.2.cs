/*
 * Lists physical drives from a "list-drives" query and wraps each one in a row with display text
 * and an archive command. DrivesViewModel.RefreshAsync collects DriveEvents and error-level log
 * messages, waits for the exit code, and then replaces the Drives collection and error text in one
 * dispatched step. HasDrives, ShowEmptyState and DriveStatusText have no backing fields. Every
 * path that changes the collection or the refreshing flag therefore raises their notifications
 * explicitly. Opening the drive chooser starts a refresh only when the list is empty and no
 * refresh is running.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>One physical drive, formatted for display in the results grid.</summary>
public sealed class DriveRowViewModel : ObservableObject
{
    public DriveRowViewModel(DriveEvent drive, Action<DriveRowViewModel> onArchive)
    {
        Drive = drive;
        // The row passes itself to the owner's callback, so the owner knows which drive was
        // chosen. The enabled state is read from the drive event captured here, so an unresponsive
        // drive's command stays disabled.
        ArchiveCommand = new RelayCommand(() => onArchive(this), () => !drive.Unresponsive);
    }

    public DriveEvent Drive { get; }
    public RelayCommand ArchiveCommand { get; }

    public int Number => Drive.Number;
    /// <summary>
    /// A blank or whitespace model or serial falls back to placeholder text; Bus is shown as given.
    /// </summary>
    public string Model => string.IsNullOrWhiteSpace(Drive.Model) ? "(unknown model)" : Drive.Model;
    public string Serial => string.IsNullOrWhiteSpace(Drive.Serial) ? "(no serial)" : Drive.Serial;
    public string Bus => Drive.Bus;
    public string SizeText => ByteFormat.Human(Drive.SizeBytes);
    public bool IsSystemDrive => Drive.IsSystemDrive;
    public bool IsRemovable => Drive.Removable;
    /// <summary>
    /// True when the drive did not answer a read of its first block.
    /// </summary>
    public bool IsUnresponsive => Drive.Unresponsive;
    /// <summary>
    /// Empty for a responsive drive, so the binding has nothing to display.
    /// </summary>
    public string UnresponsiveText => IsUnresponsive ? DescribeUnresponsiveDrive() : "";

    /// <summary>
    /// What to say about a drive that would not answer.
    /// </summary>
    public static string DescribeUnresponsiveDrive() =>
        "This drive did not answer when ArchiveHive asked it for its first block, "
        + "so nothing else shown for it here is reliable. Disconnect it and connect "
        + "it again, straight to the computer rather than through a hub if you can. "
        + "If it still does not answer, the drive itself may be failing, and reading "
        + "a failing drive is work for specialist recovery tools rather than this one.";

    public IReadOnlyList<string> Notes => Drive.Notes;
    /// <summary>
    /// Notes and RetentionAdvice are read directly without a null check, so the event must supply
    /// non-null values.
    /// </summary>
    public bool HasNotes => Drive.Notes.Count > 0;

    public string RetentionAdvice => Drive.RetentionAdvice;
    public bool HasRetentionAdvice => Drive.RetentionAdvice.Length > 0;
}

public sealed class DrivesViewModel : ObservableObject
{
    private readonly JobManager _jobs;
    private readonly Action<Action> _dispatch;
    private readonly Action<DriveRowViewModel> _onArchiveRequested;
    private readonly Action _onInspectRequested;
    private readonly Action _onTroubleshootRequested;
    private bool _isRefreshing;
    private bool _isDriveChooserOpen;
    private string _errorText = "";

    public DrivesViewModel(
        JobManager jobs,
        Action<Action> dispatch,
        Action<DriveRowViewModel> onArchiveRequested,
        Action onInspectRequested,
        Action onTroubleshootRequested)
    {
        _jobs = jobs;
        _dispatch = dispatch;
        _onArchiveRequested = onArchiveRequested;
        _onInspectRequested = onInspectRequested;
        _onTroubleshootRequested = onTroubleshootRequested;
        // Disabled while a refresh runs; the IsRefreshing setter re-raises CanExecuteChanged.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !_isRefreshing);
        ToggleDriveChooserCommand = new RelayCommand(ToggleDriveChooser);
        InspectDriveCommand = new RelayCommand(_onInspectRequested);
        TroubleshootCommand = new RelayCommand(_onTroubleshootRequested);
    }

    public ObservableCollection<DriveRowViewModel> Drives { get; } = [];
    public BusyViewModel Busy { get; } = new();
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand ToggleDriveChooserCommand { get; }
    public RelayCommand InspectDriveCommand { get; }
    public RelayCommand TroubleshootCommand { get; }

    public bool IsDriveChooserOpen
    {
        get => _isDriveChooserOpen;
        private set
        {
            // Button text and icon are derived from this flag, so they are notified only when
            // SetProperty reports a change.
            if (SetProperty(ref _isDriveChooserOpen, value))
            {
                OnPropertyChanged(nameof(ChooserButtonText));
                OnPropertyChanged(nameof(ChooserButtonIcon));
            }
        }
    }

    public string ChooserButtonText => IsDriveChooserOpen ? "Hide drives" : "Choose a drive";
    public string ChooserButtonIcon => IsDriveChooserOpen ? "\uE70E" : "\uE70D";
    public bool HasDrives => Drives.Count > 0;
    /// <summary>
    /// Hidden during a refresh, so the empty state does not appear before the query has finished.
    /// </summary>
    public bool ShowEmptyState => !IsRefreshing && Drives.Count == 0;
    /// <summary>
    /// For example, a count of 0 gives "No drives found", 1 gives "1 drive found" and 3 gives "3
    /// drives found". While refreshing, the count is ignored.
    /// </summary>
    public string DriveStatusText => IsRefreshing
        ? "Looking for connected drives…"
        : Drives.Count switch
        {
            0 => "No drives found",
            1 => "1 drive found",
            var count => $"{count} drives found"
        };

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set
        {
            if (SetProperty(ref _isRefreshing, value))
            {
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(DriveStatusText));
                RefreshCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ErrorText
    {
        get => _errorText;
        private set { if (SetProperty(ref _errorText, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => _errorText.Length > 0;

    public async Task RefreshAsync()
    {
        IsRefreshing = true;
        // Clears any message from the previous refresh while the new one runs.
        ErrorText = "";
        Busy.Start("Looking for connected drives…", "A drive that is slow to respond may take about 15 seconds to appear.");
        try
        {
            var job = _jobs.StartQuery(["list-drives"]);
            var found = new List<DriveEvent>();
            var errors = new List<string>();
            // Only error-level log messages are kept; other event kinds are ignored.
            await foreach (var ev in job.Events.ReadAllAsync().ConfigureAwait(false))
            {
                if (ev is DriveEvent drive) found.Add(drive);
                else if (ev is LogEvent { Level: "error" } log) errors.Add(log.Message);
            }
            var code = await job.Completion.ConfigureAwait(false);

            _dispatch(() =>
            {
                Drives.Clear();
                foreach (var d in found) Drives.Add(new DriveRowViewModel(d, _onArchiveRequested));
                // A non-zero exit code keeps the drives found so far and appends the error
                // messages. For example, errors "a" and "b" end the text with "a; b". With exit
                // code 0, collected errors are dropped.
                ErrorText = code == 0 ? "" :
                    "ArchiveHive could not finish reading the connected drives. " + string.Join("; ", errors);
                OnPropertyChanged(nameof(HasDrives));
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(DriveStatusText));
            });
        }
        catch (Exception ex)
        {
            // The earlier Drives list is left untouched here; only the error text and derived
            // properties change.
            _dispatch(() =>
            {
                ErrorText = "ArchiveHive could not read the connected drives. " + ex.Message;
                OnPropertyChanged(nameof(HasDrives));
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(DriveStatusText));
            });
        }
        finally
        {
            // Runs in every case. Setting IsRefreshing to false also renotifies ShowEmptyState and
            // DriveStatusText and re-enables RefreshCommand.
            _dispatch(() =>
            {
                Busy.Stop();
                IsRefreshing = false;
            });
        }
    }

    private void ToggleDriveChooser()
    {
        IsDriveChooserOpen = !IsDriveChooserOpen;
        // The refresh is not awaited. Job failures are caught inside RefreshAsync and shown as
        // ErrorText.
        if (IsDriveChooserOpen && !IsRefreshing && Drives.Count == 0)
            _ = RefreshAsync();
    }
}
