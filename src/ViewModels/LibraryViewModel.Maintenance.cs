/*
 * Serves the library page's file search, the scheduled verification task, and the CLI jobs started
 * from the page. SearchAsync builds a "search" query over every registered root, gathers its
 * events off the UI thread, then hands the results to _dispatch. Two generation counters decide
 * whether a finished search may still be shown or cached. The schedule methods register or remove
 * the task and save settings only on success. Jobs go through the injected _startJob callback,
 * whose completion rescans the library or re-queries one card through RefreshCardAsync.
 */
using System.Windows;
using DriveArchiverGui.Core;
using Microsoft.Win32;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// Search, the verification schedule, and the jobs started from the library page.
/// </summary>
public partial class LibraryViewModel
{
    /// <summary>
    /// Built in the constructor: it can run only while _isSearching is set, and it asks the job
    /// held in _activeSearchJob to cancel. SearchAsync then reports the search as cancelled.
    /// </summary>
    public RelayCommand CancelSearchCommand { get; }

    /// <summary>
    /// The generation is bumped as well as the cache cleared, because a search already running
    /// captured the old value. When it finishes it still shows its results but will not write them
    /// into the emptied cache. Called by ScanAsync, OnRootsChanged, finished archive jobs and each
    /// search result's callback.
    /// </summary>
    internal void ClearSearchCache()
    {
        _searchCacheGeneration++;
        _searchCache.Clear();
    }

