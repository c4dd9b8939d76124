using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// Classifies structured job problems without parsing human-readable messages.
/// Codes are emitted by the archiver engine's porcelain problem event.
/// </summary>
public static class JobProblemCatalog
{
    /// <summary>
    /// Returns true when the engine could not safely make the source volume exclusive
    /// before sector-level reading began.
    /// </summary>
    public static bool IsSourceLockProblem(ProblemEvent? problem) =>
        problem?.Code is "source-volume-busy"
            or "source-volume-lock-failed"
            or "source-volume-dismount-failed";
}
