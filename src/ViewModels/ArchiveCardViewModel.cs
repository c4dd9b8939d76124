/*
 * Presents one saved archive as a Library card: the constructor stores the replica paths (the
 * first is the primary folder) and the owning library, then wires each command to a library
 * operation or a local action. Apply copies the archive's identifying fields from the result
 * event's raw JSON into properties, and ApplyVerificationHistory sets the check state. The text
 * and flag properties are computed from those values on each read. Commands must exist before
 * Apply runs, because Apply raises their CanExecuteChanged.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using DriveArchiverGui.Core;
using Microsoft.Win32;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// A saved archive as seen from the Library list. It carries a cached
/// snapshot of the archive's identifying details and is refreshed when
/// those details change.
/// </summary>
public sealed class ArchiveCardViewModel : ObservableObject
{
    /// <summary>
    /// Owning library that carries out every job, repair, resume and copy operation this card's
    /// commands request.
    /// </summary>
    private readonly LibraryViewModel _library;

    /// <summary>
    /// Single-folder form, wrapped into a one-element replica list.
    /// </summary>
    public ArchiveCardViewModel(
        string archiveDir,
        ResultEvent info,
        LibraryViewModel library)
        : this([archiveDir], info, library)
    {
    }

    public ArchiveCardViewModel(
        IReadOnlyList<string> replicaPaths,
        ResultEvent info,
        LibraryViewModel library)
    {
        // ArchiveDir is taken from element zero below, so an empty list is rejected here instead
        // of failing there.
        if (replicaPaths.Count == 0)
        {
            throw new ArgumentException(
                "An archive card needs a path.", nameof(replicaPaths));
        }
        // The spread builds a new collection, so later edits to the caller's list do not reach
        // this card.
        ReplicaPaths = [.. replicaPaths];
        ArchiveDir = ReplicaPaths[0];
        _library = library;
        HealthCommand = new RelayCommand(() => _library.StartArchiveJob(
            this, "health", "Standard integrity check"));
        // Differs from the standard check only by the extra "--full" argument and its description.
        HealthFullCommand = new RelayCommand(() => _library.StartArchiveJob(
            this, "health", "Full image verification", "--full"));
        BuildCatalogCommand = new RelayCommand(() => _library.StartArchiveJob(
            this, "index-image", "Build file catalog"));
        RepairCommand = new RelayCommand(() => _library.StartRepair(this));
        // Enabled only while IsResumable is true. Apply re-raises CanExecuteChanged so the button
        // follows each refresh.
        ResumeCommand = new RelayCommand(
            () => _library.StartResume(this), () => IsResumable);
        MountCommand = new RelayCommand(() => _library.StartArchiveJob(
            this, "mount", "Browse archive read-only"));
        ExtractCommand = new RelayCommand(() => _library.StartExtract(this));
        // Opens a modal file browser on the primary folder. After it closes, the library's search
        // cache is cleared and this card is refreshed. Any exception is shown as a warning instead
        // of leaving the command. Enabled only when HasManifest, that is, when the capture is not
        // resumable.
        ExtractFilesCommand = new RelayCommand(() =>
        {
            try
            {
                new FileBrowserWindow(ArchiveDir, TitleText)
                {
                    Owner = Application.Current.MainWindow
                }.ShowDialog();
                _library.ClearSearchCache();
                _library.RefreshCardAsync(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Application.Current.MainWindow, ex.Message, "Extract files",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }, () => HasManifest);
        OpenFolderCommand = new RelayCommand(() => OpenPath(ArchiveDir));
        AddCopyCommand = new RelayCommand(() => _library.StartAddCopy(this));
        FinishAddCopyCommand = new AsyncRelayCommand(
            () => _library.FinishAddCopyAsync(this));
        CancelAddCopyCommand = new RelayCommand(
            () => _library.CancelAddCopy(this));
        RetireCopyCommand = new RelayCommand(
            () => _library.RetireCopies(this));
        UndoRetireCommand = new RelayCommand(
            () => _library.UndoRetireCopies(this));
        // Opens the recovery notes kept in the archive folder. A missing file is reported by
        // OpenPath's message box.
        OpenRecoveryCommand = new RelayCommand(() => OpenPath(
            Path.Combine(ArchiveDir, "RECOVERY.md")));
        PrintSummaryCommand = new AsyncRelayCommand(
            () => _library.OpenSummaryAsync(this));
        // Disabled while ArchiveId is empty, which GetString yields when the field is absent or
        // not a string.
        PreservationCommand = new RelayCommand(
            () => _library.OpenPreservation(this), () => ArchiveId.Length > 0);
        // This runs last because Apply raises the commands' CanExecuteChanged. Before the
        // commands are built, they are still null.
        Apply(info);
    }

    public string ArchiveDir { get; }
    public IReadOnlyList<string> ReplicaPaths { get; }
    public string ArchiveId { get; private set; } = "";
    public string Label { get; private set; } = "";
    public string Status { get; private set; } = "";
    public string CaptureUtc { get; private set; } = "";
    public string DriveModel { get; private set; } = "";
    public string DriveSerial { get; private set; } = "";
    public ulong RawSize { get; private set; }
    public ulong CompressedSize { get; private set; }
    public ulong Chunks { get; private set; }
    public ulong ReadErrors { get; private set; }
    public bool HasFileIndex { get; private set; }
    public bool IsResumable { get; private set; }
    public string ToolVersion { get; private set; } = "";

    /// <summary>
    /// Set from outside with no change notification, unlike the text properties below.
    /// </summary>
    public IReadOnlyList<string> MissingCopyPaths { get; set; } = [];

    private string _missingCopyText = "";
    private string _retiredCopyText = "";
    private string _offlineCopyText = "";
    private string _lastCheckedText = "";
    private string _lastOutcomeText = "";
    private string _attentionAgeText = "";

    public RelayCommand HealthCommand { get; }
    public RelayCommand HealthFullCommand { get; }
    public RelayCommand BuildCatalogCommand { get; }
    public RelayCommand RepairCommand { get; }
    public RelayCommand ResumeCommand { get; }
    public RelayCommand MountCommand { get; }
    public RelayCommand ExtractCommand { get; }
    public RelayCommand ExtractFilesCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public AsyncRelayCommand PrintSummaryCommand { get; }
    public RelayCommand PreservationCommand { get; }
    public RelayCommand AddCopyCommand { get; }
    public AsyncRelayCommand FinishAddCopyCommand { get; }
    public RelayCommand CancelAddCopyCommand { get; }
    public RelayCommand RetireCopyCommand { get; }
    public RelayCommand UndoRetireCommand { get; }
    public RelayCommand OpenRecoveryCommand { get; }

    /// <summary>
    /// The trailing separator is trimmed first: for "D:\Archives\Disk1\" GetFileName would return
    /// "" but returns "Disk1" after trimming.
    /// </summary>
    public string DirName => Path.GetFileName(
        ArchiveDir.TrimEnd(Path.DirectorySeparatorChar));

    public string TitleText => Label.Length > 0 ? Label : DirName;
    public bool IsComplete => Status == "complete";
    /// <summary>
    /// Derived purely as the inverse of IsResumable. The manifest file is not checked on disk.
    /// </summary>
    public bool HasManifest => !IsResumable;
    /// <summary>
    /// Resumable wins over any status, so a resumable archive whose status is "complete" still
    /// reads "Capture incomplete". Other non-blank statuses have hyphens turned into spaces, so
    /// "a-b" shows as "a b".
    /// </summary>
    public string StatusText => IsResumable
        ? "Capture incomplete"
        : Status == "complete"
            ? "Complete"
            : string.IsNullOrWhiteSpace(Status)
                ? "Status unavailable"
                : Status.Replace('-', ' ');
    public bool HasReadErrors => ReadErrors != 0;
    public int ReplicaCount => ReplicaPaths.Count;
    /// <summary>
    /// Counts the primary, so two or more paths mean at least one extra copy.
    /// </summary>
    public bool HasReplicas => ReplicaCount > 1;
    public string ReplicaSummaryText =>
        LibraryViewModel.DescribeCopiesKnown(ReplicaCount);
    /// <summary>
    /// The constructor guarantees at least one path, so this is true only for a single-copy
    /// archive.
    /// </summary>
    public bool CanAddCopy => ReplicaCount <= 1;

    public string MissingCopyText
    {
        get => _missingCopyText;
        set
        {
            // SetProperty reports whether the value changed, so HasMissingCopy is re-announced
            // only on a real change.
            if (SetProperty(ref _missingCopyText, value))
                OnPropertyChanged(nameof(HasMissingCopy));
        }
    }

    public bool HasMissingCopy => _missingCopyText.Length > 0;

    // Copies that were forgotten and can be put back with Undo.
    public string RetiredCopyText
    {
        get => _retiredCopyText;
        set
        {
            if (SetProperty(ref _retiredCopyText, value))
                OnPropertyChanged(nameof(HasRetiredCopy));
        }
    }

    public bool HasRetiredCopy => _retiredCopyText.Length > 0;

    public string ReplicaAdviceText => ReplicaCount > 1
        ? "Each copy can repair the others: a damaged piece is replaced "
          + "from a copy that still has a good one, and recovery data "
          + "rebuilds anything none of them has."
        : "Keep a second copy somewhere else and the two can repair each "
          + "other, piece by piece, on top of the recovery data already here.";

    public string ReplicaPathsText => string.Join(
        Environment.NewLine, ReplicaPaths);

    public string SummaryText =>
        $"{DriveModel}{(DriveSerial.Length > 0 ? " · " + DriveSerial : "")} · "
        + $"captured {CaptureUtc}";
    /// <summary>
    /// The plural follows Chunks: 1 gives "1 piece", 3 gives "3 pieces".
    /// </summary>
    public string SizeText =>
        $"Original drive: {ByteFormat.Human(RawSize)} · "
        + $"Stored image: {ByteFormat.Human(CompressedSize)} in {Chunks} piece"
        + (Chunks == 1 ? "" : "s");
    /// <summary>
    /// The file-search part is always added, so the result is never empty. A resumable archive with
    /// 2 read errors reads checkpoint · "2 unreadable regions recorded" · search state.
    /// </summary>
    public string DetailText
    {
        get
        {
            var parts = new List<string>();
            if (IsResumable)
                parts.Add("A committed checkpoint is available; reconnect the original drive to resume");
            if (ReadErrors > 0)
                parts.Add($"{ReadErrors} unreadable region{(ReadErrors == 1 ? "" : "s")} recorded");
            parts.Add(HasFileIndex ? "File search is available" : "No file-search index has been created");
            return string.Join(" · ", parts);
        }
    }

    // True while the user is choosing where an attached copy should
    // live and has not yet finished.
    public bool AwaitingCopyDestination
    {
        get => _awaitingCopyDestination;
        internal set => SetProperty(ref _awaitingCopyDestination, value);
    }

    public string OfflineCopyText
    {
        get => _offlineCopyText;
        set
        {
            if (SetProperty(ref _offlineCopyText, value))
                OnPropertyChanged(nameof(HasOfflineCopy));
        }
    }

    public bool HasOfflineCopy => _offlineCopyText.Length > 0;

    // True once a check has run against this archive.
    private bool _everChecked;
    private bool _needsAttention;

    public bool EverChecked
    {
        get => _everChecked;
        private set
        {
            // Both panel flags depend on EverChecked, so both are re-announced when it changes.
            if (SetProperty(ref _everChecked, value))
            {
                OnPropertyChanged(nameof(ShowNotCheckedYet));
                OnPropertyChanged(nameof(ShowHealthy));
            }
        }
    }

    public string LastCheckedText
    {
        get => _lastCheckedText;
        private set => SetProperty(ref _lastCheckedText, value);
    }

    // The three panels are mutually exclusive.
    public bool ShowNotCheckedYet => !EverChecked && !NeedsAttention;
    /// <summary>
    /// When NeedsAttention is true, both this and ShowNotCheckedYet are false, which leaves the
    /// attention panel as the only one shown.
    /// </summary>
    public bool ShowHealthy => EverChecked && !NeedsAttention;

    public bool NeedsAttention
    {
        get => _needsAttention;
        private set
        {
            // The headline and advice are announced with the panel flags so the attention panel is
            // filled in when it appears.
            if (SetProperty(ref _needsAttention, value))
            {
                OnPropertyChanged(nameof(AttentionHeadline));
                OnPropertyChanged(nameof(AttentionAdvice));
                OnPropertyChanged(nameof(ShowNotCheckedYet));
                OnPropertyChanged(nameof(ShowHealthy));
            }
        }
    }

    public string LastOutcomeText
    {
        get => _lastOutcomeText;
        private set => SetProperty(ref _lastOutcomeText, value);
    }

    public string AttentionHeadline =>
        "Some of this archive could not be verified.";
    public string AttentionAgeText
    {
        get => _attentionAgeText;
        private set
        {
            if (SetProperty(ref _attentionAgeText, value))
                OnPropertyChanged(nameof(HasAttentionAge));
        }
    }

    public bool HasAttentionAge => _attentionAgeText.Length > 0;
    /// <summary>
    /// Depends only on ReplicaCount, which is fixed once the card is built.
    /// </summary>
    public string AttentionAdvice => ReplicaCount > 1
        ? "You have " + ReplicaCount + " copies of this archive. A damaged piece "
          + "can usually be replaced with a good one from another copy, "
          + "and anything no copy has is rebuilt from this archive's own "
          + "recovery data."
        : "This is the only copy, so repairing it uses the archive's own "
          + "recovery data. That is often enough. A second copy somewhere "
          + "else would give it more to work with next time.";
    public string VerificationText
    {
        get => _verificationText;
        private set => SetProperty(ref _verificationText, value);
    }

    public bool VerificationOverdue
    {
        get => _verificationOverdue;
        private set => SetProperty(ref _verificationOverdue, value);
    }

    private string _verificationText = "No scheduled verification history.";
    private bool _verificationOverdue;
    private bool _awaitingCopyDestination;

    /// <summary>
    /// Each field is read through the helpers below, so a missing or wrong-typed field becomes "",
    /// 0 or false instead of throwing. The exceptions are a negative or out-of-range number, which
    /// GetUInt64 rejects.
    /// </summary>
    public void Apply(ResultEvent info)
    {
        var e = info.Raw;
        ArchiveId = GetString(e, "archive_id");
        Label = GetString(e, "label");
        Status = GetString(e, "status");
        CaptureUtc = GetString(e, "capture_utc");
        DriveModel = GetString(e, "drive_model");
        DriveSerial = GetString(e, "drive_serial");
        RawSize = GetULong(e, "raw_image_size");
        CompressedSize = GetULong(e, "compressed_size");
        Chunks = GetULong(e, "chunks");
        ReadErrors = GetULong(e, "read_errors");
        HasFileIndex = GetBool(e, "files_index");
        IsResumable = GetBool(e, "resumable");
        ToolVersion = GetString(e, "version");
        // The private setters above raise no notifications. A null property name tells WPF that
        // every property, derived ones included, may have changed.
        OnPropertyChanged(null);
        // Resume and Extract files are enabled from IsResumable, and Preservation from ArchiveId,
        // which Apply has just replaced, so their enabled state is re-queried here.
        ResumeCommand.RaiseCanExecuteChanged();
        ExtractFilesCommand.RaiseCanExecuteChanged();
        PreservationCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Sets the check state from the archive's verification history
    /// (<see cref="VerificationHistory.ForArchive"/>).
    /// </summary>
    public void ApplyVerificationHistory(VerificationSummary summary)
    {
        // Each setter raises notifications only when its value changes, so re-applying an
        // unchanged summary leaves bindings alone.
        EverChecked = summary.EverChecked;
        NeedsAttention = summary.NeedsAttention;
        LastCheckedText = summary.LastCheckedText;
        LastOutcomeText = summary.LastOutcomeText;
        // The library turns the first unresolved time and the failed-check count into text. An
        // empty result hides the line through HasAttentionAge.
        AttentionAgeText = LibraryViewModel.DescribeUnresolvedSince(summary.AttentionSince, summary.FailedChecks);
        VerificationText = summary.VerificationText;
        VerificationOverdue = summary.Overdue;
    }

    /// <summary>
    /// UseShellExecute lets the shell open a folder in the file manager or a document in its
    /// associated program. Without it, Process.Start in .NET would try to run the path as an
    /// executable.
    /// </summary>
    internal static void OpenPath(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // A missing file, or a folder on a drive that is not connected, is reported instead of
            // escaping the command.
            MessageBox.Show(
                $"ArchiveHive could not open {path} ({ex.Message}).", "Open",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Converts to UTC before formatting, so 14:30 at offset +02:00 prints as 12:30 UTC.
    /// </summary>
    private static string FormatUtc(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'");

    /// <summary>
    /// Missing properties, JSON null and non-string values all yield "".
    /// </summary>
    internal static string GetString(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Only a literal JSON true counts. false, a missing field, or the string "true" all give
    /// false.
    /// </summary>
    internal static bool GetBool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-numbers give 0. A negative, fractional or too-large number makes GetUInt64 throw
    /// FormatException.
    /// </summary>
    private static ulong GetULong(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.Number
            ? v.GetUInt64() : 0;
}