    private async Task SearchAsync()
    {
        // Leaves the previous results and message untouched. SearchCommand's CanExecute already
        // excludes both cases.
        if (Roots.Count == 0 || string.IsNullOrWhiteSpace(SearchQuery))
        {
            return;
        }

        // Both counters are read before the first await, so the dispatched completion can tell
        // whether the cache was cleared or the folder set changed in the meantime.
        int generation = _searchCacheGeneration;
        int rootsGeneration = _rootsGeneration;
        var query = SearchQuery.Trim();
        var roots = Roots.ToArray();
        // For roots "D:\A" and "E:\B" and query " cat ", the key is "D:\A|E:\B\ncat". Root order
        // is part of the key, while surrounding spaces in the query are not.
        string cacheKey = string.Join("|", roots) + "\n" + query;
        // A hit happens before any await, so it fills SearchResults on the calling thread, sets no
        // busy flag and starts no job.
        if (_searchCache.TryGetValue(cacheKey, out var cachedResults))
        {
            SearchResults.Clear();
            foreach (var cachedResult in cachedResults.Matches)
            {
                SearchResults.Add(cachedResult);
            }
            OnPropertyChanged(nameof(HasSearchResults));
            SearchMessage = cachedResults.Message;
            return;
        }
        // Set before the job starts, so SearchCommand disables itself through its _isSearching
        // check and CancelSearchCommand becomes available.
        IsSearching = true;
        SearchCommand.RaiseCanExecuteChanged();
        CancelSearchCommand.RaiseCanExecuteChanged();
        SearchMessage = "Searching file indexes…";
        SearchResults.Clear();
        OnPropertyChanged(nameof(HasSearchResults));
        try
        {
            var arguments = new List<string> { "search" };
            foreach (var root in roots)
            {
                arguments.Add("--root");
                arguments.Add(root);
            }
            arguments.Add("--query");
            arguments.Add(query);
            arguments.Add("--limit");
            // Caps the list at 500. When more files match, the result event carries total_matches
            // and truncated, which produce the "Showing first" message.
            arguments.Add("500");

            var job = _jobs.StartQuery(arguments);
            // Kept so CancelSearchCommand can reach the running job. The finally block clears it.
            _activeSearchJob = job;
            var matches = new List<FileSearchResultViewModel>();
            int malformed = 0;
            int warnings = 0;
            ulong totalMatches = 0;
            bool truncated = false;
            string firstWarning = "";
            string lastError = "";
            // ConfigureAwait(false) lets this loop and the code after it continue off the UI
            // thread. The locals are only filled here, and everything bound to the view is changed
            // inside _dispatch.
            await foreach (var ev in job.Events.ReadAllAsync().ConfigureAwait(false))
            {
                switch (ev)
                {
                    case FileEvent file:
                        // The callback given to each result empties the whole cache and refreshes
                        // the card that holds the file. That card is matched by archive ID when
                        // the event has one, or else by folder path ignoring case. If no card
                        // matches, only the cache is cleared.
                        matches.Add(new FileSearchResultViewModel(file, () =>
                        {
                            ClearSearchCache();
                            var owner = Archives.FirstOrDefault(c =>
                                (!string.IsNullOrEmpty(file.ArchiveId) && c.ArchiveId == file.ArchiveId) ||
                                string.Equals(c.ArchiveDir, file.Archive, StringComparison.OrdinalIgnoreCase));
                            if (owner is not null)
                            {
                                _ = RefreshCardAsync(owner);
                            }
                        }));
                        break;
                    case ResultEvent result when result.Cmd == "search":
                        // A missing or non-numeric total leaves 0, and truncated counts only when
                        // the JSON value is literally true.
                        if (result.Raw.TryGetProperty("total_matches", out var total) && total.TryGetUInt64(out ulong parsedTotal))
                        {
                            totalMatches = parsedTotal;
                        }
                        if (result.Raw.TryGetProperty("truncated", out var trunc) && trunc.ValueKind == System.Text.Json.JsonValueKind.True)
                        {
                            truncated = true;
                        }
                        break;
                    // Every warning is counted, but only the first one's text goes into the
                    // message. For errors only the last text is kept.
                    case LogEvent { Level: "warn" } warning:
                        warnings++;
                        if (firstWarning.Length == 0)
                        {
                            firstWarning = warning.Message;
                        }
                        break;
                    case LogEvent { Level: "error" } error:
                        lastError = error.Message;
                        break;
                    case MalformedEvent:
                        malformed++;
                        break;
                }
            }

            int code = await job.Completion.ConfigureAwait(false);
            // Either signal counts as cancelled, and then any matches already received are
            // discarded rather than shown.
            bool cancelled = job.CancelRequested || code == 4;
            _dispatch(() =>
            {
                if (cancelled)
                {
                    SearchResults.Clear();
                    OnPropertyChanged(nameof(HasSearchResults));
                    SearchMessage = "Search cancelled.";
                    return;
                }

                // The folder set or its registration can change without disposing this page.
                if (rootsGeneration != _rootsGeneration)
                {
                    SearchResults.Clear();
                    OnPropertyChanged(nameof(HasSearchResults));
                    SearchMessage = "Archive folders changed during search. Run the search again.";
                    return;
                }
                foreach (var result in matches)
                {
                    SearchResults.Add(result);
                }
                OnPropertyChanged(nameof(HasSearchResults));
                var warningText = warnings > 0
                    ? $" Warning: {warnings} folder(s) or archive(s) could not be searched ({firstWarning})."
                    : "";
                // Exit 0 with 1 match gives "1 matching file.". Exit 0, truncated, 500 shown of
                // 1234 gives "Showing first 500 of 1,234 matching files…" in a comma-grouping
                // culture. A nonzero exit gives the incomplete-answer text plus the last error.
                // The warning and malformed-line suffixes are added only in the exit-0 branches.
                string message = code != 0
                    ? $"The search did not finish, so this is not a complete answer. Nothing was changed." + (lastError.Length > 0 ? " " + lastError : "")
                    : (!truncated
                        ? $"{matches.Count} matching file{(matches.Count == 1 ? "" : "s")}."
                        : $"Showing first {matches.Count} of {totalMatches:N0} matching files. Refine your query to narrow the list.") +
                      warningText +
                      (malformed > 0 ? $" Ignored {malformed} malformed output line(s)." : "");
                SearchMessage = message;
                // Never cache partial or degraded answers; the result limit remains the only cap.
                if (generation == _searchCacheGeneration && code == 0 && malformed == 0 && warnings == 0)
                {
                    // At 20 entries the cache is emptied wholesale rather than losing one entry,
                    // and this answer becomes its only entry.
                    if (_searchCache.Count >= MaxSearchCacheEntries)
                    {
                        _searchCache.Clear();
                    }
                    _searchCache[cacheKey] = (matches, message);
                }
            });
        }
        catch (Exception exception)
        {
            // Results were already cleared when the search started, so only the message changes
            // here. The finally block still resets the busy state.
            _dispatch(() =>
            {
                SearchMessage = "The search did not finish, so this is not a complete answer. Nothing was changed. " + exception.Message;
            });
        }
        finally
        {
            // Cleared on whatever thread the task ends on, before the dispatched reset of
            // IsSearching.
            _activeSearchJob = null;
            _dispatch(() =>
            {
                IsSearching = false;
                SearchCommand.RaiseCanExecuteChanged();
                CancelSearchCommand.RaiseCanExecuteChanged();
            });
        }
    }

