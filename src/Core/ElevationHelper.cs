using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;

namespace DriveArchiverGui.Core;

/// <summary>
/// Offer a Windows-managed elevation handoff rather than demanding it at launch.
/// If the user declines, the application remains available in degraded mode.
/// </summary>
public static class ElevationHelper
{
    /// <summary>Set once the elevated replacement has started and this instance is shutting down.</summary>
    public static bool Restarting { get; private set; }

    public static bool IsElevated()
    {
        // Checks the Administrator role of the current token. Under UAC a filtered token reports
        // false even for an admin account.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Start a replacement elevated process and close this one on success.
    /// UAC refusal is deliberately not fatal — the application stays open,
    /// but physical-drive operations remain unavailable.
    /// </summary>
    public static void RestartAsAdministrator()
    {
        // Already elevated: nothing to do, and the app does not shut down.
        if (IsElevated())
        {
            return;
        }

        try
        {
            var process = Process.Start(BuildRestartInfo());
            // Shut down only once the elevated process has been started.
            if (process is not null)
            {
                // Shutdown runs only when Process.Start returns a process. If the elevated start
                // fails, the app stays open.
                Restarting = true;
                System.Windows.Application.Current.Shutdown();
            }
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The user declined the UAC prompt; this is not an error.
            System.Windows.MessageBox.Show(
                "The administrator restart was cancelled. ArchiveHive is still open, but physical-drive operations remain unavailable.",
                "ArchiveHive",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "ArchiveHive could not restart with administrator access.\n\n" + ex.Message,
                "ArchiveHive",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Build the process request without starting it.
    /// Apphost and `dotnet GUI.dll` launches are both supported.
    /// </summary>
    internal static ProcessStartInfo BuildRestartInfo()
    {
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("Windows did not report the current application path.");
        string arguments;

        // When running as `dotnet GUI.dll`, ProcessPath is the dotnet host, so the entry assembly
        // path must be passed again as its argument.
        if (Path.GetFileName(executable).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            var assemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
            if (string.IsNullOrWhiteSpace(assemblyName))
            {
                throw new InvalidOperationException("The ArchiveHive application name could not be found.");
            }

            var assemblyPath = Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll");
            if (!File.Exists(assemblyPath))
            {
                throw new InvalidOperationException("The ArchiveHive application path could not be found.");
            }

            arguments = QuoteArgument(assemblyPath);
        }
        else
        {
            // An apphost restart needs no arguments. The original command-line arguments are not
            // carried over.
            arguments = string.Empty;
        }

        return new ProcessStartInfo
        {
            FileName = executable,
            Arguments = arguments,
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = true,
            Verb = "runas"
        };
    }

    private static string QuoteArgument(string value)
    {
        // Inner quotes get a backslash. A trailing backslash in the path is not doubled.
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}
