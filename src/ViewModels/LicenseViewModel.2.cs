/*
 * Shows and changes the program's licence and update-check state by running the command line tool
 * through JobManager queries and taking the first event of the expected type from each one.
 * Refresh reads the licence status and then the stored settings, and applies both in one
 * dispatched batch. A licence can come from a chosen file or from pasted text, which is written to
 * a temporary file; it is checked by the tool and then copied into place. Activation passes a code
 * to the tool instead. A successful install or activation runs Refresh again. The _settingsLoaded
 * flag stops stored values from being written back to the tool while they are being applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DriveArchiverGui.Core;
using Microsoft.Win32;

namespace DriveArchiverGui.ViewModels;

public sealed class LicenseViewModel : ObservableObject
{
    private readonly JobManager _jobs;
    /// <summary>
    /// Every property write after an await goes through this delegate. Because of
    /// ConfigureAwait(false), those continuations may not run on the thread that created the view
    /// model.
    /// </summary>
    private readonly Action<Action> _dispatch;

    private bool _isLicensed;
    private bool _hasChecked;
    private bool _installFailed;
    private bool _checkForUpdates;
    /// <summary>
    /// Stays false until stored settings have been applied at least once. It is also cleared while
    /// a value read from the tool is being assigned, so the CheckForUpdates setter does not echo
    /// that value back.
    /// </summary>
    private bool _settingsLoaded;
    private bool _showLicenseSetup;
    /// <summary>
    /// Shown until the first RefreshAsync finishes and ApplyLicense replaces it.
    /// </summary>
    private string _statusText = "Checking…";
    private string _statusDetail = "";

    private string _licensee = "";
    private string _edition = "";
    private string _licenseId = "";
    private string _issued = "";
    private string _covers = "";
    private string _licenseFilePath = "";

    private string _pastedLicense = "";
    private string _activationCode = "";
    private string _installOutcome = "";

    private string _lastUpdateCheck = "";
    private string _updateStatus = "";
    private string _updateDetail = "";
    private string _releasesUrl = "";

    public BusyViewModel Busy { get; } = new();

    public LicenseViewModel(JobManager jobs, Action<Action> dispatch)
    {
        _jobs = jobs;
        _dispatch = dispatch;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        InstallFileCommand = new AsyncRelayCommand(InstallFromFileAsync);
        // The command can run only when the pasted text has non-whitespace content. The
        // PastedLicense setter raises CanExecuteChanged, so the button follows typing.
        InstallPastedCommand = new AsyncRelayCommand(
            InstallFromPastedTextAsync,
            () => _pastedLicense.Trim().Length > 0);
        ActivateCommand = new AsyncRelayCommand(
            ActivateAsync,
            () => _activationCode.Trim().Length > 0);
        CheckForUpdatesNowCommand = new AsyncRelayCommand(CheckForUpdatesNowAsync);
        // Sets ShowLicenseSetup, which through LicenseSetupVisible swaps the licence details panel
        // for the setup page while a licence is valid.
        ChangeLicenseCommand = new RelayCommand(() => ShowLicenseSetup = true);

        // The constructor cannot await, so the first check runs fire-and-forget. Until it applies,
        // HasChecked is false, so neither the setup page nor the Change button is offered.
        _ = RefreshAsync();
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand InstallFileCommand { get; }
    public AsyncRelayCommand InstallPastedCommand { get; }
    public AsyncRelayCommand ActivateCommand { get; }
    public AsyncRelayCommand CheckForUpdatesNowCommand { get; }
    public RelayCommand ChangeLicenseCommand { get; }

    // ---- licence status ------------------------------------------------------

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    public string StatusDetail
    {
        get => _statusDetail;
        // HasStatusDetail is derived from this field, so its change is raised here too.
        private set { if (SetProperty(ref _statusDetail, value)) OnPropertyChanged(nameof(HasStatusDetail)); }
    }

    public bool HasStatusDetail => _statusDetail.Length > 0;

    public bool IsLicensed
    {
        get => _isLicensed;
        private set
        {
            if (SetProperty(ref _isLicensed, value))
            {
                // LicenseSetupVisible and CanChangeLicense both depend on IsLicensed, HasChecked
                // and ShowLicenseSetup. Each of those three setters therefore raises both.
                OnPropertyChanged(nameof(LicenseSetupVisible));
                OnPropertyChanged(nameof(CanChangeLicense));
            }
        }
    }

    /// <summary>False until the licence checker has been asked at least once.</summary>
    public bool HasChecked
    {
        get => _hasChecked;
        private set
        {
            if (SetProperty(ref _hasChecked, value))
            {
                OnPropertyChanged(nameof(LicenseSetupVisible));
                OnPropertyChanged(nameof(CanChangeLicense));
            }
        }
    }

    public bool ShowLicenseSetup
    {
        get => _showLicenseSetup;
        private set
        {
            if (SetProperty(ref _showLicenseSetup, value))
            {
                OnPropertyChanged(nameof(LicenseSetupVisible));
                OnPropertyChanged(nameof(CanChangeLicense));
            }
        }
    }

    /// <summary>
    /// Shows the licence setup page in place of the licence details panel.
    /// Licensed → the panel with its Change button is the normal state and
    /// this is false. Unlicensed → setup is always shown. The Change button
    /// sets ShowLicenseSetup.
    /// </summary>
    public bool LicenseSetupVisible
    {
        // Before the first check this is false. Unlicensed gives true whatever ShowLicenseSetup
        // is. Licensed gives false until the Change button sets ShowLicenseSetup.
        get => HasChecked && (!IsLicensed || ShowLicenseSetup);
    }

    /// <summary>
    /// Only offered once a licence is showing (licensed, not already in setup)
    /// — before that, setup IS the starting point.
    /// </summary>
    public bool CanChangeLicense => HasChecked && IsLicensed && !ShowLicenseSetup;

    public string Licensee { get => _licensee; private set => SetProperty(ref _licensee, value); }

    public string Edition { get => _edition; private set => SetProperty(ref _edition, value); }

    public string LicenseId { get => _licenseId; private set => SetProperty(ref _licenseId, value); }

    public string Issued { get => _issued; private set => SetProperty(ref _issued, value); }

    /// <summary>"ArchiveHive 2.x — perpetual, no expiry", so the scope line reads naturally.</summary>
    public string Covers { get => _covers; private set => SetProperty(ref _covers, value); }

    public string LicenseFilePath
    {
        get => _licenseFilePath;
        private set { if (SetProperty(ref _licenseFilePath, value)) OnPropertyChanged(nameof(HasLicenseFilePath)); }
    }

    public bool HasLicenseFilePath => _licenseFilePath.Length > 0;

    // ---- installing / activating a licence -----------------------------------

    public string PastedLicense
    {
        get => _pastedLicense;
        // Re-evaluates InstallPastedCommand's can-execute test whenever the text changes.
        set { if (SetProperty(ref _pastedLicense, value)) InstallPastedCommand.RaiseCanExecuteChanged(); }
    }

    public string ActivationCode
    {
        get => _activationCode;
        // Same for ActivateCommand. This also means clearing the code after a successful
        // activation disables the button.
        set { if (SetProperty(ref _activationCode, value)) ActivateCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>Wording of the most recent activate/install attempt; "" before the first.</summary>
    public string InstallOutcome
    {
        get => _installOutcome;
        private set { if (SetProperty(ref _installOutcome, value)) OnPropertyChanged(nameof(HasInstallOutcome)); }
    }

    public bool HasInstallOutcome => _installOutcome.Length > 0;

    /// <summary>False for a success, so nothing paints a failure colour over a good outcome.</summary>
    public bool InstallFailed
    {
        get => _installFailed;
        private set => SetProperty(ref _installFailed, value);
    }

    // ---- updates ---------------------------------------------------------------

    /// <summary>
    /// Written through to the stored settings as soon as it changes, once the
    /// stored value has been loaded.
    /// </summary>
    public bool CheckForUpdates
    {
        get => _checkForUpdates;
        set
        {
            // An unchanged value stops here and writes nothing.
            if (!SetProperty(ref _checkForUpdates, value))
                return;
            // Writes through only after stored settings are loaded, so assigning the stored value
            // is not sent back. The write is fire-and-forget.
            if (_settingsLoaded)
                _ = WriteUpdateSettingAsync(value);
        }
    }

    public string LastUpdateCheck { get => _lastUpdateCheck; private set => SetProperty(ref _lastUpdateCheck, value); }

    public string UpdateStatus
    {
        get => _updateStatus;
        private set { if (SetProperty(ref _updateStatus, value)) OnPropertyChanged(nameof(HasUpdateStatus)); }
    }

    public bool HasUpdateStatus => _updateStatus.Length > 0;

    public string UpdateDetail
    {
        get => _updateDetail;
        private set { if (SetProperty(ref _updateDetail, value)) OnPropertyChanged(nameof(HasUpdateDetail)); }
    }

    public bool HasUpdateDetail => _updateDetail.Length > 0;

    public string ReleasesUrl
    {
        get => _releasesUrl;
        private set { if (SetProperty(ref _releasesUrl, value)) OnPropertyChanged(nameof(HasReleasesUrl)); }
    }

    public bool HasReleasesUrl => _releasesUrl.Length > 0;

    // ---- worker round trips ----------------------------------------------------

    public async Task RefreshAsync()
    {
        // Both queries run in turn and finish before any property changes. A null result means the
        // tool could not be run or sent no event of that type.
        LicenseEvent? license = await QueryLicenseAsync(null).ConfigureAwait(false);
        SettingsEvent? settings = await QuerySettingsAsync(null).ConfigureAwait(false);

        _dispatch(() =>
        {
            ApplyLicense(license);
            ApplySettings(settings);
            // Set last, so that when LicenseSetupVisible first becomes true, IsLicensed already
            // holds the real status.
            HasChecked = true;
        });
    }

    private void ApplyLicense(LicenseEvent? license)
    {
        // On this path only the status texts and IsLicensed change. Licensee, edition and path
        // keep whatever an earlier refresh set.
        if (license is null)
        {
            StatusText = "Could not read licence status";
            StatusDetail = "ArchiveHive could not run its own command line tool to check. This does not affect archives you already have.";
            IsLicensed = false;
            return;
        }

        // Only the exact status "valid" counts as licensed. Every other value, including
        // unrecognised ones, is unlicensed.
        IsLicensed = license.Status == "valid";
        Licensee = license.Licensee;
        // Known edition codes get a capitalised label, an empty code stays empty, and any other
        // code is shown unchanged.
        Edition = license.Edition switch
        {
            "personal" => "Personal",
            "commercial" => "Commercial",
            "" => "",
            _ => license.Edition
        };
        LicenseId = license.LicenseId;
        Issued = license.Issued;
        // For example, MajorVersion 2 gives "ArchiveHive 2.x — perpetual, no expiry". A value of 0
        // or below leaves the line empty.
        Covers = license.MajorVersion > 0
            ? $"ArchiveHive {license.MajorVersion}.x — perpetual, no expiry"
            : "";
        LicenseFilePath = license.Path;

        // An unrecognised status is still shown, as its raw text after "Licence status: ".
        StatusText = license.Status switch
        {
            "valid" => "Licensed",
            "missing" => "No licence installed",
            "malformed" => "Licence file could not be read",
            "bad-signature" => "Licence signature did not match",
            "wrong-product" => "Licence is for a different product",
            "wrong-major-version" => "Licence is for a different major version",
            "not-configured" => "This build has no licence key compiled in",
            _ => "Licence status: " + license.Status
        };

        // The tool's own Detail takes priority. Without one, only "missing" gets an explanation,
        // and any other status leaves the detail empty, which hides it through HasStatusDetail.
        StatusDetail = license.Detail.Length > 0
            ? license.Detail
            : license.Status == "missing"
                ? "Creating new archives needs a licence. Everything needed to read and recover archives you already have keeps working without one."
                : "";
    }

    private void ApplySettings(SettingsEvent? settings)
    {
        // If the settings query fails, nothing changes. On the very first refresh that leaves
        // _settingsLoaded false, so toggling the checkbox is not written through.
        if (settings is null)
            return;

        // The flag is cleared around the assignment so the setter skips WriteUpdateSettingAsync.
        // It is then set, so later user toggles are written.
        _settingsLoaded = false;
        CheckForUpdates = settings.CheckForUpdates;
        _settingsLoaded = true;

        // An empty stored value is shown as "never".
        LastUpdateCheck = settings.LastUpdateCheck.Length > 0 ? settings.LastUpdateCheck : "never";
    }

    /// <summary>
    /// Activates by subscription code through the command line tool, which
    /// installs the licence to the preferred location. If that location could
    /// not be written, it is tried again for the per-user location.
    /// </summary>
    private async Task ActivateAsync()
    {
        // This guard repeats the can-execute test for calls that bypass the command.
        string code = ActivationCode.Trim();
        if (code.Length == 0)
            return;

        _dispatch(() =>
        {
            InstallOutcome = "";
            InstallFailed = false;
            Busy.Start("Activating…", "Contacting the activation service.");
        });

        try
        {
            // The tool is run as "activate <code> --install-to <path>", and the first
            // ActivationEvent it emits is the result.
            ActivationEvent? result = await FirstEventAsync<ActivationEvent>(new List<string>
            {
                "activate", code, "--install-to", PreferredInstallPath()
            }).ConfigureAwait(false);

            // Only the "could-not-save" status triggers the per-user retry. A null result means
            // the tool did not run, so no retry is attempted.
            if (result?.Status == "could-not-save")
            {
                _dispatch(() => Busy.Update("Saving for your account instead…"));
                ActivationEvent? second = await FirstEventAsync<ActivationEvent>(new List<string>
                {
                    "activate", code, "--install-to", PerUserPath()
                }).ConfigureAwait(false);
                // If the retry yields no event, the first result is kept, so the user still sees
                // why saving failed.
                if (second is not null)
                    result = second;
            }

            if (result is null)
            {
                _dispatch(() =>
                {
                    InstallFailed = true;
                    InstallOutcome = "ArchiveHive could not run its command line tool to activate. Nothing was changed.";
                });
                return;
            }

            _dispatch(() =>
            {
                if (result.Status == "installed")
                {
                    InstallFailed = false;
                    InstallOutcome = "Licence activated.\n" + result.InstalledPath;
                    // The code is cleared only on success. Through its setter this also disables
                    // ActivateCommand.
                    ActivationCode = "";
                }
                else
                {
                    InstallFailed = true;
                    InstallOutcome = result.Detail.Length > 0
                        ? result.Detail
                        : "Activation did not complete (" + result.Status + ").";
                }
            });

            // Refresh is awaited inside the try, so the busy indicator stays up until the new
            // licence has been read back.
            if (result.Status == "installed")
                await RefreshAsync().ConfigureAwait(false);
        }
        finally
        {
            // Runs on every exit, including the early return after a null result.
            _dispatch(Busy.Stop);
        }
    }

    private async Task InstallFromFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose your ArchiveHive licence file",
            Filter = "Licence files (*.txt)|*.txt|All files (*.*)|*.*",
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool, so cancel (false) and no answer (null) both end the
        // command here.
        if (dialog.ShowDialog() != true)
            return;

        // The user's own file is left where it is.
        await VerifyAndInstallAsync(dialog.FileName, deleteSourceAfter: false).ConfigureAwait(false);
    }

    private async Task InstallFromPastedTextAsync()
    {
        string text = PastedLicense.Trim();
        if (text.Length == 0)
            return;

        // The temporary name is fixed, so each paste overwrites the file left by the previous one.
        string temp = Path.Combine(Path.GetTempPath(), "archivehive-pasted-license.txt");
        try
        {
            // The trimmed text is saved with one trailing newline added.
            await File.WriteAllTextAsync(temp, text + "\n").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _dispatch(() =>
            {
                InstallFailed = true;
                InstallOutcome = "Could not write a temporary file to check the pasted licence: " + ex.Message;
            });
            return;
        }

        // VerifyAndInstallAsync deletes this temporary file in its finally block. If writing it
        // failed above, there is nothing to delete.
        await VerifyAndInstallAsync(temp, deleteSourceAfter: true).ConfigureAwait(false);
    }

    private async Task VerifyAndInstallAsync(string candidate, bool deleteSourceAfter)
    {
        _dispatch(() =>
        {
            InstallOutcome = "";
            InstallFailed = false;
            Busy.Start("Checking the licence…");
        });

        try
        {
            // Passing the candidate makes the tool check that file with --license instead of the
            // installed licence.
            LicenseEvent? checkedLicense = await QueryLicenseAsync(candidate).ConfigureAwait(false);

            if (checkedLicense is null)
            {
                _dispatch(() =>
                {
                    InstallFailed = true;
                    InstallOutcome = "ArchiveHive could not run its command line tool to check that licence. Nothing was installed.";
                });
                return;
            }

            // Only a "valid" candidate is copied. Anything else reports the tool's Detail, or the
            // raw status when Detail is empty.
            if (checkedLicense.Status != "valid")
            {
                _dispatch(() =>
                {
                    InstallFailed = true;
                    InstallOutcome = "That licence was not installed because it did not check out.\n\n" +
                                     (checkedLicense.Detail.Length > 0 ? checkedLicense.Detail : "Status: " + checkedLicense.Status);
                });
                return;
            }

            // The copy runs synchronously on whatever thread this continuation resumed on.
            InstallResult result = InstallVerifiedLicense(candidate);
            _dispatch(() =>
            {
                InstallFailed = !result.Succeeded;
                InstallOutcome = result.Message;
            });
            // Only a licence that was actually saved somewhere triggers a re-read of the installed
            // status.
            if (result.Succeeded)
                await RefreshAsync().ConfigureAwait(false);
        }
        finally
        {
            if (deleteSourceAfter)
            {
                // Delete errors are swallowed, so a leftover temporary file never hides the
                // install outcome.
                try { File.Delete(candidate); }
                catch { /* best effort */ }
            }
            _dispatch(Busy.Stop);
        }
    }

    /// <summary>
    /// True when the program runs from under Program Files. For those copies
    /// the licence goes to the machine-wide folder rather than beside the
    /// program.
    /// </summary>
    private static bool IsInstalledCopy()
    {
        // Holds the program's base directory, which is compared against each Program Files root
        // below.
        string programFiles = AppContext.BaseDirectory;
        foreach (Environment.SpecialFolder folder in new[]
                 {
                     Environment.SpecialFolder.ProgramFiles,
                     Environment.SpecialFolder.ProgramFilesX86
                 })
        {
            string root = Environment.GetFolderPath(folder);
            // The match is a case-insensitive prefix test. An empty root is skipped because every
            // string starts with "". For example, base "C:\Program Files\ArchiveHive\" against
            // root "C:\Program Files" gives true.
            if (root.Length > 0 && programFiles.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string MachineWidePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ArchiveHive", "license.txt");

    private static string PerUserPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ArchiveHive", "license.txt");

    private static string BesideProgramPath() =>
        Path.Combine(AppContext.BaseDirectory, "license.txt");

    /// <summary>
    /// Activation uses this path. InstallVerifiedLicense makes the same choice again from its own
    /// copies of the paths.
    /// </summary>
    private static string PreferredInstallPath() => IsInstalledCopy() ? MachineWidePath() : BesideProgramPath();

    /// <summary>
    /// Copies a verified licence file into place. The preferred location first
    /// (machine-wide for an installed copy, beside the program otherwise), then
    /// the per-user one if that could not be written.
    /// </summary>
    private static InstallResult InstallVerifiedLicense(string source)
    {
        string machineWide = MachineWidePath();
        string perUser = PerUserPath();
        string beside = BesideProgramPath();
        bool installed = IsInstalledCopy();

        string primary = installed ? machineWide : beside;
        // Both the target and its wording depend on whether this is an installed copy, and the
        // message names whichever was chosen.
        string primaryLabel = installed ? "everyone who uses this computer" : "this portable copy, so it travels with the program";

        // TryCopy returns null on success and the exception message on failure.
        string? primaryError = TryCopy(source, primary);
        if (primaryError is null)
            return new InstallResult(true, "Licence installed for " + primaryLabel + ".\n" + primary);

        // The per-user location is tried only after the preferred one fails. Its success message
        // still quotes the preferred path and that error.
        string? perUserError = TryCopy(source, perUser);
        if (perUserError is null)
            return new InstallResult(true,
                "Licence installed for your account on this computer only.\n" + perUser +
                "\n\nIt could not be saved to " + primary + " (" + primaryError + "), so it covers " +
                (installed ? "you rather than everyone who uses this computer. An administrator can place the file at " + machineWide + " to cover everybody." : "this computer rather than travelling with the portable copy. A read-only or write-protected drive is the usual reason."));

        // When both copies fail, Succeeded is false, so no refresh follows, and the message lists
        // each path with its own error.
        return new InstallResult(false,
            "The licence checked out, but it could not be saved.\n\n" +
            primary + "\n  " + primaryError + "\n\n" +
            perUser + "\n  " + perUserError + "\n\n" +
            "The licence file itself is fine — this is a file permission problem, and you can copy it to either location by hand.");
    }

    private static string? TryCopy(string source, string destination)
    {
        try
        {
            // Creates the ArchiveHive folder first. For the per-user and machine-wide paths it may
            // not exist yet. An existing licence at the destination is replaced.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination, overwrite: true);
            return null;
        }
        catch (Exception ex)
        {
            // Any exception, including permission and path errors, becomes a message string
            // instead of propagating.
            return ex.Message;
        }
    }

    /// <summary>
    /// Asks the command line tool whether a newer release is out. Runs only
    /// from its button. An error here is a row of text, not a dialog.
    /// </summary>
    private async Task CheckForUpdatesNowAsync()
    {
        // Clears the previous result, including its releases link, before the new check starts.
        _dispatch(() =>
        {
            UpdateStatus = "";
            UpdateDetail = "";
            ReleasesUrl = "";
            Busy.Start("Checking for updates…");
        });

        try
        {
            UpdateCheckEvent? result = await QueryUpdateAsync().ConfigureAwait(false);
            // The settings are read again after the check to get the stored last-check value.
            SettingsEvent? settings = await QuerySettingsAsync(null).ConfigureAwait(false);
            // Only an answer moves the last check; a status saying it could not check does not.
            bool answered = result?.Status is "up-to-date" or "update-available";

            _dispatch(() =>
            {
                ApplyUpdateResult(result);
                // With settings available: an answered check shows the current local time in the
                // "g" format, a failure with a stored value keeps that value, and a failure with
                // no stored value shows "check failed".
                if (settings is not null)
                {
                    // A failed attempt keeps the last recorded check.
                    LastUpdateCheck = answered || settings.LastUpdateCheck.Length > 0
                        ? answered ? DateTimeOffset.Now.ToLocalTime().ToString("g") : settings.LastUpdateCheck
                        : "check failed";
                }
                else
                {
                    // Without settings there is no stored value to fall back on, so any failed
                    // check shows "check failed".
                    LastUpdateCheck = answered ? DateTimeOffset.Now.ToLocalTime().ToString("g") : "check failed";
                }
            });
        }
        finally
        {
            _dispatch(Busy.Stop);
        }
    }

    private void ApplyUpdateResult(UpdateCheckEvent? result)
    {
        // Null covers a tool that could not run and a run that emitted no UpdateCheckEvent.
        if (result is null)
        {
            UpdateStatus = "Could not check for updates.";
            UpdateDetail = "Nothing was downloaded or changed.";
            return;
        }

        switch (result.Status)
        {
            case "up-to-date":
                UpdateStatus = "ArchiveHive " + result.CurrentVersion + " is the current version.";
                UpdateDetail = "";
                break;

            case "update-available":
                // The critical wording names only the latest version. The normal wording also
                // shows the current one.
                UpdateStatus = result.Critical
                    ? "An update is available that affects archive integrity: " + result.LatestVersion + "."
                    : $"Version {result.LatestVersion} is available " +
                      $"(you have {result.CurrentVersion}).";
                // Parts are joined with blank lines, and empty parts are dropped, so a missing
                // release date or an empty summary leaves no gap.
                UpdateDetail = string.Join("\n\n",
                    new[]
                    {
                        result.Released.Length > 0 ? "Released " + result.Released : "",
                        result.Summary,
                        "Nothing has been downloaded or changed. ArchiveHive never installs updates by itself."
                    }.Where(s => s.Length > 0));
                // A link is only set for an available update. Every check clears it first.
                ReleasesUrl = result.ReleasesUrl;
                break;

            default:
                UpdateStatus = "Could not check for updates.";
                // For example, Detail "timeout" gives "timeout\n\nNothing was downloaded or
                // changed.". An empty Detail gives the network sentence on its own.
                UpdateDetail = (result.Detail.Length > 0
                                   ? result.Detail
                                   : "Nothing was downloaded or changed. This usually just means there is no network connection right now.")
                               + (result.Detail.Length > 0 ? "\n\nNothing was downloaded or changed." : "");
                break;
        }
    }

    private async Task WriteUpdateSettingAsync(bool enabled)
    {
        // Sends "on" or "off" and reads back the settings the tool reports after the change.
        SettingsEvent? settings = await QuerySettingsAsync(enabled ? "on" : "off").ConfigureAwait(false);
        _dispatch(() =>
        {
            // If the write fails, the checkbox keeps the user's new value and nothing is reverted.
            if (settings is null)
                return;
            // The echoed value is applied with the flag cleared. If the tool reports a different
            // value, the checkbox changes to match without writing again.
            _settingsLoaded = false;
            CheckForUpdates = settings.CheckForUpdates;
            _settingsLoaded = true;
        });
    }

    /// <summary>
    /// A null or whitespace path checks the installed licence. Any other path checks that file.
    /// </summary>
    private Task<LicenseEvent?> QueryLicenseAsync(string? licensePath)
    {
        var args = new List<string> { "license" };
        if (!string.IsNullOrWhiteSpace(licensePath))
        {
            args.Add("--license");
            args.Add(licensePath);
        }
        return FirstEventAsync<LicenseEvent>(args);
    }

    /// <summary>
    /// A null argument only reads the settings. "on" or "off" also changes the update-check
    /// setting.
    /// </summary>
    private Task<SettingsEvent?> QuerySettingsAsync(string? checkForUpdates)
    {
        var args = new List<string> { "settings" };
        if (checkForUpdates is not null)
        {
            args.Add("--check-for-updates");
            args.Add(checkForUpdates);
        }
        return FirstEventAsync<SettingsEvent>(args);
    }

    private Task<UpdateCheckEvent?> QueryUpdateAsync() =>
        FirstEventAsync<UpdateCheckEvent>(new List<string> { "check-updates" });

    private async Task<T?> FirstEventAsync<T>(IReadOnlyList<string> args) where T : CliEvent
    {
        try
        {
            CliJob job = _jobs.StartQuery(args);
            T? found = null;
            // The whole event stream is read to its end, not just up to the first match.
            await foreach (CliEvent evt in job.Events.ReadAllAsync().ConfigureAwait(false))
            {
                // Only the first event of type T is kept. Later ones and events of other types are
                // ignored.
                if (found is null && evt is T typed)
                    found = typed;
            }
            // Awaiting completion means a job that fails after sending a matching event still ends
            // in the catch and returns null.
            await job.Completion.ConfigureAwait(false);
            return found;
        }
        catch
        {
            // Every failure, whether starting the job, reading events or completing, becomes null.
            // Callers treat null as "the tool could not be run".
            return null;
        }
    }

    /// <summary>
    /// What the install/check-and-copy step resolves to: the message shown to
    /// the user and whether to re-read what is now installed.
    /// </summary>
    private readonly record struct InstallResult(bool Succeeded, string Message);
}