    /// <summary>
    /// Also serves as "Apply schedule changes" when the schedule is already on. The form values are
    /// copied before the await, so the saved settings are exactly what was registered even if the
    /// form is edited meanwhile.
    /// </summary>
    private async Task EnableScheduleAsync()
    {
        SetScheduling(true);
        ScheduleStatus = "Registering scheduled verification…";
        int everyDays = VerificationEveryDays;
        string startTime = VerificationStartTime;
        bool full = VerificationFull;
        bool repair = VerificationRepair;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the properties below are
            // set directly. The current root array is registered, which is why OnRootsChanged asks
            // for the changes to be applied again.
            var (success, output) = await ScheduledTaskManager.RegisterAsync(
                _jobs.CliExePath,
                Roots.ToArray(),
                _settings.VerificationHistoryPath,
                everyDays,
                full,
                _settings.VerificationTaskName,
                repair,
                startTime).ConfigureAwait(true);

            if (success)
            {
                _settings.VerificationEveryDays = everyDays;
                _settings.VerificationStartTime = startTime;
                _settings.VerificationFull = full;
                _settings.VerificationRepair = repair;
                _settings.VerificationScheduleEnabled = true;
                _settings.Save();
                VerificationScheduleEnabled = true;
                ScheduleStatus = BuildScheduleStatus();
                // The rescan regrades every card, since history.ForArchive takes the interval and
                // schedule flag. The state query appends Task Scheduler's view of the task to the
                // status.
                _ = ScanAsync();
                _ = RefreshScheduleStateAsync();
            }
            else
            {
                ScheduleStatus = "Could not enable schedule: " + output;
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
            // Settings change only when removal succeeds. On failure the schedule stays enabled
            // and the output is shown.
            var (success, output) = await ScheduledTaskManager.RemoveAsync(_settings.VerificationTaskName).ConfigureAwait(true);

            if (success)
            {
                _settings.VerificationScheduleEnabled = false;
                _settings.Save();
                VerificationScheduleEnabled = false;
                ScheduleStatus = BuildScheduleStatus();
                // The cards are regraded with the schedule off. RefreshScheduleStateAsync is not
                // called, because it returns at once when the schedule is disabled.
                _ = ScanAsync();
            }
            else
            {
                ScheduleStatus = "Could not disable schedule: " + output;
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

    /// <summary>
    /// This one flag gates both schedule commands, so an enable and a disable cannot overlap.
    /// </summary>
    private void SetScheduling(bool value)
    {
        _isScheduling = value;
        EnableScheduleCommand.RaiseCanExecuteChanged();
        DisableScheduleCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// When the task is found, its described state follows the schedule text. Otherwise the status
    /// says it is gone, and with no roots it also offers turning the schedule off, since
    /// EnableScheduleCommand needs at least one root.
    /// </summary>
    private async Task RefreshScheduleStateAsync()
    {
        if (!VerificationScheduleEnabled)
        {
            return;
        }
        try
        {
            var (found, state, output) = await ScheduledTaskManager.QueryAsync(_settings.VerificationTaskName).ConfigureAwait(true);
            ScheduleStatus = found && state is not null
                ? BuildScheduleStatus() + " " + ScheduledTaskManager.DescribeState(state)
                : BuildScheduleStatus() + " Task Scheduler no longer has this task (" + output + "). " +
                  (Roots.Count == 0
                      ? "Add an archive folder and choose Apply schedule changes to register it again, or turn off the schedule."
                      : "Choose Apply schedule changes to register it again.");
        }
        catch (Exception ex)
        {
            ScheduleStatus = BuildScheduleStatus() + " Could not ask Task Scheduler: " + ex.Message;
        }
    }

    /// <summary>
    /// Seven days without full verification gives "Runs every 7 days at &lt;formatted time&gt; with
    /// a standard integrity check."; one day gives "day" in the singular.
    /// </summary>
    private string BuildScheduleStatus()
    {
        if (!VerificationScheduleEnabled)
        {
            return "Automatic checks are off.";
        }

        return $"Runs every {VerificationEveryDays} day{(VerificationEveryDays == 1 ? "" : "s")} at "
            + ScheduledTaskManager.FormatStartTime(VerificationStartTime)
            + (VerificationFull ? " with full-image verification." : " with a standard integrity check.");
    }

    // MARK: Library-wide actions

    public void StartCheckAllCopies()
    {
        var roots = Roots.ToArray();
        if (roots.Length == 0)
        {
            return;
        }
        // The default button is Yes here, while StartRepair defaults to No.
        if (MessageBox.Show(
                "ArchiveHive will check every copy of every archive in your archive folders, and repair "
                + "anything it can.\n\n"
                + "Where an archive has more than one copy, a damaged piece is replaced with a good one "
                + "from another copy. Other copies are only read, never changed. Anything no copy has "
                + "is rebuilt from the archive's own recovery data.\n\n"
                + "This can take a while on large archives. Continue?",
                "Check and repair all copies?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.Yes) != MessageBoxResult.Yes)
        {
            return;
        }
        // No archive path is passed: each root goes in as its own --root pair.
        var args = new List<string> { "repair-set" };
        foreach (var root in roots)
        {
            args.Add("--root");
            args.Add(root);
        }
        // Shows the summary and rescans, since repair can change copy counts and health.
        _startJob("Check and repair all copies", args, finished =>
        {
            ShowCheckAllResult(finished);
            _ = ScanAsync();
        });
    }

    /// <summary>
    /// The library-wide repair raises no issue of its own: there is no archive.log to point at, so the
    /// result is reported back to the person who asked for it, here.
    /// </summary>
    public static string DescribeCheckAllResult(
        int? exitCode, int archives, int copiesRepaired, int copiesFailed,
        int singleCopyArchives, int chunksFromCopies, int chunksFromRecoveryData)
    {
        // Only a null exit code gives the unfinished sentence. Any other value is described from
        // the counts.
        if (exitCode is null)
        {
            return "The check did not finish.";
        }
        string copyWord = copiesRepaired == 1 ? "copy" : "copies";
        string archivesWord = archives == 1 ? "archive" : "archives";
        // Failures outrank everything else, and the total is repaired plus failed: 1 failed and 3
        // repaired gives "1 of 4 copies could not be repaired."
        if (copiesFailed > 0)
        {
            return $"{copiesFailed} of {copiesRepaired + copiesFailed} copies could not be repaired. "
                + "Open the job log to see which ones and why. The copies that could be repaired were.";
        }
        // With 3 copies, 2 archives and 1 single-copy archive, this gives "All 3 copies of 2
        // archives are healthy. Nothing needed repairing. 1 of them has only one copy; …".
        if (chunksFromCopies == 0 && chunksFromRecoveryData == 0)
        {
            string healthy = $"All {copiesRepaired} {copyWord} of {archives} {archivesWord} are healthy. Nothing needed repairing.";
            return singleCopyArchives > 0
                ? healthy + $" {singleCopyArchives} of them has only one copy; a second copy somewhere else would let the two repair each other."
                : healthy;
        }
        // With 1 piece from copies and 4 from recovery data, this gives "Fixed. 1 damaged piece
        // was replaced from another copy, and 4 damaged pieces were rebuilt from recovery data.
        // All …".
        var parts = new List<string>();
        if (chunksFromCopies > 0)
        {
            parts.Add($"{chunksFromCopies} damaged piece{(chunksFromCopies == 1 ? " was" : "s were")} replaced from another copy");
        }
        if (chunksFromRecoveryData > 0)
        {
            parts.Add($"{chunksFromRecoveryData} damaged piece{(chunksFromRecoveryData == 1 ? " was" : "s were")} rebuilt from recovery data");
        }
        return "Fixed. " + string.Join(", and ", parts)
            + $". All {copiesRepaired} {copyWord} of {archives} {archivesWord} were checked afterwards and are healthy.";
    }

    private void ShowCheckAllResult(JobViewModel finished)
    {
        string text;
        // The pattern needs a non-null Result whose Cmd is "repair-set". Anything else is reported
        // as unfinished.
        if (finished.Result is { Cmd: "repair-set" } result)
        {
            text = DescribeCheckAllResult(
                finished.ExitCode,
                IntField(result, "archives"),
                IntField(result, "copies_repaired"),
                IntField(result, "copies_failed"),
                IntField(result, "single_copy_archives"),
                IntField(result, "chunks_from_copies"),
                IntField(result, "chunks_from_recovery_data"));
        }
        else
        {
            text = "The check did not finish. Open the job log to see why.";
        }
        _dispatch(() => MessageBox.Show(text, "Copies checked", MessageBoxButton.OK, MessageBoxImage.Information));

        // A missing field or one that is not an Int32 reads as 0, so an absent count drops out of
        // the wording.
        static int IntField(ResultEvent result, string name)
            => result.Raw.TryGetProperty(name, out var value) && value.TryGetInt32(out int number) ? number : 0;
    }

    public void StartRepair(ArchiveCardViewModel card)
    {
        // Skip(1) matches ArchiveJobArguments, which passes every path but the first as --replica,
        // so the dialog lists the same sources the job receives.
        var others = card.ReplicaPaths.Skip(1).ToList();
        string copies = others.Count > 0
            ? $"\n\nIt will draw good pieces from {(others.Count == 1 ? "this copy:" : $"these {others.Count} copies:")}\n\n  " + string.Join("\n  ", others) + "\n\nAnything none of them has is rebuilt from this archive's own recovery data."
            : "\n\nNo other copy of this archive is in your library, so repair will use this archive's own recovery data alone. A second copy somewhere else would give it more to work with.";
        // Defaults to No, because repair rewrites files inside the archive.
        if (MessageBox.Show(
                "Repair can replace damaged archive pieces, regenerate recovery files, and rewrite archive checksums. It changes files inside:\n\n" + card.ArchiveDir
                + copies + "\n\nThe result is checked afterwards. Continue?",
                "Repair this archive?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        StartArchiveJob(card, "repair", "Repair archive");
    }

    /// <summary>
    /// ("repair", dir, [dir, "E:\B\x"], h, []) gives ["repair", dir, "--replica", "E:\B\x"].
    /// ("health", dir, …, h, []) gives ["health", dir, "--history", h]. Other commands get just the
    /// folder. Any extra arguments always come last.
    /// </summary>
    public static List<string> ArchiveJobArguments(string command, string archiveDir,
        IReadOnlyList<string> replicaPaths, string historyPath, IReadOnlyList<string> extraArgs)
    {
        var args = new List<string> { command, archiveDir };
        if (command == "repair")
        {
            foreach (var replica in replicaPaths.Skip(1))
            {
                args.Add("--replica");
                args.Add(replica);
            }
        }
        // The same yardstick the library page uses for "not checked in" and "not checked recently",
        // so the archive page and the library page cannot contradict each other.
        if (command == "health" && !string.IsNullOrEmpty(historyPath))
        {
            args.Add("--history");
            args.Add(historyPath);
        }
        args.AddRange(extraArgs);
        return args;
    }

    public void StartArchiveJob(ArchiveCardViewModel card, string command, string verb, params string[] extraArgs)
    {
        var args = ArchiveJobArguments(command, card.ArchiveDir, card.ReplicaPaths, _settings.VerificationHistoryPath, extraArgs);
        // On completion the cache is dropped, since archive contents may have changed, and only
        // this card is refreshed rather than the whole library.
        _startJob(verb + " — " + card.TitleText, args, finished => { ClearSearchCache(); _ = RefreshCardAsync(card); });
    }

    public void StartResume(ArchiveCardViewModel card)
    {
        var args = new List<string> { "resume", card.ArchiveDir };
        // A full scan follows instead of a card refresh. A resumed capture can become complete and
        // non-resumable, which changes how GroupReplicaCards groups it with its replicas.
        _startJob("Resume — " + card.TitleText, args, finished => _ = ScanAsync());
    }

    public void StartExtract(ArchiveCardViewModel card)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Extract raw image to…",
            FileName = card.DirName + ".img",
            Filter = "Raw disk image (*.img)|*.img|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var args = new List<string> { "extract", card.ArchiveDir, dialog.FileName };
        // There is no completion callback, so nothing in the library is refreshed after
        // extraction.
        _startJob("Extract — " + card.TitleText, args, null);
    }

    private void UpdateLibrarySummary()
    {
        // Each count is taken independently, so one archive can appear in several of them.
        // Reassurance is computed only when there is no attention text.
        int attention = Archives.Count(a => a.NeedsAttention);
        int missing = Archives.Count(a => a.HasMissingCopy);
        int overdue = Archives.Count(a => a.VerificationOverdue);
        HasOverdue = overdue > 0;
        AttentionSummary = DescribeAttention(attention, missing, overdue);
        // Copies are summed over checked archives only. The date comes from the first checked card
        // in list order, so "Checked X. Healthy." becomes "on X".
        Reassurance = AttentionSummary.Length > 0 ? "" : DescribeReassurance(
            Archives.Count,
            Archives.Count(a => a.EverChecked),
            Archives.Where(a => a.EverChecked).Sum(a => a.ReplicaCount),
            Archives.Where(a => a.EverChecked).Select(a => a.LastCheckedText).FirstOrDefault("")
                ?.Replace("Checked ", "on ").Replace(". Healthy.", "") ?? "");
    }

    internal async Task RefreshCardAsync(ArchiveCardViewModel card)
    {
        // A failed info query leaves the card as it was.
        var info = await QueryInfoAsync(card.ArchiveDir).ConfigureAwait(false);
        if (info is null)
        {
            return;
        }
        // History is reread from disk, and graded with the current time, interval and schedule
        // flag, just as a scan grades it.
        var history = VerificationHistory.Load(_settings.VerificationHistoryPath);
        var summary = history.ForArchive(
            ArchiveCardViewModel.GetString(info.Raw, "archive_id"), DateTimeOffset.UtcNow, VerificationEveryDays, VerificationScheduleEnabled);
        _dispatch(() =>
        {
            // A scan while the job ran may have replaced the card; the one shown for this folder now
            // is the one updated.
            var shown = Archives.FirstOrDefault(c => string.Equals(c.ArchiveDir, card.ArchiveDir, StringComparison.OrdinalIgnoreCase)) ?? card;
            shown.Apply(info);
            shown.ApplyVerificationHistory(summary);
            UpdateLibrarySummary();
        });
    }
}
