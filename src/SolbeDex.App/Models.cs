using System.Collections.ObjectModel;
using SolbeDex.Core;

namespace SolbeDex.App;

internal static class AppLanguage
{
    private const string PreferenceKey = "app_language";

    public static IList<LanguageOption> Options { get; } =
    [
        new("en", "English"),
        new("zh-Hant", "繁體中文"),
        new("es", "Español"),
        new("de", "Deutsch"),
        new("fr", "Français")
    ];

    /// <summary>
    /// With no saved choice the device UI culture is normalized instead, so a first run follows the
    /// system language where it is supported.
    /// </summary>
    public static string SelectedCode => Normalize(Microsoft.Maui.Storage.Preferences.Default.Get(PreferenceKey, System.Globalization.CultureInfo.CurrentUICulture.Name));

    public static void ApplySavedCulture()
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo(SelectedCode);
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    public static void ApplySavedAndroidLocale()
    {
#if ANDROID
        var locales = AndroidX.Core.OS.LocaleListCompat.ForLanguageTags(SelectedCode);
        if (locales is not null)
        {
            AndroidX.AppCompat.App.AppCompatDelegate.ApplicationLocales = locales;
        }
#else
        throw new PlatformNotSupportedException("Android only.");
#endif
    }

    public static bool Save(string code)
    {
        var normalized = Normalize(code);
        // Compares against the value stored before this call, so the result tells the caller
        // whether a restart is needed to apply the new language.
        var changed = !string.Equals(SelectedCode, normalized, StringComparison.OrdinalIgnoreCase);
        Microsoft.Maui.Storage.Preferences.Default.Set(PreferenceKey, normalized);
        return changed;
    }

    public static bool RestartApp()
    {
#if ANDROID
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        if (activity is null || string.IsNullOrWhiteSpace(activity.PackageName))
        {
            return false;
        }

        var launchIntent = activity.PackageManager?.GetLaunchIntentForPackage(activity.PackageName);
        if (launchIntent?.Component is null)
        {
            return false;
        }

        // Starts a fresh task for the launcher activity and then kills the process, so the saved
        // culture is applied from startup; the return of true is never reached after Exit.
        activity.StartActivity(Android.Content.Intent.MakeRestartActivityTask(launchIntent.Component));
        Java.Lang.JavaSystem.Exit(0);
        return true;
#else
        throw new PlatformNotSupportedException("Android only.");
#endif
    }

    private static string Normalize(string? code)
    {
        if (!string.IsNullOrWhiteSpace(code))
        {
            var exact = Options.FirstOrDefault(option => string.Equals(option.Code, code, StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
            {
                return exact.Code;
            }

            // Traditional Chinese is picked for any "zh" tag naming the Hant script or ending in a
            // TW, HK or MO region, e.g. "zh-TW" or "zh_Hant_HK"; other "zh" tags fall through to
            // the language-only check, which has no plain "zh" option, and end up as "en".
            if (code.StartsWith("zh", StringComparison.OrdinalIgnoreCase) &&
                (code.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                 code.EndsWith("TW", StringComparison.OrdinalIgnoreCase) ||
                 code.EndsWith("HK", StringComparison.OrdinalIgnoreCase) ||
                 code.EndsWith("MO", StringComparison.OrdinalIgnoreCase)))
            {
                return "zh-Hant";
            }

            // Only the part before the first '-' or '_' is compared, so "de-AT" and "fr_CA" map to
            // "de" and "fr".
            var language = code.Split(['-', '_'])[0];
            var languageOnly = Options.FirstOrDefault(option => option.Code.Equals(language, StringComparison.OrdinalIgnoreCase));
            if (languageOnly is not null)
            {
                return languageOnly.Code;
            }
        }

        // Null, blank and unsupported codes all end as English, so SelectedCode always returns one
        // of the Options codes.
        return "en";
    }
}

internal sealed record LanguageOption(string Code, string DisplayName)
{
    public override string ToString() => DisplayName;
}

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();

        Routing.RegisterRoute("SettingsPage", typeof(SettingsPage));
        Routing.RegisterRoute("DetailsPage", typeof(DetailsPage));
        Routing.RegisterRoute("ProductionSettingsPage", typeof(ProductionSettingsPage));
        Routing.RegisterRoute("AlibiReportPage", typeof(AlibiReportPage));
        Routing.RegisterRoute("HistoryPage", typeof(HistoryPage));
        Routing.RegisterRoute("RawPage", typeof(RawPage));
    }
}

