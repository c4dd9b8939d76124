using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>One row of the in-app flow tracker: a named step with its current state.</summary>
public sealed class PhaseStepViewModel : ObservableObject
{
    private PhaseState _state;

    public string Name { get; init; } = "";

    public PhaseState State
    {
        get => _state;
        set
        {
            // IsActive and IsDone derive from State, so they are notified only when State actually
            // changes.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(IsDone));
            }
        }
    }

    public bool IsActive => _state == PhaseState.Active;
    public bool IsDone => _state == PhaseState.Done;
}
