/*
 * Holds the fixed menus of archive choices: rescue modes, which control retrying unreadable areas,
 * and consistency modes, which control how source volumes are held still during capture. Each
 * choice pairs a short key with a label, guidance on when to use it, and its tradeoff. Exactly one
 * entry in each list is marked recommended, and that flag changes only its display label. Both
 * lists are built once as static read-only properties.
 */
namespace DriveArchiverGui.ViewModels;

/// <summary>
/// Value is a short lowercase key such as "gentle", kept separate from the user-facing Label.
/// WhenToUse and Tradeoff hold the explanatory text for that choice.
/// </summary>
public sealed record ArchiveOptionChoice(
    string Value,
    string Label,
    string WhenToUse,
    string Tradeoff,
    bool IsRecommended)
{
    /// <summary>
    /// For example, "Normal read" becomes "Normal read (recommended default)", while a label with
    /// IsRecommended false is returned unchanged.
    /// </summary>
    public string DisplayLabel => IsRecommended ? $"{Label} (recommended default)" : Label;
}

public static class ArchiveOptionCatalog
{
    /// <summary>
    /// Entries run from the least to the most read load on the drive, and the first entry, "none",
    /// is the recommended one.
    /// </summary>
    public static IReadOnlyList<ArchiveOptionChoice> RescueModes { get; } =
    [
        new(
            "none",
            "Normal read",
            "Use when the drive is healthy and reads normally.",
            "Reads each area once. This is fastest and puts the least extra read load on the drive; unreadable areas are recorded without retry passes.",
            IsRecommended: true),
        new(
            "gentle",
            "Gentle retries",
            "Use when the drive is slow, disconnecting, or reporting read errors.",
            "Retries failed areas with smaller reads and one reverse sector pass. It may recover more data, but takes longer and performs more reads.",
            IsRecommended: false),
        new(
            "thorough",
            "Thorough retries",
            "Use when gentle retries left important unreadable areas and no better source copy exists.",
            "Adds three alternating sector passes. This can take much longer and may add stress to a mechanically failing drive.",
            IsRecommended: false)
    ];

    /// <summary>
    /// "strict" is the recommended entry, but its text points the drive running Windows to
    /// "snapshot" instead, because that drive cannot be taken offline.
    /// </summary>
    public static IReadOnlyList<ArchiveOptionChoice> ConsistencyModes { get; } =
    [
        new(
            "strict",
            "Take source volumes offline during capture",
            "Use for a non-system drive that can remain unavailable until capture finishes.",
            "Prevents programs from changing files mid-copy. Drive letters disappear temporarily, and open files can prevent capture from starting.",
            IsRecommended: true),
        new(
            "best-effort",
            "Try offline; continue if a volume is blocked",
            "Use when you cannot close every program but still want ArchiveHive to lock what it can.",
            "Any volume that cannot be locked stays live. The archive records the failure, but files changing during capture may be inconsistent.",
            IsRecommended: false),
        new(
            "live",
            "Copy while the source remains in use",
            "Use only when the source cannot be taken offline and a snapshot is not possible.",
            "Programs can change files while they are copied, so related files may represent different moments in time.",
            IsRecommended: false),
        new(
            "snapshot",
            "Copy each volume from a snapshot while the source stays in use",
            "Use for the drive running Windows, or any drive you cannot take offline.",
            "Each volume is copied from a shadow copy, so its files are consistent as of that moment; the disk as a whole is not one instant. A BitLocker volume is copied encrypted, exactly as the disk holds it.",
            IsRecommended: false)
    ];
}