public static class AppState
{
    private const int MaximumHistoryRecords = 10_000;
    private const int MaximumRawLines = 10_000;
    private const string HostPreferenceKey = "scale_host";
    private const string PortPreferenceKey = "scale_port";
    private const string IntervalPreferenceKey = "polling_interval_ms";
    private const string ConnectionTypePreferenceKey = "connection_type";
    private const string UsbBaudRatePreferenceKey = "usb_baud_rate";
    private const string UsbDataBitsPreferenceKey = "usb_data_bits";
    private const string UsbParityPreferenceKey = "usb_parity";
    private const string UsbStopBitsPreferenceKey = "usb_stop_bits";
    private const string UsbCommandEndingPreferenceKey = "usb_command_ending";
    private const string BluetoothSppAddressPreferenceKey = "bluetooth_spp_address";
    private const string BluetoothBleAddressPreferenceKey = "bluetooth_ble_address";
    private const string LastSelectedPluPreferenceKey = "last_selected_plu";
    private const string DefaultHost = "192.168.1.100";
    private const int DefaultPort = 8899;
    private const int DefaultIntervalMs = 1000;

    public const string ConnectionTypeTcp = "TCP";
    public const string ConnectionTypeUsbOtg = "USB_OTG";
    public const string ConnectionTypeBluetoothSpp = "BLUETOOTH_SPP";
    public const string ConnectionTypeBluetoothBle = "BLUETOOTH_BLE";

    public const string UsbParityNone = "None";
    public const string UsbParityEven = "Even";
    public const string UsbParityOdd = "Odd";

    public const string UsbStopBitsOne = "1";
    public const string UsbStopBitsTwo = "2";

    public const string UsbCommandEndingNone = "None";
    public const string UsbCommandEndingCr = "CR";
    public const string UsbCommandEndingLf = "LF";
    public const string UsbCommandEndingCrLf = "CRLF";

    /// <summary>
    /// A baud rate of 0 is the stored "not set" value that is passed on to the USB transport.
    /// </summary>
    private const int DefaultUsbBaudRate = 0;
    private const int DefaultUsbDataBits = 8;

    private static bool _resumePollingAfterSleep;

    public static ObservableCollection<Lab3Record> History { get; } = [];
    public static ObservableCollection<string> RawLines { get; } = [];
    public static PollingMonitor? ActiveMonitor { get; set; }
    public static bool CaptureRawLines { get; set; }
    public static string Host { get; private set; } = Microsoft.Maui.Storage.Preferences.Default.Get(HostPreferenceKey, DefaultHost);
    public static int Port { get; private set; } = Microsoft.Maui.Storage.Preferences.Default.Get(PortPreferenceKey, DefaultPort);
    public static int IntervalMs { get; private set; } = Microsoft.Maui.Storage.Preferences.Default.Get(IntervalPreferenceKey, DefaultIntervalMs);
    public static string ConnectionType { get; private set; } = Microsoft.Maui.Storage.Preferences.Default.Get(ConnectionTypePreferenceKey, ConnectionTypeTcp);
    public static int UsbBaudRate { get; private set; } = Microsoft.Maui.Storage.Preferences.Default.Get(UsbBaudRatePreferenceKey, DefaultUsbBaudRate);
    public static int UsbDataBits { get; private set; } = Microsoft.Maui.Storage.Preferences.Default.Get(UsbDataBitsPreferenceKey, DefaultUsbDataBits);
    public static string UsbParity { get; private set; } = Microsoft.Maui.Storage.Preferences.Default.Get(UsbParityPreferenceKey, UsbParityNone);
    public static string UsbStopBits { get; private set; } = Microsoft.Maui.Storage.Preferences.Default.Get(UsbStopBitsPreferenceKey, UsbStopBitsOne);
    public static string UsbCommandEnding { get; private set; } = Microsoft.Maui.Storage.Preferences.Default.Get(UsbCommandEndingPreferenceKey, UsbCommandEndingNone);
    public static string BluetoothSppAddress { get; private set; } = Microsoft.Maui.Storage.Preferences.Default.Get(BluetoothSppAddressPreferenceKey, string.Empty);
    public static string BluetoothBleAddress { get; private set; } = Microsoft.Maui.Storage.Preferences.Default.Get(BluetoothBleAddressPreferenceKey, string.Empty);

