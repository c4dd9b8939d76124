/*
 * Shows the persisted virtual-drive mount records as rows with commands, and keeps the AppSettings
 * mount list, its saved copy and the observable rows in step. Rows send their commands back to the
 * owning MountsViewModel, which either starts a CLI job through the injected callback or edits the
 * settings list. Every edit saves and then calls Reload, which rebuilds all rows. State text and
 * the open-folder command query the file system each time they are read.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using DriveArchiverGui.Core;
using Microsoft.Win32;

namespace DriveArchiverGui.ViewModels;

public sealed class MountRowViewModel : ObservableObject
{
    /// <summary>
    /// This back-reference lets each row command act on the owning list.
    /// </summary>
    private readonly MountsViewModel _mounts;

    public MountRowViewModel(MountRecord record, MountsViewModel mounts)
    {
        Record = record;
        _mounts = mounts;
        IndexFilesCommand = new RelayCommand(() => _mounts.StartIndexFiles(this));
        UnmountCommand = new RelayCommand(() => _mounts.StartUnmount(this));
        ForgetCommand = new RelayCommand(() => _mounts.Forget(this));
        // CanExecute checks directory existence each time it is evaluated.
        OpenMountPointCommand = new RelayCommand(OpenMountPoint, () => CanOpenMountPoint);
    }

    public MountRecord Record { get; }

    public RelayCommand IndexFilesCommand { get; }
    public RelayCommand UnmountCommand { get; }
    public RelayCommand ForgetCommand { get; }
    public RelayCommand OpenMountPointCommand { get; }

    /// <summary>
    /// Trimming the separator keeps a path such as "D:\Archives\Photos\" from yielding an empty
    /// name, so it gives "Photos".
    /// </summary>
    public string ArchiveName => Path.GetFileName(Record.ArchiveDir.TrimEnd(Path.DirectorySeparatorChar));

    public string VhdPath => Record.VhdPath;

    public string VirtualDiskPathText => "Temporary virtual-disk file: " + Record.VhdPath;

    public string MountedText => $"Opened {Record.MountedUtc:yyyy-MM-dd HH:mm} UTC";

    /// <summary>
    /// This hits the disk on every read and is not cached.
    /// </summary>
    public bool VhdFileExists => File.Exists(Record.VhdPath);

    public IReadOnlyList<string> MountPoints => Record.MountPoints;

    /// <summary>
    /// Only recorded mount points whose directory still exists are kept, and a new list is built on
    /// every read.
    /// </summary>
    public IReadOnlyList<string> PresentMountPoints =>
        Record.MountPoints.Where(Directory.Exists).ToList();

    public bool CanOpenMountPoint => PresentMountPoints.Count > 0;

    public string OpenMountPointText =>
        CanOpenMountPoint ? $"Open {PresentMountPoints[0]} in File Explorer" : "";

    public string StateText => DescribeState(VhdFileExists, Record.MountPoints, PresentMountPoints);

    /// <summary>
    /// Deliberately avoid claiming "Mounted" when there is no proof of it: the
    /// virtual-drive file or its drive letter can disappear without this application
    /// being asked to unmount it.
    /// </summary>
    public static string DescribeState(
        bool vhdFileExists,
        IReadOnlyList<string> mountPoints,
        IReadOnlyList<string> presentMountPoints)
    {
        // Checks run in order: a missing file wins, then no recorded letters, then none still
        // present. For example, file present, recorded ["E:\"], present [] gives the
        // missing-letter message.
        if (!vhdFileExists)
        {
            return "Virtual-drive file is no longer present (likely detached outside ArchiveHive) — Remove stale entry clears only this tracking record";
        }

        if (mountPoints.Count == 0)
        {
            return "Attached, but Windows had not assigned it a drive letter when ArchiveHive looked. Disk Management shows the disk; Close virtual drive still detaches it.";
        }

        if (presentMountPoints.Count == 0)
        {
            return $"Its drive letter ({string.Join(", ", mountPoints)}) is no longer there, so Windows may have detached the virtual drive. Close virtual drive tries to detach it; Remove stale entry only clears this record.";
        }

        return $"Mounted read-only at {string.Join(", ", presentMountPoints)}";
    }

    private void OpenMountPoint()
    {
        IReadOnlyList<string> present = PresentMountPoints;
        // The command can run after the drive letter has vanished, so the list is checked again
        // here.
        if (present.Count == 0) return;
        #pragma warning disable CA1416 // this screen's Windows drive-letter mounts are Windows-only already
        // Shell execution opens the first present directory in the default file manager.
        Process.Start(new ProcessStartInfo { FileName = present[0], UseShellExecute = true });
        #pragma warning restore CA1416
    }
}

public sealed class MountsViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    /// <summary>
    /// The callback takes a job title, the CLI arguments and an optional handler that receives the
    /// finished JobViewModel.
    /// </summary>
    private readonly Action<string, IReadOnlyList<string>, Action<JobViewModel>?> _startJob;

    public ObservableCollection<MountRowViewModel> Mounts { get; } = new();

    public MountsViewModel(AppSettings settings, Action<string, IReadOnlyList<string>, Action<JobViewModel>?> startJob)
    {
        _settings = settings;
        _startJob = startJob;
        // Rows exist as soon as the view model is constructed.
        Reload();
    }

    public bool HasMounts => Mounts.Count > 0;

    /// <summary>Rebuild rows from the persisted records (e.g. after app restart).</summary>
    public void Reload()
    {
        // Each rebuild replaces every row instance, so any earlier row object is detached from the
        // list after a change.
        Mounts.Clear();
        foreach (MountRecord record in _settings.Mounts)
        {
            Mounts.Add(new MountRowViewModel(record, this));
        }

        OnPropertyChanged(nameof(HasMounts));
    }

    /// <summary>Called when a `mount` job reports success (from the create wizard or "Mount archive" card).</summary>
    public void RegisterMount(MountedEvent mounted)
    {
        // This virtual-drive file is already tracked — ignore the duplicate.
        if (_settings.Mounts.Exists(m => m.VhdPath == mounted.VhdPath))
        {
            return;
        }

        // The mount points are copied into a new list, and the record time is taken now in UTC.
        _settings.Mounts.Add(new MountRecord
        {
            ArchiveDir = mounted.Archive,
            VhdPath = mounted.VhdPath,
            Device = mounted.Device,
            MountPoints = mounted.MountPoints.ToList(),
            MountedUtc = DateTime.UtcNow,
        });
        // The settings are saved before the rows are rebuilt, so the visible list matches what was
        // persisted.
        _settings.Save();
        Reload();
    }

    public void StartIndexFiles(MountRowViewModel row)
    {
        IReadOnlyList<string> present = row.PresentMountPoints;
        string root;
        // Exactly one present drive is used directly. Zero or several open a folder picker, and
        // cancelling it starts no job.
        if (present.Count == 1)
        {
            root = present[0];
        }
        else
        {
            OpenFolderDialog dialog = new()
            {
                Title = "Choose the read-only mounted drive whose files should be added to the archive's search index",
            };
            if (dialog.ShowDialog() != true) return;
            root = dialog.FolderName;
        }

        // This passes no finish handler, so indexing changes no tracking record.
        _startJob(
            $"Build file-search index — {row.ArchiveName}",
            new[] { "index-files", row.Record.ArchiveDir, root },
            null);
    }

    public void StartUnmount(MountRowViewModel row)
    {
        // The finish handler matches by VhdPath inside RemoveTracking, so it still works after a
        // Reload has replaced this row.
        _startJob(
            $"Unmount — {row.ArchiveName}",
            new[] { "unmount", row.Record.VhdPath },
            vm =>
            {
                // Remove the tracking entry only once the detach succeeded.
                if (vm.ExitCode == 0)
                {
                    RemoveTracking(row);
                }
            });
    }

    public void Forget(MountRowViewModel row)
    {
        string existence = row.VhdFileExists
            ? "The temporary virtual-drive file still exists. ArchiveHive cannot tell here " +
              "whether Windows has already detached it.\n\n"
            : "The temporary virtual-drive file is no longer present.\n\n";
        // The default button is No, so pressing Enter does not remove the entry.
        MessageBoxResult confirm = MessageBox.Show(
            existence +
            "Removing this entry only stops ArchiveHive from tracking it. It will not detach " +
            "a virtual drive or delete the archive. Use Close virtual drive instead unless " +
            "you already detached it outside ArchiveHive.\n\n" +
            "Remove the tracking entry?",
            "Remove stale entry?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;
        RemoveTracking(row);
    }

    private void RemoveTracking(MountRowViewModel row)
    {
        // Every record that shares this VhdPath is removed, which also clears any duplicates.
        _settings.Mounts.RemoveAll(m => m.VhdPath == row.Record.VhdPath);
        _settings.Save();
        Reload();
    }
}
