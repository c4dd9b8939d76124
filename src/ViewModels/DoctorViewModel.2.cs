/*
 * Turns the readiness checks streamed by a "doctor" query job into display rows and an overall
 * verdict. DoctorViewModel.RunAsync builds the argument list and starts the job through
 * JobManager. It wraps each CheckEvent in a CheckRowViewModel and reads the ok flag from the
 * doctor ResultEvent. It then publishes the rows through the dispatch callback. CheckRowViewModel
 * maps each check's name to a readable label and builds a detail line from optional fields in the
 * raw JSON. The busy state and the run command's enabled state are set before the job starts and
 * reset in a finally block, so they recover even when the run throws.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>One tool-readiness check, presented as a readable row.</summary>
public sealed class CheckRowViewModel
{
    public CheckRowViewModel(CheckEvent check)
    {
        Key = check.Name;
        Ok = check.Ok;
        // A check is advisory only when its raw JSON has an "advisory" property that is the JSON
        // literal true. A missing property, false, or the string "true" all leave it non-advisory.
        IsAdvisory = check.Raw.TryGetProperty("advisory", out var advisory)
            && advisory.ValueKind == JsonValueKind.True;
        // Known check keys map to readable labels. Any other key, including an unlisted
        // "destination:" subkey, is shown as the raw name.
        Name = check.Name switch
        {
            "admin" => "Administrator privileges",
            "par2" => "Archive repair support",
            "temp_space" => "Temporary working space",
            "output_space" => "Destination free space",
            "destination" => "Destination is safe to use",
            "destination:destination-on-source" => "Destination is on the source drive",
            "destination:destination-not-writable" => "Destination folder is writable",
            "destination:destination-space" => "Destination has enough free space",
            "destination:destination-chunk-too-large"
                => "Destination supports the archive piece size",
            "destination:destination-disk-unknown" => "Destination drive could not be identified",
            "destination:destination-space-unknown"
                => "Destination free space could not be confirmed",
            "destination:destination-file-size-limit"
                => "Destination filesystem has a file-size limit",
            "drives" => "Physical drives visible",
            "drive" => "Selected source drive",
            _ => check.Name
        };
        Detail = BuildDetail(check);
        // Enablement comes only from CanRestartAsAdministrator, so the command stays disabled on
        // every row except a failed admin check in an unelevated process.
        RestartAsAdministratorCommand = new RelayCommand(
            ElevationHelper.RestartAsAdministrator,
            () => CanRestartAsAdministrator);
    }

    public string Name { get; }
    public string Key { get; }
    public bool Ok { get; }
    public bool IsAdvisory { get; }
    /// <summary>
    /// Elevation is checked again each time this is read, so the value is not fixed when the row is
    /// built.
    /// </summary>
    public bool CanRestartAsAdministrator =>
        Key == "admin" && !Ok && !ElevationHelper.IsElevated();
    public RelayCommand RestartAsAdministratorCommand { get; }
    /// <summary>
    /// Advisory takes precedence over Ok, so an advisory check reads "Review" even if it passed.
    /// Tone uses the same order so the label and the colour agree.
    /// </summary>
    public string StatusText => IsAdvisory ? "Review" : Ok ? "Passed" : "Needs attention";
    public string Tone => IsAdvisory ? "Warning" : Ok ? "Success" : "Danger";
    public string Detail { get; }

    /// <summary>
    /// Appends pieces in a fixed order and joins them with " · ". A field that is missing or has
    /// the wrong JSON kind is skipped, so a check with no usable fields yields an empty string.
    /// </summary>
    private static string BuildDetail(CheckEvent check)
    {
        var raw = check.Raw;
        // Drive checks return early with only model, size and number. For example, a model "X"
        // with number 1 gives "X · <formatted size> · Physical drive 1". check.Detail and the
        // general fields below are never used for them.
        if (check.Name == "drive")
        {
            var driveParts = new List<string>();
            if (raw.TryGetProperty("model", out var driveModel)
                && driveModel.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(driveModel.GetString()))
            {
                driveParts.Add(driveModel.GetString()!);
            }
            if (raw.TryGetProperty("size_bytes", out var driveSize)
                && driveSize.ValueKind == JsonValueKind.Number)
            {
                driveParts.Add(ByteFormat.Human(driveSize.GetUInt64()));
            }
            if (raw.TryGetProperty("number", out var number) && number.ValueKind == JsonValueKind.Number)
            {
                driveParts.Add($"Physical drive {number.GetInt32()}");
            }
            return string.Join(" · ", driveParts);
        }

        var parts = new List<string>();
        // A failed admin check gets this fixed instruction. The condition on check.Ok further down
        // suppresses its own detail, so the message is not shown twice.
        if (check.Name == "admin" && !check.Ok)
        {
            parts.Add(
                "Administrator access is required for physical-drive operations. "
                + "Choose Restart as administrator and approve the Windows prompt.");
        }
        // A par2 row gets only this sentence in place of check.Detail, and its path is skipped
        // further down.
        if (check.Name == "par2")
        {
            parts.Add(
                check.Ok
                    ? "Built-in repair support is available."
                    : "Archive repair support is unavailable.");
        }
        if (check.Detail.Length > 0 && check.Name != "par2")
        {
            if (check.Name != "admin" || check.Ok)
            {
                // Two known phrases in the tool's text are reworded for users; all other text
                // passes through unchanged.
                var detail = check.Detail
                    .Replace(
                        "--porcelain",
                        "the app's background command mode")
                    .Replace(
                        "administrator privileges required",
                        "Administrator access is not available");
                parts.Add(detail);
            }
        }
        // Destination rows leave out the path here, and their own block below adds filesystem and
        // space instead.
        if (check.Name != "par2" && check.Name != "destination"
            && raw.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.String)
        {
            parts.Add(path.GetString()!);
        }
        // The "low" flag only adds a suffix when available_bytes is present; on its own it is
        // ignored.
        if (raw.TryGetProperty("available_bytes", out var available)
            && available.ValueKind == JsonValueKind.Number)
        {
            var bytes = ByteFormat.Human(available.GetUInt64()) + " available";
            if (raw.TryGetProperty("low", out var low) && low.ValueKind == JsonValueKind.True)
                bytes += " (low)";
            parts.Add(bytes);
        }
        if (check.Name == "destination")
        {
            if (raw.TryGetProperty("filesystem", out var filesystem)
                && filesystem.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(filesystem.GetString()))
            {
                parts.Add(filesystem.GetString()!);
            }
            if (raw.TryGetProperty("free_bytes", out var free)
                && free.ValueKind == JsonValueKind.Number)
            {
                parts.Add(ByteFormat.Human(free.GetUInt64()) + " currently free");
            }
            if (raw.TryGetProperty("estimated_archive_bytes", out var archiveBytes)
                && archiveBytes.ValueKind == JsonValueKind.Number)
            {
                parts.Add(
                    "Set aside up to "
                    + ByteFormat.Human(archiveBytes.GetUInt64())
                    + "; compression may make the finished archive smaller");
            }
        }
        if (raw.TryGetProperty("count", out var count) && count.ValueKind == JsonValueKind.Number)
            parts.Add($"{count.GetUInt64()} found");
        if (raw.TryGetProperty("model", out var model) && model.ValueKind == JsonValueKind.String)
            parts.Add(model.GetString()!);
        if (raw.TryGetProperty("size_bytes", out var size)
            && size.ValueKind == JsonValueKind.Number)
        {
            parts.Add(ByteFormat.Human(size.GetUInt64()));
        }
        // Notes are appended in array order, and entries that are not strings are skipped.
        if (raw.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array)
        {
            foreach (var note in notes.EnumerateArray())
            {
                if (note.ValueKind == JsonValueKind.String)
                    parts.Add(note.GetString()!);
            }
        }
        return string.Join(" · ", parts);
    }
}

/// <summary>
/// Holds the latest doctor run. Checks is replaced as a whole after each run rather than updated as
/// events arrive.
/// </summary>
public sealed class DoctorViewModel : ObservableObject
{
    private readonly JobManager _jobs;
    /// <summary>
    /// Every change to bound state after an await goes through this callback, because the awaits
    /// use ConfigureAwait(false) and may continue on another thread.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private bool _isRunning;
    private bool _hasRun;
    private bool _allOk;

    public DoctorViewModel(JobManager jobs, Action<Action> dispatch)
    {
        _jobs = jobs;
        _dispatch = dispatch;
        // The command passes no drive or output folder. Only direct callers of RunAsync can scope
        // the checks.
        RunCommand = new AsyncRelayCommand(() => RunAsync(), () => !_isRunning);
    }

    public ObservableCollection<CheckRowViewModel> Checks { get; } = [];
    public BusyViewModel Busy { get; } = new();
    public AsyncRelayCommand RunCommand { get; }

    public bool IsRunning
    {
        get => _isRunning;
        private set => SetProperty(ref _isRunning, value);
    }
    public bool HasRun
    {
        get => _hasRun;
        private set => SetProperty(ref _hasRun, value);
    }
    public bool AllOk
    {
        get => _allOk;
        private set => SetProperty(ref _allOk, value);
    }

    /// <summary>
    /// Derived from AllOk, so RunAsync raises its change notification explicitly after each run.
    /// </summary>
    public string VerdictText => AllOk
        ? "This computer is ready. ArchiveHive will also check the selected source and destination before a capture."
        : "Follow the instruction in each highlighted row, then run the checks again.";

    /// <summary>
    /// For example, driveNumber 2 and outDir "D:\x" give the arguments doctor --drive 2 --out D:\x.
    /// A null or blank outDir is left out.
    /// </summary>
    public async Task RunAsync(int? driveNumber = null, string? outDir = null)
    {
        IsRunning = true;
        RunCommand.RaiseCanExecuteChanged();
        Busy.Start("Running checks…", "A slow or failing drive can take about 15 seconds to answer.");
        try
        {
            var args = new List<string> { "doctor" };
            if (driveNumber is { } drive) { args.Add("--drive"); args.Add(drive.ToString()); }
            if (!string.IsNullOrWhiteSpace(outDir))
            {
                args.Add("--out");
                args.Add(outDir);
            }
            var job = _jobs.StartQuery(args);

            var checks = new List<CheckRowViewModel>();
            var ok = false;
            // Rows are gathered in a local list and published in one dispatched step, so the bound
            // collection never shows a partial run.
            await foreach (var ev in job.Events.ReadAllAsync().ConfigureAwait(false))
            {
                switch (ev)
                {
                    case CheckEvent check:
                        checks.Add(new CheckRowViewModel(check));
                        break;
                    // Only a ResultEvent for "doctor" sets ok. If none arrives, ok stays false and
                    // the verdict cannot read as ready.
                    case ResultEvent { Cmd: "doctor" } result:
                        ok = result.Raw.TryGetProperty("ok", out var okValue)
                             && okValue.ValueKind == System.Text.Json.JsonValueKind.True;
                        break;
                }
            }
            // If this await or the event loop throws, the publishing step below is skipped. The
            // finally block still clears the busy state, while Checks, AllOk and HasRun keep their
            // previous values.
            await job.Completion.ConfigureAwait(false);

            _dispatch(() =>
            {
                Checks.Clear();
                foreach (var row in checks) Checks.Add(row);
                // Both conditions must hold, so any row with Ok false makes AllOk false, advisory
                // or not. With no rows at all, TrueForAll returns true and AllOk equals the result
                // flag alone.
                AllOk = ok && checks.TrueForAll(c => c.Ok);
                HasRun = true;
                OnPropertyChanged(nameof(VerdictText));
            });
        }
        finally
        {
            // Runs whether or not the run threw, which stops the busy indicator and re-enables
            // RunCommand.
            _dispatch(() =>
            {
                Busy.Stop();
                IsRunning = false;
                RunCommand.RaiseCanExecuteChanged();
            });
        }
    }
}
