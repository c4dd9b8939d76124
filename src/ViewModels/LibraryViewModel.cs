using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// Registered archive roots, discovered archive directories, and archive-level verification
/// status.
/// </summary>
public sealed partial class LibraryViewModel : ObservableObject
{
    private readonly JobManager _jobs;
    private readonly AppSettings _settings;
    private readonly Action<Action> _dispatch;
    private readonly Action<string, IReadOnlyList<string>, Action<JobViewModel>?> _startJob;

    private bool _isScanning;
    private bool _isSearching;
    private bool _isScheduling;
    private string _scanMessage = "";
    private int _verificationEveryDays;
    private bool _verificationFull;
    private bool _verificationScheduleEnabled;
    private int _rootsGeneration;
    /// <summary>Bumped by each scan, so only the newest of overlapping scans shows its result.</summary>
    private int _scanGeneration;
    private bool _verificationRepair;
    private bool _hasOverdue;
    private string _searchQuery = "";
    private string _searchMessage = "";
    private CliJob? _activeSearchJob;
    private int _searchCacheGeneration;
    /// <summary>
    /// Entry cap for _searchCache. Reaching it clears the whole cache.
    /// </summary>
    private const int MaxSearchCacheEntries = 20;
    /// <summary>
    /// Keyed by the folder list joined with "|", a newline, then the trimmed query. Each entry
    /// keeps the shown message alongside its matches.
    /// </summary>
    private readonly Dictionary<string, (List<FileSearchResultViewModel> Matches, string Message)> _searchCache = [];
    private string _verificationStartTime = "03:00";
    private string _scheduleStatus = "";

    public ObservableCollection<string> Roots { get; } = [];
    public ObservableCollection<ArchiveCardViewModel> Archives { get; } = [];
    public ObservableCollection<FileSearchResultViewModel> SearchResults { get; } = [];
    public BusyViewModel Busy { get; } = new();

    public LibraryViewModel(
        JobManager jobs,
        AppSettings settings,
        Action<Action> dispatch,
        Action<string, IReadOnlyList<string>, Action<JobViewModel>?> startJob)
    {
        _jobs = jobs;
        _settings = settings;
        _dispatch = dispatch;
        _startJob = startJob;
        // An interval of 0 or less in settings becomes 1 day.
        _verificationEveryDays = Math.Max(1, settings.VerificationEveryDays);
        _verificationStartTime = ScheduledTaskManager.NormalizeStartTime(settings.VerificationStartTime);
        // Built after normalizing, so the saved time is always one of the choices.
        AvailableStartTimes = BuildStartTimeChoices(_verificationStartTime);
        _verificationRepair = settings.VerificationRepair;
        // Repair and full verification cannot be combined, so a saved pair keeps only repair.
        _verificationFull = !_verificationRepair && settings.VerificationFull;
        _verificationScheduleEnabled = settings.VerificationScheduleEnabled;
        _scheduleStatus = BuildScheduleStatus();
        foreach (var root in settings.ArchiveRoots)
        {
            Roots.Add(root);
        }

        AddRootCommand = new RelayCommand(AddRoot);
        RescanCommand = new AsyncRelayCommand(ScanAsync, () => !_isScanning);
        CheckAllCopiesCommand = new RelayCommand(StartCheckAllCopies, () => Roots.Count > 0);
        // Each input to this condition raises CanExecuteChanged where it changes: SearchQuery,
        // OnRootsChanged, and the busy state.
        SearchCommand = new AsyncRelayCommand(SearchAsync, () => !_isSearching && Roots.Count > 0 && !string.IsNullOrWhiteSpace(SearchQuery));
        // This only requests cancellation. The search loop ends when the job's event stream does.
        CancelSearchCommand = new RelayCommand(() => _activeSearchJob?.RequestCancel(), () => _isSearching);
        RunMissedCheckCommand = new RelayCommand(RunMissedCheckNow);
        EnableScheduleCommand = new AsyncRelayCommand(EnableScheduleAsync, () => !_isScheduling && Roots.Count > 0);
        DisableScheduleCommand = new AsyncRelayCommand(DisableScheduleAsync, () => !_isScheduling && VerificationScheduleEnabled);
        DismissCopyMemoryNoticeCommand = new RelayCommand(() => CopyMemoryNotice = "");

        // The unfinished-copy question waits for the scan, because it looks up the cards the scan
        // builds.
        if (Roots.Count > 0)
        {
            _ = ScanThenFollowUpAsync();
        }
        // Checked even with no folders: a schedule can still be registered after every folder has
        // been removed.
        _ = RefreshScheduleStateAsync();
    }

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

    public bool IsScanning
    {
        get => _isScanning;
        private set => SetProperty(ref _isScanning, value);
    }

    public string ScanMessage
    {
        get => _scanMessage;
        private set { if (SetProperty(ref _scanMessage, value)) OnPropertyChanged(nameof(HasScanMessage)); }
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set { if (SetProperty(ref _searchQuery, value)) SearchCommand.RaiseCanExecuteChanged(); }
    }

    public bool IsSearching
    {
        get => _isSearching;
        private set => SetProperty(ref _isSearching, value);
    }

    public string SearchMessage
    {
        get => _searchMessage;
        private set { if (SetProperty(ref _searchMessage, value)) OnPropertyChanged(nameof(HasSearchMessage)); }
    }

