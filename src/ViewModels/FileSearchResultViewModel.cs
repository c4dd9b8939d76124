/*
 * Turns one catalogue match into a read-only row for a search results list, with commands to copy
 * the file's path and to browse its archive. The constructor copies every field from the match
 * once, so later changes to the source event do not reach the row. Browsing opens a modal file
 * browser on the first replica folder that still holds a manifest, then runs the optional callback
 * once that window closes. The text properties compute display strings from the copied fields each
 * time they are read.
 */
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>Bindable result from verified catalogue matches across all reachable archive cards.</summary>
public sealed class FileSearchResultViewModel
{
    public FileSearchResultViewModel(FileEvent match, Action? onArchiveBrowsed = null)
    {
        ArchiveId = match.ArchiveId;
        Archive = match.Archive;
        ArchiveLabel = match.ArchiveLabel;
        Path = match.Path;
        Sha256 = match.Sha256;
        State = match.State;
        Size = match.Size;
        Partial = match.Partial;
        // A match with no replicas listed still gets one path, the archive folder itself, so
        // ReplicaCount is at least 1 and browsing has a folder to try.
        ReplicaPaths = match.Replicas.Count > 0
            ? match.Replicas.ToArray()
            : new[] { match.Archive };
        CopyPathCommand = new RelayCommand(() =>
        {
            // A clipboard held by another process throws ExternalException; the copy is then
            // dropped without telling the user.
            try { System.Windows.Clipboard.SetText(Path); }
            catch (System.Runtime.InteropServices.ExternalException) { }
        });
        BrowseArchiveCommand = new RelayCommand(() =>
        {
            // A replica counts as usable only if its folder exists and still contains
            // manifest.toml, so an unplugged drive or an emptied folder is skipped in favour of
            // the next copy.
            var archiveDir = ReplicaPaths.FirstOrDefault(replica =>
                Directory.Exists(replica) && File.Exists(System.IO.Path.Combine(replica, "manifest.toml")));
            if (archiveDir == null)
            {
                System.Windows.MessageBox.Show(
                    "None of this archive's folders are currently accessible. Reconnect the drive and try again.",
                    "ArchiveHive",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }
            var browser = new FileBrowserWindow(archiveDir, ArchiveName)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };
            browser.ShowDialog();
            // Runs only after ShowDialog returns, that is after the browser window has closed.
            onArchiveBrowsed?.Invoke();
        });
    }

    public string ArchiveId { get; }
    public string Archive { get; }
    public string ArchiveLabel { get; }
    public string Path { get; }
    public string Sha256 { get; }
    public bool HasSha256 => Sha256.Length > 0;
    public string State { get; }
    public ulong? Size { get; }
    public bool Partial { get; }
    public IReadOnlyList<string> ReplicaPaths { get; }
    public RelayCommand CopyPathCommand { get; }
    public RelayCommand BrowseArchiveCommand { get; }
    public int ReplicaCount => ReplicaPaths.Count;
    /// <summary>
    /// Falls back to the archive folder's own name; the trailing separator is trimmed first because
    /// GetFileName of "D:\arc\disk1\" is empty, while "D:\arc\disk1" gives "disk1".
    /// </summary>
    public string ArchiveName
        => ArchiveLabel.Length > 0
            ? ArchiveLabel
            : System.IO.Path.GetFileName(Archive.TrimEnd(System.IO.Path.DirectorySeparatorChar));
    public string SearchDetailText
    {
        get
        {
            var size = Size is { } bytes ? ByteFormat.Human(bytes) + " · " : "";
            var condition = State.Length > 0 && State != "intact"
                ? $"Condition: {State} · "
                : "";
            // Example: Size 2048, State "intact", one replica, Partial false gives "2 KB · 1
            // archive copy · File list complete"-style text, with the size as ByteFormat.Human
            // writes it and no condition part.
            return $"{size}{condition}{ReplicaCount} archive cop{(ReplicaCount == 1 ? "y" : "ies")}"
                + (Partial ? " · File list incomplete; some files could not be catalogued" : " · File list complete");
        }
    }
    public string ReplicaPathsText => string.Join(Environment.NewLine, ReplicaPaths);
}
