/*
 * Exports the shared history records to a UTF-8 CSV file in app data, shows the saved path, opens
 * the system share sheet, and then prunes old exports. Records pass through CsvExporter.BuildCsv
 * before they are written. Any exception along the way is reported in the status label and an
 * alert.
 */
using System.Text;
using SolbeDex.Core;
using SolbeDex.App.Resources.Strings;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace SolbeDex.App;

public partial class HistoryPage : ContentPage
{
    public HistoryPage()
    {
        InitializeComponent();
    }

    private async void OnExportCsvClicked(object? sender, EventArgs e)
    {
        try
        {
            // Snapshot the records once, so the empty check and the CSV see the same list.
            var records = AppState.History.ToList();
            if (records.Count == 0)
            {
                ExportStatusLabel!.Text = AppStrings.NoRecordsToExport;
                await DisplayAlertAsync(
                    AppStrings.ExportCsv,
                    AppStrings.NoHistoryRecords,
                    AppStrings.Ok);
                return;
            }

            var csv = CsvExporter.BuildCsv(records);
            var fileName = $"FMScale_History_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            var filePath = Path.Combine(FileSystem.AppDataDirectory, fileName);
            // The byte-order mark goes first so readers detect the text as UTF-8.
            var preamble = Encoding.UTF8.GetPreamble();
            var content = Encoding.UTF8.GetBytes(csv);

            // The stream is closed before sharing, so the shared file is complete.
            await using (var stream = File.Create(filePath))
            {
                await stream.WriteAsync(preamble);
                await stream.WriteAsync(content);
            }

            ExportStatusLabel!.Text = string.Format(AppStrings.SavedPath, filePath);
            await DisplayAlertAsync(
                AppStrings.ExportCsv,
                AppStrings.CsvFileSavedTo + filePath,
                AppStrings.Ok);

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = AppStrings.ExportCsv,
                File = new ShareFile(filePath)
            });

            // Pruning only happens after a successful export and share; an earlier exception skips
            // it.
            DeleteOldExportedCsvFiles();
        }
        catch (Exception ex)
        {
            ExportStatusLabel!.Text = AppStrings.ExportFailed;
            await DisplayAlertAsync(
                AppStrings.ExportCsv,
                string.Format(AppStrings.ExportCsvFailedMessage, ex.Message),
                AppStrings.Ok);
        }
    }

    private static void DeleteOldExportedCsvFiles()
    {
        try
        {
            // Uses local last-write time; for example, an export written 31 days ago is deleted.
            var cutoff = DateTime.Now.AddDays(-30);
            // The pattern matches only names built by the export handler, so other app data is
            // left alone.
            foreach (var path in Directory.EnumerateFiles(FileSystem.AppDataDirectory, "FMScale_History_*.csv"))
            {
                // Catching per file lets one undeletable file not stop the rest.
                try
                {
                    var info = new FileInfo(path);
                    if (info.LastWriteTime < cutoff)
                        info.Delete();
                }
                catch
                {
                    // Best effort.
                }
            }
        }
        catch
        {
            // Best effort.
        }
    }
}
