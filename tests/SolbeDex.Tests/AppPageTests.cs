/*
 * Drives two app pages through their private click handlers by reflection. The monitor and
 * simulated scale come from the ConnectedScaleTests base. Each test checks the page's status label
 * and then what the scale reports back.
 */
using System.Reflection;
using SolbeDex.App;
using SolbeDex.App.Resources.Strings;
using SolbeDex.Core;
using Xunit;

namespace SolbeDex.Tests;

/// <summary>
/// The PLU/limits and report pages, as the operator drives them, against the simulated scale
/// through the monitor the main page publishes.
/// </summary>
public sealed class AppPageTests : ConnectedScaleTests
{
    [Fact]
    public async Task PluPageSelectsThePluAndReadsItBack()
    {
        var page = new ProductionSettingsPage();
        page.FindByName<Entry>("PluNoEntry").Text = "7";
        // The record asserted below reads back unit "g", which this index selects.
        page.FindByName<Picker>("UnitPicker").SelectedIndex = 1;

        Click(page, "OnSelectPluClicked");
        await WaitForStatusAsync(page, string.Format(AppStrings.PluSelectionSynced, 7));

        var record = await Monitor.ReadOnceAsync(2000, CancellationToken.None);
        // "2500" is the 2.5 kg net load written in grams without decimals.
        Assert.Equal(("7", "g", "2500"), (record.ProductCode, record.Unit, record.NetWeight));
        Assert.Equal(7, AppState.LastSelectedPlu);
        Assert.Equal(1, page.FindByName<Picker>("UnitPicker").SelectedIndex);
    }

    [Fact]
    public async Task PluPageSetsCountingLimits()
    {
        Scale.ApplyInput("count 0.05");
        var page = new ProductionSettingsPage();
        page.FindByName<Picker>("LimitFunctionPicker").SelectedIndex = 1;
        page.FindByName<Entry>("LoLimitEntry").Text = " 40 ";
        page.FindByName<Entry>("HiLimitEntry").Text = "";

        Click(page, "OnSetLimitsClicked");
        await WaitForStatusAsync(page, AppStrings.LoHiLimitCommandSent);

        var record = await Monitor.ReadOnceAsync(2000, CancellationToken.None);
        // 2.5 kg net at 0.05 kg a piece rounds to 50 pieces, which is above the low limit of 40
        // with no high limit, so the check gives Accept. The entry's surrounding spaces do not
        // reach the stored limit.
        Assert.Equal(("40", "", "50", "Accept"), (record.LowLimit, record.HighLimit, record.NoOfPieces, record.CheckResult));
    }

    [Fact]
    public async Task ReportPageShowsEachPrintedWeighing()
    {
        await Monitor.SendRemoteKeyAsync("*KBE#");
        // Remote keys get no answer, so this read is a round trip over the same connection. It
        // ensures the first print is handled before the load changes to 1 kg.
        await Monitor.ReadOnceAsync(2000, CancellationToken.None);
        Scale.ApplyInput("1");
        await Monitor.SendRemoteKeyAsync("*KBE#");
        var page = new AlibiReportPage();

        // Calls the private reader directly and awaits the Task it returns.
        await (Task)typeof(AlibiReportPage).GetMethod("ReadReportAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, null)!;

        var lines = page.FindByName<Label>("ReportLabel").Text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(AppStrings.ReportReceived, page.FindByName<Label>("StatusLabel").Text);
        // Two printed weighings plus the closing OK line.
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("1;", lines[0]);
        Assert.EndsWith(";2.500;0.000;2.500;kg", lines[0]);
        Assert.EndsWith(";1.000;0.000;1.000;kg", lines[1]);
        Assert.Equal("OK", lines[2]);
    }

    private static void Click(ContentPage page, string handler)
    {
        // The handlers are called with a null sender and empty event arguments.
        page.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, [null, EventArgs.Empty]);
    }

    private static async Task WaitForStatusAsync(ContentPage page, string expected)
    {
        var status = page.FindByName<Label>("CommandStatusLabel");
        // Polls for up to about 5 s, because the handler has returned before its command finishes.
        for (var i = 0; i < 100 && status.Text != expected; i++)
        {
            await Task.Delay(50);
        }

        Assert.Equal(expected, status.Text);
    }
}
