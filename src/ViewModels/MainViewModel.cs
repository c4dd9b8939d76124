using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using DriveArchiverGui.Core;
using Microsoft.Win32;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// One sidebar entry. SelectSection finds entries by Name, so each name must be unique and must
/// match the constants and literals used for navigation.
/// </summary>
public sealed class SectionItem
{
    public string Name { get; init; } = "";
    public object Content { get; init; } = new();
}

/// <summary>
/// Decides what the content area shows (section, wizard or job) and starts heavy jobs, one at a
/// time.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly Action<Action> _dispatch;
    // Raised when the user asks for the in-app help.
    public event EventHandler? HelpRequested;

    public MainViewModel(CliRunner runner, AppSettings settings, Action<Action> dispatch)
    {
        _settings = settings;
        _dispatch = dispatch;
        Jobs = new JobManager(runner);

        // Created before the other sections, which use it.
        LicenseSection = new LicenseViewModel(
            Jobs,
            dispatch,
            openLicenceSettings: OpenLicenceSettingsKeepingWizard,
            returnToWizard: () => SelectSection(CreateSectionName));

        DrivesSection = new DrivesViewModel(
            Jobs,
            dispatch,
            onArchiveRequested: OpenWizard,
            // Guide the user to the Inspect drive section.
            onInspectRequested: () => SelectSection("Inspect drive"),
            onTroubleshootRequested: () => SelectSection("Troubleshooting"))
        { Licence = LicenseSection };
        LibrarySection = new LibraryViewModel(Jobs, settings, dispatch, StartHeavyJob);
        MountsSection = new MountsViewModel(settings, StartHeavyJob);
        InspectSection = new InspectViewModel(Jobs, dispatch);
        DoctorSection = new DoctorViewModel(Jobs, dispatch);
        AboutSection = new AboutViewModel();

        Sections = new ObservableCollection<SectionItem>
        {
            new() { Name = CreateSectionName, Content = DrivesSection },
            new() { Name = "Archives", Content = LibrarySection },
            new() { Name = "Mounted archives", Content = MountsSection },
            new() { Name = "Inspect drive", Content = InspectSection },
            new() { Name = "Troubleshooting", Content = DoctorSection },
            new() { Name = LicenceSectionName, Content = LicenseSection },
            new() { Name = "About", Content = AboutSection },
        };
        // Assigns the backing field directly so the setter's side effects (detaching a wizard,
        // dropping a waiting wizard) do not run during construction.
        _selectedSection = Sections[0];

        ShowJobCommand = new RelayCommand(() => ShowingJob = true, () => ActiveJob != null);
        HelpCommand = new RelayCommand(() => HelpRequested?.Invoke(this, EventArgs.Empty));
        RestartAsAdministratorCommand = new RelayCommand(() =>
        {
            // Guard the command body too, not just its CanExecute: it must not restart mid-operation.
            if (Jobs.IsBusy) return;
            ElevationHelper.RestartAsAdministrator();
        }, () => !IsElevated && !Jobs.IsBusy);
        // The restart's availability follows the job slot, which changes on a pool thread.
        Jobs.ActiveJobChanged += (_, _) => _dispatch(RestartAsAdministratorCommand.RaiseCanExecuteChanged);

        // Not awaited: the drive list loads in the background while the window opens.
        _ = DrivesSection.RefreshAsync();
    }

    private const string LicenceSectionName = "Licence and updates";
    private const string CreateSectionName = "Create archive";

    /// <summary>The wizard waiting for a licence; restored when the user returns to Create archive.</summary>
    private ArchiveWizardViewModel? _wizardAwaitingLicence;

    /// <summary>Whether there is a wizard whose progress opening licence settings must not discard.</summary>
    public bool HasWizardInProgress => Wizard != null || _wizardAwaitingLicence != null;

    /// <summary>
    /// Open Licence and updates to enter a licence, but keep any draft wizard. <see cref="Wizard"/>
    /// is cleared only to display the section; the wizard is restored on the next visit to
    /// Create archive (see <see cref="SelectedSection"/>).
    /// </summary>
    private void OpenLicenceSettingsKeepingWizard()
    {
        // When no wizard is open, an already waiting wizard is kept rather than overwritten with
        // null.
        _wizardAwaitingLicence = Wizard ?? _wizardAwaitingLicence;
        LicenseSection.HasPendingWizard = _wizardAwaitingLicence != null;
        // Cleared before selecting the section: if Licence and updates is already selected,
        // SetProperty returns false and the setter does nothing, so this is what makes the content
        // area show the section.
        Wizard = null;
        SelectSection(LicenceSectionName);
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
    public AppSettings Settings => _settings;

    public bool IsElevated => ElevationHelper.IsElevated();
    public bool ShowRestartAsAdministrator => !IsElevated;
    public RelayCommand ShowJobCommand { get; }
    public RelayCommand HelpCommand { get; }
    public RelayCommand RestartAsAdministratorCommand { get; }

    // -- navigation -----------------------------------------------------------

    private SectionItem _selectedSection;
    public SectionItem SelectedSection
    {
        get => _selectedSection;
        set
        {
            // Only a real change of section runs this, so re-selecting the current section keeps
            // an open wizard.
            if (SetProperty(ref _selectedSection, value))
            {
                // Changing the section closes the open wizard.
                _wizard?.Detach();
                _wizard = null;
                OnPropertyChanged(nameof(Wizard));
                ShowingJob = false;

                // A wizard waiting for a licence survives the Licence and updates
                // section and is restored when Create archive is entered again.
                if (value?.Name is CreateSectionName or LicenceSectionName)
                {
                    // While a job is running the waiting wizard is not restored; it stays pending
                    // and the licence section keeps its pending flag.
                    if (value.Name == CreateSectionName &&
                        _wizardAwaitingLicence is { } pendingWizard &&
                        !Jobs.IsBusy)
                    {
                        _wizardAwaitingLicence = null;
                        LicenseSection.HasPendingWizard = false;
                        Wizard = pendingWizard;
                        // The licence may have changed while the wizard waited, so the licence
                        // state and the wizard's preflight are both rechecked.
                        _ = LicenseSection.RefreshAsync();
                        _ = pendingWizard.RunPreflightAsync();
                    }
                }
                else
                {
                    // Any other section drops the waiting wizard.
                    _wizardAwaitingLicence = null;
                    LicenseSection.HasPendingWizard = false;
                }

                OnPropertyChanged(nameof(CurrentContent));
            }
        }
    }

    private ArchiveWizardViewModel? _wizard;
    /// <summary>Non-null while the wizard is open (it replaces the sidebar content area).</summary>
    public ArchiveWizardViewModel? Wizard
    {
        get => _wizard;
        private set
        {
            // Captured before SetProperty overwrites the field, so the old wizard can still be
            // detached.
            var previous = _wizard;
            if (SetProperty(ref _wizard, value))
            {
                if (previous is not null && !ReferenceEquals(previous, value)) previous.Detach();
                value?.Attach();
                OnPropertyChanged(nameof(CurrentContent));
            }
        }
    }

    private JobViewModel? _activeJob;
    /// <summary>The most recently started job; remains after it finishes (until a new one starts).</summary>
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

    private bool _showingJob;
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

    /// <summary>What the content area shows: the job (if shown), else the wizard, else the section.</summary>
    public object? CurrentContent =>
        ShowingJob && ActiveJob != null ? ActiveJob
        : Wizard is { } wizard ? wizard
        : SelectedSection?.Content;

    public bool ShowJobChip => ActiveJob != null && !ShowingJob;

    public string JobChipText
    {
        get
        {
            if (ActiveJob == null) return "";
            // A running job shows its percentage only once it is above zero, e.g. "Title — 42%";
            // at zero only the title is shown.
            if (ActiveJob.IsFinished) return ActiveJob.Title + " — " + ActiveJob.OutcomeText;
            var pct = ActiveJob.Pct > 0 ? " — " + ActiveJob.PctText : "";
            return ActiveJob.Title + pct;
        }
    }

    // -- starting things ------------------------------------------------------

    private void OpenWizard(DriveRowViewModel drive)
    {
        // Only one heavy job may run at a time, so a wizard is not opened while one is busy.
        if (Jobs.IsBusy)
        {
            MessageBox.Show("A job is already running. Wait for it to finish (or cancel it) before starting another.",
                "ArchiveHive", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A fresh wizard replaces any wizard still waiting for a licence.
        _wizardAwaitingLicence = null;
        LicenseSection.HasPendingWizard = false;
        // The start callback reads Wizard when it is invoked, so the job is tied to whichever
        // wizard is open at that moment.
        Wizard = new ArchiveWizardViewModel(drive, Jobs, _settings, _dispatch,
            (title, args) => StartHeavyJob(title, args, null, Wizard), () => Wizard = null, LicenseSection);
        _ = LicenseSection.RefreshAsync();
    }

    public void StartHeavyJob(string title, IReadOnlyList<string> args, Action<JobViewModel>? onFinished = null)
        => StartHeavyJob(title, args, onFinished, null);

    /// <summary>
    /// originatingWizard is non-null only for jobs started from a wizard. That enables returning to
    /// the wizard for best-effort review and keeping it through a licence install.
    /// </summary>
    private void StartHeavyJob(string title, IReadOnlyList<string> args, Action<JobViewModel>? onFinished, ArchiveWizardViewModel? originatingWizard)
    {
        CliJob job;
        // If StartHeavy throws InvalidOperationException, its message is shown and no job view is
        // created.
        try { job = Jobs.StartHeavy(args); }
        catch (InvalidOperationException e) { MessageBox.Show(e.Message, "ArchiveHive", MessageBoxButton.OK, MessageBoxImage.Information); return; }

        var vm = new JobViewModel(job, title, _dispatch, onFinished: null,
            canReviewBestEffort: originatingWizard != null);
        // The retry reuses the same title, callback and wizard. It uses the offline-retry
        // arguments when the job supplies them, otherwise the original ones.
        vm.RetrySourceOfflineRequested += (_, _) =>
        {
            // Close the finished job and start it again.
            ActiveJob = null;
            ShowingJob = false;
            StartHeavyJob(
                title,
                vm.SourceOfflineRetryArguments ?? args,
                onFinished,
                originatingWizard);
        };
        vm.ReviewBestEffortRequested += (_, _) =>
        {
            // Only a job started from a wizard has a wizard to return to.
            if (originatingWizard == null) return;

            originatingWizard.ConsistencyMode = "best-effort";
            originatingWizard.AdvancedOptionsExpanded = true;
            Wizard = originatingWizard;
            _ = LicenseSection.RefreshAsync();
            ActiveJob = null;
            ShowingJob = false;
        };
        vm.Finished += (_, _) =>
        {
            // The mount is registered before onFinished runs, so callbacks see the updated list.
            if (vm.Mounted is { } mounted) MountsSection.RegisterMount(mounted);
            // After a licence refusal, refresh the Licence and updates screen.
            if (vm.HasLicenceRefusal) _ = LicenseSection.RefreshAsync();
            RestartAsAdministratorCommand.RaiseCanExecuteChanged();
            onFinished?.Invoke(vm);
        };
        vm.CloseRequested += (_, _) => { ActiveJob = null; ShowingJob = false; };
        vm.InstallLicenceRequested += (_, _) =>
        {
            ActiveJob = null;
            ShowingJob = false;
            // Same rule as when opening licence settings: an existing waiting wizard is kept when
            // this job has none.
            _wizardAwaitingLicence = originatingWizard ?? _wizardAwaitingLicence;
            LicenseSection.HasPendingWizard = _wizardAwaitingLicence != null;
            SelectSection(LicenceSectionName);
        };
        vm.PropertyChanged += (_, e) =>
        {
            // A null property name means every property may have changed.
            if (e.PropertyName is nameof(JobViewModel.Pct) or nameof(JobViewModel.OutcomeText) or null)
                OnPropertyChanged(nameof(JobChipText));
        };
        ActiveJob = vm;
        ShowingJob = true;
        RestartAsAdministratorCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// First throws if no section has this name.
    /// </summary>
    private void SelectSection(string name) => SelectedSection = Sections.First(section => section.Name == name);
}
