using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

public sealed class LicenseViewModel : ObservableObject
{
    private readonly JobManager? _jobs;
    /// <summary>
    /// Awaits below use ConfigureAwait(false), so their continuations may run off the UI thread;
    /// every change to a bound property is therefore sent through this.
    /// </summary>
    private readonly Action<System.Action> _dispatch;
    private readonly Action? _openLicenceSettings;
    private readonly Action? _returnToWizard;
    private readonly Func<string?, Task<LicenseEvent?>> _licenseQuery;
    private readonly Func<string?, Task<SettingsEvent?>> _settingsQuery;
    private int _refreshGeneration;
    private LicenceNotice? _newArchiveNotice;

    public BusyViewModel Busy { get; } = new();

    public LicenseViewModel(
        JobManager? jobs,
        Action<System.Action> dispatch,
        Action? openLicenceSettings = null,
        Func<string?, Task<LicenseEvent?>>? licenseQuery = null,
        Func<string?, Task<SettingsEvent?>>? settingsQuery = null,
        Action? returnToWizard = null)
    {
        _jobs = jobs;
        _dispatch = dispatch;
        _openLicenceSettings = openLicenceSettings;
        // Without a supplied query, licence and settings reads go through the CLI via
        // FirstEventAsync.
        _licenseQuery = licenseQuery ?? QueryLicenseAsync;
        _settingsQuery = settingsQuery ?? QuerySettingsAsync;
        _returnToWizard = returnToWizard;
        NewArchiveNoticeCommand = new AsyncRelayCommand(NewArchiveNoticeActionAsync);
        // Reads the notice at click time, so the address follows the latest licence check.
        BuyLicenceCommand = new RelayCommand(() => OpenPurchasePage(_newArchiveNotice?.PurchaseUrl ?? ""));
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        InstallFileCommand = new AsyncRelayCommand(InstallFromFileAsync);
        // Both commands test the trimmed text, matching the Trim done before they run. The
        // PastedLicense and ActivationCode setters re-query them as the text changes.
        InstallPastedCommand = new AsyncRelayCommand(InstallFromPastedTextAsync, () => _pastedLicense.Trim().Length > 0);
        ActivateCommand = new AsyncRelayCommand(ActivateAsync, () => _activationCode.Trim().Length > 0);
        CheckForUpdatesNowCommand = new AsyncRelayCommand(CheckForUpdatesNowAsync);
        ChangeLicenseCommand = new RelayCommand(() => ShowLicenseSetup = true);
        ReturnToWizardCommand = new RelayCommand(
            () => _returnToWizard?.Invoke(),
            () => CanReturnToWizard);

        // Verify the current licence as soon as the licence page exists,
        // rather than waiting for it to open.
        _ = RefreshAsync();
    }

    public AsyncRelayCommand NewArchiveNoticeCommand { get; }
    public RelayCommand BuyLicenceCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand InstallFileCommand { get; }
    public AsyncRelayCommand InstallPastedCommand { get; }
    public AsyncRelayCommand ActivateCommand { get; }
    public AsyncRelayCommand CheckForUpdatesNowCommand { get; }
    public RelayCommand ChangeLicenseCommand { get; }
    public RelayCommand ReturnToWizardCommand { get; }

    private string _statusText = "Checking…";
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    private string _statusDetail = "";
    public string StatusDetail
    {
        get => _statusDetail;
        private set
        {
            if (SetProperty(ref _statusDetail, value))
            {
                OnPropertyChanged(nameof(HasStatusDetail));
            }
        }
    }
    public bool HasStatusDetail => _statusDetail.Length > 0;

    private bool _isLicensed;
    public bool IsLicensed
    {
        get => _isLicensed;
        private set
        {
            if (SetProperty(ref _isLicensed, value))
            {
                // IsLicensed, HasChecked and ShowLicenseSetup each feed both LicenseSetupVisible
                // and CanChangeLicense, so all three setters raise both.
                OnPropertyChanged(nameof(LicenseSetupVisible));
                OnPropertyChanged(nameof(CanChangeLicense));
            }
        }
    }

    /// <summary>
    /// False until the first real answer arrives, so a genuinely missing
    /// licence is never half-shown as "licensed".
    /// </summary>
    private bool _hasChecked;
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