    public sealed record ScheduleTimeChoice(string Value, string Label);

    /// <summary>An hourly choice for every hour of the day.</summary>
    public IReadOnlyList<ScheduleTimeChoice> AvailableStartTimes { get; }

    /// <summary>
    /// Every hour, plus the requested value when the settings file carries a finer one (a value
    /// shown in the list has to be able to represent what is saved).
    /// </summary>
    private static IReadOnlyList<ScheduleTimeChoice> BuildStartTimeChoices(string currentTime)
    {
        // The ordinal sort keeps zero-padded HH:mm values in time order. For example, "03:30"
        // lands between "03:00" and "04:00".
        var values = Enumerable.Range(0, 24).Select(h => $"{h:D2}:00").ToList();
        if (!values.Contains(currentTime))
        {
            values.Add(currentTime);
            values.Sort(StringComparer.Ordinal);
        }
        return values.Select(v => new ScheduleTimeChoice(v, ScheduledTaskManager.FormatStartTime(v))).ToArray();
    }

    public string VerificationStartTime
    {
        get => _verificationStartTime;
        set
        {
            // The value is compared after normalizing, so input that normalizes to the current
            // time raises no change.
            string normalized = ScheduledTaskManager.NormalizeStartTime(value);
            // While the schedule is on, an edit only changes the status text. Nothing is
            // re-registered until Apply.
            if (SetProperty(ref _verificationStartTime, normalized) && VerificationScheduleEnabled)
            {
                ScheduleStatus = "Schedule settings changed; choose Apply schedule changes.";
            }
        }
    }

    public int VerificationEveryDays
    {
        get => _verificationEveryDays;
        set
        {
            int normalized = Math.Max(1, value);
            if (SetProperty(ref _verificationEveryDays, normalized) && VerificationScheduleEnabled)
            {
                ScheduleStatus = "Schedule settings changed; choose Apply schedule changes.";
            }
        }
    }

    public bool VerificationRepair
    {
        get => _verificationRepair;
        set
        {
            if (SetProperty(ref _verificationRepair, value))
            {
                OnPropertyChanged(nameof(CanConfigureVerificationFull));
                // Turning repair on clears full through the field, so VerificationFull's setter is
                // not run. Turning repair off does not restore full.
                if (value && _verificationFull)
                {
                    _verificationFull = false;
                    OnPropertyChanged(nameof(VerificationFull));
                }
                if (VerificationScheduleEnabled)
                {
                    ScheduleStatus = "Schedule settings changed; choose Apply schedule changes.";
                }
            }
        }
    }

    // A RepairSet already verifies every parity recovery chunk, and the CLI rejects combining
    // --repair with --full. Keeping the toggle interactive made the form imply an impossible mix.
    public bool CanConfigureVerificationFull => !_verificationRepair;

    public bool VerificationFull
    {
        get => _verificationFull;
        set
        {
            if (SetProperty(ref _verificationFull, value) && VerificationScheduleEnabled)
            {
                ScheduleStatus = "Schedule settings changed; choose Apply schedule changes.";
            }
        }
    }

