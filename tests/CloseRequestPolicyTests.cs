/*
 * Checks CloseRequestPolicy.ShouldClose: the window closes only when no job is busy, no wizard is
 * open, no owned windows remain and it is enabled. Each further row turns one of these conditions
 * against closing.
 */
using DriveArchiverGui.Core;
using Xunit;

namespace DriveArchiverGui.Tests;

public class CloseRequestPolicyTests
{
    [Theory]
    [InlineData(false, false, 0, true, true)]
    [InlineData(true, false, 0, true, false)]
    [InlineData(false, true, 0, true, false)]
    [InlineData(false, false, 1, true, false)]
    [InlineData(false, false, 0, false, false)]
    public void ShouldClose_OnlyWhenNothingRunsAndNoDialogIsOpen(bool jobBusy, bool wizardOpen, int ownedWindows, bool enabled, bool expected)
        => Assert.Equal(expected, CloseRequestPolicy.ShouldClose(jobBusy, wizardOpen, ownedWindows, enabled));
}
