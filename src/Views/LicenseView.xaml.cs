using System.Windows.Controls;

namespace DriveArchiverGui.Views;

public partial class LicenseView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the view has no logic here.
    /// </summary>
    public LicenseView()
    {
        InitializeComponent();
    }
}
