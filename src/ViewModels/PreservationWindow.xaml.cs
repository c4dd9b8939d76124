using System.Collections.ObjectModel;
using System.Windows;
using DriveArchiverGui.Core;
using Microsoft.Win32;

namespace DriveArchiverGui.ViewModels;

/// <summary>A copy in the preservation record, with its recorded check as shown.</summary>
public sealed record PreservationCopyRow(PreservationCopy Copy, string Check);

/// <summary>What the preservation window shows and edits: the record itself, the capture text and
/// the copies with their checks.</summary>
public sealed class PreservationViewModel
{
    public PreservationViewModel(PreservationRecord record, string captureText, string archiveDir)
    {
        Record = record;
        CaptureText = captureText;
        ArchiveDir = archiveDir;
        ShowCopies();
    }

    public PreservationRecord Record { get; }
    public string CaptureText { get; }
    public string ArchiveDir { get; }
    public ObservableCollection<PreservationCopyRow> Copies { get; } = [];

    public void AddCopy(string folder)
    {
        Record.RememberCopies([folder], Environment.MachineName);
        ShowCopies();
    }

    private void ShowCopies()
    {
        Copies.Clear();
        foreach (var copy in Record.Copies)
        {
            Copies.Add(new PreservationCopyRow(copy, PreservationRecord.DescribeCheck(copy)));
        }
    }
}

/// <summary>
/// One archive's preservation record: what was captured, where its copies are and how each last
/// checked, and the notes someone needs to recover it. Saved on this machine; exported as JSON.
/// </summary>
public partial class PreservationWindow : Window
{
    private readonly PreservationViewModel _model;

    public PreservationWindow(PreservationRecord record, string captureText, string archiveDir)
    {
        InitializeComponent();
        DataContext = _model = new PreservationViewModel(record, captureText, archiveDir);
    }

    private void OnAddCopy(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose the folder of another copy of this archive" };
        if (dialog.ShowDialog(this) == true)
        {
            _model.AddCopy(dialog.FolderName);
        }
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        // Offered beside the archive, so the record can travel with it.
        var dialog = new SaveFileDialog
        {
            Title = "Export preservation record",
            InitialDirectory = _model.ArchiveDir,
            FileName = "preservation-record.json",
            Filter = "Preservation record (*.json)|*.json|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) == true)
        {
            Attempt("Could not export the preservation record: ", () => File.WriteAllText(dialog.FileName, _model.Record.ToJson()));
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (Attempt("Could not save the preservation record: ", () => _model.Record.Save(PreservationRecord.LocalPath(_model.Record.ArchiveId))))
        {
            DialogResult = true;
        }
    }

    private bool Attempt(string failure, Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, failure + ex.Message, "Preservation record", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}
