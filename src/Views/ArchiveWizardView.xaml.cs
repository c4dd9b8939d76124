using System.Windows.Controls;

namespace DriveArchiverGui.Views;

public partial class ArchiveWizardView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the view has no logic here.
    /// </summary>
    public ArchiveWizardView()
    {
        InitializeComponent();
    }
}
