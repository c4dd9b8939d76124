/*
 * Drives a setup dialog that gathers descriptive metadata and capture options for one source
 * drive, runs a readiness check as a "doctor" CLI query, and then hands a full archive argument
 * list to the caller's job starter. Changing the output directory, the chunk size or the recovery
 * redundancy clears earlier check results, and a check already running is flagged to run again
 * once it ends. Background check results are applied only through the injected dispatch action.
 * The Start command stays disabled until a save location exists, a check has passed, any
 * destination advisory is confirmed, a system drive is explicitly allowed and the job manager is
 * idle. Attach and Detach bracket the time the dialog listens for job-slot changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// Setup screen. Collects metadata and options, runs the doctor preflight,
/// and produces the exact CLI argument vector to capture the chosen physical
/// device. Nothing reaches a device without the user checking through here.
/// </summary>
public sealed class ArchiveWizardViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound used by NormalizePar2Redundancy, so recovery data is never planned above 100% of
    /// the image size.
    /// </summary>
    public const int MaxPar2Redundancy = 100;
    public const string CaptureScopeExplanation =
        "ArchiveHive reads every sector, including unused space. Zero-filled unused space usually compresses to very little, but old or nonzero data there may not. This complete-drive scope is fixed; ArchiveHive does not offer a files-only mode.";

    /// <summary>
    /// Source of the doctor query jobs and of the IsBusy flag that CanStart checks.
    /// </summary>
    private readonly JobManager _jobs;
    /// <summary>
    /// Supplies the initial output folder and signer fingerprint, and is written back only in
    /// Start.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Every update that follows an await in RunPreflightAsync goes through this action, because
    /// those awaits use ConfigureAwait(false) and may resume away from the caller's context.
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Receives a display title and the finished argument list; Start calls it once and then closes
    /// the wizard.
    /// </summary>
    private readonly Action<string, IReadOnlyList<string>> _startJob;
    private readonly Action _close;

    /// <summary>
    /// Rows for the last accepted check, replaced as a whole when a result is applied and emptied
    /// by InvalidatePreflight.
    /// </summary>
    public ObservableCollection<CheckRowViewModel> Checks { get; } = new();
    public BusyViewModel Busy { get; } = new();
    public IReadOnlyList<ArchiveOptionChoice> RescueModes { get; }
        = ArchiveOptionCatalog.RescueModes;

    /// <summary>
    /// Every value is stored before the commands are built and before the first check begins,
    /// because RunPreflightAsync reads Drive, ChunkGib, Par2Redundancy and OutputDirectory.
    /// </summary>
    public ArchiveWizardViewModel(
        DriveRowViewModel drive,
        JobManager jobs,
        AppSettings settings,
        Action<Action> dispatch,
        Action<string, IReadOnlyList<string>> startJob,
        Action close,
        LicenseViewModel licence)
    {
        Drive = drive;
        Licence = licence;
        _jobs = jobs;
        _settings = settings;
        _dispatch = dispatch;
        _startJob = startJob;
        _close = close;

        _outputDirectory = settings.LastOutputDirectory;
        // A volume that cannot be taken offline is captured from a snapshot by
        // default; everything else keeps the fully consistent full-lock mode.
        _consistencyMode = drive.IsSystemDrive ? "snapshot" : "strict";
        // A system drive gets only the snapshot and live choices, and the default picked above is
        // one of them, so SelectedConsistencyMode can find a match.
        ConsistencyModes = ConsistencyChoicesFor(drive.IsSystemDrive);
        _signerFingerprint = settings.SignerFingerprint;

        // The guard reads the field, so the Check button greys out as soon as PreflightRunning is
        // set.
        RunPreflightCommand = new AsyncRelayCommand(
            RunPreflightAsync, () => !_preflightRunning);
        BrowseOutputCommand = new RelayCommand(BrowseOutput);
        // CanStart is re-read only when RaiseCanExecuteChanged is called, which is why every
        // setter that feeds it raises that event.
        StartCommand = new RelayCommand(Start, CanStart);
        CancelCommand = new RelayCommand(_close);

        // The first check runs as the wizard is built and is not awaited; RunPreflightAsync
        // catches its own failures and reports them through PreflightSummary.
        _ = RunPreflightAsync();
    }

    public DriveRowViewModel Drive { get; }

    /// <summary>Shows the new-archive notice, as the drive list does.</summary>
    public LicenseViewModel Licence { get; }
    public AsyncRelayCommand RunPreflightCommand { get; }
    public RelayCommand BrowseOutputCommand { get; }
    public RelayCommand StartCommand { get; }
    public RelayCommand CancelCommand { get; }

    // Short screen header, so the OS source is not repeated in the dialog title.
    public string TitleText => CurrentWorkflowStep switch
    {
        3 => "Review and create this archive",
        _ => "Choose where to keep this archive",
    };
    /// <summary>
    /// Step 3 is the review screen; every other state shows the setup text.
    /// </summary>
    public string IntroText => CurrentWorkflowStep == 3
        ? "Confirm the source, save location, and readiness results before creating the archive."
        : "ArchiveHive creates a complete sector-by-sector image in the location you choose. The source drive is read, never changed.";

    public string SelectedDriveName => Drive.Model;
    /// <summary>
    /// Example: a drive with SizeText "500 GB" and Number 2 reads "500 GB · Source 2".
    /// </summary>
    public string SelectedDriveDetail => $"{Drive.SizeText} · Source {Drive.Number}";

    // Source limitations, joined for multi-line display. The family screen
    // already named these rows, but users did not connect "captured as"
    // with the consequences spelled out here.
    public string SourceLimitations =>
        string.Join("\n", Drive.Notes.Where(n =>
            n.StartsWith("Optical capture") ||
            n.StartsWith("Floppy capture") ||
            n.StartsWith("Removable media")));
    /// <summary>
    /// True when at least one note starts with one of the three prefixes above, because the join of
    /// no notes is the empty string.
    /// </summary>
    public bool HasSourceLimitations => SourceLimitations.Length > 0;
    // Senior-investigation advice is its own helper kind, not a source
    // limitation; the sentence is placed directly above the retention
    // panel instead of being crammed into SourceLimitations.
    public bool HasRetentionAdvice => Drive.HasRetentionAdvice;
    public string RetentionAdvice => Drive.RetentionAdvice;
    /// <summary>
    /// Whitespace-only paths count as unset here and in HasOutputDirectory, matching the trim
    /// applied when the check runs.
    /// </summary>
    public string SaveLocationSummary =>
        string.IsNullOrWhiteSpace(OutputDirectory) ? "Not chosen yet" : OutputDirectory;
    public bool HasOutputDirectory => !string.IsNullOrWhiteSpace(OutputDirectory);
    /// <summary>
    /// Gives 3 only when every Start condition except the idle job slot holds; for example, a
    /// passed check on a system drive whose use is not yet allowed still shows step 2.
    /// </summary>
    public int CurrentWorkflowStep =>
        !HasOutputDirectory || !PreflightRan || !PreflightOk ||
        (DestinationConfirmationRequired && !DestinationConfirmed) ||
        (Drive.IsSystemDrive && !AllowSystemDrive)
            ? 2
            : 3;
    /// <summary>
    /// A blank label is shown as the dated default; otherwise the trimmed text is shown, though
    /// Start passes the untrimmed Label on.
    /// </summary>
    public string ArchiveNameSummary =>
        string.IsNullOrWhiteSpace(Label) ? "A dated folder name will be used" : Label.Trim();

    // ---------------------------------------------------------- options

    private string _outputDirectory;
    public string OutputDirectory
    {
        get => _outputDirectory;
        set
        {
            // SetProperty reports no change when the same path is set again, so reselecting the
            // current folder keeps the earlier check results.
            if (!SetProperty(ref _outputDirectory, value)) return;
            // A new destination makes any earlier free-space and separate-drive results
            // meaningless, so they are cleared before anything else is announced.
            InvalidatePreflight();
            // A check still running for the old folder will have its result discarded by the
            // directory comparison in RunPreflightAsync, and this flag makes it start over with
            // the new one.
            if (PreflightRunning) _preflightRerunRequested = true;
            StartCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(EstimateText));
            OnPropertyChanged(nameof(SaveLocationSummary));
            OnPropertyChanged(nameof(HasOutputDirectory));
            NotifyWorkflowStateChanged();
            OnPropertyChanged(nameof(CreateHelpText));
        }
    }

    private string _label = "";
    public string Label
    {
        get => _label;
        set { if (SetProperty(ref _label, value)) OnPropertyChanged(nameof(ArchiveNameSummary)); }
    }

    private string _notes = "";
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    private string _owner = "";
    public string Owner { get => _owner; set => SetProperty(ref _owner, value); }

    private string _computer = "";
    public string Computer { get => _computer; set => SetProperty(ref _computer, value); }

    private string _inUseFrom = "";
    public string InUseFrom { get => _inUseFrom; set => SetProperty(ref _inUseFrom, value); }

    private string _inUseTo = "";
    public string InUseTo { get => _inUseTo; set => SetProperty(ref _inUseTo, value); }

    private string _whyArchived = "";
    public string WhyArchived { get => _whyArchived; set => SetProperty(ref _whyArchived, value); }

    private string _contentsSummary = "";
    public string ContentsSummary { get => _contentsSummary; set => SetProperty(ref _contentsSummary, value); }

    private int _zstdLevel = 12;
    /// <summary>
    /// Values outside 1 to 22 are pulled to the nearest end, so 0 becomes 1 and 30 becomes 22; this
    /// does not invalidate the check, because doctor is not given zstd settings.
    /// </summary>
    public int ZstdLevel { get => _zstdLevel; set => SetProperty(ref _zstdLevel, Math.Clamp(value, 1, 22)); }

    private int _zstdThreads;
    /// <summary>
    /// 0 is kept as its own setting, as the threads guidance describes, and any value above 64 is
    /// stored as 64.
    /// </summary>
    public int ZstdThreads { get => _zstdThreads; set => SetProperty(ref _zstdThreads, Math.Clamp(value, 0, 64)); }

    private bool _zstdLongDistance = true;
    public bool ZstdLongDistance { get => _zstdLongDistance; set => SetProperty(ref _zstdLongDistance, value); }

    private int _chunkGib = 4;
    public int ChunkGib
    {
        get => _chunkGib;
        set
        {
            // Chunk size and redundancy are passed to doctor, which checks file-size compatibility
            // and free space. Changing either invalidates earlier results. The zstd settings are
            // not passed to doctor, so changing them does not. A check still running is run again.
            if (!SetProperty(ref _chunkGib, Math.Max(1, value))) return;
            InvalidatePreflight();
            if (PreflightRunning) _preflightRerunRequested = true;
        }
    }

    private int _frameSpanMib = 256;
    /// <summary>
    /// 0 is allowed, unlike ChunkGib, and the largest accepted value is 4096.
    /// </summary>
    public int FrameSpanMib { get => _frameSpanMib; set => SetProperty(ref _frameSpanMib, Math.Clamp(value, 0, 4096)); }

    private int _par2Redundancy = 100;
    public int Par2Redundancy
    {
        get => _par2Redundancy;
        set
        {
            // Values are normalized before comparison, so typing 150 while 100 is already stored
            // counts as no change and leaves the check results in place.
            if (!SetProperty(ref _par2Redundancy, NormalizePar2Redundancy(value))) return;
            InvalidatePreflight();
            if (PreflightRunning) _preflightRerunRequested = true;
            OnPropertyChanged(nameof(EstimateText));
            OnPropertyChanged(nameof(RecoveryDataGuidance));
        }
    }

    /// <summary>
    /// Fixed at construction from ConsistencyChoicesFor; it never changes for the life of the
    /// wizard.
    /// </summary>
    public IReadOnlyList<ArchiveOptionChoice> ConsistencyModes { get; }

    /// <summary>Every drive, including the Windows drive, offers all three.</summary>
    public bool CanSelectConsistency => true;

    private bool _advancedOptionsExpanded;
    public bool AdvancedOptionsExpanded
    {
        get => _advancedOptionsExpanded;
        set => SetProperty(ref _advancedOptionsExpanded, value);
    }

    private string _rescueMode = "none";
    public string RescueMode
    {
        get => _rescueMode;
        set { if (SetProperty(ref _rescueMode, value)) OnPropertyChanged(nameof(SelectedRescueMode)); }
    }

    /// <summary>
    /// First throws when no choice has the current value, so RescueMode must only be set to a Value
    /// from RescueModes.
    /// </summary>
    public ArchiveOptionChoice SelectedRescueMode =>
        RescueModes.First(mode => mode.Value == RescueMode);

    private string _consistencyMode = "strict";
    public string ConsistencyMode
    {
        get => _consistencyMode;
        set
        {
            // Consistency mode is not passed to doctor, so changing it leaves the check results
            // alone and only refreshes the plan notice.
            if (!SetProperty(ref _consistencyMode, value)) return;
            OnPropertyChanged(nameof(SelectedConsistencyMode));
            OnPropertyChanged(nameof(ShowConsistencyPlanNotice));
            OnPropertyChanged(nameof(ConsistencyPlanTitle));
            OnPropertyChanged(nameof(ConsistencyPlanText));
        }
    }

    /// <summary>
    /// Same rule as SelectedRescueMode: on a system drive a value other than snapshot or live has
    /// no matching choice and First would throw.
    /// </summary>
    public ArchiveOptionChoice SelectedConsistencyMode =>
        ConsistencyModes.First(mode => mode.Value == ConsistencyMode);

    /// <summary>
    /// Strict is the only mode without a notice; both snapshot and live show the
    /// available-during-capture title unless best-effort is chosen.
    /// </summary>
    public bool ShowConsistencyPlanNotice => ConsistencyMode != "strict";
    public string ConsistencyPlanTitle => ConsistencyMode switch
    {
        "best-effort" => "Best effort source handling is selected",
        _ => "The source will remain available during capture",
    };
    public string ConsistencyPlanText => SelectedConsistencyMode.Tradeoff;

    public string ConsistencyAvailabilityText => Drive.IsSystemDrive
        ? "The drive running Windows cannot be taken offline. Copying each volume from a snapshot keeps its files consistent as of that moment; live copying does not."
        : "Taking the source offline gives the most internally consistent archive.";

    /// <summary>
    /// The system-drive list is a filtered copy that keeps the catalog's order; other drives get
    /// the catalog list itself.
    /// </summary>
    public static IReadOnlyList<ArchiveOptionChoice> ConsistencyChoicesFor(bool isSystemDrive) =>
        isSystemDrive
            ? ArchiveOptionCatalog.ConsistencyModes
                .Where(m => m.Value is "snapshot" or "live").ToArray()
            : ArchiveOptionCatalog.ConsistencyModes;

    // ------------------------------------------------ nontechnical help

    public string CompressionGuidance =>
        "Keep 12 for most archives. Choose 6 to 9 when finishing sooner matters more than a slightly smaller archive. Choose 15 or higher only when storage is tight and you can wait much longer; photos and video usually will not become smaller.";

    public string CompressionThreadsGuidance =>
        "Keep 0 to let ArchiveHive balance speed and responsiveness. Choose 1 or 2 when you need to keep using this computer or memory is limited. Choose more only when this computer can be dedicated to the capture.";

    public string LongDistanceGuidance =>
        "Keep this on for most drives, especially drives containing backups or duplicate folders. Turn it off only when memory is limited. It usually reduces archive size, but uses most of ArchiveHive's working memory.";

    public string ChunkSizeGuidance =>
        "Keep 4 GiB for normal hard drives and SSDs. Choose 1 GiB for an unreliable connection so less work is repeated after an interruption. Choose larger pieces only when having fewer files is important.";

    public string DamageLimitGuidance =>
        "Keep 256 MiB for most archives. Choose 64 MiB for especially valuable data when extra storage is acceptable. Choose 0 only for a disposable copy: damage to one part could make an entire archive piece unreadable.";

    public string CaptureScopeText => CaptureScopeExplanation;

    /// <summary>
    /// Built from the backing field, so it shows the normalized value; for example, 40 reads as
    /// "40% recovery protection … up to 40%".
    /// </summary>
    public string RecoveryDataGuidance =>
        $"{_par2Redundancy}% recovery protection can repair roughly that " +
        $"share of missing or damaged archive pieces and may add up to " +
        $"{_par2Redundancy}% to the compressed image size. Keep 100% when " +
        "this may be the only surviving copy; use less only when you keep another verified copy.";

    public string DriveHealthGuidance =>
        "Keep this on to record available SMART or NVMe health information with the archive. Turn it off only when a failing drive hangs or disconnects during health queries.";

    private bool _captureDriveHealth = true;
    public bool CaptureDriveHealth
    {
        get => _captureDriveHealth;
        set { if (SetProperty(ref _captureDriveHealth, value)) OnPropertyChanged(nameof(DriveHealthPlanText)); }
    }

    /// <summary>
    /// Only this summary depends on the health flag, so it is the only extra notification its
    /// setter raises.
    /// </summary>
    public string DriveHealthPlanText => CaptureDriveHealth
        ? "Drive health evidence, when the drive provides it"
        : "Drive health evidence is turned off";

    private string _signerFingerprint = "";
    public string SignerFingerprint
    {
        get => _signerFingerprint;
        set => SetProperty(ref _signerFingerprint, value);
    }

    public bool IsSystemDrive => Drive.IsSystemDrive;

    private bool _allowSystemDrive;
    public bool AllowSystemDrive
    {
        get => _allowSystemDrive;
        set
        {
            // Allowing a system drive is one of the Start and step-3 conditions, so both are
            // re-evaluated here.
            if (SetProperty(ref _allowSystemDrive, value))
            {
                StartCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CreateHelpText));
                NotifyWorkflowStateChanged();
            }
        }
    }

    public string SystemDriveWarning =>
        "This drive is running Windows right now. Files can change while ArchiveHive reads them, so the archive may not be perfectly consistent. The safest option is to connect this drive to another computer or start from a recovery environment.";

    // ------------------------------------------------------ preflight

    private bool _preflightRunning;
    public bool PreflightRunning
    {
        get => _preflightRunning;
        private set
        {
            // Each of the four check-state setters raises the same set of dependents, because
            // CanStart, SafetyStatusText, CreateHelpText and CurrentWorkflowStep all read these
            // flags.
            if (!SetProperty(ref _preflightRunning, value)) return;
            OnPropertyChanged(nameof(SafetyStatusText));
            OnPropertyChanged(nameof(CreateHelpText));
            StartCommand.RaiseCanExecuteChanged();
            NotifyWorkflowStateChanged();
        }
    }

    private bool _preflightRan;
    public bool PreflightRan
    {
        get => _preflightRan;
        private set
        {
            if (!SetProperty(ref _preflightRan, value)) return;
            OnPropertyChanged(nameof(SafetyStatusText));
            OnPropertyChanged(nameof(SafetyCheckButtonText));
            OnPropertyChanged(nameof(CreateHelpText));
            StartCommand.RaiseCanExecuteChanged();
            NotifyWorkflowStateChanged();
        }
    }

    private bool _preflightOk;
    public bool PreflightOk
    {
        get => _preflightOk;
        private set
        {
            if (!SetProperty(ref _preflightOk, value)) return;
            OnPropertyChanged(nameof(PreflightSummary));
            OnPropertyChanged(nameof(SafetyStatusText));
            OnPropertyChanged(nameof(CreateHelpText));
            StartCommand.RaiseCanExecuteChanged();
            NotifyWorkflowStateChanged();
        }
    }

    private bool _destinationConfirmationRequired;
    public bool DestinationConfirmationRequired
    {
        get => _destinationConfirmationRequired;
        private set
        {
            if (!SetProperty(ref _destinationConfirmationRequired, value)) return;
            OnPropertyChanged(nameof(PreflightSummary));
            OnPropertyChanged(nameof(SafetyStatusText));
            OnPropertyChanged(nameof(CreateHelpText));
            StartCommand.RaiseCanExecuteChanged();
            NotifyWorkflowStateChanged();
        }
    }

    private bool _destinationConfirmed;
    public bool DestinationConfirmed
    {
        get => _destinationConfirmed;
        set
        {
            if (!SetProperty(ref _destinationConfirmed, value)) return;
            OnPropertyChanged(nameof(PreflightSummary));
            OnPropertyChanged(nameof(SafetyStatusText));
            OnPropertyChanged(nameof(CreateHelpText));
            StartCommand.RaiseCanExecuteChanged();
            NotifyWorkflowStateChanged();
        }
    }

    private string _preflightFailure = "";
    public string PreflightSummary
    {
        get
        {
            // A failure message wins over every other state, because the catch block also sets
            // PreflightOk to false and PreflightRan to true.
            if (_preflightFailure.Length > 0)
                return "ArchiveHive could not complete the readiness check: " + _preflightFailure;
            if (!PreflightOk)
                return "ArchiveHive found a blocking problem. Follow the instruction in the failed row, then run the check again.";
            if (DestinationConfirmationRequired && !DestinationConfirmed)
                return "Automated checks passed, but Windows could not identify every destination detail. Confirm the destination statement below to continue.";
            return "Ready. ArchiveHive confirmed administrator access, the selected source, destination write access, file-size compatibility, and enough free space for the displayed planning estimate. The source and destination are different physical drives, or you confirmed the destination when Windows could not identify it.";
        }
    }

    /// <summary>
    /// Checked from the top down, so a running check hides older results; after an exception the
    /// text is "Could not complete check" rather than "Needs attention".
    /// </summary>
    public string SafetyStatusText =>
        PreflightRunning ? "Checking this computer…" :
        _preflightFailure.Length > 0 ? "Could not complete check" :
        !PreflightRan ? "Waiting to run" :
        !PreflightOk ? "Needs attention" :
        DestinationConfirmationRequired && !DestinationConfirmed ? "Confirmation needed" :
        "Ready to create";

    public string SafetyCheckButtonText =>
        PreflightRan ? "Run again" : "Check readiness";

    /// <summary>
    /// Lists the same conditions as CanStart and in the same order, so the first unmet one is the
    /// one described.
    /// </summary>
    public string CreateHelpText =>
        !HasOutputDirectory ? "Choose a save location first." :
        PreflightRunning ? "Wait for the readiness check to finish." :
        !PreflightRan ? "Check the source and destination first." :
        !PreflightOk ? "Resolve the failed readiness item before creating the archive." :
        DestinationConfirmationRequired && !DestinationConfirmed ? "Confirm that the destination is separate from the source and has enough free space." :
        Drive.IsSystemDrive && !AllowSystemDrive ? "Read and confirm the Windows-drive limitation first." :
        "The required checks passed. You can create the archive.";

    /// <summary>
    /// Example: 0 or a negative value becomes 1, and 250 becomes 100.
    /// </summary>
    public static int NormalizePar2Redundancy(int value) =>
        Math.Clamp(value, 1, MaxPar2Redundancy);

    /// <summary>
    /// The figure assumes no compression, so it is an upper bound made of the raw drive size plus
    /// the recovery share of it.
    /// </summary>
    public static string BuildEstimateText(ulong rawBytes, int par2Redundancy)
    {
        int normalizedRedundancy = NormalizePar2Redundancy(par2Redundancy);
        // Splitting into hundreds and a remainder avoids multiplying the full byte count by the
        // percentage. Example: 250 bytes at 30% gives (2 × 30) + (50 × 30) / 100 = 60 + 15 = 75,
        // the same as 250 × 30 / 100.
        ulong recoveryBytes = (rawBytes / 100UL) * (ulong)normalizedRedundancy +
            ((rawBytes % 100UL) * (ulong)normalizedRedundancy) / 100UL;
        return $"Planning maximum: {ByteFormat.Human(rawBytes + recoveryBytes)}. " +
            $"Drive image before compression: up to {ByteFormat.Human(rawBytes)}. " +
            $"Recovery protection at {normalizedRedundancy}%: up to {ByteFormat.Human(recoveryBytes)}. " +
            "This assumes nothing compresses. The finished archive is often smaller, but old or nonzero data in unused space and photos or video may compress poorly. Leave a little additional free space for archive records and filesystem overhead.";
    }

    /// <summary>
    /// Uses the drive's exact byte count rather than the display text.
    /// </summary>
    public string EstimateText => BuildEstimateText(Drive.Drive.SizeBytes, _par2Redundancy);

    /// <summary>
    /// Runs the CLI "doctor" query for the current drive, options and folder, collects its check
    /// rows and overall result, and applies them through _dispatch only if the output folder has
    /// not changed in the meantime.
    /// </summary>
    public async Task RunPreflightAsync()
    {
        // Only one check runs at a time; a second request is recorded so that the finally block
        // starts a fresh run when this one ends.
        if (PreflightRunning)
        {
            _preflightRerunRequested = true;
            return;
        }
        // Cleared here because this run reads the current values, which covers any earlier
        // request.
        _preflightRerunRequested = false;
        // The folder is captured once, so later edits can be detected by comparing it with
        // OutputDirectory when the result arrives.
        string checkedOutputDirectory = OutputDirectory.Trim();
        _preflightFailure = "";
        OnPropertyChanged(nameof(PreflightSummary));
        OnPropertyChanged(nameof(SafetyStatusText));
        // Set before the first await so that further calls take the rerun path above.
        PreflightRunning = true;
        Busy.Start("Checking source and destination…", "A drive that is slow to respond may take about 15 seconds.");
        RunPreflightCommand.RaiseCanExecuteChanged();
        try
        {
            // Chunk size and redundancy are included because doctor checks file-size compatibility
            // and free space with them; the argument order is fixed by this list.
            List<string> args = new()
            {
                "doctor",
                "--drive", Drive.Number.ToString(),
                "--chunk-size-gib", ChunkGib.ToString(),
                "--par2-redundancy", Par2Redundancy.ToString()
            };
            // Without a folder the query still runs for the drive alone, but HasOutputDirectory
            // keeps Start disabled.
            if (checkedOutputDirectory.Length > 0)
            {
                args.Add("--out");
                args.Add(checkedOutputDirectory);
            }
            CliJob job = _jobs.StartQuery(args);

            List<CheckRowViewModel> checks = new();
            bool ok = false;
            // Events are read until the job's channel is finished; any other event type, or a
            // result for another command, is ignored.
            await foreach (CliEvent evt in job.Events.ReadAllAsync().ConfigureAwait(false))
            {
                if (evt is CheckEvent c)
                {
                    checks.Add(new CheckRowViewModel(c));
                    continue;
                }
                if (evt is not ResultEvent r || r.Cmd != "doctor") continue;
                // Only a JSON true passes; a missing "ok" property, false or any other kind counts
                // as a failure, and if several doctor results arrive the last one decides.
                ok = r.Raw.TryGetProperty("ok", out var okNode) &&
                    okNode.ValueKind == System.Text.Json.JsonValueKind.True;
            }
            // Awaited after the event stream so that a failing process surfaces as an exception in
            // the catch block instead of being read as a partial result.
            await job.Completion.ConfigureAwait(false);
            _dispatch(() =>
            {
                // Results checked against another folder are dropped and a new run is requested
                // instead, so a stale pass can never enable Start.
                if (!SameOutputDirectory(checkedOutputDirectory, OutputDirectory))
                {
                    _preflightRerunRequested = true;
                    return;
                }
                Checks.Clear();
                foreach (CheckRowViewModel check in checks) Checks.Add(check);
                // An advisory row whose key starts with "destination:" means the destination could
                // not be fully identified, so the user must confirm it by hand.
                DestinationConfirmationRequired = checks.Any(c =>
                    c.IsAdvisory && c.Key.StartsWith("destination:", StringComparison.Ordinal));
                // Any earlier confirmation is cleared because it was given for an earlier set of
                // results.
                DestinationConfirmed = false;
                // Both the overall result and every single row must pass; a check that reported
                // true but included one failed row still blocks Start.
                PreflightOk = ok && checks.TrueForAll(c => c.Ok);
                PreflightRan = true;
            });
        }
        catch (Exception ex)
        {
            // The same folder comparison as on success applies, so an exception from a stale run
            // is also dropped.
            _dispatch(() =>
            {
                if (!SameOutputDirectory(checkedOutputDirectory, OutputDirectory))
                {
                    _preflightRerunRequested = true;
                    return;
                }
                Checks.Clear();
                PreflightOk = false;
                PreflightRan = true;
                // The field is set after the flags, so the notifications below are needed to show
                // the failure text in PreflightSummary and SafetyStatusText.
                _preflightFailure = ex.Message;
                OnPropertyChanged(nameof(PreflightSummary));
                OnPropertyChanged(nameof(SafetyStatusText));
                OnPropertyChanged(nameof(CreateHelpText));
            });
        }
        finally
        {
            // Runs on success, on failure and on a dropped result alike, so the busy overlay is
            // always dismissed.
            _dispatch(() =>
            {
                Busy.Stop();
                // Cleared before the rerun check so that the next RunPreflightAsync call is not
                // turned away by the running guard.
                PreflightRunning = false;
                RunPreflightCommand.RaiseCanExecuteChanged();
                // This is where requests made by setters or by repeat clicks while the check was
                // running are acted on.
                if (_preflightRerunRequested)
                {
                    _preflightRerunRequested = false;
                    _ = RunPreflightAsync();
                }
            });
        }
    }

    /// <summary>
    /// Called when the wizard is shown: Start follows the job slot while the wizard is on screen.
    /// Safe to call twice.
    /// </summary>
    public void Attach()
    {
        // Removing first means two calls leave exactly one subscription.
        _jobs.ActiveJobChanged -= OnActiveJobChanged;
        _jobs.ActiveJobChanged += OnActiveJobChanged;
    }

    /// <summary>Called when the wizard is hidden or replaced. Safe to call twice.</summary>
    public void Detach() => _jobs.ActiveJobChanged -= OnActiveJobChanged;

    /// <summary>
    /// CanStart includes the job manager's IsBusy, so a change in the active job has to re-evaluate
    /// the Start command, and it is routed through _dispatch.
    /// </summary>
    private void OnActiveJobChanged(object? sender, EventArgs e)
        => _dispatch(StartCommand.RaiseCanExecuteChanged);

    // ------------------------------------------------------- actions

    private void BrowseOutput()
    {
        // Uses the WPF folder picker from Microsoft.Win32.
        OpenFolderDialog dialog = new()
        {
            Title = "Choose where ArchiveHive should create the archive"
        };
        // The previous folder is offered only when it still exists.
        if (!string.IsNullOrWhiteSpace(OutputDirectory) && System.IO.Directory.Exists(OutputDirectory))
            dialog.InitialDirectory = OutputDirectory;
        // ShowDialog returns a nullable bool, so cancel and a null result both leave the current
        // folder unchanged.
        if (dialog.ShowDialog() != true) return;
        OutputDirectory = dialog.FolderName;
        // Runs even when the same folder was picked again and the setter therefore cleared
        // nothing, so choosing a folder always refreshes the check.
        _ = RunPreflightAsync();
    }

    /// <summary>
    /// The idle job slot is the one condition not reflected in CurrentWorkflowStep; it is re-read
    /// through OnActiveJobChanged.
    /// </summary>
    private bool CanStart() =>
        HasOutputDirectory && PreflightRan && PreflightOk && !PreflightRunning &&
        (!DestinationConfirmationRequired || DestinationConfirmed) &&
        (!Drive.IsSystemDrive || AllowSystemDrive) &&
        !_jobs.IsBusy;
    /// <summary>
    /// Set by the option setters and by RunPreflightAsync, and cleared only at the start of a run
    /// or in its finally block.
    /// </summary>
    private bool _preflightRerunRequested;

    /// <summary>
    /// Returns the screen to the "not yet checked" state; the three notifications are raised by
    /// hand because _preflightFailure is a plain field without its own change event.
    /// </summary>
    private void InvalidatePreflight()
    {
        Checks.Clear();
        PreflightOk = false;
        PreflightRan = false;
        _preflightFailure = "";
        DestinationConfirmationRequired = false;
        DestinationConfirmed = false;
        OnPropertyChanged(nameof(PreflightSummary));
        OnPropertyChanged(nameof(SafetyStatusText));
        OnPropertyChanged(nameof(CreateHelpText));
    }

    /// <summary>
    /// Trims and ignores case, so "D:\Archive " and "d:\archive" count as the same folder and do
    /// not throw away a finished check.
    /// </summary>
    private static bool SameOutputDirectory(string checkedDirectory, string currentDirectory) =>
        string.Equals(
            checkedDirectory.Trim(),
            currentDirectory.Trim(),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Title and intro text both depend on CurrentWorkflowStep, so they are always raised together
    /// with it.
    /// </summary>
    private void NotifyWorkflowStateChanged()
    {
        OnPropertyChanged(nameof(CurrentWorkflowStep));
        OnPropertyChanged(nameof(TitleText));
        OnPropertyChanged(nameof(IntroText));
    }

    /// <summary>
    /// Runs only when CanStart allows it; it builds the arguments, saves the settings, starts the
    /// job and closes the wizard, in that order.
    /// </summary>
    private void Start()
    {
        // Every option is passed as currently stored, so the clamped and normalized values from
        // the setters are the ones that reach the command line.
        IReadOnlyList<string> args = ArchiveCommandBuilder.Build(new ArchiveCommandOptions(
            DriveNumber: Drive.Number,
            OutputDirectory: OutputDirectory,
            Label: Label,
            Notes: Notes,
            Owner: Owner,
            Computer: Computer,
            InUseFrom: InUseFrom,
            InUseTo: InUseTo,
            WhyArchived: WhyArchived,
            ContentsSummary: ContentsSummary,
            ZstdLevel: ZstdLevel,
            ZstdThreads: ZstdThreads,
            ZstdLongDistance: ZstdLongDistance,
            ChunkGib: ChunkGib,
            FrameSpanMib: FrameSpanMib,
            Par2Redundancy: Par2Redundancy,
            RescueMode: RescueMode,
            ConsistencyMode: ConsistencyMode,
            CaptureDriveHealth: CaptureDriveHealth,
            SignerFingerprint: SignerFingerprint,
            IsSystemDrive: Drive.IsSystemDrive,
            AllowSystemDrive: AllowSystemDrive));

        _settings.LastOutputDirectory = OutputDirectory;
        // The fingerprint is saved trimmed, while the builder above receives it as typed.
        _settings.SignerFingerprint = SignerFingerprint.Trim();
        _settings.Save();

        // The title uses the drive model; the job itself is started by the caller's delegate and
        // not tracked here.
        _startJob("Creating archive — " + Drive.Model, args);
        _close();
    }
}
