namespace DriveArchiverGui.Core;

/// <summary>
/// Locates the `archivehive-cli` executable and starts jobs against it.
/// The CLI is expected next to this assembly's output; the dev-tree
/// fallback also checks the conventional build/ configuration
/// directories.
/// </summary>
public sealed class CliRunner
{
    public string CliExePath { get; }

    public CliRunner(string cliExePath)
    {
        if (!File.Exists(cliExePath))
        {
            throw new FileNotFoundException("archivehive-cli.exe not found", cliExePath);
        }

        CliExePath = cliExePath;
    }

    /// <summary>
    /// Find archivehive-cli.exe next to this assembly, then walk up
    /// the tree looking for build/{Release,Debug}/archivehive-cli.exe.
    /// </summary>
    public static CliRunner Locate()
    {
        var searched = new List<string>();
        var baseDir = AppContext.BaseDirectory;

        // An installed layout, with the CLI next to the GUI, takes priority over any build tree.
        var next = Path.Combine(baseDir, "archivehive-cli.exe");
        searched.Add(next);
        if (File.Exists(next))
        {
            return new CliRunner(next);
        }

        var dir = new DirectoryInfo(baseDir);
        // Checks at most 8 levels, the base directory and seven parents, and stops early at the
        // filesystem root. Release is tried before Debug at each level.
        for (var depth = 0; depth < 8 && dir is not null; depth++, dir = dir.Parent)
        {
            foreach (var configuration in new[] { "Release", "Debug" })
            {
                var candidate = Path.Combine(
                    dir.FullName,
                    "build",
                    configuration,
                    "archivehive-cli.exe");
                searched.Add(candidate);
                if (File.Exists(candidate))
                {
                    return new CliRunner(candidate);
                }
            }
        }

        // The error lists every path that was tried, in search order, to help diagnose a bad
        // layout.
        throw new FileNotFoundException(
            "archivehive-cli.exe not found. Searched:\n  " + string.Join("\n  ", searched));
    }

    public CliJob Start(params string[] arguments)
        => CliJob.Start(CliExePath, arguments);

    public CliJob Start(IReadOnlyList<string> arguments)
        => CliJob.Start(CliExePath, arguments);
}
