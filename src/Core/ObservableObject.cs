/*
 * Base for objects that raise INotifyPropertyChanged; SetProperty assigns a backing field and
 * notifies under the caller's property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DriveArchiverGui.Core;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected bool SetProperty<T>(
        ref T field,
        T value,
        [CallerMemberName] string? name = null)
    {
        // Equal values return false without raising PropertyChanged, so bindings see no redundant
        // update.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
