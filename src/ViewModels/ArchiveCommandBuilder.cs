/*
 * Turns an options record into the argument list for an "archive" command. Drive number, output
 * directory, zstd level and frame span are always emitted. Free-text fields are added only when
 * non-blank, and then trimmed. Most numeric and mode settings are added only when they differ from
 * fixed defaults, which match the record's own defaults, so a default record yields just those
 * four always-present pairs.
 */
namespace DriveArchiverGui.ViewModels;

/// <summary>
/// Only drive number and output directory are required. ZstdThreads 0, ChunkGib 4, Par2Redundancy
/// 100, RescueMode "none" and ConsistencyMode "strict" are the values Build leaves out.
/// </summary>
public sealed record ArchiveCommandOptions(
    int DriveNumber,
    string OutputDirectory,
    string Label = "",
    string Notes = "",
    string Owner = "",
    string Computer = "",
    string InUseFrom = "",
    string InUseTo = "",
    string WhyArchived = "",
    string ContentsSummary = "",
    int ZstdLevel = 12,
    int ZstdThreads = 0,
    bool ZstdLongDistance = true,
    int ChunkGib = 4,
    int FrameSpanMib = 256,
    int Par2Redundancy = 100,
    string RescueMode = "none",
    string ConsistencyMode = "strict",
    bool CaptureDriveHealth = true,
    string SignerFingerprint = "",
    bool IsSystemDrive = false,
    bool AllowSystemDrive = false);

public static class ArchiveCommandBuilder
{
    public static IReadOnlyList<string> Build(ArchiveCommandOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A system drive is never archived in strict mode: any mode other than "snapshot" becomes
        // "live". With IsSystemDrive true and "strict", this later emits --consistency live; with
        // "snapshot" it stays snapshot.
        string effectiveConsistency = options.IsSystemDrive && options.ConsistencyMode != "snapshot"
            ? "live"
            : options.ConsistencyMode;

        // OutputDirectory is passed untrimmed and unchecked, unlike the text fields below.
        var args = new List<string>
        {
            "archive",
            "--drive",
            options.DriveNumber.ToString(),
            "--out",
            options.OutputDirectory,
        };

        // Whitespace-only text counts as absent; kept values are trimmed, so "  Backup " is passed
        // as "Backup".
        if (!string.IsNullOrWhiteSpace(options.Label))
        {
            args.Add("--label");
            args.Add(options.Label.Trim());
        }

        if (!string.IsNullOrWhiteSpace(options.Notes))
        {
            args.Add("--notes");
            args.Add(options.Notes.Trim());
        }

        if (!string.IsNullOrWhiteSpace(options.Owner))
        {
            args.Add("--owner");
            args.Add(options.Owner.Trim());
        }

        if (!string.IsNullOrWhiteSpace(options.Computer))
        {
            args.Add("--computer");
            args.Add(options.Computer.Trim());
        }

        if (!string.IsNullOrWhiteSpace(options.InUseFrom))
        {
            args.Add("--in-use-from");
            args.Add(options.InUseFrom.Trim());
        }

        if (!string.IsNullOrWhiteSpace(options.InUseTo))
        {
            args.Add("--in-use-to");
            args.Add(options.InUseTo.Trim());
        }

        if (!string.IsNullOrWhiteSpace(options.WhyArchived))
        {
            args.Add("--why-archived");
            args.Add(options.WhyArchived.Trim());
        }

        if (!string.IsNullOrWhiteSpace(options.ContentsSummary))
        {
            args.Add("--contents-summary");
            args.Add(options.ContentsSummary.Trim());
        }

        // Level is always passed; threads only when non-zero, so 0 leaves the thread count unset.
        args.Add("--zstd-level");
        args.Add(options.ZstdLevel.ToString());

        if (options.ZstdThreads != 0)
        {
            args.Add("--zstd-threads");
            args.Add(options.ZstdThreads.ToString());
        }

        // Long-distance mode can only be switched off; true adds nothing.
        if (!options.ZstdLongDistance)
        {
            args.Add("--zstd-long");
            args.Add("off");
        }

        // Emitted only when it differs from 4, matching the record default.
        if (options.ChunkGib != 4)
        {
            args.Add("--chunk-size-gib");
            args.Add(options.ChunkGib.ToString());
        }

        // The frame span is always passed, even when it equals the default.
        args.Add("--frame-span-mib");
        args.Add(options.FrameSpanMib.ToString());

        if (options.Par2Redundancy != 100)
        {
            args.Add("--par2-redundancy");
            args.Add(options.Par2Redundancy.ToString());
        }

        // Needs both flags: AllowSystemDrive on a non-system drive adds nothing.
        if (options.IsSystemDrive && options.AllowSystemDrive)
        {
            args.Add("--allow-system-drive");
        }

        // Passed verbatim: any value other than "none", even an empty string, is emitted.
        if (options.RescueMode != "none")
        {
            args.Add("--rescue");
            args.Add(options.RescueMode);
        }

        // Uses the adjusted consistency from above, not the raw option.
        if (effectiveConsistency != "strict")
        {
            args.Add("--consistency");
            args.Add(effectiveConsistency);
        }

        // Health capture is on by default, so only a skip flag exists.
        if (!options.CaptureDriveHealth)
        {
            args.Add("--skip-drive-health");
        }

        if (!string.IsNullOrWhiteSpace(options.SignerFingerprint))
        {
            args.Add("--signer");
            args.Add(options.SignerFingerprint.Trim());
        }

        return args;
    }
}
