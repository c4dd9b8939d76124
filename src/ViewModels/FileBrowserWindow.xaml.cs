using System.Collections.ObjectModel;
using System.Windows;
using DriveArchiverGui.Core;
using Microsoft.Win32;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// An archive's catalogued files, listed by the engine's search and filtered by its query; the
/// selected ones are extracted to a folder the user picks. Both run as queries, beside any heavy
/// job.
/// </summary>
public partial class FileBrowserWindow : Window
{
    private readonly string _archiveDir;
    private readonly JobManager _jobs;

    public FileBrowserWindow(string archiveDir, string title)
    {
        _archiveDir = archiveDir;
        // The job slot of the running main window's view model (MainViewModel.Jobs).
        _jobs = ((MainViewModel)Application.Current.MainWindow.DataContext).Jobs;
        InitializeComponent();
        Title = "Extract files — " + title;
        DataContext = this;
        _ = ListAsync();
    }

    /// <summary>Text the listed paths must contain; an empty query lists every file.</summary>
    public string Query { get; set; } = "";
    public ObservableCollection<FileEvent> Files { get; } = [];
    /// <summary>What the last listing or extraction reported: its error lines, then its outcome.</summary>
    public ObservableCollection<string> Report { get; } = [];

    private async Task ListAsync()
    {
        Report.Clear();
        var found = new List<FileEvent>();
        int? code = await RunAsync(["search", "--root", _archiveDir, "--query", Query.Trim()], found);
        // Filled at the end, so a listing that overtakes another does not mix with it.
        Files.Clear();
        foreach (var file in found)
        {
            Files.Add(file);
        }
        if (code is not null)
        {
            Report.Add(code == 0
                ? $"{found.Count} file{(found.Count == 1 ? "" : "s")}."
                : $"The list could not be read (exit code {code}).");
        }
    }

    private void OnFilter(object sender, RoutedEventArgs e) => _ = ListAsync();

    private async void OnExtract(object sender, RoutedEventArgs e)
    {
        var paths = FileList.SelectedItems.Cast<FileEvent>().Select(f => f.Path).ToList();
        if (paths.Count == 0)
        {
            return;
        }
        var dialog = new OpenFolderDialog { Title = "Choose the folder to extract the selected files to" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        Report.Clear();
        int? code = await RunAsync(["extract-files", _archiveDir, dialog.FolderName, .. paths], null);
        if (code is not null)
        {
            Report.Add(code == 0
                ? $"Done: {paths.Count} file{(paths.Count == 1 ? "" : "s")} extracted to {dialog.FolderName}."
                : $"Extraction failed (exit code {code}).");
        }
    }

    /// <summary>
    /// Runs one engine query; its error lines go to <see cref="Report"/> and its file events to
    /// <paramref name="files"/>. Null when the engine could not be started.
    /// </summary>
    private async Task<int?> RunAsync(IReadOnlyList<string> arguments, List<FileEvent>? files)
    {
        try
        {
            var job = _jobs.StartQuery(arguments);
            // No ConfigureAwait(false): the loop stays on the UI thread, which owns the lists.
            await foreach (var ev in job.Events.ReadAllAsync())
            {
                switch (ev)
                {
                    case FileEvent file:
                        files?.Add(file);
                        break;
                    case LogEvent { Level: "error" } error:
                        Report.Add(error.Message);
                        break;
                    case ProblemEvent problem:
                        Report.Add(problem.Detail.Length > 0 ? problem.Title + ": " + problem.Detail : problem.Title);
                        break;
                    case StderrEvent stderr:
                        Report.Add(stderr.Line);
                        break;
                }
            }
            return await job.Completion;
        }
        catch (Exception ex)
        {
            Report.Add(ex.Message);
            return null;
        }
    }
}
