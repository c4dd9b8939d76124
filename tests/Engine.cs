using DriveArchiverGui.Core;

namespace DriveArchiverGui.Tests;

/// <summary>Runs the stand-in engine as the program does: found by CliRunner.Locate, started through CliJob.</summary>
internal static class Engine
{
    public static readonly CliRunner Runner = CliRunner.Locate();

    public static async Task<(List<CliEvent> Events, int ExitCode)> RunAsync(params string[] arguments)
    {
        var job = Runner.Start(arguments);
        var events = new List<CliEvent>();
        await foreach (var e in job.Events.ReadAllAsync())
        {
            events.Add(e);
        }
        return (events, await job.Completion);
    }

    /// <summary>A new empty folder under the system's temporary folder.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dag-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
