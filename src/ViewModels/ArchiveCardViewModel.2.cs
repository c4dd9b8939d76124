using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>One archive directory, presented in terms of what its person wants to do:
/// check it, add a drive copy, resume, repair, print a summary, open the folder.</summary>
public sealed class ArchiveCardViewModel : ObservableObject
{
    private readonly LibraryViewModel _library;

    public string ArchiveDir { get; }

    /// <summary>Every place this archive is known from, best first. One entry for most
    /// archives; several once they identify as the same one. Never empty.</summary>
    public IReadOnlyList<string> ReplicaPaths { get; }

    public RelayCommand HealthCommand { get; }
    public RelayCommand HealthFullCommand { get; }
    public RelayCommand RepairCommand { get; }
    public RelayCommand ResumeCommand { get; }
    public RelayCommand MountCommand { get; }
    public RelayCommand ExtractCommand { get; }
    public RelayCommand ExtractFilesCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public AsyncRelayCommand PrintSummaryCommand { get; }
    public RelayCommand PreservationCommand { get; }
    public AsyncRelayCommand AddCopyCommand { get; }
    public RelayCommand RetireCopyCommand { get; }
    public RelayCommand UndoRetireCommand { get; }
    public RelayCommand OpenRecoveryCommand { get; }

    public ArchiveCardViewModel(string archiveDir, ResultEvent info, LibraryViewModel library)
        : this(new[] { archiveDir }, info, library)
    {
    }

