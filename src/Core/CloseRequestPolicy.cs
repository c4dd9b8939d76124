using System.Security.AccessControl;
using System.Security.Principal;

namespace DriveArchiverGui.Core;

/// <summary>
/// The one gate for closing the main window, shared by Alt+F4 and the shell's close request:
/// a running job or query, or a wizard in progress, is never cut off, and an open dialog keeps
/// the window open (it gets the focus instead).
/// </summary>
public static class CloseRequestPolicy
{
    /// <summary>The per-process event through which the shell asks this instance to close.</summary>
    public static string EventName(int processId) => $@"Local\ArchiveHive.CloseRequest-{processId}";

    /// <summary>Only the current user may wait on or signal the close-request event.</summary>
    public static EventWaitHandleSecurity EventSecurity(SecurityIdentifier user)
    {
        EventWaitHandleSecurity security = new();
        security.AddAccessRule(new EventWaitHandleAccessRule(
            user, EventWaitHandleRights.FullControl, AccessControlType.Allow));
        return security;
    }

    /// <summary>True when nothing is running or being set up and no dialog is open.</summary>
    public static bool ShouldClose(bool jobBusy, bool wizardOpen, int ownedWindows, bool mainWindowEnabled)
        => !jobBusy && !wizardOpen && ownedWindows == 0 && mainWindowEnabled;
}
