/*
 * Code-behind for the library view: a remove button's click hands its bound folder path to the
 * view model, doing nothing unless both bindings have the expected types.
 */
using System.Windows;
using System.Windows.Controls;
using DriveArchiverGui.ViewModels;

namespace DriveArchiverGui.Views;

public partial class LibraryView : UserControl
{
    public LibraryView()
    {
        InitializeComponent();
    }

    private void OnRemoveRoot(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.DataContext is string path && DataContext is LibraryViewModel model)
        {
            model.RemoveRoot(path);
        }
    }
}