    public ArchiveCardViewModel(
        IReadOnlyList<string> replicaPaths, ResultEvent info, LibraryViewModel library)
    {
        // Every replica-based property and ArchiveDir read ReplicaPaths[0], so an empty list is
        // refused here rather than failing later on an index.
        if (replicaPaths.Count == 0)
            throw new ArgumentException("An archive card needs a path.", nameof(replicaPaths));
        // Copied to an array, so later changes to the caller's list cannot reorder the card or
        // empty it.
        ReplicaPaths = replicaPaths.ToArray();
        // The first path is the best-ranked place, and every single-directory action (folder,
        // recovery notes, file browser, jobs) works on it alone.
        ArchiveDir = ReplicaPaths[0];
        _library = library;

        HealthCommand = new RelayCommand(() => _library.StartArchiveJob(
            this, "health", "Standard integrity check", Array.Empty<string>()));
        HealthFullCommand = new RelayCommand(() => _library.StartArchiveJob(
            this, "health", "Full image verification", new[] { "--full" }));
        RepairCommand = new RelayCommand(() => _library.StartRepair(this));
        ResumeCommand = new RelayCommand(() => _library.StartResume(this),
            () => IsResumable);
        MountCommand = new RelayCommand(() => _library.StartArchiveJob(
            this, "mount", "Browse archive read-only", Array.Empty<string>()));
        ExtractCommand = new RelayCommand(() => _library.StartExtract(this));
        // Failures opening the browser are shown to the user as a warning instead of escaping the
        // command.
        ExtractFilesCommand = new RelayCommand(() =>
        {
            try
            {
                new FileBrowserWindow(ArchiveDir, TitleText)
                {
                    Owner = Application.Current.MainWindow
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Application.Current.MainWindow, ex.Message,
                    "Extract files", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }, () => HasManifest);
        OpenFolderCommand = new RelayCommand(() => OpenPath(ArchiveDir));
        AddCopyCommand = new AsyncRelayCommand(() => _library.StartAddCopyAsync(this));
        RetireCopyCommand = new RelayCommand(() => _library.RetireCopies(this));
        UndoRetireCommand = new RelayCommand(() => _library.UndoRetireCopies(this));
        OpenRecoveryCommand = new RelayCommand(
            () => OpenPath(Path.Combine(ArchiveDir, "RECOVERY.md")));
        PrintSummaryCommand = new AsyncRelayCommand(() => _library.OpenSummaryAsync(this));
        // Preservation needs an archive id, so it is disabled while the id read from the result is
        // empty.
        PreservationCommand = new RelayCommand(
            () => _library.OpenPreservation(this), () => ArchiveId.Length > 0);

        Apply(info);
    }

    /// <summary>
    /// A trailing separator is trimmed first, because GetFileName returns an empty string for a
    /// path like "C:\\Archives\\disk1\\".
    /// </summary>
    public string DirName => Path.GetFileName(
        ArchiveDir.TrimEnd(Path.DirectorySeparatorChar));
    /// <summary>
    /// These are filled from the result JSON only by Apply. Missing fields leave empty strings,
    /// zeros or false rather than null.
    /// </summary>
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
    public IReadOnlyList<string> MissingCopyPaths { get; set; } = Array.Empty<string>();

    private string _missingCopyText = "";

    private string _retiredCopyText = "";

    /// <summary>
    /// An archive without a label falls back to its directory name, so the title is never empty
    /// while the directory has a name.
    /// </summary>
    public string TitleText => Label.Length > 0 ? Label : DirName;
    public bool IsComplete => Status == "complete";
    /// <summary>
    /// Once a capture is incomplete there is no manifest to browse, so file extraction is offered
    /// only when the archive is not resumable.
    /// </summary>
    public bool HasManifest => !IsResumable;

    /// <summary>
    /// An incomplete capture takes priority over whatever status string was recorded. Otherwise
    /// hyphens become spaces, so "needs-repair" reads "needs repair", and a missing or blank status
    /// gets its own wording.
    /// </summary>
    public string StatusText => IsResumable
        ? "Capture incomplete"
        : Status switch
        {
            "complete" => "Complete",
            _ when !string.IsNullOrWhiteSpace(Status) => Status.Replace('-', ' '),
            _ => "Status unavailable",
        };

    public bool HasReadErrors => ReadErrors != 0UL;

    // ---- Replicas -------------------------------------------------------
    // An archive is usually one directory. When copies have proved to be the same
    // archive, the library joins them, and the card says so: what they are together,
    // what a copy that has gone is costing the archive, and the recovery that works
    // across them rather than within one the way repair does.

    /// <summary>How many places this archive is known from.</summary>
    public int ReplicaCount => ReplicaPaths.Count;

    /// <summary>Whether this archive is copied to more than one place.</summary>
    public bool HasReplicas => ReplicaCount > 1;

    /// <summary>What being copied amounts to, said once for the card and the
    /// confirmation that removes a copy.</summary>
    public string ReplicaSummaryText => LibraryViewModel.DescribeCopiesKnown(ReplicaCount);

    /// <summary>Whether another copy can be added from here.</summary>
    public bool CanAddCopy => ReplicaCount <= 1;

    /// <summary>Copies of this archive the library used to know about and cannot
    /// find any more, said plainly; empty when every copy is where it was. A copy
    /// that has gone is a real loss of cross-repair, which is the whole reason to
    /// keep copies, so the card says so rather than quietly answering fewer copies.</summary>
    public string MissingCopyText
    {
        get => _missingCopyText;
        set
        {
            // The matching Has flag is derived from the same backing field, so it is raised only
            // when the text actually changed.
            if (SetProperty(ref _missingCopyText, value))
                OnPropertyChanged(nameof(HasMissingCopy));
        }
    }

    /// <summary>Whether a copy has gone.</summary>
    public bool HasMissingCopy => _missingCopyText.Length > 0;

    /// <summary>Copies of this archive set aside from this computer, said plainly.
    /// Still counted as real; empty when none are.</summary>
    public string RetiredCopyText
    {
        get => _retiredCopyText;
        set
        {
            if (SetProperty(ref _retiredCopyText, value))
                OnPropertyChanged(nameof(HasRetiredCopy));
        }
    }

    /// <summary>Whether any copy is set aside.</summary>
    public bool HasRetiredCopy => _retiredCopyText.Length > 0;

    public string ReplicaAdviceText => ReplicaCount <= 1
        ? "Keep a second copy somewhere else and the two can repair each other, piece by "
          + "piece, on top of the recovery data already here."
        : "Each copy can repair the others: a damaged piece is replaced from a copy that "
          + "still has a good one, and recovery data rebuilds anything none of them has.";

    public string ReplicaPathsText => string.Join(Environment.NewLine, ReplicaPaths);

    /// <summary>
    /// The serial and its separator appear only when a serial was recorded. The model and capture
    /// time are always shown, even when blank.
    /// </summary>
    public string SummaryText => $"{DriveModel}{(DriveSerial.Length > 0 ? " · " + DriveSerial : "")} · " +
                                 $"captured {CaptureUtc}";
    /// <summary>
    /// For example, 1 piece reads "in 1 piece" and 0 or 3 read "in 0 pieces" or "in 3 pieces".
    /// </summary>
    public string SizeText => $"Original drive: {ByteFormat.Human(RawSize)} · " +
                              $"Stored image: {ByteFormat.Human(CompressedSize)} in {Chunks} piece" +
                              (Chunks == 1 ? "" : "s");
    public string DetailText
    {
        get
        {
            // Parts are joined with " · ". The file-index line is always added last, so the result
            // is never empty.
            var parts = new List<string>();
            if (IsResumable)
                parts.Add("A committed checkpoint is available; reconnect the original drive to resume");
            if (ReadErrors > 0)
                parts.Add($"{ReadErrors} unreadable region{(ReadErrors == 1 ? "" : "s")} recorded");
            parts.Add(HasFileIndex ? "File search is available" : "No file-search index has been created");
            return string.Join(" · ", parts);
        }
    }

    // A second drive copy, when one exists — the answer to a failed device failing
    // again in the same place. Shown only when there is one: most archives have none.
    private string _offlineCopyText = "";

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

    private bool _everChecked;
    public bool EverChecked
    {
        get => _everChecked;
        private set
        {
            // Only the two calm-state flags depend on this value, so only they are raised with it.
            if (SetProperty(ref _everChecked, value))
            {
                OnPropertyChanged(nameof(ShowNotCheckedYet));
                OnPropertyChanged(nameof(ShowHealthy));
            }
        }
    }

    private string _lastCheckedText = "";
    public string LastCheckedText
    {
        get => _lastCheckedText;
        private set => SetProperty(ref _lastCheckedText, value);
    }

    /// <summary>
    /// Attention wins over both calm states. At most one of not-checked-yet, healthy and
    /// needs-attention shows at a time.
    /// </summary>
    public bool ShowNotCheckedYet => !EverChecked && !NeedsAttention;
    public bool ShowHealthy => EverChecked && !NeedsAttention;

    private bool _needsAttention;
    public bool NeedsAttention
    {
        get => _needsAttention;
        private set
        {
            // The headline and advice do not depend on this flag, but they are raised with it so
            // panels bound to them refresh when they appear. The two calm states flip with it.
            if (SetProperty(ref _needsAttention, value))
            {
                OnPropertyChanged(nameof(AttentionHeadline));
                OnPropertyChanged(nameof(AttentionAdvice));
                OnPropertyChanged(nameof(ShowNotCheckedYet));
                OnPropertyChanged(nameof(ShowHealthy));
            }
        }
    }

    private string _lastOutcomeText = "";
    public string LastOutcomeText
    {
        get => _lastOutcomeText;
        private set => SetProperty(ref _lastOutcomeText, value);
    }

    public string AttentionHeadline => "Some of this archive could not be verified.";

    private string _attentionAgeText = "";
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

    public string AttentionAdvice
    {
        get
        {
            // The advice branches on the copy count. The count is fixed for the card's lifetime
            // because ReplicaPaths is set once in the constructor.
            if (ReplicaCount <= 1)
            {
                return "This is the only copy, so repairing it uses the archive's own recovery "
                       + "data. That is often enough. A second copy somewhere else would give it "
                       + "more to work with next time.";
            }

            return $"You have {ReplicaCount} copies of this archive. A damaged piece "
                   + "can usually be replaced with a good one from another copy, and anything no "
                   + "copy has is rebuilt from this archive's own recovery data.";
        }
    }

    private string _verificationText = "No scheduled verification history.";
    public string VerificationText
    {
        get => _verificationText;
        private set => SetProperty(ref _verificationText, value);
    }

    private bool _verificationOverdue;
    public bool VerificationOverdue
    {
        get => _verificationOverdue;
        private set => SetProperty(ref _verificationOverdue, value);
    }

    public void Apply(ResultEvent info)
    {
        var r = info.Raw;
        ArchiveId = GetString(r, "archive_id");
        Label = GetString(r, "label");
        Status = GetString(r, "status");
        CaptureUtc = GetString(r, "capture_utc");
        DriveModel = GetString(r, "drive_model");
        DriveSerial = GetString(r, "drive_serial");
        RawSize = GetULong(r, "raw_image_size");
        CompressedSize = GetULong(r, "compressed_size");
        Chunks = GetULong(r, "chunks");
        ReadErrors = GetULong(r, "read_errors");
        HasFileIndex = GetBool(r, "files_index");
        IsResumable = GetBool(r, "resumable");
        ToolVersion = GetString(r, "version");
        // A null property name tells WPF bindings that every property changed. This one
        // notification covers all the read-only derived texts (StatusText, SizeText, DetailText,
        // TitleText and the rest), which have no notifications of their own.
        OnPropertyChanged(null);
        // Resume's can-execute reads IsResumable, which Apply has just set, so the button is asked
        // to re-query. Commands are not refreshed by property notifications.
        ResumeCommand.RaiseCanExecuteChanged();
    }

    private static string FormatUtc(DateTimeOffset value)
    {
        // Shown as, for example, "2024-03-05 14:07 UTC": converted to UTC first whatever offset
        // the value carried.
        return value.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'");
    }

    /// <summary>
    /// A missing property, a non-string value and a JSON null all give an empty string, so string
    /// properties are never null.
    /// </summary>
    internal static string GetString(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Only a literal true counts. A missing property, false, null or a string "true" all give
    /// false.
    /// </summary>
    internal static bool GetBool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing or non-numeric value reads as 0, which the size, piece and read-error texts then
    /// show as zero.
    /// </summary>
    private static ulong GetULong(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetUInt64() : 0;

    /// <summary>
    /// Shell execution lets the operating system choose the handler, so a folder opens in the file
    /// explorer and a .md file opens in its associated program.
    /// </summary>
    internal static void OpenPath(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // A missing file, or a folder on a drive that is not connected, is reported instead of
            // escaping the command.
            MessageBox.Show($"ArchiveHive could not open {path} ({ex.Message}).", "Open",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
