using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using DriveArchiverGui.ViewModels;

namespace DriveArchiverGui;

/// <summary>
/// App bootstrap: resolves the backend CLI once, then shows the main window.
/// </summary>
public partial class App : Application
{
    // EnumWindows classifies every top-level window — including windows of
    // OTHER processes — so P/Invoke is genuinely required here.
    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    private const int GwlStyle = -16;
    private const int WsCaption = 0x00C00000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hWnd, int index);

    // Inno Setup's InitializeSetup() checks this mutex to decide whether the
    // app is running; without a mutex the installer upgrades files under a
    // live process.
    private static readonly IReadOnlyList<Mutex> InstallerGuards = CreateInstallerGuards();

    private static IReadOnlyList<Mutex> CreateInstallerGuards()
    {
        MutexSecurity security = new();
        // Everyone gets full control, so a process under another account can open the guard.
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.WorldSid, null!),
            MutexRights.FullControl, AccessControlType.Allow));

        // Windows cannot open or create a mutex in another session's
        // namespace, so the privileged installer cannot see a guard from a
        // different session under either name. Hold both shapes at once:
        // * a bare name → WinSta0\Local\ArchiveHive.Process (per-session);
        // * a Global\ name → the shared "Global\" namespace.
        List<Mutex> acquired = new();
        foreach (string name in new[] { "ArchiveHive.Process", @"Global\ArchiveHive.Process" })
        {
            try
            {
                // The mutex is not owned. The guard signals "running" just by existing, and the
                // discarded out flag lets a second instance open the same name without failing.
                acquired.Add(MutexAcl.Create(false, name, out _, security));
            }
            catch (UnauthorizedAccessException)
            {
                // Another user (e.g. a pinned task guarding the Global\ name)
                // already owns a conflicting ACL. That guard still tells the
                // installer "running" — the same blind spot the mutexes exist
                // to close — so skip this name rather than dying at startup.
            }
        }

        // At least one name must be held, or the installer has no way to see the app.
        if (acquired.Count == 0)
            throw new InvalidOperationException("Could not create the installer safety mutexes.");
        return acquired;
    }

    // The shell's Close+Kill path asks a running instance to close through this
    // per-process safe event (schema 1.2). Like the mutex above, the
    // handle is parked on the object the runtime never collects.
    private EventWaitHandle? _closeRequest;
    private RegisteredWaitHandle? _closeRequestWait;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Core.CliRunner cli;
        try
        {
            cli = Core.CliRunner.Locate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "The archiving engine (archivehive-cli.exe) could not be found. " +
                $"The GUI cannot run without it.\n\n{ex.Message}",
                "ArchiveHive", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 reports the failure. Returning here means no window or listener is ever
            // set up.
            Shutdown(1);
            return;
        }

        // Load the remembered settings; a read warning is shown once
        // the window is up.
        Core.AppSettings settings = Core.AppSettings.Load();

        MainWindow window = new(cli, settings);
        MainWindow = window;
        window.Show();

        // The listener starts only after MainWindow is assigned and shown, so a request checks
        // this window's state.
        ListenForCloseRequests();

        // The warning is owned by the window. While it is open it counts as a dialog, so close
        // requests are refused.
        if (settings.LoadWarning is { } warning)
        {
            MessageBox.Show(window, warning, "ArchiveHive",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // The same gate Alt+F4 opens: an activity or setup is never cut off, and a
    // modal dialog gets focus instead.
    private void ListenForCloseRequests()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            EventWaitHandleSecurity security =
                Core.CloseRequestPolicy.EventSecurity(identity.User!);

            // The OUT argument is what makes CreateEvent's
            // ERROR_ALREADY_EXISTS result observable; a pre-created event means
            // a second instance must not service requests at all (schema 1.2).
            _closeRequest = EventWaitHandleAcl.Create(
                initialState: false,
                EventResetMode.AutoReset,
                name: Core.CloseRequestPolicy.EventName(Environment.ProcessId),
                out bool createdNew,
                eventSecurity: security);
            // If the event was not newly created, another holder already owns this process's name.
            // The handle is dropped so that only that holder ever sees the requests.
            if (!createdNew)
            {
                _closeRequest.Dispose();
                _closeRequest = null;
                Trace.TraceWarning(
                    "Close request not available: the event name was already taken.");
                return;
            }

            // ThreadPool, not a Dispatcher wait: a modal dialog pumps its own
            // Dispatcher, so a wait dispatched to THIS thread would sit
            // unserviced behind it — exactly the busy-dialog concurrent
            // request this path exists for.
            _closeRequestWait = ThreadPool.RegisterWaitForSingleObject(
                _closeRequest,
                (_, _) => Dispatcher.BeginInvoke(HandleCloseRequest),
                state: null,
                Timeout.Infinite,
                executeOnlyOnce: false);
        }
        catch (Exception ex)
        {
            // Missing or undefined correlation state disables the request
            // channel; the mutex and the shell's forced cleanup still stand.
            _closeRequestWait?.Unregister(null);
            // The fields are cleared so that OnExit finds nothing to unregister.
            _closeRequestWait = null;
            _closeRequest?.Dispose();
            _closeRequest = null;
            Trace.TraceWarning($"ArchiveHive: close-request listener unavailable: {ex.Message}");
        }
    }

    private void HandleCloseRequest()
    {
        MainViewModel? vm = MainWindow?.DataContext as MainViewModel;
        // A missing view model counts as not busy and as having no wizard open.
        bool jobBusy = vm?.Jobs.IsBusy == true || vm?.Jobs.HasActiveQueries == true;
        bool wizardOpen = vm?.HasWizardInProgress == true;
        nint mainHandle = MainWindow is null ? nint.Zero : new WindowInteropHelper(MainWindow).Handle;

        // App.Windows minus the main window and the caption-less HelpWindow
        // leaves only genuine dialogs (setup dialogs, MessageBoxes, a
        // SaveFileDialog), so owned modals are counted too — a tracked Login
        // dialog must still keep the request closed. The caption bit then
        // excludes the Win32 windows no WPF view tracks: surviving .NET
        // FileDialog owners (comdlg32) and the tray icon's message window.
        HashSet<nint> help = Windows.OfType<HelpWindow>()
            .Select(w => new WindowInteropHelper(w).Handle).ToHashSet();
        int ownedWindows = VisibleTopLevelWindows()
            .Count(h => h != mainHandle && !help.Contains(h));
        // ShowDialog disables the main window, so a disabled main window counts as a blocking
        // dialog even if the count above misses it. With no handle, the window counts as enabled.
        bool mainWindowEnabled = mainHandle == nint.Zero || IsWindowEnabled(mainHandle);

        if (!Core.CloseRequestPolicy.ShouldClose(
                jobBusy, wizardOpen, ownedWindows, mainWindowEnabled))
            return;

        // Window.Close() silently decays to a hide for a window that was
        // Show()n (WPF WM_CLOSE decay). A pending GUI-only elevation
        // re-request must still terminate its issuing instance cleanly
        // (Shutdown), and a loaded window must really close.
        Window? window = MainWindow;
        // A window that never loaded cannot be closed usefully, so the app shuts down directly.
        if (window?.IsLoaded == true)
            window.Close();
        else
            Shutdown();
    }

    // Every visible captioned top-level window this process owns.
    private static List<nint> VisibleTopLevelWindows()
    {
        List<nint> found = new();
        uint self = (uint)Environment.ProcessId;
        // Returning true continues enumeration across every top-level window, including other
        // processes' windows.
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out uint owner);
            // WS_CAPTION is two style bits, 0x00800000 | 0x00400000. Both must be set, so a window
            // with only a border does not count as captioned.
            if (owner == self && IsWindowVisible(h)
                && (GetWindowLong(h, GwlStyle) & WsCaption) == WsCaption)
                found.Add(h);
            return true;
        }, nint.Zero);
        return found;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stops further wait callbacks before the base shutdown runs, so no new HandleCloseRequest
        // is queued onto a dispatcher that is shutting down.
        _closeRequestWait?.Unregister(null);
        base.OnExit(e);
        // The guard mutexes are never disposed, so their handles stay open until the process ends;
        // this call keeps them referenced through the whole of shutdown.
        GC.KeepAlive(InstallerGuards);
    }
}
