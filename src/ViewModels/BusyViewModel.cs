using System.Windows.Threading;

namespace DriveArchiverGui.ViewModels;

/// <summary>Drives the busy indicator: elapsed seconds and the best honest phase label CLI events
/// supply. If the command reports nothing, it keeps the calm copy supplied by the screen.</summary>
public sealed class BusyViewModel : DriveArchiverGui.Core.ObservableObject
{
    /// <summary>
    /// The timer carries no count. Each tick only asks the view to re-read ElapsedText, which is
    /// worked out again from _startedUtc, so late or skipped ticks never make the readout drift.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private DateTime _startedUtc;
    private bool _isActive;
    private string _label = "";
    private string _detail = "";

    public BusyViewModel()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => OnPropertyChanged(nameof(ElapsedText));
    }

    public bool IsActive
    {
        get => _isActive;
        private set => SetProperty(ref _isActive, value);
    }

    public string Label
    {
        get => _label;
        private set => SetProperty(ref _label, value);
    }

    public string Detail
    {
        get => _detail;
        private set
        {
            if (SetProperty(ref _detail, value))
            {
                OnPropertyChanged(nameof(HasDetail));
            }
        }
    }

    public bool HasDetail => _detail.Length > 0;

    /// <summary>Reported seconds, or "" until a little time has passed - hiding the readout
    /// during the first second is what keeps it from flickering "0s".</summary>
    public string ElapsedText
    {
        get
        {
            if (!IsActive)
            {
                return "";
            }

            // The cast truncates, so 1.9 seconds shows "1s". A value below one second gives "".
            var seconds = (int)(DateTime.UtcNow - _startedUtc).TotalSeconds;
            return seconds < 1 ? "" : $"{seconds}s";
        }
    }

    public void Start(string label, string detail = "")
    {
        _startedUtc = DateTime.UtcNow;
        Label = label;
        Detail = detail;
        IsActive = true;
        // Raised at once so a readout left over from an earlier run clears before the first tick,
        // even when Start is called while already active.
        OnPropertyChanged(nameof(ElapsedText));
        _timer.Start();
    }

    /// <summary>Update only the detail while keeping the elapsed timer.</summary>
    public void Update(string detail)
    {
        Detail = detail;
    }

    public void Stop()
    {
        _timer.Stop();
        // Once inactive, ElapsedText returns "", so the raise below clears the last seconds shown.
        IsActive = false;
        OnPropertyChanged(nameof(ElapsedText));
    }
}
