using System.Collections.ObjectModel;
using System.Windows;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// Owns the app shell: the left navigation rail, the (single, non-modal)
/// archive wizard, the job that's currently running or was just finished,
/// and the "Help" request. One wizard + one job live at a time —
/// exploring other things while a job runs is fine; starting a
/// second one isn't.
/// <para>
/// Sections (<see cref="SectionItem"/>) are selected from the nav rail;
/// <see cref="CurrentContent"/> resolves to whichever of (a) the running/finished
/// job's full-view log, (b) the in-progress wizard, or (c) the selected
/// section's own content is on screen right now.
/// </para>
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly Action<Action> _dispatch;

    private SectionItem _selectedSection;
    private ArchiveWizardViewModel? _wizard;
    private JobViewModel? _activeJob;
    private bool _showingJob;

    public MainViewModel(CliRunner runner, AppSettings settings, Action<Action> dispatch)
    {
        _settings = settings;
        _dispatch = dispatch;
        Jobs = new JobManager(runner);
        DrivesSection = new DrivesViewModel(Jobs, dispatch, OpenWizard,
            onInspectRequested: () => SelectSection("Inspect drive"),
            onHelpTranslator: () => SelectSection("Troubleshooting"));
        LibrarySection = new LibraryViewModel(Jobs, settings, dispatch, StartHeavyJob);
        MountsSection = new MountsViewModel(settings, StartHeavyJob);
        InspectSection = new InspectViewModel(Jobs, dispatch);
        DoctorSection = new DoctorViewModel(Jobs, dispatch);
        LicenseSection = new LicenseViewModel(Jobs, dispatch);
        AboutSection = new AboutViewModel();

        Sections = new ObservableCollection<SectionItem>
        {
            new() { Name = "Create archive",      Content = DrivesSection },
            new() { Name = "Archives",            Content = LibrarySection },
            new() { Name = "Mounted archives",    Content = MountsSection },
            new() { Name = "Inspect drive",       Content = InspectSection },
            new() { Name = "Troubleshooting",     Content = DoctorSection },
            new() { Name = "Licence and updates", Content = LicenseSection },
            new() { Name = "About",               Content = AboutSection },
        };
        _selectedSection = Sections[0];

        // Enabled only while a job exists. ActiveJob's setter re-raises CanExecuteChanged whenever
        // the job is set or cleared.
        ShowJobCommand = new RelayCommand(() => ShowingJob = true, () => ActiveJob != null);
        HelpCommand = new RelayCommand(() => HelpRequested?.Invoke(this, EventArgs.Empty));
        RestartAsAdministratorCommand =
            new RelayCommand(ElevationHelper.RestartAsAdministrator, () => !IsElevated);

        // Kick off the drive list right away.
        _ = DrivesSection.RefreshAsync();
    }

    public JobManager Jobs { get; }
    public DrivesViewModel DrivesSection { get; }
    public LibraryViewModel LibrarySection { get; }
    public MountsViewModel MountsSection { get; }
    public InspectViewModel InspectSection { get; }
    public DoctorViewModel DoctorSection { get; }
    public LicenseViewModel LicenseSection { get; }
    public AboutViewModel AboutSection { get; }

    public ObservableCollection<SectionItem> Sections { get; }

    public RelayCommand HelpCommand { get; }

    public RelayCommand RestartAsAdministratorCommand { get; }

    public event EventHandler? HelpRequested;

    public AppSettings Settings => _settings;

    /// <summary>False when this process is not running elevated. The restart command
    /// re-launches it through a UAC prompt.</summary>
    public bool IsElevated => ElevationHelper.IsElevated();

    /// <summary>The inverse of <see cref="IsElevated"/>.</summary>
    public bool ShowRestartAsAdministrator => !IsElevated;

    public SectionItem SelectedSection
    {
        get => _selectedSection;
        set
        {
            if (SetProperty(ref _selectedSection, value))
            {
                // Any open wizard is dropped on navigation, so choosing the same section again
                // does not bring it back.
                _wizard = null;
                OnPropertyChanged(nameof(Wizard));
                // Showing a plain screen leaving the finished/cancelled job's log view
                // behind would make the nav rail look like it refused the click —
                // CurrentContent picks this back up. A running job is never affected
                // (ShowingJob is the only thing this resets).
                ShowingJob = false;
                OnPropertyChanged(nameof(CurrentContent));
            }
        }
    }

    public ArchiveWizardViewModel? Wizard
    {
        get => _wizard;
        private set
        {
            if (SetProperty(ref _wizard, value))
            {
                OnPropertyChanged(nameof(CurrentContent));
            }
        }
    }

    public RelayCommand ShowJobCommand { get; }

    /// <see cref="JobViewModel"/> (or null). Stays set after a job finishes, until
    /// <see cref="JobViewModel.CloseRequested"/> fires or the user starts another one.
    public JobViewModel? ActiveJob
    {
        get => _activeJob;
        private set
        {
            if (SetProperty(ref _activeJob, value))
            {
                OnPropertyChanged(nameof(CurrentContent));
                OnPropertyChanged(nameof(ShowJobChip));
                OnPropertyChanged(nameof(JobChipText));
                ShowJobCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// True while the job's full-view log is what's on screen (either because the job
    /// just started, or because the user hit "Show log"). Switching sections via the
    /// nav rail flips this back off — the job keeps running; the user reaches its log
    /// again via the footer chip.
    /// </summary>
    public bool ShowingJob
    {
        get => _showingJob;
        private set
        {
            if (SetProperty(ref _showingJob, value))
            {
                OnPropertyChanged(nameof(CurrentContent));
                OnPropertyChanged(nameof(ShowJobChip));
            }
        }
    }

    /// <summary>
    /// Precedence: the job's own full-view log, if it is being shown → otherwise an
    /// in-progress wizard → otherwise the currently-selected section's content.
    /// </summary>
    public object? CurrentContent
    {
        get
        {
            // Both checks are needed: ShowingJob can stay true after ActiveJob is cleared, but a
            // null job must never be returned as content.
            if (ShowingJob && ActiveJob != null) return ActiveJob;
            if (Wizard != null) return Wizard;
            return SelectedSection?.Content;
        }
    }

    /// <summary>One-line job status in the window footer — only shown when
    /// a job exists (running, or finished but not yet closed) *and* it isn't currently
    /// shown full-view. Clicking it opens the full-view log.</summary>
    public bool ShowJobChip => ActiveJob != null && !ShowingJob;

    public string JobChipText
    {
        get
        {
            if (ActiveJob == null) return "";
            if (ActiveJob.IsFinished) return $"{ActiveJob.Title} — {ActiveJob.OutcomeText}";
            // Until the job reports progress above zero the chip shows only the title, so "0%"
            // never appears.
            string pct = ActiveJob.Pct > 0 ? $" — {ActiveJob.PctText}" : "";
            return $"{ActiveJob.Title}{pct}";
        }
    }

    private void OpenWizard(DriveRowViewModel drive)
    {
        // Checked before the wizard is built so that a second job cannot begin from the create
        // flow. StartHeavyJob guards again through the InvalidOperationException from StartHeavy.
        if (Jobs.IsBusy)
        {
            MessageBox.Show(
                "A job is already running. Wait for it to finish (or cancel it) before " +
                "starting another.",
                "ArchiveHive", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Wizard = new ArchiveWizardViewModel(
            drive, Jobs, _settings, _dispatch,
            startJob: (title, argv) => StartHeavyJob(title, argv, onFinished: null, originatingWizard: Wizard),
            close: () => Wizard = null);
    }

    private void SelectSection(string name)
    {
        // First throws when no section has this name, so the strings passed in must match the
        // section names exactly.
        SelectedSection = Sections.First(s => s.Name == name);
    }

    /// <summary>
    /// Shared job bootstrap for everything that isn't the create wizard (which passes
    /// itself as the originating wizard through <see cref="OpenWizard"/>).
    /// </summary>
    public void StartHeavyJob(string title, IReadOnlyList<string> args, Action<JobViewModel>? onFinished = null)
        => StartHeavyJob(title, args, onFinished, originatingWizard: null);

    /// <summary>
    /// <paramref name="originatingWizard"/> is only non-null for the create wizard's own
    /// job (passed straight through by <see cref="OpenWizard"/>); everything else runs
    /// with it left null.
    /// </summary>
    private void StartHeavyJob(
        string title,
        IReadOnlyList<string> args,
        Action<JobViewModel>? onFinished,
        ArchiveWizardViewModel? originatingWizard)
    {
        CliJob cliJob;
        try
        {
            // StartHeavy reports a job that is already running by throwing
            // InvalidOperationException. Its message is shown as is, and nothing else changes.
            cliJob = Jobs.StartHeavy(args);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "ArchiveHive", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The view model takes over the inline choice only when a wizard started the job. The
        // best-effort review path below needs that wizard in order to reopen it.
        JobViewModel vm = new(cliJob, title, _dispatch, isMount: null, inlineChoiceOwned: originatingWizard != null);
        vm.RetrySourceOfflineRequested += (_, _) =>
        {
            // Discard this run's log view and retry the identical command.
            ActiveJob = null;
            ShowingJob = false;
            // The retry reuses the same title, args, callback and wizard, so a repeated retry
            // keeps the original settings and handlers.
            StartHeavyJob(title, args, onFinished, originatingWizard);
        };
        vm.ReviewBestEffortRequested += (_, _) =>
        {
            // Jobs started outside the wizard have no wizard to return to, so this request is
            // ignored for them.
            if (originatingWizard == null) return;
            originatingWizard.ConsistencyMode = "best-effort";
            originatingWizard.AdvancedOptionsExpanded = true;
            // The wizard is restored before the job is cleared. When CurrentContent next updates,
            // it moves to the wizard and not to the section.
            Wizard = originatingWizard;
            ActiveJob = null;
            ShowingJob = false;
        };
        vm.Finished += (_, _) =>
        {
            // A job that reports a mount is recorded before the caller's own onFinished callback
            // runs.
            if (vm.Mounted is { } m) MountsSection.RegisterMount(m);
            onFinished?.Invoke(vm);
        };
        vm.CloseRequested += (_, _) =>
        {
            ActiveJob = null;
            ShowingJob = false;
        };
        vm.PropertyChanged += (_, e) =>
        {
            // A null PropertyName means "all properties changed", so the chip text is refreshed in
            // that case as well.
            if (e.PropertyName is nameof(JobViewModel.Pct) or nameof(JobViewModel.OutcomeText) or null)
            {
                OnPropertyChanged(nameof(JobChipText));
            }
        };

        // A new job replaces the previous ActiveJob. The old view model's handlers stay attached
        // to it but are no longer shown.
        ActiveJob = vm;
        ShowingJob = true;
    }
}
