/*
 * Wraps one drive event for display: the raw event is kept, and each property reads from it,
 * substituting fallback text for a blank model or serial. Archive is enabled only for a drive that
 * answered and reported a non-zero size, and invoking it passes this row to the owner's callback.
 * Notes already surfaced as empty-drive or adapter advice are filtered out once, at construction,
 * into the technical notes list.
 */
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>One physical drive as the main screen shows it: identity and size in plain words,
/// plus an Archive action that hands this drive straight to the caller.</summary>
public sealed class DriveRowViewModel : ObservableObject
{
    public DriveRowViewModel(DriveEvent drive, Action<DriveRowViewModel> onArchive)
    {
        Drive = drive;
        // Example: an unresponsive drive, or a responsive one reporting 0 bytes, leaves Archive
        // disabled; ArchiveButtonToolTip gives the matching reason.
        ArchiveCommand = new RelayCommand(() => onArchive(this), () => !drive.Unresponsive && drive.SizeBytes != 0);
        // A note is removed only when it is an exact ordinal match for advice that is actually
        // shown; because advice is hidden for an unresponsive drive, identical notes on such a
        // drive are kept.
        TechnicalNotes = drive.Notes
            .Where(note =>
                (!HasEmptyAdvice || !string.Equals(note, EmptyAdvice, StringComparison.Ordinal)) &&
                (!HasAdapterAdvice || !string.Equals(note, AdapterAdvice, StringComparison.Ordinal)))
            .ToArray();
    }

    public DriveEvent Drive { get; }

    public RelayCommand ArchiveCommand { get; }

    public int Number => Drive.Number;

    public string Model => string.IsNullOrWhiteSpace(Drive.Model) ? "(unknown model)" : Drive.Model;

    public string Serial => string.IsNullOrWhiteSpace(Drive.Serial) ? "(no serial)" : Drive.Serial;

    public string Bus => Drive.Bus;

    public string SizeText => ByteFormat.Human(Drive.SizeBytes);

    public bool IsSystemDrive => Drive.IsSystemDrive;

    public bool IsRemovable => Drive.Removable;

    public bool IsUnresponsive => Drive.Unresponsive;

    /// <summary>
    /// Empty means the drive answered but reported zero bytes; an unresponsive drive is never
    /// counted as empty.
    /// </summary>
    public bool IsEmpty => !Drive.Unresponsive && Drive.SizeBytes == 0;

    public string EmptyAdvice => Drive.EmptyAdvice;

    /// <summary>
    /// Advice is suppressed for an unresponsive drive, in line with the unresponsive message that
    /// nothing else shown for it is reliable.
    /// </summary>
    public bool HasEmptyAdvice => !Drive.Unresponsive && Drive.EmptyAdvice.Length > 0;

    public string AdapterAdvice => Drive.AdapterAdvice;

    public bool HasAdapterAdvice => !Drive.Unresponsive && Drive.AdapterAdvice.Length > 0;

    public string UnresponsiveText => IsUnresponsive ? DescribeUnresponsiveDrive() : "";

    /// <summary>
    /// Null when the drive can be archived, so no tooltip is attached; unresponsive is checked
    /// first and wins over empty.
    /// </summary>
    public string? ArchiveButtonToolTip => IsUnresponsive
        ? "This drive is not answering, so it cannot be archived yet."
        : IsEmpty
            ? "No drive or media was detected (0 B). Check power and cable connection order, then choose Look again."
            : null;

    /// <summary>
    /// Static, so the wording does not depend on any particular row.
    /// </summary>
    public static string DescribeUnresponsiveDrive() =>
        "This drive did not answer when ArchiveHive asked it for its first block, so nothing else shown for it here is reliable. Disconnect it and connect it again, straight to the computer rather than through a hub if you can. If it still does not answer, the drive itself may be failing, and reading a failing drive is work for specialist recovery tools rather than this one.";

    public IReadOnlyList<string> Notes => Drive.Notes;

    public bool HasNotes => Drive.Notes.Count > 0;

    /// <summary>The drive's notes, without those already shown as empty-drive or adapter
    /// advice.</summary>
    public IReadOnlyList<string> TechnicalNotes { get; }

    public bool HasTechnicalNotes => TechnicalNotes.Count > 0;

    public string RetentionAdvice => Drive.RetentionAdvice;

    public bool HasRetentionAdvice => Drive.RetentionAdvice.Length > 0;
}