    /// <summary>
    /// The stored number is clamped to 0..999, the range SaveLastSelectedPlu enforces; the default
    /// is 1.
    /// </summary>
    public static int LastSelectedPlu => Math.Clamp(
        Microsoft.Maui.Storage.Preferences.Default.Get(LastSelectedPluPreferenceKey, 1),
        0,
        999);

    public static IScaleTransport CreateTransport() =>
        ConnectionType switch
        {
            ConnectionTypeUsbOtg => new AndroidUsbSerialTransport(UsbBaudRate, UsbDataBits, UsbParity, UsbStopBits, UsbCommandEnding),
            ConnectionTypeBluetoothSpp => new BluetoothSppTransport(UsbCommandEnding),
            ConnectionTypeBluetoothBle => new BluetoothBleTransport(UsbCommandEnding),
            _ => new ScaleTcpClient()
        };

    public static string ConnectionEndpoint =>
        ConnectionType switch
        {
            ConnectionTypeBluetoothSpp => NormalizeBluetoothAddress(BluetoothSppAddress),
            ConnectionTypeBluetoothBle => NormalizeBluetoothAddress(BluetoothBleAddress),
            _ => Host
        };

    /// <summary>
    /// Host, port and interval are left out, so two settings that differ only in those give the
    /// same signature; any new transport setting has to be added here for callers comparing
    /// signatures to notice it.
    /// </summary>
    public static string TransportSignature =>
        $"{ConnectionType}|{UsbBaudRate}|{UsbDataBits}|{UsbParity}|{UsbStopBits}|{UsbCommandEnding}|{BluetoothSppAddress}|{BluetoothBleAddress}";