    public bool VerificationScheduleEnabled
    {
        get => _verificationScheduleEnabled;
        private set
        {
            // These dependents change with the flag, and the disable command needs a can-execute
            // refresh.
            if (SetProperty(ref _verificationScheduleEnabled, value))
            {
                OnPropertyChanged(nameof(ShowScheduleCard));
                OnPropertyChanged(nameof(ScheduleStateText));
                OnPropertyChanged(nameof(ScheduleActionText));
                DisableScheduleCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>The schedule card stays visible whenever there are folders to check or a schedule to turn off.</summary>
    public bool ShowScheduleCard => HasRoots || VerificationScheduleEnabled;

    private string _attentionSummary = "";
    public string AttentionSummary
    {
        get => _attentionSummary;
        private set { if (SetProperty(ref _attentionSummary, value)) OnPropertyChanged(nameof(HasAttention)); }
    }

    public bool HasAttention => _attentionSummary.Length > 0;

    public bool HasOverdue
    {
        get => _hasOverdue;
        private set => SetProperty(ref _hasOverdue, value);
    }

    public void RunMissedCheckNow()
    {
        // Runs with the current form values, which may differ from what the scheduled task was
        // registered with.
        var folders = Roots.ToArray();
        if (folders.Length == 0)
        {
            return;
        }
        var arguments = ScheduledTaskManager.BuildArgumentList(
            folders, _settings.VerificationHistoryPath, VerificationFull, VerificationRepair);
        _startJob("Run the missed check", arguments, finished => _ = ScanAsync());
    }

    /// <summary>The one sentence the backup app has to get right: does anything need a human, and why.</summary>
    public static string DescribeAttention(int damaged, int missingCopies, int overdue = 0)
    {
        // A missed check alone gets its own calmer sentence. Otherwise the parts are joined, e.g.
        // 2 damaged and 1 missing gives "2 archives did not pass their last check, and 1 archive
        // has lost a copy."
        if (damaged == 0 && missingCopies == 0 && overdue == 0)
        {
            return "";
        }
        if (damaged == 0 && missingCopies == 0)
        {
            // A missed check is not damage, and must not be announced as if something is wrong.
            return $"{(overdue == 1 ? "1 archive missed its scheduled check" : $"{overdue} archives missed their scheduled check")}, "
                + "most likely because the computer was off or asleep when it was due. "
                + "Nothing is wrong yet: run the check now, or leave it for the next scheduled one.";
        }
        var parts = new List<string>();
        if (damaged > 0)
        {
            parts.Add($"{(damaged == 1 ? "1 archive did not pass its last check" : $"{damaged} archives did not pass their last check")}");
        }
        if (missingCopies > 0)
        {
            parts.Add($"{(missingCopies == 1 ? "1 archive has lost a copy" : $"{missingCopies} archives have lost a copy")}");
        }
        if (overdue > 0)
        {
            parts.Add($"{(overdue == 1 ? "1 archive missed its scheduled check" : $"{overdue} archives missed their scheduled check")}");
        }
        return string.Join(", and ", parts) + ". The affected archives are marked below, each with what to do about it.";
    }

    private string _reassurance = "";
    public string Reassurance
    {
        get => _reassurance;
        private set { if (SetProperty(ref _reassurance, value)) OnPropertyChanged(nameof(HasReassurance)); }
    }

    public bool HasReassurance => _reassurance.Length > 0;

    /// <summary>
    /// Shown the first time archives appear, and kept until dismissed so it can be read again
    /// without closing it.
    /// </summary>
    private string _copyMemoryNotice = "";
    public string CopyMemoryNotice
    {
        get => _copyMemoryNotice;
        private set { if (SetProperty(ref _copyMemoryNotice, value)) OnPropertyChanged(nameof(HasCopyMemoryNotice)); }
    }

    public bool HasCopyMemoryNotice => _copyMemoryNotice.Length > 0;

    /// <summary>
    /// The good news, said while everything is fine. The attention banner already communicates the
    /// bad case; reassurance is what makes someone who has put family photographs here trust the
    /// absence of that banner rather than keep rechecking the folder. Summarized: every copy checked
    /// so far is healthy, and the refusal to claim more (see the copies still waiting to be looked at)
    /// tells the truth a careless version of this page would have papered over.
    /// </summary>
    public static string DescribeReassurance(int archives, int checkedArchives, int copies, string lastCheckedText)
    {
        // No archives means no text. Archives that exist but have never been checked get their own
        // sentence instead of a health claim.
        if (archives == 0)
        {
            return "";
        }
        if (checkedArchives == 0)
        {
            return "These archives have not been checked yet. Choose Check all copies to find out how they are doing. Nothing is wrong; ArchiveHive has simply not looked.";
        }
        string copyWord = copies == 1 ? "copy" : "copies";
        string archiveWord = checkedArchives == 1 ? "archive" : "archives";
        // Example: 3 archives with 2 checked gives " 1 of them has not been checked yet."
        string remainder = checkedArchives < archives
            ? $" {archives - checkedArchives} of them {(archives - checkedArchives == 1 ? "has" : "have")} not been checked yet."
            : "";
        string when = lastCheckedText.Length > 0 ? ", " + lastCheckedText : "";
        return $"All {copies} {copyWord} of {checkedArchives} {archiveWord} were healthy at the last check{when}.{remainder}";
    }

    /// <summary>
    /// The warnings a scan collects along the way, as one sentence each. Another application's drop
    /// folder or a network share that is offline right now is not damage to anyone's archive, and
    /// telling the person so is the whole point: otherwise an archive quietly disappears from the
    /// list and the library page claims everything is fine.
    /// </summary>
    public static string DescribeScanProblems(
        IReadOnlyList<string> missingRoots, IReadOnlyList<string> unreadableRoots, IReadOnlyList<string> unreadableArchives)
    {
        // Empty when there is nothing to report. The sentences always follow the same order:
        // missing folders, unopenable folders, then archives that did not answer.
        if (missingRoots.Count == 0 && unreadableRoots.Count == 0 && unreadableArchives.Count == 0)
        {
            return "";
        }
        string result = "Some of what ArchiveHive watches could not be read just now, so the list below may be incomplete.";
        if (missingRoots.Count > 0)
        {
            result += missingRoots.Count == 1
                ? " One folder is not there right now, which usually means a drive is disconnected: " + missingRoots[0] + ". It will be read again when it is back."
                : $" {missingRoots.Count} folders are not there right now, which " + "usually means a drive is disconnected: " + string.Join(", ", missingRoots) + ". They will be read again when they are back.";
        }
        if (unreadableRoots.Count > 0)
        {
            result += unreadableRoots.Count == 1
                ? " One folder could not be opened, so nothing inside it is listed: " + unreadableRoots[0] + "."
                : $" {unreadableRoots.Count} folders could not be opened, so " + "nothing inside them is listed: " + string.Join(", ", unreadableRoots) + ".";
        }
        if (unreadableArchives.Count > 0)
        {
            result += unreadableArchives.Count == 1
                ? " One archive did not answer when asked about itself: " + unreadableArchives[0] + ". The archive.log file in that same folder records why."
                : $" {unreadableArchives.Count} archives did not answer when " + "asked about themselves: " + string.Join(", ", unreadableArchives) + ". Each one keeps an archive.log in its own folder recording why.";
        }
        return result;
    }

    public static string DescribeEmptyLibrary() =>
        "No archives were found in the folders you added. If your archives are somewhere else, choose "
        + "Add archive folder to point ArchiveHive at them.";

    /// <summary>
    /// The reason as it appears after ", " or ": ". Windows exception messages end with a full stop,
    /// and a log line gets the same treatment, so the stop is stripped rather than trusted.
    /// </summary>
    private static string Because(string path, string reason) =>
        path + " (" + reason.TrimEnd('.', ' ') + ")";

    public string ScheduleStateText => VerificationScheduleEnabled
        ? "Schedule enabled"
        : "Schedule disabled";

    public string ScheduleActionText => VerificationScheduleEnabled
        ? "Apply schedule changes"
        : "Turn on schedule";

    public string ScheduleStatus
    {
        get => _scheduleStatus;
        private set => SetProperty(ref _scheduleStatus, value);
    }

    // MARK: Header

    public bool HasScanMessage => _scanMessage.Length > 0;
    public bool HasSearchMessage => _searchMessage.Length > 0;
    public bool HasSearchResults => SearchResults.Count > 0;
    public bool HasRoots => Roots.Count > 0;

    public void RemoveRoot(string root)
    {
        // Remembered copies under this folder stay in settings. IsUnderARegisteredRoot keeps them
        // out of the missing report while the folder is not registered.
        Roots.Remove(root);
        _settings.ArchiveRoots.Remove(root);
        _settings.Save();
        OnRootsChanged();
        _ = ScanAsync();
    }

    // MARK: Adding a second copy

    /// <summary>
    /// Making another copy is only half the job: ArchiveHive has to be pointed at where it went, and
    /// that is easy to forget once the file copy is done. Saying so, taking the archive folder out of
    /// ArchiveHive's hands so it can be copied with anything, and then asking for the result.
    /// </summary>
    public void StartAddCopy(ArchiveCardViewModel card)
    {
        // The pending copy is recorded before the folder opens, so it survives the app being
        // closed during the copy. An archive with no ID is not recorded, but its card still shows
        // it is waiting.
        var choice = MessageBox.Show(
            "A second copy is what lets ArchiveHive repair damage: a piece that goes bad in one copy "
            + "is replaced with the good one from another copy.\n\n"
            + "Three steps:\n\n"
            + "  1. ArchiveHive opens the archive folder.\n"
            + "  2. You copy that whole folder somewhere else: another drive, another computer, a "
            + "network location. However you normally copy a folder.\n"
            + "  3. When the copy finishes, return here and choose the folder you copied it into.\n\n"
            + "Open the archive folder now?",
            "Add a second copy",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information,
            MessageBoxResult.OK);
        if (choice != MessageBoxResult.OK)
        {
            return;
        }
        NotePendingCopy(card);
        card.OpenFolderCommand.Execute(null);
        card.AwaitingCopyDestination = true;
    }

    public void CancelAddCopy(ArchiveCardViewModel card)
    {
        card.AwaitingCopyDestination = false;
        // There is no pending record to clear for an archive without an ID.
        if (card.ArchiveId.Length > 0)
        {
            ClearPendingCopy(card.ArchiveId);
        }
    }

    /// <summary>
    /// The folder must CONTAIN the copied archive, not be it: an archive is a directory whose direct
    /// children are its files, so registering the parent of a copy is what makes ArchiveHive find it.
    /// </summary>
    public async Task FinishAddCopyAsync(ArchiveCardViewModel card)
    {
        // The scan below rebuilds Archives, so the card passed in is stale afterwards. The replica
        // count is compared against a fresh card found by archive ID.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose the folder that CONTAINS the copied archive folder",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        string archiveId = card.ArchiveId;
        int before = card.ReplicaCount;
        await AddRootPathAsync(dialog.FolderName);
        // An empty archive ID never matches, so it always reads as nothing found.
        var after = Archives.FirstOrDefault(a => a.ArchiveId == archiveId && archiveId.Length > 0);
        int now = after?.ReplicaCount ?? before;
        if (now > before)
        {
            // Either type of copy now counts: an offline copy came back into view, or a brand new one appeared.
            if (after is not null)
            {
                after.AwaitingCopyDestination = false;
            }
            ClearPendingCopy(archiveId);
            MessageBox.Show(DescribeCopyFound(now), "Found it", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            if (after is not null)
            {
                after.AwaitingCopyDestination = true;
            }
            MessageBox.Show(DescribeCopyNotFound(dialog.FolderName), "No copy found there yet", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    public static string DescribeCopyFound(int copies)
        => $"Found it. This archive now has {copies} copies, and each one can "
            + "repair the others: a damaged piece in one is replaced with the good one from another.";

    public static string DescribeCopyNotFound(string folder)
        => "I did not find a copy of this archive in " + folder + ". Has the copy finished?"
            + "\n\nNothing is wrong with the archive you already have, and nothing was changed. "
            + "The folder is now registered, so the copy will appear here on its own once it is complete "
            + "-- choose Rescan to look again.";

    private void AddRootPath(string path)
    {
        _ = AddRootPathAsync(path);
    }

    /// <summary>
    /// Registers the folder and waits for the scan to finish. The follow-up questions need the
    /// result to be there: asking "which copy did you add?" before the scan has run is asking
    /// before the answer exists.
    /// </summary>
    private async Task AddRootPathAsync(string path)
    {
        // The duplicate check is an exact, case-sensitive match. The scan still merges directories
        // whose paths differ only in case.
        if (!Roots.Contains(path))
        {
            Roots.Add(path);
            _settings.ArchiveRoots.Add(path);
            _settings.Save();
            OnRootsChanged();
        }
        // Runs even when the folder was already registered, so choosing it again triggers a
        // rescan.
        await ScanAsync();
    }

    private void AddRoot()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a folder that contains archive directories",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        AddRootPath(dialog.FolderName);
    }

    private void OnRootsChanged()
    {
        // Bumping the generation makes a search that is still running discard its results.
        _rootsGeneration++;
        ClearSearchCache();
        OnPropertyChanged(nameof(HasRoots));
        OnPropertyChanged(nameof(ShowScheduleCard));
        SearchCommand.RaiseCanExecuteChanged();
        CheckAllCopiesCommand.RaiseCanExecuteChanged();
        EnableScheduleCommand.RaiseCanExecuteChanged();
        if (VerificationScheduleEnabled)
        {
            // The running task still queries the exact folder set supplied when it was registered.
            ScheduleStatus = Roots.Count == 0
                ? "The existing schedule still uses its previous folders. Add a folder and apply changes, or turn off the schedule."
                : "Archive folders changed; choose Apply schedule changes.";
        }
    }

    // MARK: Scanning and follow-up

    public async Task ScanAsync()
    {
        // Cached searches are dropped first, because a scan can change which archives the folders
        // hold.
        ClearSearchCache();
        int generation = ++_scanGeneration;
        IsScanning = true;
        Busy.Start("Scanning archive folders…", "Looking for archive directories under the registered folders.");
        RescanCommand.RaiseCanExecuteChanged();
        try
        {
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var missingRoots = new List<string>();
            var unreadableRoots = new List<string>();
            var unreadableArchives = new List<string>();
            foreach (var root in Roots.ToArray())
            {
                try
                {
                    if (!Directory.Exists(root))
                    {
                        missingRoots.Add(root);
                        continue;
                    }
                    // The root itself may be an archive. Below it only direct children are
                    // examined, one level deep.
                    if (IsArchiveDirectory(root))
                    {
                        dirs.Add(root);
                    }
                    foreach (var sub in Directory.EnumerateDirectories(root))
                    {
                        if (IsArchiveDirectory(sub))
                        {
                            dirs.Add(sub);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    unreadableRoots.Add(Because(root, ex.Message));
                }
            }

            var queried = new List<(string Dir, ResultEvent Info)>();
            // Sorted, so progress and grouping are stable. The info shown for a group comes from
            // its alphabetically first copy.
            var orderedDirs = dirs.OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToArray();
            int loaded = 0;
            foreach (var dir in orderedDirs)
            {
                // Copied per iteration, so each queued progress update shows its own count.
                int current = ++loaded;
                _dispatch(() => Busy.Update($"Reading archive metadata — {current} of {orderedDirs.Length} " + $"({Path.GetFileName(dir)})"));
                var info = await QueryInfoAsync(dir).ConfigureAwait(false);
                if (info is not null)
                {
                    queried.Add((dir, info));
                }
                else
                {
                    // A folder that looks like an archive but does not answer is the case the person
                    // most needs to be told about: the library page would otherwise show it as
                    // healthy and everything else around it unchanged.
                    unreadableArchives.Add(dir);
                }
            }
            var history = VerificationHistory.Load(_settings.VerificationHistoryPath);
            var groups = GroupReplicaCards(queried);
            // Computed once, up front, so an archive cannot be credited in the age calculation of one
            // group and then graded as overdue in another by a check that crosses midnight. Refreshing
            // one card does the same for itself.
            var now = DateTimeOffset.UtcNow;
            _dispatch(() =>
            {
                // A scan started since this one read the folders later, so its result stands.
                if (generation != _scanGeneration)
                {
                    return;
                }
                // The first arrival is the one worth stopping for: it is the moment somebody might be
                // holding a backup disk they cannot afford to break, and every footnote and badge added
                // here reads as one more thing to worry about. One explanation, fair to all of them.
                bool firstEver = !_settings.CopyMemoryExplained && _settings.KnownArchiveCopies.Count == 0;
                Archives.Clear();
                foreach (var (replicas, info) in groups)
                {
                    var card = new ArchiveCardViewModel(replicas, info, this);
                    card.ApplyVerificationHistory(history.ForArchive(
                        card.ArchiveId, now, VerificationEveryDays, VerificationScheduleEnabled));
                    NoteMissingCopies(card);
                    // The waiting state is restored only for cards that can still take a copy.
                    if (card.ArchiveId.Length > 0 && card.CanAddCopy && _settings.PendingCopies.ContainsKey(card.ArchiveId))
                    {
                        card.AwaitingCopyDestination = true;
                    }
                    Archives.Add(card);
                }
                if (firstEver && Archives.Count > 0)
                {
                    CopyMemoryNotice = DescribeCopyMemoryStart(Archives.Count, Archives.Sum(a => a.ReplicaCount));
                    _settings.CopyMemoryExplained = true;
                    _settings.CopyMemoryStartedUtc = DateTime.UtcNow.ToString("o");
                }
                // Saved on every scan, because NoteMissingCopies has just rewritten the remembered
                // copies.
                _settings.Save();
                UpdateLibrarySummary();
                var problems = DescribeScanProblems(missingRoots, unreadableRoots, unreadableArchives);
                // Scan problems take precedence over the empty-library hint.
                ScanMessage = problems.Length > 0
                    ? problems
                    : (Archives.Count == 0 && Roots.Count > 0 ? DescribeEmptyLibrary() : "");
            });
        }
        finally
        {
            _dispatch(() =>
            {
                // Scanning goes on while a newer scan is still running.
                if (generation != _scanGeneration)
                {
                    return;
                }
                Busy.Stop();
                IsScanning = false;
                RescanCommand.RaiseCanExecuteChanged();
            });
        }
    }

    /// <summary>
    /// A copy ArchiveHive has been shown and is no longer there is exactly what "a second copy is the
    /// whole point" means in practice: someone reformats the drive, and nothing in the app mentions it.
    /// Offline copies are never said this way round, because a drive that is not mounted is not a drive
    /// that has gone; saying it is leaves someone postponing the first check until it "comes back".
    /// </summary>
    private void NoteMissingCopies(ArchiveCardViewModel card)
    {
        // An archive without an ID has nothing to remember its copies by, so it is skipped.
        if (card.ArchiveId.Length == 0)
        {
            return;
        }
        // Paths are compared ignoring case throughout.
        var present = new HashSet<string>(card.ReplicaPaths, StringComparer.OrdinalIgnoreCase);
        var retired = new HashSet<string>(
            _settings.RetiredArchiveCopies.TryGetValue(card.ArchiveId, out var retiredPaths) ? retiredPaths : new List<string>(),
            StringComparer.OrdinalIgnoreCase);
        card.RetiredCopyText = DescribeRetiredCopies(retired.ToList());
        var offline = new List<string>();
        if (_settings.KnownArchiveCopies.TryGetValue(card.ArchiveId, out var known))
        {
            var gone = new List<string>();
            foreach (var path in known)
            {
                // Present copies, retired copies and copies outside every registered folder are
                // never reported.
                if (present.Contains(path) || retired.Contains(path) || !IsUnderARegisteredRoot(path))
                {
                    continue;
                }
                // A folder whose whole root is absent is a drive the person has not plugged in, not a
                // copy that has gone. Saying "is gone" then is the same mistake this page makes with the
                // first copy: it invites someone to postpone the one check that would have told them so.
                var root = RootOf(path);
                if (root is not null && !Directory.Exists(root))
                {
                    offline.Add(path);
                }
                else
                {
                    gone.Add(path);
                }
            }
            // These texts are set only when copies were remembered before. New cards otherwise
            // keep their empty defaults.
            card.OfflineCopyText = DescribeOfflineCopies(offline);
            card.MissingCopyText = DescribeMissingCopies(gone);
            card.MissingCopyPaths = gone;
        }
        // The copies seen now join the remembered ones. A remembered copy stays until it is retired,
        // so one that is gone is reported at every scan, not only the first.
        _settings.KnownArchiveCopies[card.ArchiveId] = card.ReplicaPaths.Concat(known ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Not said as "missing": a drive that is not plugged in is not a drive that has gone, and saying
    /// it is makes someone postpone the first check until "it comes back" as though the copy could be
    /// lost more than once. The wording has to leave room for the truth.
    /// </summary>
    public static string DescribeOfflineCopies(IReadOnlyList<string> offline) =>
        offline.Count == 0
            ? ""
            : (offline.Count == 1 ? "One copy of this archive is on a folder that is not " : $"{offline.Count} copies of this archive are on folders " + "that are not ")
                + "reachable right now, which usually means a drive is disconnected: " + string.Join(", ", offline)
                + ". Nothing is wrong, and it will be checked again when it is back.";

    /// <summary>
    /// Said as "missing" rather than "unreachable": this folder is readable, and ArchiveHive saw the
    /// copy there before.
    /// </summary>
    public static string DescribeMissingCopies(IReadOnlyList<string> gone) =>
        gone.Count == 0
            ? ""
            : (gone.Count == 1 ? "A copy of this archive is gone from a folder that is " : $"{gone.Count} copies of this archive are gone from " + "folders that are ")
                + "otherwise readable: " + string.Join(", ", gone)
                + ". Check the copies you still have, then make another one.";

    /// <summary>
    /// The summary line beside the copy count. The emphasis is on honest arithmetic rather than on
    /// alarm: ArchiveHive counts what is in the folders you added and says so, instead of implying it
    /// might manage copies it cannot see.
    ///
    /// Kept apart from <see cref="DescribeCopyMemoryStart"/> on purpose: the first arrival of the
    /// library is the one moment worth stopping for, and every other scan repeats exactly what the
    /// card already shows, so repeating it as well was noise the notice would have lost its weight in.
    /// </summary>
    public static string DescribeCopiesKnown(int copies) =>
        copies <= 1
            ? "One copy in the folders you have added, protected by its own recovery data"
            : $"Protected by {copies} copies in the folders you have added, " + "and its own recovery data";

    /// <summary>
    /// Said once, the first time the library is seen: it is what turns "1 copy" from a number someone
    /// might despair over into the baseline everything else is measured from.
    /// </summary>
    public static string DescribeCopyMemoryStart(int archives, int copies) =>
        archives == 0
            ? ""
            : $"ArchiveHive is starting from what it can see today: {copies} "
                + $"{(copies == 1 ? "copy" : "copies")} of {archives} {(archives == 1 ? "archive" : "archives")}, "
                + "in the folders you have added. From now on it will tell you if one of them goes "
                + "missing. It cannot know about a copy it has never seen, so add the folder of any "
                + "copy you want it to watch.";

    // MARK: Pending copies

    /// <summary>
    /// What the person is asked back about next launch. Short and calm: the only thing at stake is a
    /// copy they believed had been made, so the whole question is whether it is still in doubt.
    /// </summary>
    public static string DescribeUnfinishedCopy(string archiveName) =>
        "Earlier you started making a second copy of " + archiveName + ", and ArchiveHive has not seen it yet."
        + "\n\nIf the copy is finished, choose its folder now and it will be counted. If you changed your "
        + "mind, say so and this will not be mentioned again.\n\nChoose the folder now?";

    /// <summary>
    /// A single check is not "still unresolved", so nothing is shown until there are at least two
    /// checks.
    /// </summary>
    public static string DescribeUnresolvedSince(DateTimeOffset? since, int checks) =>
        since is not { } at || checks <= 1
            ? ""
            : $"First reported {at.UtcDateTime:d MMMM yyyy}, and still " + $"unresolved after {checks} checks.";

    /// <summary>
    /// Example: two retired paths give "Not counting 2 copies you retired: …. ArchiveHive will not
    /// mention them again."
    /// </summary>
    public static string DescribeRetiredCopies(IReadOnlyList<string> retired) =>
        retired.Count == 0
            ? ""
            : (retired.Count == 1 ? "Not counting one copy you retired: " : $"Not counting {retired.Count} copies you retired: ") + string.Join(", ", retired) + ". ArchiveHive will not mention " + (retired.Count == 1 ? "it" : "them") + " again.";

    /// <summary>
    /// Remembered when the copy is asked for rather than when it is eventually seen, for exactly one
    /// reason: they are different moments, and between them somebody can decide the copy went nowhere.
    /// </summary>
    private void NotePendingCopy(ArchiveCardViewModel card)
    {
        if (card.ArchiveId.Length == 0)
        {
            return;
        }
        // Replaces any earlier record for this archive.
        _settings.PendingCopies[card.ArchiveId] = new PendingCopyRecord
        {
            ArchiveDir = card.ArchiveDir,
            ArchiveName = card.TitleText,
            StartedUtc = DateTime.UtcNow,
        };
        _settings.Save();
    }

    /// <summary>
    /// The archive ID, not the folder: the same archive is copied to places whose paths share nothing
    /// with the original, and it is the identity that has to be forgotten.
    /// </summary>
    private void ClearPendingCopy(string archiveId)
    {
        // Saved only when a record was actually removed.
        if (_settings.PendingCopies.Remove(archiveId))
        {
            _settings.Save();
        }
    }

    /// <summary>
    /// Offered once per copy, not once per launch: someone who has decided the drive is still
    /// disconnected should be able to live with the question being open without being asked it again.
    /// A copy that has since been found is simply forgotten, and is never mentioned.
    /// </summary>
    private void AskAboutUnfinishedCopies()
    {
        if (_settings.PendingCopies.Count == 0)
        {
            return;
        }
        // Copied to a list because ClearPendingCopy removes entries while this loop runs.
        foreach (var id in _settings.PendingCopies.Keys.ToList())
        {
            var record = _settings.PendingCopies[id];
            var card = Archives.FirstOrDefault(a => a.ArchiveId == id);
            // An archive not in view keeps its record unmarked, so the question can be asked once
            // it reappears.
            if (card is null)
            {
                continue;
            }
            // Any second copy resolves the question, whichever folder it came from.
            if (card.ReplicaCount > 1)
            {
                ClearPendingCopy(id);
                continue;
            }
            if (record.Reminded)
            {
                continue;
            }
            // Marked and saved before the dialog, so closing the app mid-question still counts as
            // having asked.
            record.Reminded = true;
            _settings.Save();
            var choice = MessageBox.Show(
                DescribeUnfinishedCopy(record.ArchiveName), "The second copy of " + record.ArchiveName,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (choice != MessageBoxResult.Yes)
            {
                ClearPendingCopy(id);
                continue;
            }
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose the folder that now contains the copy",
            };
            if (dialog.ShowDialog() != true)
            {
                ClearPendingCopy(id);
                continue;
            }
            // Cleared before registering the folder. AddRootPath does not wait for the scan.
            ClearPendingCopy(id);
            AddRootPath(dialog.FolderName);
            // One question per launch; the rest are asked the next time the library is opened.
            return;
        }
    }

    /// <summary>
    /// Only ever offered for copies that are actually missing, and the question is asked here rather
    /// than on the card: making a copy disappear from what ArchiveHive believes should not be a
    /// one-click mistake someone could let their finger overrun.
    /// </summary>
    public void RetireCopies(ArchiveCardViewModel card)
    {
        // Only paths the last scan classed as gone can be retired.
        if (card.ArchiveId.Length == 0 || card.MissingCopyPaths.Count == 0)
        {
            return;
        }
        var choice = MessageBox.Show(
            "Mark " + (card.MissingCopyPaths.Count == 1 ? "this copy" : "these copies") + " as retired on purpose?\n\n"
            + string.Join(Environment.NewLine, card.MissingCopyPaths)
            + "\n\nArchiveHive will stop reporting " + (card.MissingCopyPaths.Count == 1 ? "it" : "them") + " as lost, and will stop counting "
            + (card.MissingCopyPaths.Count == 1 ? "it" : "them") + " among the copies you have. Nothing is deleted, and you can undo this "
            + "from the same card.",
            "Retire a copy", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (choice != MessageBoxResult.Yes)
        {
            return;
        }
        // The list is shared with settings, so adding to it changes what gets saved.
        if (!_settings.RetiredArchiveCopies.TryGetValue(card.ArchiveId, out var retired))
        {
            retired = [];
            _settings.RetiredArchiveCopies[card.ArchiveId] = retired;
        }
        foreach (var path in card.MissingCopyPaths)
        {
            if (!retired.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                retired.Add(path);
            }
        }
        // Out of the count of known copies as well, so the ball agrees with the text: a copy someone
        // has retired is a copy that is supposed to be gone, not one still to be found.
        if (_settings.KnownArchiveCopies.TryGetValue(card.ArchiveId, out var known))
        {
            known.RemoveAll(p => retired.Contains(p, StringComparer.OrdinalIgnoreCase));
        }
        _settings.Save();
        _ = ScanAsync();
    }

    public void UndoRetireCopies(ArchiveCardViewModel card)
    {
        if (card.ArchiveId.Length == 0)
        {
            return;
        }
        // Undo restores every retired copy of the archive at once.
        if (_settings.RetiredArchiveCopies.Remove(card.ArchiveId, out var retired))
        {
            // Back among the known copies, so they are counted, and reported missing, again.
            if (!_settings.KnownArchiveCopies.TryGetValue(card.ArchiveId, out var known))
            {
                known = [];
                _settings.KnownArchiveCopies[card.ArchiveId] = known;
            }
            known.AddRange(retired.Where(p => !known.Contains(p, StringComparer.OrdinalIgnoreCase)));
            _settings.Save();
            _ = ScanAsync();
        }
    }

    private string? RootOf(string path) =>
        Roots.FirstOrDefault(root => IsWithin(path, root));

    /// <summary>
    /// The root itself or a path inside it. A sibling whose name only starts with the root's name,
    /// such as D:\Archives-old beside D:\Archives, is not inside it.
    /// </summary>
    private static bool IsWithin(string path, string root) =>
        path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
        && (path.Length == root.Length || Path.EndsInDirectorySeparator(root) || Path.EndsInDirectorySeparator(path[..(root.Length + 1)]));

    /// <summary>
    /// A copy counts as known about only while a folder it lived in can still be checked. Treating a
    /// remembered path under a missing root as missing is exactly what this would cause, and it is
    /// also backwards: that is the case where the library cannot possibly know.
    /// </summary>
    private bool IsUnderARegisteredRoot(string path) =>
        Roots.Any(root => IsWithin(path, root));

    /// <summary>
    /// Either file is enough to mark a folder as an archive.
    /// </summary>
    private static bool IsArchiveDirectory(string path)
        => File.Exists(Path.Combine(path, "manifest.toml")) || File.Exists(Path.Combine(path, "capture-state.toml"));

    /// <summary>
    /// Every copy of one archive -- the original folder plus its replicas -- is reported separately
    /// by <c>info</c>, but the library shows one card per archive: counting each copy as its own
    /// archive made a three-copy archive read as three archives (and triple-counted it everywhere
    /// downstream). A replica's manifest identifies itself with the original's archive ID.
    /// Replicas are attached to the original card as selectable repair sources. Unknown or
    /// unreadable entries stay standalone, still queried normally by <see cref="ScanAsync"/>.
    /// </summary>
    private static List<(IReadOnlyList<string> ReplicaPaths, ResultEvent Info)> GroupReplicaCards(
        IReadOnlyList<(string Dir, ResultEvent Info)> items)
    {
        // Only complete, non-resumable archives with an ID are grouped. Everything else gets a
        // card of its own. IDs are compared ignoring case, matching the added set.
        var groups = new List<(IReadOnlyList<string> ReplicaPaths, ResultEvent Info)>();
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (dir, info) in items)
        {
            string? archiveId = ArchiveCardViewModel.GetString(info.Raw, "archive_id");
            string? status = ArchiveCardViewModel.GetString(info.Raw, "status");
            bool resumable = ArchiveCardViewModel.GetBool(info.Raw, "resumable");

            if (status != "complete" || resumable || archiveId is null || archiveId.Length == 0)
            {
                groups.Add((new[] { dir }, info));
                continue;
            }

            // Later copies of an ID already grouped were collected into that group's paths.
            if (!added.Add(archiveId))
            {
                continue;
            }

            var replicaPaths = items
                .Where(item =>
                    ArchiveCardViewModel.GetString(item.Info.Raw, "status") == "complete"
                    && !ArchiveCardViewModel.GetBool(item.Info.Raw, "resumable")
                    && ArchiveCardViewModel.GetString(item.Info.Raw, "archive_id")?.Equals(archiveId, StringComparison.OrdinalIgnoreCase) == true)
                .Select(item => item.Dir)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            groups.Add((replicaPaths, info));
        }

        // Every group has at least one path, since a directory always matches its own ID, so
        // ReplicaPaths[0] exists.
        groups.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.ReplicaPaths[0], right.ReplicaPaths[0]));
        return groups;
    }
}
