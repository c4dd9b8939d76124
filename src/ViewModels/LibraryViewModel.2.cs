using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// View model for the library page. It owns the watched folders, rebuilds one card per archive
/// (with its copies) on every scan, and persists copy memory, retirements, pending copies and
/// schedule choices through AppSettings. Work that resumes after ConfigureAwait(false) touches
/// bound state only through _dispatch.
/// </summary>
public sealed class LibraryViewModel : ObservableObject
{
    private readonly JobManager _jobs;
    private readonly AppSettings _settings;
    /// <summary>
    /// Runs an action on the UI thread. Everything after an awaited ConfigureAwait(false) relies on
    /// it to touch collections and bound properties.
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Starts a visible job from a title, CLI arguments and an optional callback for when it
    /// finishes. Passing null means nothing is refreshed afterwards.
    /// </summary>
    private readonly Action<string, IReadOnlyList<string>, Action<JobViewModel>?> _startJob;
    private bool _isScanning;
    /// <summary>Bumped by each scan, so only the newest of overlapping scans shows its result.</summary>
    private int _scanGeneration;
    private bool _isSearching;
    private bool _isScheduling;
    private int _verificationEveryDays;
    private bool _verificationFull;
    private bool _verificationScheduleEnabled;
    private bool _verificationRepair;
    private bool _hasOverdue;
    private string _scanMessage = "";
    private string _searchQuery = "";
    private string _searchMessage = "";
    private string _scheduleStatus = "";

    public ObservableCollection<string> Roots { get; } = new();
    public ObservableCollection<ArchiveCardViewModel> Archives { get; } = new();
    public ObservableCollection<FileSearchResultViewModel> SearchResults { get; } = new();
    public BusyViewModel Busy { get; } = new();

    public LibraryViewModel(JobManager jobs, AppSettings settings, Action<Action> dispatch,
                            Action<string, IReadOnlyList<string>, Action<JobViewModel>?> startJob)
    {
        _jobs = jobs;
        _settings = settings;
        _dispatch = dispatch;
        _startJob = startJob;
        // Clamps a stored interval of zero or less to 1, so the status never reads "every 0 days"
        // and the value passed to the scheduler is at least 1.
        _verificationEveryDays = Math.Max(1, settings.VerificationEveryDays);
        _verificationFull = settings.VerificationFull;
        _verificationRepair = settings.VerificationRepair;
        _verificationScheduleEnabled = settings.VerificationScheduleEnabled;
        _scheduleStatus = BuildScheduleStatus();
        foreach (string root in settings.ArchiveRoots) Roots.Add(root);
        AddRootCommand = new RelayCommand(AddRoot);
        RescanCommand = new AsyncRelayCommand(ScanAsync, () => !_isScanning);
        // Checking needs at least one watched folder. OnRootsChanged does not re-raise this
        // command's CanExecute, so the command itself also returns early on an empty list.
        CheckAllCopiesCommand = new RelayCommand(StartCheckAllCopies, () => Roots.Count > 0);
        // Searching needs a folder and a non-blank query. Both SearchQuery and OnRootsChanged
        // re-raise this, and so does the IsSearching toggle.
        SearchCommand = new AsyncRelayCommand(SearchAsync, () => !_isSearching && Roots.Count > 0 && !string.IsNullOrWhiteSpace(SearchQuery));
        RunMissedCheckCommand = new RelayCommand(RunMissedCheckNow);
        EnableScheduleCommand = new AsyncRelayCommand(EnableScheduleAsync, () => !_isScheduling && Roots.Count > 0);
        DisableScheduleCommand = new AsyncRelayCommand(DisableScheduleAsync, () => !_isScheduling && VerificationScheduleEnabled);
        DismissCopyMemoryNoticeCommand = new RelayCommand(() => CopyMemoryNotice = "");
        // With no folders there is nothing to scan and no schedule worth asking about.
        if (Roots.Count > 0)
        {
            // Fire-and-forget: the constructor cannot await. Unfinished copies are only asked
            // about after the scan, because asking earlier could ask about a copy the scan would
            // have found.
            _ = ScanThenFollowUpAsync();
            // Runs alongside the first scan. It returns at once when the schedule is off.
            _ = RefreshScheduleStateAsync();
        }
    }

    /// <summary>
    /// The order is the point: AskAboutUnfinishedCopies reads Archives, which only holds this
    /// scan's cards once ScanAsync has finished.
    /// </summary>
    private async Task ScanThenFollowUpAsync()
    {
        await ScanAsync();
        AskAboutUnfinishedCopies();
    }

