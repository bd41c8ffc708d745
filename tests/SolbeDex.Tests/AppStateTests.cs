/*
 * Checks the static AppState and AppLanguage rules that the settings, history, raw and sleep
 * handling depend on. These include how saved connection settings are normalized into Preferences
 * and which transport follows from them, the 10,000-record history cap, raw capture that follows
 * the raw page, PLU clamping, language fallback, and pausing polling across sleep. Every test
 * changes shared static state, so each one either clears it or restores it in a finally block.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.Maui.Storage;
using SolbeDex.App;
using SolbeDex.Core;
using SolbeDex.ScaleSimulator;
using Xunit;

namespace SolbeDex.Tests;

/// <summary>
/// The rules the settings, history and raw pages rest on.
/// </summary>
public sealed class AppStateTests
{
    [Fact]
    public void SavedSettingsAreNormalizedAndStored()
    {
        try
        {
            // Raw input: a lower-case type, 300 baud, 9 data bits, stop bits "3", and Bluetooth
            // addresses that are lower case, wrapped in text or padded.
            AppState.SaveConnectionSettings("10.0.0.5", 9000, 500, "usb_otg", 300, 9, "even", "3", "crlf", "Scale (aa:bb:cc:dd:ee:ff)", "  no address  ");

            // 300 baud is stored as 1200 and 9 data bits as 8, and the type is upper-cased.
            Assert.Equal(("USB_OTG", 1200, 8), (AppState.ConnectionType, AppState.UsbBaudRate, AppState.UsbDataBits));
            Assert.Equal(("Even", "1", "CRLF"), (AppState.UsbParity, AppState.UsbStopBits, AppState.UsbCommandEnding));
            // The SPP address is pulled out of the parentheses and upper-cased, while the BLE text
            // is only trimmed.
            Assert.Equal(("AA:BB:CC:DD:EE:FF", "no address"), (AppState.BluetoothSppAddress, AppState.BluetoothBleAddress));
            Assert.Equal("USB_OTG", Preferences.Default.Get("connection_type", string.Empty));
            Assert.IsType<AndroidUsbSerialTransport>(AppState.CreateTransport());

            // Negative baud is stored as 0 rather than raised to 1200, and 7 data bits are kept.
            // For the Bluetooth SPP type, the endpoint is the normalized address.
            AppState.SaveConnectionSettings("10.0.0.5", 9000, 500, "BLUETOOTH_SPP", -5, 7, "odd", "2", "none", "aa:bb:cc:dd:ee:ff", "");

            Assert.Equal((0, 7), (AppState.UsbBaudRate, AppState.UsbDataBits));
            Assert.Equal("AA:BB:CC:DD:EE:FF", AppState.ConnectionEndpoint);
            Assert.IsType<BluetoothSppTransport>(AppState.CreateTransport());
        }
        finally
        {
            // An unknown connection type falls back to TCP, which leaves the settings the other
            // tests expect.
            AppState.SaveConnectionSettings("127.0.0.1", 8899, 1000, "unknown", 0, 8, "None", "1", "None", "", "");
        }

        Assert.Equal((AppState.ConnectionTypeTcp, "127.0.0.1"), (AppState.ConnectionType, AppState.ConnectionEndpoint));
        Assert.IsType<ScaleTcpClient>(AppState.CreateTransport());
    }

    [Fact]
    public void HistoryKeepsTheNewestTenThousandRecords()
    {
        AppState.History.Clear();
        // 10,001 records with sequences 0 to 10,000 are added, one more than the cap.
        for (var sequence = 0; sequence <= 10_000; sequence++)
        {
            AppState.AddHistory(Lab3Record.Parse($"1;{sequence};0"));
        }

        Assert.Equal(10_000, AppState.History.Count);
        // The oldest record (sequence 0) was dropped, so the newest 10,000 remain in order.
        Assert.Equal("1", AppState.History[0].SequenceNo);
        AppState.History.Clear();
    }

    [Fact]
    public void RawLinesAreKeptOnlyWhileCaptureIsOn()
    {
        AppState.RawLines.Clear();
        AppState.CaptureRawLines = false;
        AppState.AddRawLine("dropped");
        AppState.CaptureRawLines = true;
        AppState.AddRawLine("kept");
        AppState.CaptureRawLines = false;

        Assert.Equal(["kept"], AppState.RawLines);

        // The raw page captures again each time the operator comes back to it.
        var page = new RawPage();
        // Each handler flips capture before the line is added. "shown" and "again" are kept, and
        // both "dropped" lines arrive while capture is off.
        foreach (var (handler, line) in new[] { ("OnAppearing", "shown"), ("OnDisappearing", "dropped"), ("OnAppearing", "again"), ("OnDisappearing", "dropped") })
        {
            // The handlers are protected, so they are found by reflection. Type.EmptyTypes picks
            // the parameterless overload.
            typeof(RawPage).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)!.Invoke(page, null);
            AppState.AddRawLine(line);
        }

        Assert.Equal(["kept", "shown", "again"], AppState.RawLines);
        AppState.RawLines.Clear();
    }

    [Fact]
    public void LastSelectedPluStaysWithin0To999()
    {
        // 1000 is rejected when saving.
        Assert.Throws<ArgumentOutOfRangeException>(() => AppState.SaveLastSelectedPlu(1000));
        AppState.SaveLastSelectedPlu(42);
        Assert.Equal(42, AppState.LastSelectedPlu);

        // A stored value above the range is clamped to 999 when read, not rejected.
        Preferences.Default.Set("last_selected_plu", 5000);
        Assert.Equal(999, AppState.LastSelectedPlu);
    }

    [Fact]
    public void LanguageCodesAreNormalizedToTheOffered()
    {
        try
        {
            // Underscores become hyphens and the region is dropped, so zh_Hant_HK maps to the
            // offered zh-Hant, and Save returns true.
            Assert.True(AppLanguage.Save("zh_Hant_HK"));
            Assert.Equal("zh-Hant", AppLanguage.SelectedCode);
            // Save returns false for zh-TW while zh-Hant is selected.
            Assert.False(AppLanguage.Save("zh-TW"));
            AppLanguage.Save("fr_CA");
            Assert.Equal("fr", AppLanguage.SelectedCode);
            // zh-CN does not map to an offered code, so the selection falls back to en.
            AppLanguage.Save("zh-CN");
            Assert.Equal("en", AppLanguage.SelectedCode);

            AppLanguage.Save("de-AT");
            // Only the saved language is applied to CurrentUICulture, so de-AT appears as de.
            AppLanguage.ApplySavedCulture();
            Assert.Equal("de", CultureInfo.CurrentUICulture.Name);
        }
        finally
        {
            AppLanguage.Save("en");
            AppLanguage.ApplySavedCulture();
        }
    }

    [Fact]
    public async Task SleepStopsPollingAndResumeRestartsIt()
    {
        using var scale = new SimulatedScale();
        var port = scale.Start(0);
        await using var monitor = new PollingMonitor(AppState.CreateTransport());
        await monitor.ConnectAsync("127.0.0.1", port);
        // Pause and resume act on AppState.ActiveMonitor, so the monitor must be published there
        // first.
        AppState.ActiveMonitor = monitor;
        try
        {
            monitor.StartPolling(50);
            await AppState.PauseForSleepAsync();
            Assert.False(monitor.IsPolling);
            await AppState.ResumeAfterSleepAsync();
            Assert.True(monitor.IsPolling);

            // Resume restarts polling only when polling was running at the pause. Once polling has
            // been stopped by hand, a pause and resume leave it stopped.
            await monitor.StopPollingAsync();
            await AppState.PauseForSleepAsync();
            await AppState.ResumeAfterSleepAsync();
            Assert.False(monitor.IsPolling);
        }
        finally
        {
            AppState.ActiveMonitor = null;
        }
    }
}
