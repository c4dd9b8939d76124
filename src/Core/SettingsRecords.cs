namespace DriveArchiverGui.Core;

/// <summary>An archive that a mount job opened, saved in <see cref="AppSettings.Mounts"/>.</summary>
public sealed class MountRecord
{
    public string ArchiveDir { get; set; } = "";
    public string VhdPath { get; set; } = "";
    public string Device { get; set; } = "";
    public List<string> MountPoints { get; set; } = new();
    public DateTime MountedUtc { get; set; }
}

/// <summary>A second copy that was started and not yet seen, saved in <see cref="AppSettings.PendingCopies"/>.</summary>
public sealed class PendingCopyRecord
{
    public string ArchiveDir { get; set; } = "";
    public string ArchiveName { get; set; } = "";
    public DateTime StartedUtc { get; set; }

    /// <summary>The user has been asked about this copy once.</summary>
    public bool Reminded { get; set; }
}