    public static void SaveConnectionSettings(
        string host,
        int port,
        int intervalMs,
        string connectionType,
        int usbBaudRate,
        int usbDataBits,
        string usbParity,
        string usbStopBits,
        string usbCommandEnding,
        string bluetoothSppAddress,
        string bluetoothBleAddress)
    {
        Host = host;
        Port = port;
        IntervalMs = intervalMs;
        ConnectionType = NormalizeOption(connectionType, ConnectionTypeTcp, ConnectionTypeUsbOtg, ConnectionTypeBluetoothSpp, ConnectionTypeBluetoothBle);
        // Zero or below is kept as 0, the default; any positive rate under 1200 is raised to 1200,
        // so 300 becomes 1200 while 9600 stays 9600.
        UsbBaudRate = usbBaudRate <= 0 ? 0 : Math.Max(1_200, usbBaudRate);
        // Only 7 or 8 data bits are kept; anything else falls back to 8.
        UsbDataBits = usbDataBits is >= 7 and <= 8 ? usbDataBits : DefaultUsbDataBits;
        UsbParity = NormalizeOption(usbParity, UsbParityNone, UsbParityEven, UsbParityOdd);
        UsbStopBits = NormalizeOption(usbStopBits, UsbStopBitsOne, UsbStopBitsTwo);
        UsbCommandEnding = NormalizeOption(usbCommandEnding, UsbCommandEndingNone, UsbCommandEndingCr, UsbCommandEndingLf, UsbCommandEndingCrLf);
        BluetoothSppAddress = NormalizeBluetoothAddress(bluetoothSppAddress);
        BluetoothBleAddress = NormalizeBluetoothAddress(bluetoothBleAddress);

        Microsoft.Maui.Storage.Preferences.Default.Set(HostPreferenceKey, Host);
        Microsoft.Maui.Storage.Preferences.Default.Set(PortPreferenceKey, Port);
        Microsoft.Maui.Storage.Preferences.Default.Set(IntervalPreferenceKey, IntervalMs);
        Microsoft.Maui.Storage.Preferences.Default.Set(ConnectionTypePreferenceKey, ConnectionType);
        Microsoft.Maui.Storage.Preferences.Default.Set(UsbBaudRatePreferenceKey, UsbBaudRate);
        Microsoft.Maui.Storage.Preferences.Default.Set(UsbDataBitsPreferenceKey, UsbDataBits);
        Microsoft.Maui.Storage.Preferences.Default.Set(UsbParityPreferenceKey, UsbParity);
        Microsoft.Maui.Storage.Preferences.Default.Set(UsbStopBitsPreferenceKey, UsbStopBits);
        Microsoft.Maui.Storage.Preferences.Default.Set(UsbCommandEndingPreferenceKey, UsbCommandEnding);
        Microsoft.Maui.Storage.Preferences.Default.Set(BluetoothSppAddressPreferenceKey, BluetoothSppAddress);
        Microsoft.Maui.Storage.Preferences.Default.Set(BluetoothBleAddressPreferenceKey, BluetoothBleAddress);
    }

    /// <summary>
    /// Matching ignores case but returns the canonical constant, so "usb_otg" is stored as
    /// "USB_OTG"; null or unknown input falls back to the first allowed value, which callers list
    /// as the default.
    /// </summary>
    private static string NormalizeOption(string? value, params string[] allowedValues) =>
        allowedValues.FirstOrDefault(allowed => string.Equals(allowed, value, StringComparison.OrdinalIgnoreCase))
        ?? allowedValues[0];

    public static string NormalizeBluetoothAddress(string value)
    {
        var trimmed = value.Trim();
        // Accepts a colon-separated MAC anywhere in the text, so a picker label such as "Scale
        // (AA:bb:CC:dd:EE:ff)" is stored as "AA:BB:CC:DD:EE:FF"; anything without such a match is
        // kept as the trimmed input. A null value throws here.
        var match = System.Text.RegularExpressions.Regex.Match(trimmed, @"(?i)\b[0-9A-F]{2}(?::[0-9A-F]{2}){5}\b");
        return match.Success ? match.Value.ToUpperInvariant() : trimmed;
    }

    public static void AddHistory(Lab3Record record)
    {
        History.Add(record);
        // Oldest entries are dropped from the front once the cap is passed, keeping at most
        // 10,000; each removal raises a change notification.
        while (History.Count > MaximumHistoryRecords)
        {
            History.RemoveAt(0);
        }
    }

    public static void AddRawLine(string raw)
    {
        // Raw lines are thrown away while capture is off, not buffered for later.
        if (!CaptureRawLines)
        {
            return;
        }

        RawLines.Add(raw);
        while (RawLines.Count > MaximumRawLines)
        {
            RawLines.RemoveAt(0);
        }
    }

    public static void SaveLastSelectedPlu(int pluNo)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pluNo, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(pluNo, 999);

