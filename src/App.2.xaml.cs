using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using DriveArchiverGui.Core;

namespace DriveArchiverGui;

public partial class App : Application
{
    // The installer coordinates with running component processes through this
    // named mutex. Keep the instances alive (and keep the OS handles on exit)
    // for the process lifetime.
    private static readonly IReadOnlyList<Mutex> InstallerGuards = CreateInstallerGuards();

    /// <summary>
    /// Each mutex is created with initiallyOwned false, so holding it only keeps the name in
    /// existence; it never blocks other processes.
    /// </summary>
    private static IReadOnlyList<Mutex> CreateInstallerGuards()
    {
        var access = new MutexSecurity();
        // Everyone gets full control so that processes running under other accounts can open the
        // same mutex.
        access.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            MutexRights.FullControl,
            AccessControlType.Allow));

        var guards = new List<Mutex>();
        // Both the session-local name and the Global\ name are tried; being denied one of them is
        // skipped, so the other can still succeed.
        foreach (string name in new[] { "ArchiveHive.Process", @"Global\ArchiveHive.Process" })
        {
            try
            {
                guards.Add(MutexAcl.Create(false, name, out _, access));
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // Startup needs at least one guard; if both creations were denied, the static initializer
        // throws.
        return guards.Count > 0
            ? guards
            : throw new InvalidOperationException("Could not create the installer safety mutexes.");
    }
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CliRunner cli;
        try
        {
            cli = CliRunner.Locate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "The archiving engine (archivehive-cli.exe) could not be found. The GUI cannot run without it.\n\n" + ex.Message,
                "ArchiveHive", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks the missing engine, and the return keeps the main window from
            // being built.
            Shutdown(1);
            return;
        }

        // Load and validate settings before any window shows. Bad settings become defaults plus a notice.
        AppSettings settings = AppSettings.Load(null);

        var window = new MainWindow(cli, settings);
        MainWindow = window;
        window.Show();

        if (settings.LoadWarning != null)
        {
            // The warning appears after Show so that the main window can own the dialog.
            MessageBox.Show(window, settings.LoadWarning, "ArchiveHive", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        // This reference keeps the guard list reachable until exit, so the mutexes are not
        // collected early.
        GC.KeepAlive(InstallerGuards);
    }
}
