/*
 * Drives the main scale screen. It connects through a PollingMonitor, shows each received record
 * as a colored weight reading with info lines, and sends remote key commands to the scale. The
 * monitor is rebuilt whenever the transport signature in AppState differs from the one it was
 * built with. Its events are posted to the main thread before they touch any control. Busy flags
 * make connect, disconnect and key taps ignore repeats while one is running. Size changes sort the
 * screen into compact landscape, phone portrait or default, and each change also refits the weight
 * font by stepping down from 56 to 18.
 */
using SolbeDex.Core;
using SolbeDex.App.Resources.Strings;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace SolbeDex.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// These are the bounds of the font search in FitWeightFontToAvailableWidth, which tries each
    /// whole size from 56 down to 18, so at most 39 attempts.
    /// </summary>
    private const double MaximumWeightFontSize = 56;
    private const double MinimumWeightFontSize = 18;
    /// <summary>
    /// Maps a button's CommandParameter to the command string sent as-is to the scale. The lookup
    /// ignores case, so "zero" finds the Zero entry, and names missing from the table are dropped
    /// by OnRemoteKeyClicked.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RemoteKeyCommands = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Zero"] = "*KBZ#",
        ["Tare"] = "*KBT#",
        ["Print"] = "*KBE#"
    };

    /// <summary>
    /// This field is replaced rather than changed when settings change, and each new instance is
    /// registered again as AppState.ActiveMonitor.
    /// </summary>
    private PollingMonitor _monitor;
    /// <summary>
    /// Holds the transport signature captured when _monitor was built, and it is compared with the
    /// current AppState value before each connect.
    /// </summary>
    private string _monitorTransportSignature = string.Empty;
    /// <summary>
    /// When the disconnected display is drawn, this error text takes precedence over the target
    /// description. A received record or a new connect attempt clears it.
    /// </summary>
    private string _lastConnectionError = null;
    /// <summary>
    /// Caches the text and available size of the last font fit. A later unforced fit is skipped
    /// when the text is the same and both dimensions moved by less than one unit.
    /// </summary>
    private string _lastWeightFitKey = string.Empty;
    private double _lastWeightFitWidth;
    private double _lastWeightFitHeight;
    /// <summary>
    /// Stays true for the whole connect or disconnect sequence. While it is set, taps on the
    /// connection button are ignored and a finished key send leaves the keys disabled.
    /// </summary>
    private bool _connectionActionBusy;
    private bool _remoteKeyActionBusy;
    private bool _startupUpdateCheckStarted;
    /// <summary>
    /// Stays null until the first layout pass with a positive size, so that first pass always
    /// applies the layout, because null never equals a bool.
    /// </summary>
    private bool? _compactLandscape;
    private bool? _phonePortrait;

    public MainPage()
    {
        InitializeComponent();

        // The monitor is built in the constructor, so OnAppearing can already read its state.
        _monitor = CreateMonitorForCurrentSettings();
        AttachMonitorEvents(_monitor);
        // The keys stay off until PollingStarted fires and SetAutoReadUiState enables them.
        SetRemoteKeysEnabled(false);

        // The weight label refits when its size changes, through the guard that skips the change a
        // refit itself causes. The page-level handler also reclassifies the layout.
        WeightLabel.SizeChanged += (_, _) => FitWeightFontToAvailableWidth();
        SizeChanged += (_, _) => ApplyResponsiveLayout();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // The placeholder is drawn only when the monitor is idle, so coming back from another page
        // while polling keeps the live reading.
        if (!_monitor.IsConnected && !_monitor.IsPolling)
        {
            ShowDisconnectedDisplay();
        }

        StartUpdateCheckOnce();
    }

    /// <summary>
    /// Starts the update check at most once per page instance, however many times the page appears.
    /// </summary>
    private void StartUpdateCheckOnce()
    {
        if (_startupUpdateCheckStarted)
        {
            return;
        }

        _startupUpdateCheckStarted = true;
        // The task is discarded, so OnAppearing returns without waiting for the check.
        _ = CheckForUpdateAtStartupAsync();
    }

    private async Task CheckForUpdateAtStartupAsync()
    {
        var result = await AppUpdateService.CheckAsync();
        // A null result, any status other than UpdateAvailable, or a missing update ends the check
        // without showing anything.
        if (result?.Status != UpdateCheckStatus.UpdateAvailable || result.Update is null)
        {
            return;
        }

        // The awaited check may resume off the UI thread, so the dialog is shown through the main
        // thread.
        await MainThread.InvokeOnMainThreadAsync(() => AppUpdateService.ShowUpdateDialogAsync(this, result.Update));
    }

    private PollingMonitor CreateMonitorForCurrentSettings()
    {
        // The signature is taken at the same moment the transport is created, so it describes
        // exactly this monitor.
        _monitorTransportSignature = AppState.TransportSignature;
        return new PollingMonitor(AppState.CreateTransport());
    }

    private void AttachMonitorEvents(PollingMonitor monitor)
    {
        AppState.ActiveMonitor = monitor;

        // Each handler posts its work to the main thread, because the work updates labels, buttons
        // or AppState.
        monitor.RecordReceived += (_, record) => MainThread.BeginInvokeOnMainThread(() => ShowRecord(record));
        monitor.RawReceived += (_, raw) => MainThread.BeginInvokeOnMainThread(() => AppState.AddRawLine(raw));
        monitor.StatusChanged += (_, status) => MainThread.BeginInvokeOnMainThread(() => ShowStatus(status));
        monitor.PollingStarted += (_, _) =>
        {
            MainThread.BeginInvokeOnMainThread(SetAutoReadUiState);
        };
        monitor.PollingStopped += (_, _) =>
        {
            MainThread.BeginInvokeOnMainThread(ResetAutoReadUiState);
        };
    }

    /// <summary>
    /// When the signatures match, the current monitor and its subscriptions are kept. Otherwise the
    /// old monitor is disposed before a new one is built and attached.
    /// </summary>
    private async Task EnsureMonitorMatchesSettingsAsync()
    {
        if (_monitorTransportSignature == AppState.TransportSignature)
        {
            return;
        }

        await _monitor.DisposeAsync();
        _monitor = CreateMonitorForCurrentSettings();
        AttachMonitorEvents(_monitor);
    }

    private async void OnConnectionButtonClicked(object sender, EventArgs e)
    {
        if (_connectionActionBusy)
        {
            return;
        }

        // Polling without a live connection still counts as active, so the tap disconnects instead
        // of opening a second connection.
        if (_monitor.IsConnected || _monitor.IsPolling)
        {
            await DisconnectFromScaleAsync();
            return;
        }

        await ConnectAndStartMonitoringAsync();
    }

    private async void OnSettingsClicked(object sender, EventArgs e)
    {
        // Shell navigates by route name, so these strings must match the registered routes.
        await Shell.Current.GoToAsync("SettingsPage");
    }

    private async void OnDetailsClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("DetailsPage");
    }

    private async void OnProductionSettingsClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("ProductionSettingsPage");
    }

    private async void OnReportClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("AlibiReportPage");
    }

    private async void OnRemoteKeyClicked(object sender, EventArgs e)
    {
        // Senders that are not Buttons are ignored, because the key name is read from the button's
        // CommandParameter.
        if (_remoteKeyActionBusy || sender is not Button button)
        {
            return;
        }

        var keyName = button.CommandParameter?.ToString();
        if (string.IsNullOrWhiteSpace(keyName) ||
            !RemoteKeyCommands.TryGetValue(keyName, out var command))
        {
            return;
        }

        // This check runs before the keys are disabled, so the alert path leaves the key state as
        // it was.
        if (!_monitor.IsConnected)
        {
            await DisplayAlertAsync(AppStrings.NotConnected, AppStrings.PleaseConnectFirst, AppStrings.Ok);
            return;
        }

        try
        {
            _remoteKeyActionBusy = true;
            // The keys are disabled while the send runs, so a second key cannot start before the
            // first finishes.
            SetRemoteKeysEnabled(false);
            await _monitor.SendRemoteKeyAsync(command);
            SetTextIfChanged(LastResponseLabel, DisplayRemoteKeyName(keyName) + " sent");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(DisplayRemoteKeyName(keyName) + " " + AppStrings.Error, ex.Message, AppStrings.Ok);
        }
        finally
        {
            _remoteKeyActionBusy = false;
            // The keys come back only if the scale is still connected and no connect or disconnect
            // is running. A connection lost during the send leaves them off.
            SetRemoteKeysEnabled(_monitor.IsConnected && !_connectionActionBusy);
        }
    }

    private async Task ConnectAndStartMonitoringAsync()
    {
        try
        {
            _connectionActionBusy = true;
            ConnectionButton.IsEnabled = false;
            ConnectionButton.Text = AppStrings.Connecting;
            _lastConnectionError = null;
            // The raw English status goes through ShowStatus, which maps it to
            // AppStrings.Connecting for display.
            ShowStatus("Connecting...");

            // If the settings changed since the last connect, the monitor is rebuilt here first,
            // so the new transport is used.
            await EnsureMonitorMatchesSettingsAsync();
            await _monitor.ConnectAsync(AppState.ConnectionEndpoint, AppState.Port, 5000);
            // On success the button stays disabled here. PollingStarted later runs
            // SetAutoReadUiState, which enables it as Disconnect.
            _monitor.StartPolling(AppState.IntervalMs, readTimeoutMs: 2000);
        }
        catch (Exception ex)
        {
            // On failure the alert is shown first, and after it is dismissed the reading shows the
            // error and the button returns to Connect.
            await DisplayAlertAsync(AppStrings.ConnectionError, ex.Message, AppStrings.Ok);
            ShowUnavailableDisplay(AppStrings.Error, ex.Message);
            ConnectionButton.Text = AppStrings.Connect;
            ConnectionButton.IsEnabled = true;
        }
        finally
        {
            _connectionActionBusy = false;
        }
    }

    private async Task DisconnectFromScaleAsync()
    {
        try
        {
            _connectionActionBusy = true;
            ConnectionButton.IsEnabled = false;
            ConnectionButton.Text = AppStrings.Disconnecting;

            // WaitAsync stops waiting after 3 seconds, but the disconnect itself may keep running.
            // A timeout is swallowed without any alert.
            await _monitor.DisconnectAsync().WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (TimeoutException)
        {
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppStrings.DisconnectError, ex.Message, AppStrings.Ok);
        }
        finally
        {
            _connectionActionBusy = false;
            // This runs on every path, including timeout and error, so the UI returns to Connect.
            // If PollingStopped calls it again later, it just sets the same values.
            ResetAutoReadUiState();
        }
    }

    private void SetAutoReadUiState()
    {
        // The screen is kept awake only while polling is running.
        SetKeepScreenOn(true);
        ConnectionButton.Text = AppStrings.Disconnect;
        ConnectionButton.IsEnabled = true;
        SetRemoteKeysEnabled(true);
    }

    private void ResetAutoReadUiState()
    {
        SetKeepScreenOn(false);
        ConnectionButton.Text = AppStrings.Connect;
        ConnectionButton.IsEnabled = true;
        SetRemoteKeysEnabled(false);
        ShowDisconnectedDisplay();
    }

    private void SetRemoteKeysEnabled(bool enabled)
    {
        // The grid and every key button are set together.
        RemoteKeyGrid.IsEnabled = enabled;
        ZeroButton.IsEnabled = enabled;
        TareButton.IsEnabled = enabled;
        PrintButton.IsEnabled = enabled;
    }

    private static void SetKeepScreenOn(bool keepScreenOn)
    {
        try
        {
            DeviceDisplay.Current.KeepScreenOn = keepScreenOn;
        }
        catch
        {
            // DeviceDisplay can be unavailable in some host or test contexts.
        }
    }

    private void ShowRecord(Lab3Record record)
    {
        // Each record clears the stored error, adds itself to the history and redraws every line
        // of the reading.
        _lastConnectionError = null;
        AppState.AddHistory(record);

        // The last-response line is hidden in compact landscape and phone portrait while records
        // arrive.
        LastResponseLabel.IsVisible = _compactLandscape != true && _phonePortrait != true;

        var overload = IsOverload(record);
        // An overload takes precedence over the value and drops the unit, and a blank value shows
        // "---". For example, value "12.50" with unit "kg" gives "12.50 kg", while an overload
        // gives "Over".
        var weightText = overload ? "Over" : string.IsNullOrWhiteSpace(record.PrimaryValue) ? "---" : record.PrimaryValue;
        SetTextIfChanged(WeightLabel, overload || string.IsNullOrWhiteSpace(record.PrimaryUnit) ? weightText : weightText + " " + record.PrimaryUnit);
        SetTextIfChanged(ModeMachineLabel, string.Format(AppStrings.ModeStatusLine, Dash(record.ModeName), Dash(record.Status)));
        SetTextIfChanged(SourceInfoLabel, string.Format(AppStrings.OperatorMachineGroupLine, Dash(record.OperatorCode), Dash(record.Machine), Dash(record.Group)));
        SetTextIfChanged(PluInfoLabel, string.Format(AppStrings.CustomerProductLine, Dash(record.CustomerCode), Dash(record.ProductCode)));
        SetTextIfChanged(LimitInfoLabel, string.Format(AppStrings.LimitInfoLine, Dash(record.LowLimit), Dash(record.HighLimit)));
        // A record with no primary value shows the diagnostic summary instead of its receive time,
        // so lines that could not be read still show on screen.
        SetTextIfChanged(LastResponseLabel, string.IsNullOrWhiteSpace(record.PrimaryValue)
            ? BuildDiagnosticSummary(record)
            : string.Format(AppStrings.LastResponse, record.PcReceivedAt.ToString("HH:mm:ss.fff")));

        // An overload uses the same color as "Above". CheckResult is matched exactly and with
        // case, and any other value, including null, takes the last color.
        Color weightColor;
        if (overload)
        {
            weightColor = Color.FromArgb("#D00000");
        }
        else
        {
            weightColor = record.CheckResult switch
            {
                "Below" => Color.FromArgb("#D89200"),
                "Accept" => Color.FromArgb("#008000"),
                "Above" => Color.FromArgb("#D00000"),
                _ => Color.FromArgb("#005FB8")
            };
        }

        SetTextColorIfChanged(WeightLabel, weightColor);
        // This fit is not forced, so a steady reading with unchanged text and size does no
        // measuring.
        FitWeightFontToAvailableWidth();
    }

    private void ShowDisconnectedDisplay()
    {
        // The last error takes precedence over the target description, so a failure stays visible
        // after the disconnect.
        ShowUnavailableDisplay(AppStrings.Disconnected, _lastConnectionError ?? BuildDisconnectedDetail());
    }

    private void ShowUnavailableDisplay(string status, string lastResponse)
    {
        // Here only compact landscape hides the line, so in phone portrait the placeholder detail
        // is shown.
        LastResponseLabel.IsVisible = _compactLandscape != true;

        SetTextIfChanged(WeightLabel, "-------");
        SetTextIfChanged(ModeMachineLabel, string.Format(AppStrings.ModeStatusLine, "---", status));
        SetTextIfChanged(SourceInfoLabel, AppStrings.OperatorMachineGroupLineDefault);
        SetTextIfChanged(PluInfoLabel, AppStrings.CustomerProductLineDefault);
        SetTextIfChanged(LimitInfoLabel, AppStrings.LimitInfoLineDefault);
        SetTextIfChanged(LastResponseLabel, lastResponse);
        SetTextColorIfChanged(WeightLabel, Colors.Gray);
        // The fit is forced, so the font is computed again even when the text and size match the
        // cached fit.
        FitWeightFontToAvailableWidth(force: true);
    }

    private static string BuildDisconnectedDetail()
    {
        // The comparison is exact and case-sensitive. Any other connection type gets the
        // blank-response text.
        if (AppState.ConnectionType == "TCP")
        {
            return string.Format(AppStrings.TargetTcpLine, AppState.Host, AppState.Port);
        }

        return AppStrings.LastResponseBlank;
    }

    private void ShowStatus(string status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return;
        }

        // Any status that starts with "Error:" or contains "No bytes", "timeout" or "USB", in any
        // case, is an error. For example, "Read timeout" matches "timeout". Because this test runs
        // first, "Error: Disconnected" is treated as an error.
        if (status.StartsWith("Error:", StringComparison.OrdinalIgnoreCase) ||
            status.Contains("No bytes", StringComparison.OrdinalIgnoreCase) ||
            status.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
            status.Contains("USB", StringComparison.OrdinalIgnoreCase))
        {
            _lastConnectionError = status;
            ShowUnavailableDisplay(AppStrings.Error, status);
            return;
        }

        if (status.Equals("Reconnecting...", StringComparison.OrdinalIgnoreCase))
        {
            // Reconnecting clears the reading but keeps _lastConnectionError, so the earlier error
            // comes back once the screen is disconnected.
            ShowUnavailableDisplay(AppStrings.Reconnecting, AppStrings.LastResponseBlank);
            return;
        }

        if (status.Equals("Disconnected", StringComparison.OrdinalIgnoreCase))
        {
            // Only the mode line and the last-response line change here; the weight and info lines
            // keep what they showed.
            SetTextIfChanged(ModeMachineLabel, string.Format(AppStrings.ModeStatusLine, "---", AppStrings.Disconnected));
            SetTextIfChanged(LastResponseLabel, _lastConnectionError ?? AppStrings.LastResponseBlank);
            return;
        }

        // Any other status goes to the last-response line, with the three known states translated
        // first.
        SetTextIfChanged(LastResponseLabel, LocalizeStatusForDisplay(status));
    }

    private void FitWeightFontToAvailableWidth(bool force = false)
    {
        // There is nothing to fit before layout gives the label a width or while its text is
        // empty.
        if (WeightLabel.Width <= 0 || string.IsNullOrWhiteSpace(WeightLabel.Text))
        {
            return;
        }

        // The width loses 8 units with a floor of 40, and the height loses 4 with a floor of 24.
        // An unknown height becomes infinity, so only the width limits the fit. For example, 300
        // by 70 gives 292 by 66.
        var availableWidth = Math.Max(40, WeightLabel.Width - 8);
        var availableHeight = WeightLabel.Height > 0 ? Math.Max(24, WeightLabel.Height - 4) : double.PositiveInfinity;
        var text = WeightLabel.Text;
        if (!force && text == _lastWeightFitKey && Math.Abs(availableWidth - _lastWeightFitWidth) < 1 && Math.Abs(availableHeight - _lastWeightFitHeight) < 1)
        {
            return;
        }

        // The cache is updated before any font change, so a SizeChanged raised during the loop
        // finds a matching key.
        _lastWeightFitKey = text;
        _lastWeightFitWidth = availableWidth;
        _lastWeightFitHeight = availableHeight;

        try
        {
            // The search goes from the largest size down and keeps the first one that fits. For
            // example, if sizes 56 to 51 overflow and 50 fits, the loop stops after seven
            // measurements.
            for (var size = MaximumWeightFontSize; size >= MinimumWeightFontSize; size -= 1)
            {
                WeightLabel.FontSize = size;
                var measured = WeightLabel.Measure(double.PositiveInfinity, double.PositiveInfinity);
                if (measured.Width <= availableWidth && measured.Height <= availableHeight)
                {
                    return;
                }
            }
        }
        catch
        {
            // If measuring throws, a width estimate per character is used instead, checked against
            // the width only.
            for (var size = MaximumWeightFontSize; size >= MinimumWeightFontSize; size -= 1)
            {
                if (EstimateWeightTextWidth(WeightLabel.Text, size) <= availableWidth)
                {
                    WeightLabel.FontSize = size;
                    return;
                }
            }
        }

        // When no size fits, the smallest size is used even though the text may still overflow.
        WeightLabel.FontSize = MinimumWeightFontSize;
    }

    private void ApplyResponsiveLayout()
    {
        if (Width <= 0 || Height <= 0)
        {
            return;
        }

        // Compact landscape is wider than tall with a height under 430. Phone portrait is at least
        // as tall as wide with a width under 600. For example, 800×400 is compact landscape,
        // 390×844 is phone portrait, and 1024×768 is neither.
        var compactLandscape = Width > Height && Height < 430;
        var phonePortrait = Height >= Width && Width < 600;
        // When the class is unchanged, only the font is refit, and the layout properties are not
        // set again on every resize.
        if (_compactLandscape == compactLandscape && _phonePortrait == phonePortrait)
        {
            FitWeightFontToAvailableWidth(force: true);
            return;
        }

        _compactLandscape = compactLandscape;
        _phonePortrait = phonePortrait;

        // Each value below is picked in the order compact landscape, phone portrait, default.
        RootGrid.Padding = compactLandscape ? new Thickness(10, 6) : phonePortrait ? new Thickness(14, 12) : new Thickness(16);
        RootGrid.RowSpacing = compactLandscape ? 6 : phonePortrait ? 12 : 14;
        ReadingGrid.RowSpacing = compactLandscape ? 4 : phonePortrait ? 10 : 8;

        // Phone portrait moves the four header buttons under the title, into a 2×2 grid of equal
        // columns. Otherwise they sit in one row of four auto-sized columns at the end of row 0.
        if (phonePortrait)
        {
            Grid.SetRow(HeaderActionLayout, 1);
            Grid.SetColumn(HeaderActionLayout, 0);
            Grid.SetColumnSpan(HeaderActionLayout, 2);
            HeaderActionLayout.HorizontalOptions = LayoutOptions.Fill;
            // The definitions are cleared before new ones are added, so switching back and forth
            // does not pile up columns or rows.
            HeaderActionLayout.ColumnDefinitions.Clear();
            HeaderActionLayout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            HeaderActionLayout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            HeaderActionLayout.RowDefinitions.Clear();
            HeaderActionLayout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            HeaderActionLayout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Grid.SetRow(DetailsButton, 0);
            Grid.SetColumn(DetailsButton, 0);
            Grid.SetRow(ProductionSettingsButton, 0);
            Grid.SetColumn(ProductionSettingsButton, 1);
            Grid.SetRow(ReportButton, 1);
            Grid.SetColumn(ReportButton, 0);
            Grid.SetRow(SettingsButton, 1);
            Grid.SetColumn(SettingsButton, 1);
        }
        else
        {
            Grid.SetRow(HeaderActionLayout, 0);
            Grid.SetColumn(HeaderActionLayout, 1);
            Grid.SetColumnSpan(HeaderActionLayout, 1);
            HeaderActionLayout.HorizontalOptions = LayoutOptions.End;
            HeaderActionLayout.ColumnDefinitions.Clear();
            for (var i = 0; i < 4; i++)
            {
                HeaderActionLayout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            }
            HeaderActionLayout.RowDefinitions.Clear();
            HeaderActionLayout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Grid.SetRow(DetailsButton, 0);
            Grid.SetColumn(DetailsButton, 0);
            Grid.SetRow(ProductionSettingsButton, 0);
            Grid.SetColumn(ProductionSettingsButton, 1);
            Grid.SetRow(ReportButton, 0);
            Grid.SetColumn(ReportButton, 2);
            Grid.SetRow(SettingsButton, 0);
            Grid.SetColumn(SettingsButton, 3);
        }

        AppTitleLabel.FontSize = compactLandscape ? 16 : phonePortrait ? 20 : 22;
        DetailsButton.FontSize = compactLandscape || phonePortrait ? 12 : 14;
        ProductionSettingsButton.FontSize = compactLandscape || phonePortrait ? 12 : 14;
        ReportButton.FontSize = compactLandscape || phonePortrait ? 12 : 14;
        SettingsButton.FontSize = compactLandscape || phonePortrait ? 12 : 14;
        ModeMachineLabel.FontSize = compactLandscape ? 12 : phonePortrait ? 14 : 13;
        ConnectionButton.FontSize = compactLandscape ? 13 : phonePortrait ? 16 : 14;
        ZeroButton.FontSize = compactLandscape ? 12 : phonePortrait ? 15 : 14;
        TareButton.FontSize = compactLandscape ? 12 : phonePortrait ? 15 : 14;
        PrintButton.FontSize = compactLandscape ? 12 : phonePortrait ? 15 : 14;
        InfoBorder.IsVisible = !compactLandscape && !phonePortrait;
        // In phone portrait the line shows only while disconnected. This is set only when the
        // class changes; ShowRecord and ShowUnavailableDisplay set it again afterwards.
        LastResponseLabel.IsVisible = !compactLandscape && (!phonePortrait || !_monitor.IsConnected);
        FitWeightFontToAvailableWidth(force: true);
    }

    /// <summary>
    /// Each comma, hyphen or period counts as 0.38 of the font size, and every other character as
    /// 0.62. For example, "12.50 kg" is 7×0.62+0.38=4.72, which is 188.8 at size 40.
    /// </summary>
    private static double EstimateWeightTextWidth(string text, double fontSize)
    {
        var width = 0d;
        foreach (var ch in text)
        {
            width += char.IsDigit(ch) ? 0.62 : ch is ',' or '-' or '.' ? 0.38 : 0.62;
        }

        return width * fontSize;
    }

    private static void SetTextIfChanged(Label label, string text)
    {
        // Null becomes empty text. The label is written only on a change, so an unchanged
        // WeightLabel text causes no new size change and no refit.
        var next = text ?? string.Empty;
        if (label.Text != next)
        {
            label.Text = next;
        }
    }

    private static void SetTextColorIfChanged(Label label, Color color)
    {
        if (label.TextColor != color)
        {
            label.TextColor = color;
        }
    }

    private static string BuildDiagnosticSummary(Lab3Record record)
    {
        // Raw data longer than 80 characters is cut to its first 80, with "..." added. Split
        // fields are counted but not shown.
        var raw = record.RawData.Length > 80 ? record.RawData.Substring(0, 80) + "..." : record.RawData;
        return $"Parse: {record.ParseStatus}; Fields: {record.SplitFields.Count}; Value: {Blank(record.PrimaryValue)}; Unit: {Blank(record.PrimaryUnit)}; Raw: {raw}";
    }

    private static string BuildDiagnosticDetail(Lab3Record record)
    {
        // Unlike the summary, this lists the mode, status, gross, tare and net, plus the full raw
        // data without cutting.
        return
$@"Parse Status: {record.ParseStatus}
Fields: {record.SplitFields.Count}
Mode: {Blank(record.ModeCode)} / {Blank(record.ModeName)}
Status: {Blank(record.Status)}
Gross: {Blank(record.GrossWeight)}
Tare: {Blank(record.TareWeight)}
Net: {Blank(record.NetWeight)}
Primary: {Blank(record.PrimaryValue)} {Blank(record.PrimaryUnit)}

Raw:
{record.RawData}";
    }

    private static string Blank(string value)
    {
        // Unlike Dash, this keeps the value untrimmed and marks blanks as "(blank)".
        return string.IsNullOrWhiteSpace(value) ? "(blank)" : value;
    }

    private static string Dash(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "---" : value.Trim();
    }

    private static bool IsOverload(Lab3Record record)
    {
        // It is an overload when Status or CheckResult contains "over" anywhere, in any case, or
        // when PrimaryValue starts with it after leading spaces.
        return ContainsOverload(record.Status) ||
               ContainsOverload(record.CheckResult) ||
               StartsWithOver(record.PrimaryValue);
    }

    private static bool ContainsOverload(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Contains("over", StringComparison.OrdinalIgnoreCase);
    }

    private static bool StartsWithOver(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.TrimStart().StartsWith("over", StringComparison.OrdinalIgnoreCase);
    }

    private static string LocalizeStatusForDisplay(string status)
    {
        // Only these three exact strings, in any case, are translated. Anything else, such as
        // "Connected", is returned unchanged.
        if (status.Equals("Connecting...", StringComparison.OrdinalIgnoreCase))
        {
            return AppStrings.Connecting;
        }

        if (status.Equals("Reconnecting...", StringComparison.OrdinalIgnoreCase))
        {
            return AppStrings.Reconnecting;
        }

        if (status.Equals("Disconnected", StringComparison.OrdinalIgnoreCase))
        {
            return AppStrings.Disconnected;
        }

        return status;
    }

    private static string DisplayRemoteKeyName(string keyName)
    {
        // Names are matched here with exact case, while the command lookup ignores case, so a
        // "zero" parameter sends the command but is shown as "zero".
        return keyName switch
        {
            "Zero" => AppStrings.Zero,
            "Tare" => AppStrings.Tare,
            "Print" => AppStrings.Print,
            _ => keyName
        };
    }
}
