/*
 * Lists the archives this GUI mounted, keeping them in the settings' mount list so they survive a
 * restart, and starts index-files and unmount jobs through a callback supplied by its owner. Each
 * row sends its commands back to MountsViewModel, which changes the settings list, saves it and
 * then rebuilds every row from that list. Records are matched by VhdPath, so registering the same
 * path twice is ignored and removing it drops every record with that path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using DriveArchiverGui.Core;
using Microsoft.Win32;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// One entry in the list of archives currently mounted (see <see cref="MountsViewModel"/>), backed by
/// the <see cref="MountRecord"/> saved when the archive was mounted.
/// </summary>
public sealed class MountRowViewModel : ObservableObject
{
    /// <summary>
    /// Row commands only delegate to the owning section; a row never edits the settings itself.
    /// </summary>
    private readonly MountsViewModel _mounts;

    public MountRowViewModel(MountRecord record, MountsViewModel mounts)
    {
        Record = record;
        _mounts = mounts;
        IndexFilesCommand = new RelayCommand(() => _mounts.StartIndexFiles(this));
        UnmountCommand = new RelayCommand(() => _mounts.StartUnmount(this));
        ForgetCommand = new RelayCommand(() => _mounts.Forget(this));
        // The CanExecute check reads the disk each time it is queried, through PresentMountPoints.
        OpenMountPointCommand = new RelayCommand(OpenMountPoint, () => CanOpenMountPoint);
    }

    public MountRecord Record { get; }

    public RelayCommand IndexFilesCommand { get; }
    public RelayCommand UnmountCommand { get; }
    public RelayCommand ForgetCommand { get; }
    public RelayCommand OpenMountPointCommand { get; }

    /// <summary>
    /// Trimming a trailing separator first keeps the last folder name: "D:\Archives\Photos\" gives
    /// "Photos" rather than an empty string.
    /// </summary>
    public string ArchiveName => Path.GetFileName(Record.ArchiveDir.TrimEnd(Path.DirectorySeparatorChar));
    public string VhdPath => Record.VhdPath;
    public string VirtualDiskPathText => "Temporary virtual-disk file: " + Record.VhdPath;
    public string MountedText => $"Opened {Record.MountedUtc:yyyy-MM-dd HH:mm} UTC";
    public bool VhdFileExists => File.Exists(Record.VhdPath);

    public IReadOnlyList<string> MountPoints => Record.MountPoints;
    /// <summary>
    /// Each access checks the recorded directories again, so a drive letter that vanished after
    /// mounting drops out.
    /// </summary>
    public IReadOnlyList<string> PresentMountPoints
        => Record.MountPoints.Where(Directory.Exists).ToList();

    /// <summary>True when at least one recorded mount point still exists.</summary>
    public bool CanOpenMountPoint => PresentMountPoints.Count > 0;

    public string OpenMountPointText
    {
        get
        {
            if (!CanOpenMountPoint) return "";
            // Only the first present mount point is offered, the same one OpenMountPoint opens.
            return "Open " + PresentMountPoints[0] + " in File Explorer";
        }
    }

    public string StateText => DescribeState(VhdFileExists, Record.MountPoints, PresentMountPoints);

    /// <summary>Describes the entry from whether its virtual-disk file exists, the recorded mount points and those still present.</summary>
    public static string DescribeState(bool vhdFileExists, IReadOnlyList<string> mountPoints, IReadOnlyList<string> presentMountPoints)
    {
        // Checks run in a fixed order: a missing file wins even if mount points remain. With the
        // file present, points ["E:\"] and none present, the third message names E:\.
        if (!vhdFileExists)
            return "Virtual-drive file is no longer present (likely detached outside ArchiveHive) — Remove stale entry clears only this tracking record";
        if (mountPoints.Count == 0)
            return "Attached, but Windows had not assigned it a drive letter when ArchiveHive looked. Disk Management shows the disk; Close virtual drive still detaches it.";
        if (presentMountPoints.Count == 0)
            return "Its drive letter (" + string.Join(", ", mountPoints) + ") is no longer there, so Windows may have detached the virtual drive. Close virtual drive tries to detach it; Remove stale entry only clears this record.";
        return "Mounted read-only at " + string.Join(", ", presentMountPoints);
    }

    private void OpenMountPoint()
    {
        // The mount points are read again at click time, and shell execution of a folder path
        // opens it in File Explorer.
        var points = PresentMountPoints;
        if (points.Count == 0) return;
        Process.Start(new ProcessStartInfo { FileName = points[0], UseShellExecute = true });
    }
}

/// <summary>
/// The "Mounted archives" section: the archives this GUI mounted read-only. Backed by the
/// <c>mounts</c> list in the settings, so the list survives a restart.
/// </summary>
public sealed class MountsViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Takes the job title, the command-line arguments, and an optional callback run with the
    /// finished job.
    /// </summary>
    private readonly Action<string, IReadOnlyList<string>, Action<JobViewModel>?> _startJob;

    public MountsViewModel(AppSettings settings, Action<string, IReadOnlyList<string>, Action<JobViewModel>?> startJob)
    {
        _settings = settings;
        _startJob = startJob;
        // Rows are built at construction so the section shows saved mounts on startup.
        Reload();
    }

    public ObservableCollection<MountRowViewModel> Mounts { get; } = new();
    public bool HasMounts => Mounts.Count > 0;

    public void Reload()
    {
        // Every existing row object is discarded and recreated from the settings.
        Mounts.Clear();
        foreach (var record in _settings.Mounts) Mounts.Add(new MountRowViewModel(record, this));
        OnPropertyChanged(nameof(HasMounts));
    }

    /// <summary>Called when a Mount job finishes with a <c>mounted</c> event: track it (if it isn't already).</summary>
    public void RegisterMount(MountedEvent mounted)
    {
        // A mount whose virtual-disk path is already tracked is ignored.
        if (_settings.Mounts.Exists(m => m.VhdPath == mounted.VhdPath)) return;
        _settings.Mounts.Add(new MountRecord
        {
            ArchiveDir = mounted.Archive,
            VhdPath = mounted.VhdPath,
            Device = mounted.Device,
            MountPoints = mounted.MountPoints.ToList(),
            MountedUtc = DateTime.UtcNow,
        });
        // Saved before the rows are rebuilt, so the list on disk matches the one shown.
        _settings.Save();
        Reload();
    }

    public void StartIndexFiles(MountRowViewModel row)
    {
        var points = row.PresentMountPoints;
        string drive;
        // Exactly one present mount point is used directly. With none or several, the user picks a
        // folder, and cancelling starts no job.
        if (points.Count == 1)
        {
            drive = points[0];
        }
        else
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Choose the read-only mounted drive whose files should be added to the archive's search index",
            };
            if (dialog.ShowDialog() != true) return;
            drive = dialog.FolderName;
        }
        _startJob("Build file-search index — " + row.ArchiveName,
            new List<string> { "index-files", row.Record.ArchiveDir, drive },
            null);
    }

    /// <summary>Run an <c>unmount</c> job; the tracking entry is removed when it exits with code 0.</summary>
    public void StartUnmount(MountRowViewModel row)
    {
        // A nonzero exit code keeps the tracking record. The callback uses the row only for its
        // VhdPath.
        _startJob("Unmount — " + row.ArchiveName,
            new List<string> { "unmount", row.Record.VhdPath },
            vm => { if (vm.ExitCode == 0) RemoveTracking(row); });
    }

    /// <summary>After confirmation, removes the tracking entry only; it never detaches or deletes anything.</summary>
    public void Forget(MountRowViewModel row)
    {
        // The first part of the prompt depends on whether the virtual-disk file still exists. The
        // closing text is the same in both cases.
        var fileStillThere = row.VhdFileExists;
        var prompt = fileStillThere
            ? "The temporary virtual-drive file still exists. ArchiveHive cannot tell here whether Windows has already detached it.\n\n"
            : "The temporary virtual-drive file is no longer present.\n\n";
        const string tailEnd =
            "Removing this entry only stops ArchiveHive from tracking it. It will not detach a virtual drive or delete the archive. Use Close virtual drive instead unless you already detached it outside ArchiveHive.\n\nRemove the tracking entry?";
        // No is the default button, so dismissing the prompt or pressing Enter keeps the entry.
        if (MessageBox.Show(prompt + tailEnd, "Remove stale entry?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        RemoveTracking(row);
    }

    private void RemoveTracking(MountRowViewModel row)
    {
        // Removes every record with this path, and does nothing if the record is already gone.
        _settings.Mounts.RemoveAll(m => m.VhdPath == row.Record.VhdPath);
        _settings.Save();
        Reload();
    }
}
