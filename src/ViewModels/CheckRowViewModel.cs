/*
 * Turns one check event from the doctor command into a display row. The row carries a
 * plain-language title looked up from the check's name, a status and tone, a supporting sentence
 * built from the event's raw JSON fields, and a restart-as-administrator command. All of these
 * except the command's enabled state are computed once in the constructor and never change, so new
 * results need a new row. The restart command consults an optional busy callback both in its
 * can-execute test and again when it runs. Its enabled state only refreshes when the owner calls
 * RaiseCanExecuteChanged.
 */
using System.Text.Json;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

/// <summary>One requirement check. check.detail is implementation-flavoured and often CLI
/// syntax ("par2 --version ..."), so this row never shows it as-is - decisive outcomes get a fixed
/// plain sentence keyed off the outcome's stable name.</summary>
public sealed class CheckRowViewModel
{
    public CheckRowViewModel(CheckEvent check, Func<bool>? isBusy = null)
    {
        // When no callback is supplied this stays null, and the null-conditional checks below then
        // treat the app as never busy.
        _isBusy = isBusy;
        Key = check.Name;
        Ok = check.Ok;
        // Advisory only when the raw JSON has an "advisory" property that is literally true. A
        // missing property, false, or a string such as "true" leaves the row non-advisory.
        IsAdvisory = check.Raw.TryGetProperty("advisory", out var advisoryEl) && advisoryEl.ValueKind == JsonValueKind.True;
        // Names are matched exactly, including the "destination:"-prefixed sub-check forms; any
        // name not listed falls through and is shown verbatim as the title.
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
            "destination:destination-chunk-too-large" => "Destination supports the archive piece size",
            "destination:destination-disk-unknown" => "Destination drive could not be identified",
            "destination:destination-space-unknown" => "Destination free space could not be confirmed",
            "destination:destination-file-size-limit" => "Destination filesystem has a file-size limit",
            "drives" => "Physical drives visible",
            "drive" => "Selected source drive",
            "source_in_use" => "Source drive is free to be taken offline",
            _ => check.Name,
        };
        // Built once here, so the detail reflects the event as received and is not recomputed
        // later.
        Detail = BuildDetail(check);
        RestartAsAdministratorCommand = new RelayCommand(
            () =>
            {
                // The busy test is repeated at execution time because the command can still be
                // invoked if the view has not re-queried can-execute since a job started.
                if (_isBusy?.Invoke() == true)
                {
                    return;
                }

                ElevationHelper.RestartAsAdministrator();
            },
            () => CanRestartAsAdministrator && _isBusy?.Invoke() != true);
    }

    public string Name { get; }

    public string Key { get; }

    public bool Ok { get; }

    public bool IsAdvisory { get; }

    /// <summary>
    /// All three must hold: the check is "admin", it failed, and this process is not already
    /// elevated; any other check never offers the restart.
    /// </summary>
    public bool CanRestartAsAdministrator => Key == "admin" && !Ok && !ElevationHelper.IsElevated();

    public RelayCommand RestartAsAdministratorCommand { get; }

    /// <summary>
    /// Advisory takes precedence over Ok, so an advisory check reads "Review" whether it passed or
    /// failed.
    /// </summary>
    public string StatusText => IsAdvisory ? "Review" : Ok ? "Passed" : "Needs attention";

    /// <summary>
    /// Follows the same precedence as StatusText, so the colour always matches the label.
    /// </summary>
    public string Tone => IsAdvisory ? "Warning" : Ok ? "Success" : "Danger";

    /// <summary>The supporting sentence: the check's own <c>detail</c>, together with the check's
    /// relevant fields where useful. Never falls back to a raw CLI command.</summary>
    public string Detail { get; }

    /// <summary>
    /// Appends pieces in a fixed order and joins them with " · "; a check with no usable fields
    /// yields an empty string.
    /// </summary>
    private static string BuildDetail(CheckEvent check)
    {
        var raw = check.Raw;

        // The drive check returns early with identity facts only, so its own detail, path, space
        // and notes never appear. Example: model "X", a size_bytes number and number 2 give "X ·
        // <formatted size> · Physical drive 2"; a blank model is left out.
        if (check.Name == "drive")
        {
            var identity = new List<string>();
            if (raw.TryGetProperty("model", out var model) && model.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(model.GetString()))
            {
                identity.Add(model.GetString()!);
            }

            if (raw.TryGetProperty("size_bytes", out var size) && size.ValueKind == JsonValueKind.Number)
            {
                identity.Add(ByteFormat.Human(size.GetUInt64()));
            }

            if (raw.TryGetProperty("number", out var number) && number.ValueKind == JsonValueKind.Number)
            {
                identity.Add("Physical drive " + number.GetInt32());
            }

            return string.Join(" · ", identity);
        }

        var parts = new List<string>();
        if (check.Name == "admin" && !check.Ok)
        {
            // The catalogue's detail belongs to the command layer ("requires administrator
            // privileges"). The window can offer the only action that can help here, so the
            // supporting sentence must name it instead of merely repeating the error.
            parts.Add("Administrator access is required for physical-drive operations. Choose Restart as administrator and approve the Windows prompt.");
        }

        if (check.Name == "par2")
        {
            // par2 always gets one of these fixed sentences, and the conditions below keep its own
            // detail and path out.
            parts.Add(check.Ok ? "Built-in repair support is available." : "Archive repair support is unavailable.");
        }

        if (check.Detail.Length > 0 && check.Name != "par2")
        {
            // A window never exposes an implementation's spoken command example. The administrator
            // failure has its own actionable sentence, and the machine-readable field remains raw.
            if (check.Name != "admin" || check.Ok)
            {
                // String.Replace here is ordinal and case-sensitive, so only these exact phrases
                // are rewritten and the rest of the detail passes through unchanged.
                var detail = check.Detail
                    .Replace("--porcelain", "the app's background command mode")
                    .Replace("administrator privileges required", "Administrator access is not available");
                parts.Add(detail);
            }
        }
        // Path is skipped for par2 and for the aggregate destination check, but it is still shown
        // for every "destination:" sub-check that carries one.
        if (check.Name != "par2" && check.Name != "destination" && raw.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.String)
        {
            parts.Add(path.GetString()!);
        }
        // Example: available_bytes present with low true gives "<formatted size> available (low)";
        // when low is absent, false or not a boolean, nothing is added.
        if (raw.TryGetProperty("available_bytes", out var available) && available.ValueKind == JsonValueKind.Number)
        {
            var text = ByteFormat.Human(available.GetUInt64()) + " available";
            if (raw.TryGetProperty("low", out var low) && low.ValueKind == JsonValueKind.True)
            {
                text += " (low)";
            }

            parts.Add(text);
        }
        if (check.Name == "destination")
        {
            // Show only facts the doctor actually proved.
            if (raw.TryGetProperty("filesystem", out var filesystem) && filesystem.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(filesystem.GetString()))
            {
                parts.Add(filesystem.GetString()!);
            }

            if (raw.TryGetProperty("free_bytes", out var free) && free.ValueKind == JsonValueKind.Number)
            {
                parts.Add(ByteFormat.Human(free.GetUInt64()) + " currently free");
            }

            if (raw.TryGetProperty("estimated_archive_bytes", out var needed) && needed.ValueKind == JsonValueKind.Number)
            {
                parts.Add("Set aside up to " + ByteFormat.Human(needed.GetUInt64()) + "; compression may make the finished archive smaller");
            }
        }

        // Example: a count of 3 adds "3 found".
        if (raw.TryGetProperty("count", out var count) && count.ValueKind == JsonValueKind.Number)
        {
            parts.Add($"{count.GetUInt64()} found");
        }
        // These model and size fields are appended for any non-drive check that carries them,
        // after the space facts.
        if (raw.TryGetProperty("model", out var driveModel) && driveModel.ValueKind == JsonValueKind.String)
        {
            parts.Add(driveModel.GetString()!);
        }
        if (raw.TryGetProperty("size_bytes", out var driveSize) && driveSize.ValueKind == JsonValueKind.Number)
        {
            parts.Add(ByteFormat.Human(driveSize.GetUInt64()));
        }
        // Only string items are added; other element kinds are skipped, and a notes field that is
        // not an array is ignored entirely.
        if (check.Name != "drive" && raw.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array)
        {
            foreach (var note in notes.EnumerateArray())
            {
                if (note.ValueKind == JsonValueKind.String)
                {
                    parts.Add(note.GetString()!);
                }
            }
        }

        // Returns "" when no piece was added.
        return string.Join(" · ", parts);
    }
    private readonly Func<bool>? _isBusy;
}
