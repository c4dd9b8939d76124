/*
 * Checks ScheduledTaskManager's pure helpers: the argument list for a scheduled health run,
 * start-time parsing and display, and state descriptions.
 */
using DriveArchiverGui.Core;
using Xunit;

namespace DriveArchiverGui.Tests;

public class ScheduledTaskManagerTests
{
    [Fact]
    public void BuildArgumentList_ChecksEveryFolderAndRepairDropsFull()
    {
        // There is one --root pair per folder in the given order, then --history, and --full or
        // --repair comes last.
        string[] plain = ["scheduled-health", "--root", @"D:\", "--root", @"E:\Archives", "--history", "H"];
        List<string> Build(bool full, bool repair) => ScheduledTaskManager.BuildArgumentList([@"D:\", @"E:\Archives"], "H", full, repair);
        Assert.Equal(plain, Build(false, false));
        Assert.Equal(plain.Append("--full"), Build(true, false));
        Assert.Equal(plain.Append("--repair"), Build(false, true));
        // When both are asked for, only --repair is added.
        Assert.Equal(plain.Append("--repair"), Build(true, true));
    }

    [Fact]
    public void StartTime_IsNormalisedToHoursAndMinutesAndShownOnATwelveHourClock()
    {
        Assert.Equal("03:30", ScheduledTaskManager.NormalizeStartTime("3:30"));
        Assert.Equal("21:05", ScheduledTaskManager.NormalizeStartTime("21:05:59"));
        // Input that does not parse, or null, falls back to 03:00; seconds are dropped and the
        // hour is padded to two digits.
        Assert.Equal("03:00", ScheduledTaskManager.NormalizeStartTime("soon"));
        Assert.Equal("03:00", ScheduledTaskManager.NormalizeStartTime(null));
        Assert.Equal("12:00 AM", ScheduledTaskManager.FormatStartTime("00:00"));
        Assert.Equal("3:30 PM", ScheduledTaskManager.FormatStartTime("15:30"));
    }

    [Fact]
    public void DescribeState_SaysWhatEachStateMeans()
    {
        Assert.Contains("ready", ScheduledTaskManager.DescribeState("Ready"));
        Assert.Contains("running now", ScheduledTaskManager.DescribeState("Running"));
        Assert.Contains("disabled", ScheduledTaskManager.DescribeState("Disabled"));
        // A state with no known meaning is echoed back in quotes.
        Assert.Contains("\"Queued\"", ScheduledTaskManager.DescribeState("Queued"));
    }
}
