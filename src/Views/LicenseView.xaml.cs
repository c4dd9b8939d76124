using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DriveArchiverGui.Views;

public partial class LicenseView : UserControl
{
    /// <summary>
    /// Code-behind loads the XAML and opens the release notes link.
    /// </summary>
    public LicenseView()
    {
        InitializeComponent();
    }

    /// <summary>A Hyperlink outside a navigation host opens nothing itself: the shell opens
    /// the release notes in the default browser.</summary>
    private void OnReleaseNotesRequested(object sender, RequestNavigateEventArgs e)
    {
        e.Handled = true;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // No browser could be started: the address is named instead of failing silently.
            System.Windows.MessageBox.Show(
                $"ArchiveHive could not open your web browser ({ex.Message}). The release notes are at:\n\n{e.Uri.AbsoluteUri}",
                "Release notes", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }
}
