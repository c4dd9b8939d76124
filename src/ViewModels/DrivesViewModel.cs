/*
 * Lists physical drives for the landing page. It runs the list-drives query and gathers drive
 * events and error-level log messages off the UI thread. It then replaces the bound collection and
 * error text in one dispatched step. The refreshing flag disables the refresh command and drives
 * the status text and empty state, and the busy indicator brackets every refresh. Archive, inspect
 * and troubleshoot actions are forwarded to callbacks supplied by the owner, and opening the
 * chooser on an empty list triggers a refresh.
 */
using System.Collections.ObjectModel;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>The app's landing page. Asks for the connected drives as soon as it opens, so the
/// first thing a user sees is their own drives, not a list of actions to take first.</summary>
public sealed class DrivesViewModel : ObservableObject
{
    private readonly JobManager _jobs;
    private readonly Action<Action> _dispatch;
    private readonly Action<DriveRowViewModel> _onArchiveRequested;
    private readonly Action _onInspectRequested;
    private readonly Action _onTroubleshootRequested;
    private bool _isRefreshing;

    public LicenseViewModel Licence { get; init; }

    /// <summary>
    /// Starts open, so the chooser list is visible before any toggle.
    /// </summary>
    private bool _isDriveChooserOpen = true;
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
        // Disabled while a refresh runs; the IsRefreshing setter re-raises can-execute each time
        // the flag changes.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsRefreshing);
        ToggleDriveChooserCommand = new RelayCommand(ToggleDriveChooser);
        InspectDriveCommand = new RelayCommand(_onInspectRequested);
        TroubleshootCommand = new RelayCommand(_onTroubleshootRequested);
    }

    public ObservableCollection<DriveRowViewModel> Drives { get; } = new();

    public BusyViewModel Busy { get; } = new();

    /// <summary>Opens or closes the chooser list below the landing page.</summary>
    public RelayCommand ToggleDriveChooserCommand { get; }

    public RelayCommand InspectDriveCommand { get; }

    public RelayCommand TroubleshootCommand { get; }

    public bool IsDriveChooserOpen
    {
        get => _isDriveChooserOpen;
        private set
        {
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
    /// Hidden while refreshing so "no drives" is never shown in the middle of a search.
    /// </summary>
    public bool ShowEmptyState => !IsRefreshing && Drives.Count == 0;

    public string DriveStatusText
    {
        get
        {
            if (IsRefreshing)
            {
                return "Looking for connected drives…";
            }

            // Example: 0 gives "No drives found", 1 gives "1 drive found", 3 gives "3 drives
            // found".
            return Drives.Count switch
            {
                0 => "No drives found",
                1 => "1 drive found",
                _ => $"{Drives.Count} drives found",
            };
        }
    }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set
        {
            // Dependents are notified only on an actual change, so setting the same value twice
            // raises nothing.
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
        private set
        {
            if (SetProperty(ref _errorText, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => _errorText.Length > 0;

    public AsyncRelayCommand RefreshCommand { get; }

    public async Task RefreshAsync()
    {
        // Set before any await, so a second invocation through the command is blocked as soon as
        // this one starts.
        IsRefreshing = true;
        ErrorText = "";
        // Windows can wait several seconds for an unresponsive physical drive; say so up front
        // rather than showing a button-like pause with no context.
        Busy.Start("Looking for connected drives…", "A drive that is slow to respond may take about 15 seconds to appear.");

        try
        {
            var job = _jobs.StartQuery(["list-drives"]);
            var found = new List<DriveEvent>();
            var errors = new List<string>();
            // ConfigureAwait(false) lets this loop resume off the UI thread, so Drives and
            // ErrorText are only changed inside _dispatch below.
            await foreach (var evt in job.Events.ReadAllAsync().ConfigureAwait(false))
            {
                switch (evt)
                {
                    case DriveEvent drive:
                        found.Add(drive);
                        break;
                    // Only log events whose level is exactly "error" are kept for the message;
                    // other levels are ignored.
                    case LogEvent { Level: "error" } log:
                        errors.Add(log.Message);
                        break;
                }
            }

            // The exit code, not the collected errors, decides whether an error is shown: a zero
            // code clears it even if error logs arrived.
            var code = await job.Completion.ConfigureAwait(false);

            _dispatch(() =>
            {
                // Rows are replaced even on a non-zero exit, so drives found before a failure are
                // listed alongside the error. Example: code 1 with errors "A" and "B" ends the
                // message with "A; B".
                Drives.Clear();
                foreach (var drive in found)
                {
                    Drives.Add(new DriveRowViewModel(drive, _onArchiveRequested));
                }

                ErrorText = code == 0
                    ? ""
                    : "ArchiveHive could not finish reading the connected drives. " + string.Join("; ", errors);
                OnPropertyChanged(nameof(HasDrives));
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(DriveStatusText));
            });
        }
        catch (Exception ex)
        {
            // When the query throws, the previous drive list stays in place and the exception
            // message is shown instead.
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
            // Runs on success and failure alike, so the indicator always stops and the refresh
            // command re-enables.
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
        // Refreshes only when this toggle just opened the list, no refresh is running and the list
        // is empty; closing, or reopening a populated list, only flips the flag.
        if (IsDriveChooserOpen && !IsRefreshing && Drives.Count == 0)
        {
            // The task is discarded; RefreshAsync reports query failures through ErrorText itself.
            _ = RefreshAsync();
        }
    }
}
