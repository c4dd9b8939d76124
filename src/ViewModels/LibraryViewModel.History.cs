using System.IO;
using System.Windows;
using DriveArchiverGui.Core;
using Microsoft.Win32;

namespace DriveArchiverGui.ViewModels;

/// <summary>
/// Opening a saved preservation record, generating a summary, and querying archive metadata.
/// </summary>
public partial class LibraryViewModel
{
    public void OpenPreservation(ArchiveCardViewModel card)
    {
        try
        {
            var path = PreservationRecord.LocalPath(card.ArchiveId);
            // Without a saved record, a fresh one is started for this archive.
            var record = File.Exists(path)
                ? PreservationRecord.Read(path, card.ArchiveId)
                : new PreservationRecord { ArchiveId = card.ArchiveId, Label = card.TitleText };
            // The label always follows the card, even for a record read from disk.
            record.Label = card.TitleText;
            // The record is written at capture, when the archive is temporarily complete and no
            // second copy exists. Without this the "Copies" column and its location detail were
            // frozen forever at "1 copy"/"this library", even though ArchiveHive had by then
            // discovered the replica and verified it healthy.
            var known = _settings.KnownArchiveCopies.GetValueOrDefault(card.ArchiveId) ?? [];
            // The remembered copies include offline ones, so a copy on a disconnected drive still
            // counts in the record.
            record.RememberCopies(card.ReplicaPaths.Concat(known), Environment.MachineName);
            // … nor is a verification made since capture. The history file already holds it; the
            // library has been ticking healthy archives off since the day they were captured.
            if (File.Exists(_settings.VerificationHistoryPath))
            {
                record.ApplyHistory(File.ReadLines(_settings.VerificationHistoryPath), Environment.MachineName);
            }
            var window = new PreservationWindow(record, PreservationRecord.DescribeCapture(card.Status, card.ReadErrors), card.ArchiveDir)
            {
                Owner = Application.Current.MainWindow,
            };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                Application.Current.MainWindow,
                "Could not open the preservation record: " + ex.Message,
                "Preservation record",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    public async Task OpenSummaryAsync(ArchiveCardViewModel card)
    {
        // The run is not shown as a job. If it fails or gives no path, the report is rerun as a
        // visible job so its log explains why.
        var job = _jobs.StartQuery(new[] { "report", card.ArchiveDir });
        string report = "";
        await foreach (var ev in job.Events.ReadAllAsync().ConfigureAwait(false))
        {
            if (ev is ResultEvent result && result.Cmd == "report")
            {
                if (result.Raw.TryGetProperty("report", out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    report = value.GetString() ?? "";
                }
            }
        }
        int code = await job.Completion.ConfigureAwait(false);
        if (code == 0 && report.Length > 0)
        {
            ArchiveCardViewModel.OpenPath(report);
        }
        else
        {
            // Dispatched because the awaits above may have left the UI thread.
            _dispatch(() => StartArchiveJob(card, "report", "Print summary"));
        }
    }

    // MARK: Query helper

    private async Task<ResultEvent?> QueryInfoAsync(string archiveDir)
    {
        var job = _jobs.StartQuery(new[] { "info", archiveDir });
        ResultEvent? info = null;
        await foreach (var ev in job.Events.ReadAllAsync().ConfigureAwait(false))
        {
            if (ev is ResultEvent result && result.Cmd == "info")
            {
                info = result;
            }
        }
        // The last info event wins, and it is discarded on a non-zero exit even if one arrived.
        return await job.Completion.ConfigureAwait(false) == 0 ? info : null;
    }
}
