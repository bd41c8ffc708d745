using SolbeDex.App.Resources.Strings;

namespace SolbeDex.App;

public partial class AlibiReportPage : ContentPage
{
    /// <summary>
    /// Asks the scale for its alibi memory: one line per stored weighing, then OK.
    /// </summary>
    internal const string AlibiReportCommand = "*RPALB#";

    public AlibiReportPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ReadReportAsync();
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await ReadReportAsync();
    }

    private async Task ReadReportAsync()
    {
        var monitor = AppState.ActiveMonitor;
        if (monitor is null || !monitor.IsConnected)
        {
            await DisplayAlertAsync(AppStrings.NotConnected, AppStrings.PleaseConnectFirst, AppStrings.Ok);
            return;
        }

        RefreshButton.IsEnabled = false;
        StatusLabel.Text = AppStrings.ReadingReport;
        ReportLabel.Text = string.Empty;
        try
        {
            // The text shows as it arrives; the answers come back on the page's own thread.
            ReportLabel.Text = await monitor.SendLongCommandAsync(AlibiReportCommand, text => ReportLabel.Text = text, CancellationToken.None);
            StatusLabel.Text = AppStrings.ReportReceived;
        }
        catch (Exception ex)
        {
            StatusLabel.Text = string.Format(AppStrings.ReportFailed, ex.Message);
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }
}