    /// <summary>
    /// The activation/install controls, shown on their own once a licence is
    /// installed behind the <see cref="ChangeLicenseCommand"/> button.
    /// </summary>
    private bool _showLicenseSetup;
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
    /// What the Licence tab shows under its heading. Shown after the first
    /// real check even with no licence installed; the page stays quiet
    /// until then.
    /// </summary>
    public bool LicenseSetupVisible => HasChecked && (!IsLicensed || ShowLicenseSetup);
    /// <summary>
    /// True only with a valid licence and the setup controls hidden. It and LicenseSetupVisible can
    /// never both be true.
    /// </summary>
    public bool CanChangeLicense => HasChecked && IsLicensed && !ShowLicenseSetup;

    private bool _hasPendingWizard;
    /// <summary>
    /// Whether the user has taken a first-run wizard step but not yet
    /// finished. Drives the "Return to wizard" button on this page.
    /// </summary>
    public bool HasPendingWizard
    {
        get => _hasPendingWizard;
        set
        {
            if (SetProperty(ref _hasPendingWizard, value))
            {
                OnPropertyChanged(nameof(CanReturnToWizard));
                // The command's enabled state depends on this flag, so it is re-queried whenever
                // the flag changes.
                ReturnToWizardCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// True only when return-to-wizard should actually be offered: there
    /// is unfinished first-run setup AND the caller wired a way back to
    /// it. Hosting with no wizard callback never shows the button.
    /// </summary>
    public bool CanReturnToWizard => HasPendingWizard && _returnToWizard != null;

    private string _licensee = "";
    public string Licensee
    {
        get => _licensee;
        private set => SetProperty(ref _licensee, value);
    }

    private string _edition = "";
    public string Edition
    {
        get => _edition;
        private set => SetProperty(ref _edition, value);
    }

    private string _licenseId = "";
    public string LicenseId
    {
        get => _licenseId;
        private set => SetProperty(ref _licenseId, value);
    }

    private string _issued = "";
    public string Issued
    {
        get => _issued;
        private set => SetProperty(ref _issued, value);
    }

    private string _covers = "";
    public string Covers
    {
        get => _covers;
        private set => SetProperty(ref _covers, value);
    }

    /// <summary>
    /// Where the check looked — shown with the detail lines rather than as a
    /// tooltip.
    /// </summary>
    private string _licenseFilePath = "";
    public string LicenseFilePath
    {
        get => _licenseFilePath;
        private set
        {
            if (SetProperty(ref _licenseFilePath, value))
            {
                OnPropertyChanged(nameof(HasLicenseFilePath));
            }
        }
    }
    public bool HasLicenseFilePath => _licenseFilePath.Length > 0;

    private string _pastedLicense = "";
    public string PastedLicense
    {
        get => _pastedLicense;
        set
        {
            if (SetProperty(ref _pastedLicense, value))
            {
                InstallPastedCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _activationCode = "";
    public string ActivationCode
    {
        get => _activationCode;
        set
        {
            if (SetProperty(ref _activationCode, value))
            {
                ActivateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _installOutcome = "";
    public string InstallOutcome
    {
        get => _installOutcome;
        private set
        {
            if (SetProperty(ref _installOutcome, value))
            {
                OnPropertyChanged(nameof(HasInstallOutcome));
            }
        }
    }

    public bool HasInstallOutcome => _installOutcome.Length > 0;

    private bool _installFailed;
    public bool InstallFailed
    {
        get => _installFailed;
        private set => SetProperty(ref _installFailed, value);
    }

    private bool _checkForUpdates;
    /// <summary>
    /// Whether automatic checks are on. The checkbox binds here and writes
    /// the choice straight back to settings through the CLI's
    /// <c>settings</c> command, so the choice survives a restart.
    /// </summary>
    public bool CheckForUpdates
    {
        get => _checkForUpdates;
        set
        {
            if (!SetProperty(ref _checkForUpdates, value))
            {
                return;
            }
            // Before the first settings read has been applied, a change here stays in the field
            // and is never written to settings.
            if (_settingsLoaded)
            {
                _ = WriteUpdateSettingAsync(value);
            }
        }
    }

    private bool _settingsLoaded;

    private string _lastUpdateCheck = "";
    public string LastUpdateCheck
    {
        get => _lastUpdateCheck;
        private set => SetProperty(ref _lastUpdateCheck, value);
    }

    private string _updateStatus = "";
    public string UpdateStatus
    {
        get => _updateStatus;
        private set
        {
            if (SetProperty(ref _updateStatus, value))
            {
                OnPropertyChanged(nameof(HasUpdateStatus));
                OnPropertyChanged(nameof(UpdateNotice));
            }
        }
    }

    public bool HasUpdateStatus => _updateStatus.Length > 0;

    private string _updateDetail = "";
    public string UpdateDetail
    {
        get => _updateDetail;
        private set
        {
            if (SetProperty(ref _updateDetail, value))
            {
                OnPropertyChanged(nameof(UpdateNotice));
            }
        }
    }

    /// <summary>
    /// The heading and its detail as one string, so the release notes are
    /// shown right after the status line.
    /// </summary>
    public string UpdateNotice =>
        UpdateDetail.Length == 0 ? UpdateStatus : $"{UpdateStatus}\n\n{UpdateDetail}";

    private System.Uri? _releasesUri;
    /// <summary>
    /// Where the release notes are, for a Link. Only a real HTTPS link is
    /// kept: the text can come from a channel file, and it must never be able
    /// to direct the launcher at something that is not a web page.
    /// </summary>
    public System.Uri? ReleasesUri
    {
        get => _releasesUri;
        private set
        {
            if (SetProperty(ref _releasesUri, value))
            {
                OnPropertyChanged(nameof(HasReleasesUri));
            }
        }
    }
    public bool HasReleasesUri => ReleasesUri is not null;

    /// <summary>
    /// The notice about creating new archives, derived from the latest
    /// licence check.
    /// </summary>
    public LicenceNotice? NewArchiveNotice
    {
        get => _newArchiveNotice;
        private set
        {
            if (SetProperty(ref _newArchiveNotice, value))
            {
                OnPropertyChanged(nameof(HasNewArchiveNotice));
                OnPropertyChanged(nameof(NewArchivesBlocked));
                OnPropertyChanged(nameof(NewArchiveNoticeTitle));
                OnPropertyChanged(nameof(NewArchiveNoticeText));
                OnPropertyChanged(nameof(NewArchiveNoticeActionText));
                OnPropertyChanged(nameof(NewArchiveNoticeIsWarning));
                OnPropertyChanged(nameof(NewArchiveNoticeOffersPurchase));
            }
        }
    }
    public bool HasNewArchiveNotice => _newArchiveNotice is not null;
    public bool NewArchivesBlocked => _newArchiveNotice?.BlocksNewArchives ?? false;
    /// <summary>
    /// Warning styling follows the block flag exactly.
    /// </summary>
    public bool NewArchiveNoticeIsWarning => NewArchivesBlocked;
    public bool NewArchiveNoticeOffersPurchase => _newArchiveNotice?.OffersPurchase ?? false;

    /// <summary>Hand the purchase page to the default browser. Any launch failure —
    /// no browser at all — names the address instead of failing silently.</summary>
    public static void OpenPurchasePage(string url)
    {
        // An empty address, as from a notice without a PurchaseUrl, does nothing rather than start
        // the shell with no target.
        if (url.Length == 0)
        {
            return;
        }
        try
        {
            // UseShellExecute must be true for the shell to open an address in the default
            // browser. With false, .NET would try to start the address as an executable.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"ArchiveHive could not open your web browser ({ex.Message}). Licences are available at:\n\n{url}",
                "Buy a licence",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
    }

    public string NewArchiveNoticeTitle => _newArchiveNotice?.Title ?? "";
    public string NewArchiveNoticeText => _newArchiveNotice?.Text ?? "";
    /// <summary>
    /// The label matches NewArchiveNoticeActionAsync: "Install a licence" opens settings and "Check
    /// again" refreshes.
    /// </summary>
    public string NewArchiveNoticeActionText => _newArchiveNotice is null
        ? ""
        : _newArchiveNotice.OffersInstall ? "Install a licence" : "Check again";

    /// <summary>The notice's own action button: a notice that offers an install opens
    /// the licence settings, anything else checks again.</summary>
    private async Task NewArchiveNoticeActionAsync()
    {
        // A restriction notice does not fix itself while the program keeps
        // running: the button has to move the user to where a licence is
        // installed rather than re-check in place.
        if (_newArchiveNotice?.OffersInstall == true)
        {
            // Nothing happens when no settings callback was supplied.
            _openLicenceSettings?.Invoke();
        }
        else
        {
            await RefreshAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs `license` and then `settings`. A generation counter drops the
    /// result if a newer refresh has started in the meantime.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Each refresh takes a new number before its queries start. The dispatched apply compares
        // it with the latest one and drops a result that a newer refresh has overtaken, e.g. the
        // constructor's refresh 1 finishing after an install has started refresh 2.
        int generation = Interlocked.Increment(ref _refreshGeneration);
        var license = await _licenseQuery(null).ConfigureAwait(false);
        var settings = await _settingsQuery(null).ConfigureAwait(false);
        _dispatch(() =>
        {
            if (generation != Volatile.Read(ref _refreshGeneration))
            {
                return;
            }
            ApplyLicense(license);
            ApplySettings(settings);
            // This is set even when the licence query returned null, so the setup controls appear
            // after a failed check as well as after a real answer.
            HasChecked = true;
        });
    }

    private void ApplyLicense(LicenseEvent? license)
    {
        // This is computed before the null check, so a failed query also replaces an earlier
        // notice.
        NewArchiveNotice = LicenceNotice.For(license);
        if (license is null)
        {
            StatusText = "Could not read licence status";
            StatusDetail = "ArchiveHive could not run its own command line tool to check. " +
                           "This does not affect archives you already have.";
            // Only IsLicensed is cleared here. Licensee, Edition and the other detail fields keep
            // whatever an earlier check set.
            IsLicensed = false;
            return;
        }

        IsLicensed = license.Status == "valid";
        Licensee = license.Licensee;
        // Known editions get a capitalised label. Any other value is shown as the CLI sent it, and
        // an empty edition stays empty.
        Edition = license.Edition switch
        {
            "personal" => "Personal",
            "commercial" => "Commercial",
            "" => "",
            _ => license.Edition,
        };
        LicenseId = license.LicenseId;
        Issued = license.Issued;
        // Only a positive major version shows coverage. For example, 3 gives "ArchiveHive 3.x —
        // perpetual, no expiry", while 0 leaves the line empty.
        Covers = license.MajorVersion > 0
            // Perpetual: a major-versioned licence covers that major line
            // forever — never promise an expiry the licence does not have.
            ? $"ArchiveHive {license.MajorVersion}.x — perpetual, no expiry"
            : "";
        LicenseFilePath = license.Path;

        StatusText = license.Status switch
        {
            "valid" => "Licensed",
            "missing" => "No licence installed",
            "malformed" => "Licence file could not be read",
            "bad-signature" => "Licence signature did not match",
            "wrong-product" => "Licence is for a different product",
            "wrong-major-version" => "Licence is for a different major version",
            "not-configured" => "This build has no licence key compiled in",
            _ => $"Licence status: {license.Status}",
        };
        // The CLI's own detail wins. The built-in text is used only for "missing" when no detail
        // came.
        StatusDetail = license.Detail.Length > 0
            ? license.Detail
            : license.Status == "missing"
                ? "Creating new archives needs a licence. Everything needed to read " +
                  "and recover archives you already have keeps working without one."
                : "";
    }

    private void ApplySettings(SettingsEvent? settings)
    {
        if (settings is null)
        {
            return;
        }
        // Clearing _settingsLoaded around this assignment stops the CheckForUpdates setter from
        // writing the value it just read back to the CLI; without it every refresh would start a
        // settings write.
        _settingsLoaded = false;
        CheckForUpdates = settings.CheckForUpdates;
        _settingsLoaded = true;
        // "never" is shown when the file records no check.
        LastUpdateCheck = settings.LastUpdateCheck.Length > 0
            ? settings.LastUpdateCheck
            : "never";
    }

    private async Task ActivateAsync()
    {
        var code = ActivationCode.Trim();
        if (code.Length == 0)
        {
            return;
        }
        _dispatch(() =>
        {
            // Clears the previous outcome so an old message does not remain during the new
            // attempt.
            InstallOutcome = "";
            InstallFailed = false;
            Busy.Start("Activating…", "Contacting the activation service.");
        });
        try
        {
            // The same two homes install uses: on an installed copy the
            // machine-wide file, on a portable copy the file beside the program.
            var result = await FirstEventAsync<ActivationEvent>(
                ["activate", code, "--install-to", PreferredInstallPath()]).ConfigureAwait(false);

            // When the preferred home cannot be written, fall back to the
            // per-user file.
            if (result?.Status == "could-not-save")
            {
                // Only "could-not-save" leads to the per-user retry; any other status is reported
                // as it came.
                _dispatch(() => Busy.Update("Saving for your account instead…"));
                var retried = await FirstEventAsync<ActivationEvent>(
                    ["activate", code, "--install-to", PerUserPath()]).ConfigureAwait(false);
                // If the retry cannot run at all, the first "could-not-save" result stays and is
                // shown with its own detail.
                if (retried is not null)
                {
                    result = retried;
                }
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
                    InstallOutcome = $"Licence activated.\n{result.InstalledPath}";
                    ActivationCode = "";
                }
                else
                {
                    InstallFailed = true;
                    InstallOutcome = result.Detail.Length > 0
                        ? result.Detail
                        : $"Activation did not complete ({result.Status}).";
                }
            });
            // Refreshes only after success, so the status lines then match the file the CLI now
            // finds.
            if (result.Status == "installed")
            {
                await RefreshAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            // In finally so the busy overlay ends on every path, including the early return when
            // the CLI could not be run.
            _dispatch(Busy.Stop);
        }
    }

    private async Task InstallFromFileAsync()
    {
        // Shown before any await, so the dialog opens on the thread that ran the command.
        var dialog = new OpenFileDialog
        {
            Title = "Choose your ArchiveHive licence file",
            Filter = "Licence files (*.txt)|*.txt|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        await VerifyAndInstallAsync(dialog.FileName, deleteSourceAfter: false).ConfigureAwait(false);
    }

    /// <summary>
    /// The CLI takes a file path, so pasting into the app writes the text to a
    /// temporary file, has the CLI read it like any other licence, and
    /// deletes that file again whatever the outcome.
    /// </summary>
    private async Task InstallFromPastedTextAsync()
    {
        var text = PastedLicense.Trim();
        if (text.Length == 0)
        {
            return;
        }
        // The file name is fixed, so each paste overwrites the same file in the temp folder. The
        // finally in VerifyAndInstallAsync removes it after the check.
        var temp = Path.Combine(Path.GetTempPath(), "archivehive-pasted-license.txt");
        try
        {
            // The trimmed text is written with exactly one trailing newline.
            await File.WriteAllTextAsync(temp, text + "\n").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _dispatch(() =>
            {
                InstallFailed = true;
                InstallOutcome = $"Could not write a temporary file to check the pasted licence: {ex.Message}";
            });
            return;
        }
        await VerifyAndInstallAsync(temp, deleteSourceAfter: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Verify first, save only on a real "valid" — a corrupt or mis-signed file is
    /// never copied into place, so a failed import can never leave the computer in a
    /// "licensed but actually broken" half state. Then refresh from the CLI so the
    /// page shows what it reports for the saved file.
    /// </summary>
    private async Task VerifyAndInstallAsync(string candidate, bool deleteSourceAfter)
    {
        _dispatch(() =>
        {
            InstallOutcome = "";
            InstallFailed = false;
            Busy.Start("Checking the licence…", "");
        });
        try
        {
            // Verify the exact file the install will copy, by naming it
            // explicitly rather than letting the CLI look in its usual places.
            var checkedLicense = await _licenseQuery(candidate).ConfigureAwait(false);
            // null means the CLI could not be run, so nothing is copied.
            if (checkedLicense is null)
            {
                _dispatch(() =>
                {
                    InstallFailed = true;
                    InstallOutcome = "ArchiveHive could not run its command line tool to check that licence. Nothing was installed.";
                });
                return;
            }
            if (checkedLicense.Status != "valid")
            {
                _dispatch(() =>
                {
                    InstallFailed = true;
                    InstallOutcome = "That licence was not installed because it did not check out.\n\n" +
                        (checkedLicense.Detail.Length > 0 ? checkedLicense.Detail : $"Status: {checkedLicense.Status}");
                });
                return;
            }

            // The copy runs only after the CLI reported "valid" for this exact path.
            var result = InstallVerifiedLicense(candidate);
            _dispatch(() =>
            {
                InstallFailed = !result.Succeeded;
                InstallOutcome = result.Message;
            });
            if (result.Succeeded)
            {
                await RefreshAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            // True only for the temporary pasted-licence file; a file the user picked is never
            // deleted.
            if (deleteSourceAfter)
            {
                try { File.Delete(candidate); } catch { /* best effort: it is in %TEMP% */ }
            }
            _dispatch(Busy.Stop);
        }
    }

    /// <summary>
    /// Whether the program runs from under either Program Files folder, that
    /// is, was installed rather than copied somewhere as a portable copy.
    /// </summary>
    private static bool IsInstalledCopy()
    {
        var here = AppContext.BaseDirectory;
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var root = Environment.GetFolderPath(folder);
            // GetFolderPath gives an empty string for a folder this system lacks. Skipping it
            // keeps an empty root from matching every path, since any string starts with "".
            if (root.Length > 0 && here.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static string MachineWidePath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ArchiveHive", "license.txt");
    }

    private static string PerUserPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ArchiveHive", "license.txt");
    }

    private static string BesideProgramPath()
    {
        return Path.Combine(AppContext.BaseDirectory, "license.txt");
    }

    /// <summary>
    /// Which home a copy offers by default: the machine-wide one where it was
    /// installed for everyone, and the program's own folder where it travels
    /// with its user.
    /// </summary>
    private static string PreferredInstallPath()
    {
        return IsInstalledCopy() ? MachineWidePath() : BesideProgramPath();
    }

    /// <summary>
    /// Copies an already-verified licence file into place. The machine-wide
    /// home (an installed copy) or the file beside the program (a portable
    /// copy) falls back to the per-user home when it is refused.
    /// </summary>
    private readonly record struct InstallResult(bool Succeeded, string Message);

    private static InstallResult InstallVerifiedLicense(string source)
    {
        var machineWide = MachineWidePath();
        var perUser = PerUserPath();
        var beside = BesideProgramPath();
        var installed = IsInstalledCopy();

        // The preferred home is tried first, then the per-user one. The install counts as failed
        // only when both copies throw.
        var destination = installed ? machineWide : beside;
        var scope = installed ? "everyone who uses this computer" : "this portable copy, so it travels with the program";

        var primaryError = TryCopy(source, destination);
        if (primaryError is null)
        {
            return new(true, $"Licence installed for {scope}.\n{destination}");
        }

        // Either home falls back to the per-user one; for a portable copy a
        // read-only or write-protected drive is the usual reason.
        var fallbackError = TryCopy(source, perUser);
        if (fallbackError is null)
        {
            // The message names which coverage was lost. An installed copy loses coverage for
            // other users; a portable copy loses the licence that travels with it.
            return new(true, $"Licence installed for your account on this computer only.\n{perUser}\n\nIt could not be saved to {destination} ({primaryError}), so it covers {(installed ? "you rather than everyone who uses this computer. An administrator can place the file at " + machineWide + " to cover everybody." : "this computer rather than travelling with the portable copy. A read-only or write-protected drive is the usual reason.")}");
        }
        // Both paths are shown with their own errors so the user can place the file by hand in
        // either one.
        return new(false, $"The licence checked out, but it could not be saved.\n\n{destination}\n  {primaryError}\n\n{perUser}\n  {fallbackError}\n\nThe licence file itself is fine — this is a file permission problem, and you can copy it to either location by hand.");
    }

    private static string? TryCopy(string source, string destination)
    {
        try
        {
            // Creates the ArchiveHive folder on first use. Every destination here is a combined
            // path with a file name, so GetDirectoryName does not return null.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // overwrite: true replaces any licence already at that path.
            File.Copy(source, destination, overwrite: true);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private async Task CheckForUpdatesNowAsync()
    {
        _dispatch(() =>
        {
            // Cleared before each check so an earlier result or link is never shown beside the new
            // one.
            UpdateStatus = "";
            UpdateDetail = "";
            ReleasesUri = null;
            Busy.Start("Checking for updates…", "");
        });
        try
        {
            var result = await QueryUpdateAsync().ConfigureAwait(false);
            // Re-read the settings so a failed check can still show when the
            // last recorded check took place.
            var settings = await _settingsQuery(null).ConfigureAwait(false);
            // Only a real answer moves the last check; an answer that it could not check does not.
            bool answered = result?.Status is "up-to-date" or "update-available";
            _dispatch(() =>
            {
                ApplyUpdateResult(result);
                if (settings is not null)
                {
                    // A successful check shows the local time now in the short "g" format. A
                    // failed one shows the last recorded check if the file has one, else "check
                    // failed".
                    LastUpdateCheck = !answered && settings.LastUpdateCheck.Length > 0
                        ? settings.LastUpdateCheck
                        : answered
                            ? DateTimeOffset.Now.ToLocalTime().ToString("g")
                            : "check failed";
                }
                else
                {
                    LastUpdateCheck = answered
                        ? DateTimeOffset.Now.ToLocalTime().ToString("g")
                        : "check failed";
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
        if (result is null)
        {
            // Leaves UpdateDetail untouched; CheckForUpdatesNowAsync has already cleared it before
            // calling.
            UpdateStatus = "Could not check for updates.";
            return;
        }
        switch (result.Status)
        {
            case "up-to-date":
                UpdateStatus = $"ArchiveHive {result.CurrentVersion} is the current version.";
                UpdateDetail = "";
                break;
            case "update-available":
                UpdateStatus = result.Critical
                    // Worth interrupting for: it touches archive integrity,
                    // not a feature the user may not want.
                    ? $"An update is available that affects archive integrity: {result.LatestVersion}."
                    : $"Version {result.LatestVersion} is available " +
                      $"(you have {result.CurrentVersion}).";
                UpdateDetail = string.Join("\n\n",
                    new[] { result.Released.Length > 0 ? $"Released {result.Released}" : "", result.Summary }
                        .Where(s => s.Length > 0));
                // Only an https link is ever offered as a destination: the
                // text comes from a channel file, and a javascript: or file:
                // value must not be one tap away in this page.
                ReleasesUri = Uri.TryCreate(result.ReleasesUrl, UriKind.Absolute, out var link)
                              && link.Scheme == Uri.UriSchemeHttps
                              && link.Host.Length > 0
                    ? link
                    : null;
                break;
            // Any other status, including one this switch does not know, is shown as a failed
            // check with the CLI's detail.
            default:
                UpdateStatus = "Could not check for updates.";
                UpdateDetail = result.Detail;
                break;
        }
    }

    /// <summary>
    /// Persists the "check for me" switch through the CLI's
    /// <c>settings</c> command and takes back whatever the file now says —
    /// the CLI is the one owner of the settings file — so the box can never
    /// show a choice the file does not hold.
    /// </summary>
    private async Task WriteUpdateSettingAsync(bool enabled)
    {
        // Ask with --check-for-updates to write the choice, then take back
        // what the file now says.
        var settings = await _settingsQuery(enabled ? "on" : "off").ConfigureAwait(false);
        _dispatch(() =>
        {
            if (settings is null)
            {
                return;
            }
            // Same guard as in ApplySettings: taking back the stored value must not start another
            // write, or each write would answer itself with a further write.
            _settingsLoaded = false;
            CheckForUpdates = settings.CheckForUpdates;
            _settingsLoaded = true;
        });
    }

    private Task<LicenseEvent?> QueryLicenseAsync(string? licensePath)
    {
        // A blank path leaves out --license, so the CLI checks its usual places.
        var args = new List<string> { "license" };
        if (!string.IsNullOrWhiteSpace(licensePath))
        {
            args.Add("--license");
            args.Add(licensePath);
        }
        return FirstEventAsync<LicenseEvent>(args);
    }

    private Task<SettingsEvent?> QuerySettingsAsync(string? checkForUpdates)
    {
        var args = new List<string> { "settings" };
        // null only reads the settings; "on" or "off" also writes the choice first.
        if (checkForUpdates is not null)
        {
            args.Add("--check-for-updates");
            args.Add(checkForUpdates);
        }
        return FirstEventAsync<SettingsEvent>(args);
    }

    private Task<UpdateCheckEvent?> QueryUpdateAsync()
    {
        return FirstEventAsync<UpdateCheckEvent>(["check-updates"]);
    }

    /// <summary>
    /// Returns null when there is no JobManager, when starting or running the job throws, or when
    /// no event of type T arrives. Every caller reads null as "the CLI could not be run".
    /// </summary>
    private async Task<T?> FirstEventAsync<T>(IReadOnlyList<string> args) where T : CliEvent
    {
        if (_jobs is null)
        {
            return null;
        }
        try
        {
            var job = _jobs.StartQuery(args);
            T? found = null;
            // The loop reads to the end of the stream, so Completion is awaited only after the job
            // has sent everything. Only the first event of type T is kept and later ones are
            // ignored.
            await foreach (var evt in job.Events.ReadAllAsync().ConfigureAwait(false))
            {
                if (found is null && evt is T candidate)
                {
                    found = candidate;
                }
            }
            // A job that fails after sending its event still ends in the catch, so the method
            // returns null and the event already found is dropped.
            await job.Completion.ConfigureAwait(false);
            return found;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