    public RelayCommand AddRootCommand { get; }
    public AsyncRelayCommand RescanCommand { get; }
    public RelayCommand CheckAllCopiesCommand { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand RunMissedCheckCommand { get; }
    public AsyncRelayCommand EnableScheduleCommand { get; }
    public AsyncRelayCommand DisableScheduleCommand { get; }
    public RelayCommand DismissCopyMemoryNoticeCommand { get; }

    public bool IsScanning { get => _isScanning; private set => SetProperty(ref _isScanning, value); }
    public string ScanMessage
    {
        get => _scanMessage;
        // HasScanMessage is derived from the field, so it is raised only when the text actually
        // changed.
        private set { if (SetProperty(ref _scanMessage, value)) OnPropertyChanged(nameof(HasScanMessage)); }
    }
    public string SearchQuery
    {
        get => _searchQuery;
        // The search button's enabled state depends on the query, so every real change
        // re-evaluates it.
        set { if (SetProperty(ref _searchQuery, value)) SearchCommand.RaiseCanExecuteChanged(); }
    }
    public bool IsSearching { get => _isSearching; private set => SetProperty(ref _isSearching, value); }
    public string SearchMessage
    {
        get => _searchMessage;
        private set { if (SetProperty(ref _searchMessage, value)) OnPropertyChanged(nameof(HasSearchMessage)); }
    }

    public int VerificationEveryDays
    {
        get => _verificationEveryDays;
        set
        {
            // Same clamp as the constructor: 0 or -3 becomes 1.
            int normalized = Math.Max(1, value);
            // Only when a schedule is registered does a change leave it out of step with what the
            // task runs. With the schedule off, the new value simply takes effect the next time it
            // is turned on.
            if (SetProperty(ref _verificationEveryDays, normalized) && VerificationScheduleEnabled)
                ScheduleStatus = "Schedule settings changed; choose Apply schedule changes.";
        }
    }

    public bool VerificationRepair
    {
        get => _verificationRepair;
        set
        {
            if (SetProperty(ref _verificationRepair, value) && VerificationScheduleEnabled)
                ScheduleStatus = "Schedule settings changed; choose Apply schedule changes.";
        }
    }
    public bool VerificationFull
    {
        get => _verificationFull;
        set
        {
            if (SetProperty(ref _verificationFull, value) && VerificationScheduleEnabled)
                ScheduleStatus = "Schedule settings changed; choose Apply schedule changes.";
        }
    }
    public bool VerificationScheduleEnabled
    {
        get => _verificationScheduleEnabled;
        private set
        {
            if (SetProperty(ref _verificationScheduleEnabled, value))
            {
                OnPropertyChanged(nameof(ScheduleStateText));
                OnPropertyChanged(nameof(ScheduleActionText));
                // The Disable command can only run while a schedule is enabled, so its button must
                // be re-evaluated on every flip.
                DisableScheduleCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _attentionSummary = "";
    private string _reassurance = "";
    private string _copyMemoryNotice = "";

    /// <summary>What the library as a whole needs, said in one sentence. Empty when
    /// nothing needs doing. The same information as the Needs attention filter, in the
    /// prose the guide asks for when it describes a library.</summary>
    public string AttentionSummary
    {
        get => _attentionSummary;
        private set { if (SetProperty(ref _attentionSummary, value)) OnPropertyChanged(nameof(HasAttention)); }
    }

    public bool HasAttention => _attentionSummary.Length > 0;

    /// <summary>Whether any archive missed its scheduled check, which gets its own button:
    /// a missed check is the one thing here that has an obvious, immediate fix.</summary>
    public bool HasOverdue { get => _hasOverdue; private set => SetProperty(ref _hasOverdue, value); }

    /// <summary>Runs the scheduled task now, instead of waiting for the case it exists
    /// for: a user who knows the computer was off when a check was due.</summary>
    public void RunMissedCheckNow()
    {
        // A snapshot, so the argument list cannot change while it is being built.
        string[] dirs = Roots.ToArray();
        if (dirs.Length == 0) return;
        var args = ScheduledTaskManager.BuildArgumentList(
            dirs, _settings.VerificationHistoryPath, VerificationFull, VerificationRepair);
        // Rescans afterwards so overdue flags reflect the check that just ran, whatever its
        // outcome.
        _startJob("Run the missed check", args, _ => ScanAsync());
    }

    /// <summary>The one-sentence summary the guide asks for. Pure, so the wording can be
    /// tested.</summary>
    public static string DescribeAttention(int damaged, int missingCopies, int overdue = 0)
    {
        // All zero gives an empty string, and HasAttention is false exactly then.
        if (damaged == 0 && missingCopies == 0 && overdue == 0) return "";
        // Only overdue checks: worded as reassurance rather than alarm, with a likely cause.
        if (damaged == 0 && missingCopies == 0)
            return (overdue == 1
                       ? "1 archive missed its scheduled check, "
                       : $"{overdue} archives missed their scheduled check, ")
                 + "most likely because the computer was off or asleep when it was due. "
                 + "Nothing is wrong yet: run the check now, or leave it for the next "
                 + "scheduled one.";
        var parts = new List<string>();
        if (damaged > 0)
            parts.Add(damaged == 1
                ? "1 archive did not pass its last check"
                : $"{damaged} archives did not pass their last check");
        if (missingCopies > 0)
            parts.Add(missingCopies == 1
                ? "1 archive has lost a copy"
                : $"{missingCopies} archives have lost a copy");
        if (overdue > 0)
            parts.Add(overdue == 1
                ? "1 archive missed its scheduled check"
                : $"{overdue} archives missed their scheduled check");
        // For example, damaged 2 and overdue 1 give "2 archives did not pass their last check, and
        // 1 archive missed its scheduled check. The affected archives are marked below, …".
        return string.Join(", and ", parts) + ". The affected archives are marked below, "
             + "each with what to do about it.";
    }

    /// <summary>The plain-language headline about how the library is doing. Empty when
    /// something needs attention instead: the two headlines mean opposite things and must
    /// never show together.</summary>
    public string Reassurance
    {
        get => _reassurance;
        private set { if (SetProperty(ref _reassurance, value)) OnPropertyChanged(nameof(HasReassurance)); }
    }

    public bool HasReassurance => _reassurance.Length > 0;

    /// <summary>What the first scan of a library that existed before ArchiveHive explains once.</summary>
    public string CopyMemoryNotice
    {
        get => _copyMemoryNotice;
        private set { if (SetProperty(ref _copyMemoryNotice, value)) OnPropertyChanged(nameof(HasCopyMemoryNotice)); }
    }

    public bool HasCopyMemoryNotice => _copyMemoryNotice.Length > 0;

    /// <summary>Pure, so the wording can be tested. Empty when there is nothing to report,
    /// which is not the same as nothing being wrong.</summary>
    public static string DescribeReassurance(int archives, int checkedArchives, int copies, string lastCheckedText)
    {
        // No archives means nothing to reassure about. The empty-library message comes from
        // DescribeEmptyLibrary instead.
        if (archives == 0) return "";
        if (checkedArchives == 0)
            return "These archives have not been checked yet. Choose Check all copies "
                 + "to find out how they are doing. Nothing is wrong; ArchiveHive has "
                 + "simply not looked.";
        string copyWord = copies == 1 ? "copy" : "copies";
        // For example, 5 archives with 3 checked gives " 2 of them have not been checked yet.",
        // and 1 unchecked gives "has".
        string haveNot = checkedArchives < archives
            ? $" {archives - checkedArchives} of them " + (archives - checkedArchives == 1 ? "has" : "have") + " not been checked yet." : "";
        return $"All {copies} {copyWord} of {checkedArchives} "
             + $"{(checkedArchives == 1 ? "archive" : "archives")} were healthy at the last check"
             + (lastCheckedText.Length > 0 ? ", " + lastCheckedText : "") + "." + haveNot;
    }

    /// <summary>Says out loud what a scan could not read, so an empty library is not the
    /// same as an empty disk. Pure, so the wording can be tested.</summary>
    public static string DescribeScanProblems(IReadOnlyList<string> missingRoots,
                                              IReadOnlyList<string> unreadableRoots,
                                              IReadOnlyList<string> unreadableArchives)
    {
        // Empty when every root and archive was read. Otherwise each non-empty list adds its own
        // sentence, in a fixed order: missing, then unopenable, then unanswering.
        if (missingRoots.Count == 0 && unreadableRoots.Count == 0 && unreadableArchives.Count == 0) return "";
        string text = "Some of what ArchiveHive watches could not be read just now, so the "
                    + "list below may be incomplete.";
        if (missingRoots.Count > 0)
            text += missingRoots.Count == 1
                ? " One folder is not there right now, which usually means a drive is "
                  + "disconnected: " + missingRoots[0] + ". It will be read again when it is back."
                : $" {missingRoots.Count} folders are not there right now, which "
                  + "usually means a drive is disconnected: " + string.Join(", ", missingRoots)
                  + ". They will be read again when they are back.";
        if (unreadableRoots.Count > 0)
            text += unreadableRoots.Count == 1
                ? " One folder could not be opened, so nothing inside it is listed: " + unreadableRoots[0] + "."
                : $" {unreadableRoots.Count} folders could not be opened, so "
                  + "nothing inside them is listed: " + string.Join(", ", unreadableRoots) + ".";
        if (unreadableArchives.Count > 0)
            text += unreadableArchives.Count == 1
                ? " One archive did not answer when asked about itself: " + unreadableArchives[0]
                  + ". The archive.log file in that same folder records why."
                : $" {unreadableArchives.Count} archives did not answer when "
                  + "asked about themselves: " + string.Join(", ", unreadableArchives)
                  + ". Each one keeps an archive.log in its own folder recording why.";
        return text;
    }

    /// <summary>What the library says when there are no archives and nothing else to say.
    /// Pure, so the wording can be tested.</summary>
    public static string DescribeEmptyLibrary()
        => "No archives were found in the folders you added. If your archives are "
         + "somewhere else, choose Add archive folder to point ArchiveHive at them.";

    /// <summary>Names one folder in the "could not be read" lists together with why, so
    /// a listed folder says whether it was away or refused what it asked. The same shape
    /// as ArchiveCardViewModel.Because.</summary>
    private static string Because(string path, string reason) => path + " (" + reason.TrimEnd('.', ' ') + ")";

    public string ScheduleStateText => VerificationScheduleEnabled ? "Schedule enabled" : "Schedule disabled";
    public string ScheduleActionText => VerificationScheduleEnabled ? "Apply schedule changes" : "Turn on schedule";
    public string ScheduleStatus { get => _scheduleStatus; private set => SetProperty(ref _scheduleStatus, value); }
    public bool HasScanMessage => _scanMessage.Length > 0;
    public bool HasSearchMessage => _searchMessage.Length > 0;
    public bool HasSearchResults => SearchResults.Count > 0;
    public bool HasRoots => Roots.Count > 0;

    public void RemoveRoot(string root)
    {
        // Removed from both the live list and the saved settings, then saved, so the folder does
        // not come back on restart.
        Roots.Remove(root);
        _settings.ArchiveRoots.Remove(root);
        _settings.Save();
        OnRootsChanged();
        // The cards for archives under the removed folder only disappear with a rescan.
        _ = ScanAsync();
    }

    /// <summary>Adds a second copy to one archive, whose card the user is looking at.
    /// Three steps, each one plain: ArchiveHive opens the archive folder, the user
    /// copies that whole folder somewhere themselves, and the chosen folder is added
    /// to the watched ones, after which the next scan finds the copy and the two
    /// archives recognise each other as copies of one image.</summary>
    public async Task StartAddCopyAsync(ArchiveCardViewModel card)
    {
        if (MessageBox.Show(
                "A second copy is what lets ArchiveHive repair damage: a piece that goes bad in "
              + "one copy is replaced with the good one from another copy.\n\n"
              + "Three steps:\n\n"
              + "  1. ArchiveHive opens the archive folder.\n"
              + "  2. You copy that whole folder somewhere else: another drive, another "
              + "computer, a network location. However you normally copy a folder.\n"
              + "  3. You tell ArchiveHive where you put it.\n\n"
              + "Open the archive folder now?",
                "Add a second copy", MessageBoxButton.OKCancel, MessageBoxImage.Information)
            != MessageBoxResult.OK)
            return;
        // A restart must not have to rediscover what this user has already decided. The
        // record outlives the process, so starting a copy and walking away for a while still
        // ends with the question being asked rather than with one small ring.
        NotePendingCopy(card);
        card.OpenFolderCommand.Execute(null);
        if (MessageBox.Show(
                "When the copy has finished, choose the folder you copied it into.\n\n"
              + "Choose the folder that CONTAINS the copied archive folder, not the copied "
              + "folder itself. ArchiveHive looks inside it.\n\n"
              + "Nothing is copied or changed by choosing a folder, and you can do this later "
              + "instead with \"Add archive folder\" at the top of this page.\n\n"
              + "Choose the folder now?",
                "Where did you put the copy?", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK)
            return;
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose the folder that now contains the copy",
        };
        if (dialog.ShowDialog() != true) return;
        // Nothing findable answers the question on the spot: the copy is only found by a
        // rescan, and it may not be there yet. So the Archives section is watched around
        // the rescan instead of expecting something synchronous back.
        string archiveId = card.ArchiveId;
        // Captured before the rescan rebuilds Archives. The card object itself is replaced, so its
        // count would not change.
        int before = card.ReplicaCount;
        await AddRootPathAsync(dialog.FolderName);
        // The new count comes from the rebuilt card with the same id. An empty id never matches,
        // so after stays equal to before and the "not found" message is shown.
        int after = Archives.FirstOrDefault(a => a.ArchiveId == archiveId
                                                 && archiveId.Length > 0)?.ReplicaCount ?? before;
        // Only a rise in copies counts as found. The pending record stays otherwise, so the
        // question can come back after a restart.
        if (after > before)
        {
            ClearPendingCopy(archiveId);
            MessageBox.Show(DescribeCopyFound(after), "Found it",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            // A negative answer is still an answer, and silence reads as the software
            // having nothing to say about a folder the user believes holds the copy.
            MessageBox.Show(DescribeCopyNotFound(dialog.FolderName), "No copy found there yet",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>What to tell the user when the copy they chose turned up, pure so the
    /// wording can be tested. No showy affirmation: the sentence is the same tone as the
    /// rest of the software and names the practical gain rather than the event.</summary>
    public static string DescribeCopyFound(int copies)
        => $"Found it. This archive now has {copies} copies, and each one can "
         + "repair the others: a damaged piece in one is replaced with the good one from another.";

    public static string DescribeCopyNotFound(string folder)
        => "I did not find a copy of this archive in " + folder + ". Has the copy finished?\n\n"
         + "Nothing is wrong with the archive you already have, and nothing was changed. "
         + "The folder is now registered, so the copy will appear here on its own once it is "
         + "complete -- choose Rescan to look again.";

    /// <summary>What the library tells the user about a first scan of a folder its own copy
    /// memory has never seen written. An empty library needs nothing and says nothing:
    /// saying so once would be filler, not reassurance.</summary>
    public static string DescribeCopyMemoryStart(int archives, int copies)
    {
        if (archives == 0) return "";
        return "ArchiveHive is starting from what it can see today: "
             + $"{copies} {(copies == 1 ? "copy" : "copies")} of {archives} {(archives == 1 ? "archive" : "archives")}, "
             + "in the folders you have added. From now on it will tell you if one of "
             + "them goes missing. It cannot know about a copy it has never seen, so "
             + "add the folder of any copy you want it to watch.";
    }

    public static string DescribeUnfinishedCopy(string archiveName)
        => "Earlier you started making a second copy of " + archiveName + ", and "
         + "ArchiveHive has not seen it yet.\n\nIf the copy is finished, choose its folder "
         + "now and it will be counted. If you changed your mind, say so and this will not "
         + "be mentioned again.\n\nChoose the folder now?";

    public static string DescribeRetiredCopies(IReadOnlyList<string> retired)
    {
        if (retired.Count == 0) return "";
        return (retired.Count == 1 ? "Not counting one copy you retired: "
                                   : $"Not counting {retired.Count} copies you retired: ")
             + string.Join(", ", retired) + ". ArchiveHive will not mention "
             + (retired.Count == 1 ? "it" : "them") + " again.";
    }

    /// <summary>When a seal that will not open was first reported, so someone who has been
    /// waiting months with a flag in front of them can see it is a state rather than news.
    /// Empty when nothing is outstanding.</summary>
    public static string DescribeUnresolvedSince(DateTimeOffset? since, int checks)
    {
        // Nothing before a second check: one report is news, not yet a lasting state.
        if (!since.HasValue || checks <= 1) return "";
        return $"First reported {since.Value.UtcDateTime:d MMMM yyyy}, and still "
             + $"unresolved after {checks} checks.";
    }

    private void NotePendingCopy(ArchiveCardViewModel card)
    {
        // An archive without an id cannot be matched on a later scan, so there is nothing to
        // remember.
        if (card.ArchiveId.Length == 0) return;
        _settings.PendingCopies[card.ArchiveId] = new PendingCopyRecord
        {
            ArchiveDir = card.ArchiveDir, ArchiveName = card.TitleText, StartedUtc = DateTime.UtcNow,
        };
        // Saved at once, so the record survives a restart even if the user walks away.
        _settings.Save();
    }

    private void ClearPendingCopy(string archiveId)
    {
        // Saves only when something was actually removed.
        if (_settings.PendingCopies.Remove(archiveId)) _settings.Save();
    }

    public void RetireCopies(ArchiveCardViewModel card)
    {
        // Nothing to retire without an id or without copies this scan reported as gone.
        if (card.ArchiveId.Length == 0 || card.MissingCopyPaths.Count == 0) return;
        if (MessageBox.Show(
                "Mark " + (card.MissingCopyPaths.Count == 1 ? "this copy" : "these copies")
              + " as retired on purpose?\n\n" + string.Join(Environment.NewLine, card.MissingCopyPaths)
              + "\n\nArchiveHive will stop reporting " + (card.MissingCopyPaths.Count == 1 ? "it" : "them")
              + " as lost, and will stop counting " + (card.MissingCopyPaths.Count == 1 ? "it" : "them")
              + " among the copies you have. Nothing is deleted, and you can undo this from the same card.",
                "Retire a copy", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The retired list is created on first use and kept per archive id.
        if (!_settings.RetiredArchiveCopies.TryGetValue(card.ArchiveId, out var retired))
        {
            retired = new List<string>();
            _settings.RetiredArchiveCopies[card.ArchiveId] = retired;
        }
        foreach (string path in card.MissingCopyPaths)
            if (!retired.Contains(path, StringComparer.OrdinalIgnoreCase)) retired.Add(path);
        if (_settings.KnownArchiveCopies.TryGetValue(card.ArchiveId, out var known))
            known.RemoveAll(p => retired.Contains(p, StringComparer.OrdinalIgnoreCase));
        _settings.Save();
        // Rescans so the card loses its missing-copy warning and gains the retired text.
        _ = ScanAsync();
    }

    public void UndoRetireCopies(ArchiveCardViewModel card)
    {
        if (card.ArchiveId.Length == 0) return;
        // Undo restores every retired copy of this archive at once, not one path. Nothing is saved
        // or rescanned when none were retired.
        if (_settings.RetiredArchiveCopies.Remove(card.ArchiveId))
        {
            _settings.Save();
            _ = ScanAsync();
        }
    }

    /// <summary>The root a seen path sits under, so its disconnection can be named in
    /// human terms rather than as a path ending again.</summary>
    private string? RootOf(string path)
        => Roots.FirstOrDefault(root => IsWithin(path, root));

    /// <summary>The root itself or a path inside it; a sibling whose name only starts with the
    /// root's name is not inside it.</summary>
    private static bool IsWithin(string path, string root)
        => path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
        && (path.Length == root.Length || Path.EndsInDirectorySeparator(root) || Path.EndsInDirectorySeparator(path[..(root.Length + 1)]));

    /// <summary>
    /// A known copy under a folder that is no longer watched is neither away nor gone: the user
    /// stopped watching it.
    /// </summary>
    private bool IsUnderARegisteredRoot(string path)
        => Roots.Any(root => IsWithin(path, root));

    /// <summary>
    /// A directory counts as an archive if it has a finished manifest or an in-progress capture
    /// state, so unfinished captures are listed too.
    /// </summary>
    private static bool IsArchiveDirectory(string path)
        => File.Exists(Path.Combine(path, "manifest.toml"))
        || File.Exists(Path.Combine(path, "capture-state.toml"));

    private void AddRoot()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a folder that contains archive directories",
        };
        if (dialog.ShowDialog() != true) return;
        AddRootPath(dialog.FolderName);
    }

    /// <summary>
    /// Fire-and-forget wrapper for callers that cannot await. The scan still runs.
    /// </summary>
    private void AddRootPath(string path) => _ = AddRootPathAsync(path);

    private async Task AddRootPathAsync(string path)
    {
        // This uses the collection's default, case-sensitive string comparison, unlike the
        // case-insensitive checks used during scans.
        if (!Roots.Contains(path))
        {
            Roots.Add(path);
            _settings.ArchiveRoots.Add(path);
            _settings.Save();
            OnRootsChanged();
        }
        // Rescans even when the folder was already watched, so choosing it again still looks for
        // new copies.
        await ScanAsync();
    }

    private void OnRootsChanged()
    {
        OnPropertyChanged(nameof(HasRoots));
        SearchCommand.RaiseCanExecuteChanged();
        EnableScheduleCommand.RaiseCanExecuteChanged();
        // A registered task keeps the folder list it was given at registration, so any change
        // leaves it behind until it is applied again.
        if (VerificationScheduleEnabled)
            ScheduleStatus = Roots.Count == 0
                ? "The existing schedule still uses its previous folders. Add a folder and apply changes, or turn off the schedule."
                : "Archive folders changed; choose Apply schedule changes.";
    }

    /// <summary>Finds archive directories at each registered root and one level under it,
    /// reads each one's info, and rebuilds the cards so the UI holds no stale state across
    /// rescans. The two levels cover the usual layouts: an archive whose directory is itself
    /// a registered watched folder, and libraries that group their archives in subfolders;
    /// grouping folders several levels deep may be added directly.</summary>
    public async Task ScanAsync()
    {
        // IsScanning disables Rescan. The finally block of the newest scan turns both back off,
        // whatever happens.
        int generation = ++_scanGeneration;
        IsScanning = true;
        Busy.Start("Scanning archive folders…", "Looking for archive directories under the registered folders.");
        RescanCommand.RaiseCanExecuteChanged();
        try
        {
            // The scan has two phases: walking the folders (which can pause when a drive is
            // asleep), and asking each archive about itself.
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var missingRoots = new List<string>();
            var unreadableRoots = new List<string>();
            var unreadableArchives = new List<string>();
            // A snapshot: the loop and its awaits must not see Roots change underneath them.
            foreach (string root in Roots.ToArray())
            {
                try
                {
                    // A missing root is reported as away, not as an error, and the other roots are
                    // still read.
                    if (!Directory.Exists(root)) { missingRoots.Add(root); continue; }
                    if (IsArchiveDirectory(root)) dirs.Add(root);
                    foreach (string level1 in Directory.EnumerateDirectories(root))
                    {
                        if (IsArchiveDirectory(level1)) dirs.Add(level1);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A folder that answers with an error may still hold archives a moment
                    // later, and saying which folder failed is what lets someone with an
                    // empty library find out why before clicking around looking for archives.
                    unreadableRoots.Add(Because(root, ex.Message));
                }
            }
            var queried = new List<(string Dir, ResultEvent Info)>();
            // Sorted, so progress and grouping follow the same order on every scan.
            string[] orderedDirs = dirs.OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToArray();
            int loaded = 0;
            foreach (string dir in orderedDirs)
            {
                // Copied into a local so each dispatched update shows its own number, not the
                // counter's value when it happens to run.
                int current = ++loaded;
                _dispatch(() => Busy.Update(
                    $"Reading archive metadata — {current} of {orderedDirs.Length} " +
                    $"({Path.GetFileName(dir)})"));
                // After this await the loop may continue off the UI thread, which is why progress
                // and the card rebuild go through _dispatch.
                ResultEvent? info = await QueryInfoAsync(dir).ConfigureAwait(false);
                // A directory with no info result, or a non-zero exit, is listed as unreadable
                // rather than silently dropped.
                if (info is not null) queried.Add((dir, info));
                else unreadableArchives.Add(dir);
            }
            VerificationHistory history = VerificationHistory.Load(_settings.VerificationHistoryPath);
            // Several directories can hold copies of one image: group them before any
            // card is made, so the library shows one archive with its copies rather than
            // the same archive several times over.
            var groups = GroupReplicaCards(queried);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            _dispatch(() =>
            {
                // A scan started since this one read the folders later, so its result stands.
                if (generation != _scanGeneration) return;
                // The first scan of a library ArchiveHive did not create finds archives
                // whose copies it has never heard of, and every page of its reassurance
                // would otherwise be trusting an empty memory. One plain sentence, shown
                // once, says what the library believes.
                bool firstSightOfThisLibrary = !_settings.CopyMemoryExplained && _settings.KnownArchiveCopies.Count == 0;
                Archives.Clear();
                foreach (var (paths, info) in groups)
                {
                    var card = new ArchiveCardViewModel(paths, info, this);
                    card.ApplyVerificationHistory(history.ForArchive(card.ArchiveId, now, VerificationEveryDays, VerificationScheduleEnabled));
                    NoteMissingCopies(card);
                    Archives.Add(card);
                }
                // Only explained once archives exist. An empty first scan leaves the flag unset
                // for a later one.
                if (firstSightOfThisLibrary && Archives.Count > 0)
                {
                    CopyMemoryNotice = DescribeCopyMemoryStart(Archives.Count, Archives.Sum(a => a.ReplicaCount));
                    _settings.CopyMemoryExplained = true;
                    _settings.CopyMemoryStartedUtc = DateTime.UtcNow.ToString("o");
                }
                // Persists the KnownArchiveCopies that NoteMissingCopies updated, as well as the
                // first-sight flag.
                _settings.Save();
                UpdateLibrarySummary();
                // A scan that looks empty is not the same as a library that is empty: a
                // disconnected drive answers nothing, and the user should be told why.
                string scanProblems = DescribeScanProblems(missingRoots, unreadableRoots, unreadableArchives);
                // Scan problems take precedence. The empty-library hint appears only when nothing
                // failed, no archive was found and folders exist.
                ScanMessage = scanProblems.Length > 0 ? scanProblems
                    : Archives.Count == 0 && Roots.Count > 0 ? DescribeEmptyLibrary() : "";
            });
        }
        finally
        {
            // Dispatched too, because the finally block may run off the UI thread.
            _dispatch(() =>
            {
                if (generation != _scanGeneration) return;
                Busy.Stop(); IsScanning = false; RescanCommand.RaiseCanExecuteChanged();
            });
        }
    }

    /// <summary>Tells the user what this scan found has changed about this archive's
    /// copies, and keeps the record. A copy this user once made is remembered even after its
    /// folder is gone, and an archive whose recorded copies have stopped adding up is
    /// reported as one the user should look at, naming where the missing copy was.</summary>
    private void NoteMissingCopies(ArchiveCardViewModel card)
    {
        // No id means no copy record to compare against.
        if (card.ArchiveId.Length == 0) return;
        var found = card.ReplicaPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var retired = _settings.RetiredArchiveCopies.TryGetValue(card.ArchiveId, out var places)
            ? places.ToHashSet(StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The retired text is set even when there is no known-copy record yet.
        card.RetiredCopyText = DescribeRetiredCopies(retired.ToList());
        var offline = new List<string>();
        if (_settings.KnownArchiveCopies.TryGetValue(card.ArchiveId, out var known))
        {
            var gone = new List<string>();
            // A copy in a folder that has gone is named as away, and not counted as gone: a
            // drive that is disconnected and a copy that is lost need opposite reactions.
            // A retired copy is skipped on purpose, so it is not reported as missing.
            foreach (string place in known)
            {
                // A copy found this scan, or retired by the user, is never reported.
                if (found.Contains(place) || retired.Contains(place)) continue;
                if (!IsUnderARegisteredRoot(place)) continue;
                string? root = RootOf(place);
                // If the watched folder above the path is itself missing, the copy is away. If
                // that folder is readable and the copy is not in it, the copy is gone.
                if (root is not null && !Directory.Exists(root)) offline.Add(place); else gone.Add(place);
            }
            card.OfflineCopyText = DescribeOfflineCopies(offline);
            card.MissingCopyText = DescribeMissingCopies(gone);
            // And kept, so the card can retire them on request.
            card.MissingCopyPaths = gone;
        }
        // The record becomes what was found plus every copy remembered before, so a copy that is
        // gone is reported at every scan until it is retired.
        _settings.KnownArchiveCopies[card.ArchiveId] = found.Concat(known ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static string DescribeOfflineCopies(IReadOnlyList<string> offline)
    {
        if (offline.Count == 0) return "";
        return (offline.Count == 1 ? "One copy of this archive is on a folder that is not "
                                   : $"{offline.Count} copies of this archive are on folders "
                                     + "that are not ")
             + "reachable right now, which usually means a drive is disconnected: "
             + string.Join(", ", offline) + ". Nothing is wrong, and it will be checked again when it is back.";
    }

    public static string DescribeMissingCopies(IReadOnlyList<string> gone)
    {
        if (gone.Count == 0) return "";
        return (gone.Count == 1 ? "A copy of this archive is gone from a folder that is "
                                : $"{gone.Count} copies of this archive are gone from "
                                  + "folders that are ")
             + "otherwise readable: " + string.Join(", ", gone)
             + ". Check the copies you still have, then make another one.";
    }

    public static string DescribeCopiesKnown(int copies)
        => copies <= 1
            ? "One copy in the folders you have added, protected by its own recovery data"
            : $"Protected by {copies} copies in the folders you have added, "
              + "and its own recovery data";

    /// <summary>Finds copies the user began making earlier and asks, once each, whether
    /// they want to point at one now. Only after a scan: asking before the library has been
    /// read could ask about a copy ArchiveHive can already see. A copy that has gone
    /// unfindable stays one the user can still point at by hand; the matching ring is what
    /// reports that it is no longer there.</summary>
    private void AskAboutUnfinishedCopies()
    {
        // Nothing pending, nothing to ask.
        if (_settings.PendingCopies.Count == 0) return;
        // Iterates over a copy of the keys, because ClearPendingCopy removes entries during the
        // loop.
        foreach (string id in _settings.PendingCopies.Keys.ToList())
        {
            PendingCopyRecord record = _settings.PendingCopies[id];
            ArchiveCardViewModel? card = Archives.FirstOrDefault(a => a.ArchiveId == id);
            // An archive with no card this scan stays pending, since its folder may only be away.
            if (card is null) continue; // its folder may only be away (a drive that is off)
            // More than one copy means the pending copy has turned up.
            if (card.ReplicaCount > 1) { ClearPendingCopy(id); continue; } // already resolved
            // Each record is asked about at most once.
            if (record.Reminded) continue;
            // Marked and saved before the dialog, so an exit while it is open does not ask the
            // same question again.
            record.Reminded = true; _settings.Save();
            if (MessageBox.Show(DescribeUnfinishedCopy(record.ArchiveName), "The second copy of " + record.ArchiveName,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            { ClearPendingCopy(id); continue; }
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the folder that now contains the copy" };
            if (dialog.ShowDialog() != true)
            { ClearPendingCopy(id); continue; }
            ClearPendingCopy(id);
            AddRootPath(dialog.FolderName);
            // Stops after one folder. The rest wait for the next call of this method.
            return; // one at a time: the rescan settles the rest
        }
    }

    /// <summary>Merges one archive's copies into a single card. Only archives that opened
    /// cleanly and answered as "complete" are grouped: damaged ones stay separate so their
    /// warning still names the folder that actually has the damage.</summary>
    private static List<(IReadOnlyList<string> Paths, ResultEvent Info)> GroupReplicaCards(
        IReadOnlyList<(string Path, ResultEvent Info)> items)
    {
        var groups = new List<(IReadOnlyList<string> Paths, ResultEvent Info)>();
        var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, info) in items)
        {
            string id = ArchiveCardViewModel.GetString(info.Raw, "archive_id");
            string status = ArchiveCardViewModel.GetString(info.Raw, "status");
            bool resumable = ArchiveCardViewModel.GetBool(info.Raw, "resumable");
            // Anything not complete, still resumable, or without an id becomes its own group of
            // one path.
            if (status != "complete" || resumable || id.Length == 0)
            {
                // Damaged, unreadable or unfinished archives always stand on their own,
                // so their warning still names the folder that actually has the damage.
                groups.Add((new[] { path }, info));
                continue;
            }
            // Only the first item with an id builds its group. Later items with the same id are
            // already inside it.
            if (!handled.Add(id)) continue;
            // Collects every complete, non-resumable item whose id matches (case-insensitively),
            // sorted by path.
            string[] paths = items
                .Where(item => ArchiveCardViewModel.GetString(item.Info.Raw, "status") == "complete"
                    && !ArchiveCardViewModel.GetBool(item.Info.Raw, "resumable")
                    && ArchiveCardViewModel.GetString(item.Info.Raw, "archive_id")
                        .Equals(id, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Path)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The group carries the info of the first item seen for that id. The scan sorts items
            // by path, so that is also the group's first path.
            groups.Add((paths, info));
        }
        // Sorted by first path, so a group lands where its first directory would have and the list
        // order is stable across scans.
        groups.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Paths[0], right.Paths[0]));
        return groups;
    }

    /// <summary>Opens (and fills in) the archive's preservation record. The library's copy
    /// history adds every place an identical copy has been seen, not just those named in
    /// this archive's own metadata.</summary>
    public void OpenPreservation(ArchiveCardViewModel card)
    {
        try
        {
            string localPath = PreservationRecord.LocalPath(card.ArchiveId);
            var record = File.Exists(localPath)
                ? PreservationRecord.Read(localPath, card.ArchiveId)
                : new PreservationRecord { ArchiveId = card.ArchiveId, Label = card.TitleText };
            // The label always follows the card's current title, even for a record read from disk.
            record.Label = card.TitleText;
            var known = _settings.KnownArchiveCopies.GetValueOrDefault(card.ArchiveId) ?? new List<string>();
            // Known copies include ones that are only away this scan, so the record is not limited
            // to what is reachable now.
            record.RememberCopies(card.ReplicaPaths.Concat(known), Environment.MachineName);
            if (File.Exists(_settings.VerificationHistoryPath))
                record.ApplyHistory(File.ReadLines(_settings.VerificationHistoryPath), Environment.MachineName);
            new PreservationWindow(record,
                PreservationRecord.DescribeCapture(card.Status, card.ReadErrors), card.ArchiveDir)
            { Owner = Application.Current.MainWindow }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Application.Current.MainWindow,
                "Could not open the preservation record: " + ex.Message, "Preservation record",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Runs the read-only `report` command and opens the file it produces. Falls
    /// back to showing the job pane if anything fails, so the user is never left without a
    /// way to see the archive's summary.</summary>
    public async Task OpenSummaryAsync(ArchiveCardViewModel card)
    {
        // After a ConfigureAwait(false), OpenPath may run off the UI thread, while the fallback
        // job is dispatched.
        var job = _jobs.StartQuery(new[] { "report", card.ArchiveDir });
        string report = "";
        await foreach (var ev in job.Events.ReadAllAsync().ConfigureAwait(false))
        {
            if (ev is ResultEvent result && result.Cmd == "report")
            {
                if (result.Raw.TryGetProperty("report", out var p) && p.ValueKind == JsonValueKind.String)
                    report = p.GetString() ?? "";
            }
        }
        int exit = await job.Completion.ConfigureAwait(false);
        // A success exit with no report path still falls back to the visible job.
        if (exit == 0 && report.Length > 0)
            ArchiveCardViewModel.OpenPath(report);
        else
            _dispatch(() => StartArchiveJob(card, "report", "Print summary"));
    }

    /// <summary>Runs `info` and returns the result event, or null if the process never
    /// produced one (for example because the CLI executable is missing).</summary>
    private async Task<ResultEvent?> QueryInfoAsync(string archiveDir)
    {
        var job = _jobs.StartQuery(new[] { "info", archiveDir });
        ResultEvent? info = null;
        await foreach (var ev in job.Events.ReadAllAsync().ConfigureAwait(false))
        {
            if (ev is ResultEvent result && result.Cmd == "info") info = result;
        }
        int exit = await job.Completion.ConfigureAwait(false);
        // A non-zero exit discards even an info event that did arrive.
        return exit == 0 ? info : null;
    }

    private async Task SearchAsync()
    {
        // The query is trimmed and the roots snapshotted before the first await, while still on
        // the UI thread.
        string query = SearchQuery.Trim();
        string[] dirs = Roots.ToArray();
        IsSearching = true;
        SearchCommand.RaiseCanExecuteChanged();
        SearchMessage = "Searching file indexes…";
        // Old results go before the search starts, so a failed search never shows stale matches as
        // if they were its own.
        SearchResults.Clear();
        OnPropertyChanged(nameof(HasSearchResults));

        try
        {
            var arguments = new List<string> { "search" };
            foreach (string dir in dirs) { arguments.Add("--root"); arguments.Add(dir); }
            arguments.Add("--query"); arguments.Add(query);
            var job = _jobs.StartQuery(arguments);
            var matches = new List<FileSearchResultViewModel>();
            // Unparseable output lines are counted and reported, not shown as results.
            int malformed = 0;
            await foreach (var ev in job.Events.ReadAllAsync().ConfigureAwait(false))
            {
                if (ev is FileEvent file) matches.Add(new FileSearchResultViewModel(file));
                else if (ev is MalformedEvent) malformed++;
            }
            int exit = await job.Completion.ConfigureAwait(false);
            _dispatch(() =>
            {
                foreach (var match in matches) SearchResults.Add(match);
                OnPropertyChanged(nameof(HasSearchResults));
                // Any non-zero exit is worded as incomplete, even when some matches were
                // collected.
                SearchMessage = exit == 0
                    ? $"{matches.Count} matching file{(matches.Count == 1 ? "" : "s")}." +
                      (malformed > 0 ? $" Ignored {malformed} malformed output line(s)." : "")
                    : "The search did not finish, so this is not a complete answer. Nothing was changed. " +
                      "The log output below has the details.";
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => SearchMessage = "The search did not finish, so this is not a complete answer. Nothing was changed. " + ex.Message);
        }
        finally
        {
            _dispatch(() =>
            {
                IsSearching = false;
                SearchCommand.RaiseCanExecuteChanged();
            });
        }
    }

    private async Task EnableScheduleAsync()
    {
        // Disables both schedule buttons until the finally block, so enable and disable cannot
        // overlap.
        SetScheduling(true);
        ScheduleStatus = "Registering scheduled verification…";
        try
        {
            var result = await ScheduledTaskManager.RegisterAsync(
                _jobs.CliExePath, Roots.ToArray(), _settings.VerificationHistoryPath,
                VerificationEveryDays, VerificationFull, _settings.VerificationTaskName, VerificationRepair);
            if (result.Ok)
            {
                // The settings are written only after the task registered. On failure the saved
                // values stay as they were.
                _settings.VerificationEveryDays = VerificationEveryDays;
                _settings.VerificationFull = VerificationFull;
                _settings.VerificationRepair = VerificationRepair;
                _settings.VerificationScheduleEnabled = true;
                _settings.Save();
                VerificationScheduleEnabled = true;
                ScheduleStatus = BuildScheduleStatus();
                // Applying new schedule settings must also reconcile any overdue indicator so the
                // UI matches what the scheduled task will actually report at its next due times.
                _ = ScanAsync();
                _ = RefreshScheduleStateAsync();
            }
            else
            {
                ScheduleStatus = "Could not enable schedule: " + result.Output;
            }
        }
        catch (Exception ex)
        {
            ScheduleStatus = "Could not enable schedule: " + ex.Message;
        }
        finally
        {
            SetScheduling(false);
        }
    }

    private async Task DisableScheduleAsync()
    {
        SetScheduling(true);
        ScheduleStatus = "Removing scheduled verification…";
        try
        {
            var result = await ScheduledTaskManager.RemoveAsync(_settings.VerificationTaskName);
            if (result.Ok)
            {
                _settings.VerificationScheduleEnabled = false;
                _settings.Save();
                VerificationScheduleEnabled = false;
                ScheduleStatus = BuildScheduleStatus();
                // Disabling the schedule also reconciles overdue state to an ordinary
                // non-scheduled result, hiding the missed-check indicator.
                _ = ScanAsync();
            }
            else
            {
                ScheduleStatus = "Could not disable schedule: " + result.Output;
            }
        }
        catch (Exception ex)
        {
            ScheduleStatus = "Could not disable schedule: " + ex.Message;
        }
        finally
        {
            SetScheduling(false);
        }
    }

    private void SetScheduling(bool value)
    {
        _isScheduling = value;
        EnableScheduleCommand.RaiseCanExecuteChanged();
        DisableScheduleCommand.RaiseCanExecuteChanged();
    }

    private async Task RefreshScheduleStateAsync()
    {
        // With no schedule enabled there is no task to ask about.
        if (!VerificationScheduleEnabled) return;
        try
        {
            var result = await ScheduledTaskManager.QueryAsync(_settings.VerificationTaskName);
            // The status always starts from the configured schedule and appends either the task's
            // state or a prompt to register it again.
            ScheduleStatus = result.Found && result.State is not null
                ? BuildScheduleStatus() + " " + ScheduledTaskManager.DescribeState(result.State)
                : BuildScheduleStatus() + " Task Scheduler no longer has this task (" +
                  result.Output + "). Choose Apply schedule changes to register it again.";
        }
        catch (Exception ex)
        {
            ScheduleStatus = BuildScheduleStatus() + " Could not ask Task Scheduler: " + ex.Message;
        }
    }

    private string BuildScheduleStatus()
    {
        if (!VerificationScheduleEnabled) return "Automatic checks are off.";
        // For example, 3 days with full verification gives "Runs every 3 days at 3:00 AM with
        // full-image verification."
        return $"Runs every {VerificationEveryDays} day" + (VerificationEveryDays == 1 ? "" : "s") +
               " at 3:00 AM" + (VerificationFull ? " with full-image verification." : " with a standard integrity check.");
    }

    /// <summary>Checks and repairs the whole library in one go: a `repair-set` run over
    /// every watched archive folder. Copies among the same image's copies repair one
    /// another; when nothing on hand has a piece, the archive's own recovery data does.</summary>
    public void StartCheckAllCopies()
    {
        string[] dirs = Roots.ToArray();
        if (dirs.Length == 0) return;
        if (MessageBox.Show(
                "ArchiveHive will check every copy of every archive in your archive folders, "
              + "and repair anything it can.\n\n"
              + "Where an archive has more than one copy, a damaged piece is replaced with a "
              + "good one from another copy. Other copies are only read, never changed. "
              + "Anything no copy has is rebuilt from the archive's own recovery data.\n\n"
              + "This can take a while on large archives. Continue?",
                "Check and repair all copies?", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        var args = new List<string> { "repair-set" };
        foreach (string dir in dirs) { args.Add("--root"); args.Add(dir); }
        _startJob("Check and repair all copies", args, finished =>
        {
            ShowCheckAllResult(finished);
            _ = ScanAsync();
        });
    }

    /// <summary>The sentence after a check-all, pure so the wording can be tested. Counts
    /// come from the closing repair-set record.</summary>
    public static string DescribeCheckAllResult(int? exitCode, int archives, int copiesRepaired, int copiesFailed,
                                                int singleCopyArchives, int chunksFromCopies,
                                                int chunksFromRecoveryData)
    {
        // A null exit code means the job never reported one, and no counts are trusted.
        if (exitCode is null) return "The check did not finish.";
        string archiveWord = archives == 1 ? "archive" : "archives";
        string copyWord = copiesRepaired == 1 ? "copy" : "copies";
        // Any failure takes precedence over the repair counts. For example, 2 failed and 5
        // repaired gives "2 of 7 copies could not be repaired…".
        if (copiesFailed > 0)
            return $"{copiesFailed} of {copiesRepaired + copiesFailed} copies "
                 + $"could not be repaired. Open the job log to see which ones and why. "
                 + "The copies that could be repaired were.";
        if (chunksFromCopies == 0 && chunksFromRecoveryData == 0)
        {
            string healthy = $"All {copiesRepaired} {copyWord} of {archives} {archiveWord} are healthy. "
                           + "Nothing needed repairing.";
            // This wording uses the singular "has" whatever the count.
            return singleCopyArchives > 0
                ? healthy + $" {singleCopyArchives} of them has only one copy; a "
                          + "second copy somewhere else would let the two repair each other."
                : healthy;
        }
        var parts = new List<string>();
        if (chunksFromCopies > 0)
            parts.Add($"{chunksFromCopies} damaged piece" + (chunksFromCopies == 1 ? " was" : "s were")
                    + " replaced from another copy");
        if (chunksFromRecoveryData > 0)
            parts.Add($"{chunksFromRecoveryData} damaged piece" + (chunksFromRecoveryData == 1 ? " was" : "s were")
                    + " rebuilt from recovery data");
        return "Fixed. " + string.Join(", and ", parts) + $". All {copiesRepaired} {copyWord} of {archives} {archiveWord} "
             + "were checked afterwards and are healthy.";
    }

    private void ShowCheckAllResult(JobViewModel finished)
    {
        int N(string name)
            => finished.Result?.Raw.TryGetProperty(name, out var v) == true && v.TryGetInt32(out int x) ? x : 0;
        // Only the closing repair-set record carries the counts. Anything else is treated as
        // unfinished.
        string text = finished.Result?.Cmd == "repair-set"
            ? DescribeCheckAllResult(finished.ExitCode, N("archives"), N("copies_repaired"),
                N("copies_failed"), N("single_copy_archives"), N("chunks_from_copies"),
                N("chunks_from_recovery_data"))
            : "The check did not finish. Open the job log to see why.";
        // The job callback may arrive off the UI thread, and a message box needs it.
        _dispatch(() => MessageBox.Show(text, "Copies checked",
            MessageBoxButton.OK, MessageBoxImage.Information));
    }

    /// <summary>Repairs one archive after explicit user confirmation, passing its known
    /// companion copies so damage in any copy can be repaired from another.</summary>
    public void StartRepair(ArchiveCardViewModel card)
    {
        // ReplicaPaths[0] is treated as this archive's own directory, and only the rest are
        // offered as sources. ArchiveJobArguments skips the same first path.
        IReadOnlyList<string> others = card.ReplicaPaths.Skip(1).ToList();
        string copies = others.Count > 0
            ? "\n\nIt will draw good pieces from " + (others.Count == 1 ? "this copy:"
                : $"these {others.Count} copies:") + "\n\n  " + string.Join("\n  ", others)
              + "\n\nAnything none of them has is rebuilt from this archive's own recovery data."
            : "\n\nNo other copy of this archive is in your library, so repair will use this archive's "
              + "own recovery data alone. A second copy somewhere else would give it more to work with.";
        if (MessageBox.Show(
                "Repair can replace damaged archive pieces, regenerate recovery files, and rewrite archive checksums. "
              + "It changes files inside:\n\n" + card.ArchiveDir + copies + "\n\n"
              + "The result is checked afterwards. Continue?",
                "Repair this archive?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            != MessageBoxResult.Yes) return;
        StartArchiveJob(card, "repair", "Repair archive");
    }

    /// <summary>Builds the argument list for one archive's command: `repair` also gets the
    /// archive's other copies as replicas, and `health` gets the settings history path when
    /// one is set.</summary>
    public static List<string> ArchiveJobArguments(
        string command, string archiveDir, IReadOnlyList<string> replicaPaths,
        string historyPath, IReadOnlyList<string> extraArgs)
    {
        var arguments = new List<string> { command, archiveDir };
        // Only repair gets --replica arguments, one pair per other copy.
        if (command == "repair")
            foreach (string other in replicaPaths.Skip(1)) { arguments.Add("--replica"); arguments.Add(other); }
        // Health records into the history only when a history path is set.
        if (command == "health" && !string.IsNullOrEmpty(historyPath)) { arguments.Add("--history"); arguments.Add(historyPath); }
        // Extra arguments always come last, after the built-in ones.
        arguments.AddRange(extraArgs);
        return arguments;
    }

    public void StartArchiveJob(ArchiveCardViewModel card, string command, string verb, params string[] extraArgs)
    {
        var arguments = ArchiveJobArguments(command, card.ArchiveDir, card.ReplicaPaths, _settings.VerificationHistoryPath, extraArgs);
        // Refreshes just this card afterwards, not the whole library.
        _startJob(verb + " — " + card.TitleText, arguments, finished => RefreshCardAsync(card));
    }

    public void StartResume(ArchiveCardViewModel card)
    {
        // A resume can turn an unfinished capture into a complete one, which changes grouping, so
        // the whole library is rescanned.
        _startJob("Resume — " + card.TitleText, new[] { "resume", card.ArchiveDir }, _ => ScanAsync());
    }
    public void StartExtract(ArchiveCardViewModel card)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Extract raw image to…",
            FileName = card.DirName + ".img",
            Filter = "Raw disk image (*.img)|*.img|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        // No callback: extracting writes outside the archive, so nothing is refreshed.
        _startJob("Extract — " + card.TitleText, new[] { "extract", card.ArchiveDir, dialog.FileName }, null);
    }


    private void UpdateLibrarySummary()
    {
        int overdue = Archives.Count(a => a.VerificationOverdue);
        HasOverdue = overdue > 0;
        AttentionSummary = DescribeAttention(Archives.Count(a => a.NeedsAttention),
                                             Archives.Count(a => a.HasMissingCopy), overdue);
        // Reassurance is blanked whenever attention is needed, so the two headlines never show
        // together.
        Reassurance = AttentionSummary.Length > 0 ? ""
            : DescribeReassurance(Archives.Count, Archives.Count(a => a.EverChecked),
                Archives.Where(a => a.EverChecked).Sum(a => a.ReplicaCount),
                Archives.Where(a => a.EverChecked).Select(a => a.LastCheckedText).FirstOrDefault("")
                        .Replace("Checked ", "on ").Replace(". Healthy.", ""));
    }

    /// <summary>Re-queries one archive's `info` after a job that may have changed its
    /// state, so the card never keeps displaying what was true before the job ran.</summary>
    private async Task RefreshCardAsync(ArchiveCardViewModel card)
    {
        // With several copies of one image, the job may have run against any of its
        // directories; which one represents the archive does not matter for the record.
        var info = await QueryInfoAsync(card.ArchiveDir).ConfigureAwait(false);
        // No info leaves the card as it was rather than blanking it.
        if (info is null) return;
        var history = VerificationHistory.Load(_settings.VerificationHistoryPath);
        // Looks up history by the id in the fresh info, which reflects what the job left behind.
        var historySummary = history.ForArchive(
            ArchiveCardViewModel.GetString(info.Raw, "archive_id"),
            DateTimeOffset.UtcNow, VerificationEveryDays, VerificationScheduleEnabled);
        _dispatch(() =>
        {
            // A scan while the job ran may have replaced the card; the one shown for this folder
            // now is the one updated.
            var shown = Archives.FirstOrDefault(c => string.Equals(c.ArchiveDir, card.ArchiveDir, StringComparison.OrdinalIgnoreCase)) ?? card;
            shown.Apply(info);
            shown.ApplyVerificationHistory(historySummary);
            UpdateLibrarySummary();
        });
    }
}
