using System.ComponentModel;
using System.Windows;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>The main window: the sections on the left, the chosen one, the wizard or the job beside them.</summary>
public partial class MainWindow : Window
{
    private HelpWindow? _help;

    public MainWindow(CliRunner cli, AppSettings settings)
    {
        InitializeComponent();
        // BeginInvoke queues in order, so job events reach the view model in the order they came.
        var model = new MainViewModel(cli, settings, action => Dispatcher.BeginInvoke(action));
        model.HelpRequested += (_, _) => ShowHelp();
        DataContext = model;
        Closed += (_, _) => _help?.Close();
    }

    private void ShowHelp()
    {
        if (_help is null)
        {
            _help = new HelpWindow();
            _help.Closed += (_, _) => _help = null;
            _help.Show();
        }
        else
        {
            _help.Activate();
        }
    }

    /// <summary>
    /// The gate App's close request uses too: a running job or query, or a wizard in progress, is
    /// never cut off, and an open dialog gets the focus instead. The program's own shutdown for
    /// the administrator restart is not gated: WPF closes the window then whatever the answer.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (ElevationHelper.Restarting)
        {
            return;
        }
        var model = (MainViewModel)DataContext;
        var dialogs = Application.Current.Windows.OfType<Window>()
            .Where(w => w != this && w is not HelpWindow && w.IsVisible).ToList();
        bool jobBusy = model.Jobs.IsBusy || model.Jobs.HasActiveQueries;
        if (CloseRequestPolicy.ShouldClose(jobBusy, model.HasWizardInProgress, dialogs.Count, IsEnabled))
        {
            return;
        }

        e.Cancel = true;
        if (dialogs.Count > 0)
        {
            dialogs[^1].Activate();
            return;
        }

        MessageBox.Show(this,
            jobBusy
                ? "A job is still running. Wait for it to finish, or cancel it, before closing ArchiveHive."
                : "An archive is being set up. Cancel the setup before closing ArchiveHive.",
            "ArchiveHive", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