        Microsoft.Maui.Storage.Preferences.Default.Set(LastSelectedPluPreferenceKey, pluNo);
    }

    public static async Task PauseForSleepAsync()
    {
        var monitor = ActiveMonitor;
        if (monitor is null)
        {
            _resumePollingAfterSleep = false;
            return;
        }

        // Remembers whether polling was running so that resume restarts it only in that case; with
        // no monitor the flag is cleared, so a later resume does nothing.
        _resumePollingAfterSleep = monitor.IsPolling;
        if (_resumePollingAfterSleep)
        {
            await monitor.StopPollingAsync();
        }
    }

    public static async Task ResumeAfterSleepAsync()
    {
        var monitor = ActiveMonitor;
        if (monitor is null || !_resumePollingAfterSleep)
        {
            return;
        }

        // Cleared before reconnecting, so a failed connect is not retried on the next resume;
        // connect and polling errors are swallowed and polling simply stays stopped.
        _resumePollingAfterSleep = false;
        try
        {
            if (!monitor.IsConnected)
            {
                // Reconnects with the endpoint chosen by the current connection type, so settings
                // saved while asleep take effect here.
                await monitor.ConnectAsync(ConnectionEndpoint, Port);
            }

            monitor.StartPolling(IntervalMs);
        }
        catch
        {
        }
    }
}

internal static class AppUpdateService
{
    private const string VersionInfoUrl = "https://updates.example/files/scalemobile-version.json";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    public static async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The token source and HttpClient both use the 3-second limit; the caller's token is
            // linked in, so either one cancels the request.
            using var timeoutCts = new CancellationTokenSource(Timeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            using var client = new HttpClient { Timeout = Timeout };

            // The tick count query parameter makes each URL unique so a cached copy of the version
            // file is not returned.
            var requestUrl = $"{VersionInfoUrl}?t={DateTimeOffset.UtcNow.Ticks}";
            var payload = await client.GetStringAsync(requestUrl, linkedCts.Token).ConfigureAwait(false);
            var update = System.Text.Json.JsonSerializer.Deserialize<UpdateInfo>(payload, new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A missing file or a version code not above the installed build counts as up to date;
            // a build string that is not an integer reads as 0, so any published code above 0
            // looks newer.
            if (update is null || update.VersionCode <= CurrentVersionCode)
            {
                return UpdateCheckResult.UpToDate();
            }

            // A newer version lacking a name or download link is reported as a failure rather than
            // offered.
            if (string.IsNullOrWhiteSpace(update.VersionName) || string.IsNullOrWhiteSpace(update.ApkUrl))
            {
                return UpdateCheckResult.Failed();
            }

            return UpdateCheckResult.Available(update);
        }
        catch
        {
            return UpdateCheckResult.Failed();
        }
    }

    public static async Task ShowUpdateDialogAsync(Microsoft.Maui.Controls.Page page, UpdateInfo update)
    {
        var shouldDownload = await page.DisplayAlertAsync(
            string.Format(Resources.Strings.AppStrings.NewVersionAvailable, update.VersionName),
            update.Notes ?? string.Empty,
            Resources.Strings.AppStrings.Download,
            Resources.Strings.AppStrings.Later);

        if (!shouldDownload)
        {
            return;
        }

        // Only an absolute URI is opened; otherwise the Download choice silently does nothing.
        if (Uri.TryCreate(update.ApkUrl, UriKind.Absolute, out var uri))
        {
            await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(uri);
        }
    }

    private static int CurrentVersionCode
    {
        get
        {
            return int.TryParse(Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString, out var versionCode)
                ? versionCode
                : 0;
        }
    }
}

internal sealed record UpdateInfo(int VersionCode, string VersionName, string ApkUrl, string Notes);

internal sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateInfo? Update)
{
    public static UpdateCheckResult Available(UpdateInfo update) => new(UpdateCheckStatus.UpdateAvailable, update);
    public static UpdateCheckResult UpToDate() => new(UpdateCheckStatus.UpToDate, null);
    public static UpdateCheckResult Failed() => new(UpdateCheckStatus.Failed, null);
}

internal enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    Failed
}
