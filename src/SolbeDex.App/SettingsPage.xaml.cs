using System.Globalization;
using SolbeDex.App.Resources.Strings;

namespace SolbeDex.App;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// The connection type picker's entries, in its order.
    /// </summary>
    private static readonly string[] ConnectionTypes =
    [
        AppState.ConnectionTypeTcp,
        AppState.ConnectionTypeUsbOtg,
        AppState.ConnectionTypeBluetoothSpp,
        AppState.ConnectionTypeBluetoothBle
    ];

    public SettingsPage()
    {
        InitializeComponent();

        ConnectionTypePicker.SelectedIndex = Math.Max(0, Array.IndexOf(ConnectionTypes, AppState.ConnectionType));
        HostEntry.Text = AppState.Host;
        PortEntry.Text = AppState.Port.ToString(CultureInfo.InvariantCulture);
        IntervalEntry.Text = AppState.IntervalMs.ToString(CultureInfo.InvariantCulture);
        BaudRateEntry.Text = AppState.UsbBaudRate.ToString(CultureInfo.InvariantCulture);
        DataBitsPicker.SelectedItem = AppState.UsbDataBits.ToString(CultureInfo.InvariantCulture);
        ParityPicker.SelectedItem = AppState.UsbParity;
        StopBitsPicker.SelectedItem = AppState.UsbStopBits;
        CommandEndingPicker.SelectedItem = AppState.UsbCommandEnding;
        ShowDevices(SppDevicePicker, [], AppState.BluetoothSppAddress);
        ShowDevices(BleDevicePicker, [], AppState.BluetoothBleAddress);

        LanguagePicker.ItemsSource = AppLanguage.Options.ToList();
        LanguagePicker.SelectedItem = AppLanguage.Options.First(option => option.Code == AppLanguage.SelectedCode);
    }

    private string SelectedConnectionType => ConnectionTypes[Math.Max(0, ConnectionTypePicker.SelectedIndex)];

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (SelectedConnectionType == AppState.ConnectionTypeBluetoothSpp)
        {
            await LoadPairedDevicesAsync();
        }
    }

    private async void OnConnectionTypeChanged(object? sender, EventArgs e)
    {
        // Only the settings of the chosen connection type are shown; the command ending applies
        // to every serial-style link.
        var type = SelectedConnectionType;
        TcpSection.IsVisible = type == AppState.ConnectionTypeTcp;
        UsbSection.IsVisible = type == AppState.ConnectionTypeUsbOtg;
        CommandEndingSection.IsVisible = type != AppState.ConnectionTypeTcp;
        SppSection.IsVisible = type == AppState.ConnectionTypeBluetoothSpp;
        BleSection.IsVisible = type == AppState.ConnectionTypeBluetoothBle;

        if (type == AppState.ConnectionTypeBluetoothSpp && IsLoaded)
        {
            await LoadPairedDevicesAsync();
        }
    }

    private Task LoadPairedDevicesAsync()
    {
        return ListBluetoothDevicesAsync(SppDevicePicker, AppState.BluetoothSppAddress, scan: false);
    }

    private async void OnScanBleClicked(object? sender, EventArgs e)
    {
        ScanButton.IsEnabled = false;
        await ListBluetoothDevicesAsync(BleDevicePicker, AppState.BluetoothBleAddress, scan: true);
        ScanButton.IsEnabled = true;
    }

    /// <summary>
    /// Fills a device picker with the phone's paired devices (SPP) or the devices a BLE scan finds.
    /// </summary>
    private async Task ListBluetoothDevicesAsync(Picker picker, string savedAddress, bool scan)
    {
        try
        {
#if ANDROID
            var devices = scan ? await BluetoothBleSupport.ScanAsync() : await BluetoothSppTransport.GetPairedDevicesAsync();
            ShowDevices(picker, devices.Select(device => device.DisplayName), savedAddress);
#else
            throw new PlatformNotSupportedException("Android only.");
#endif
        }
        catch (Exception ex)
        {
            StatusLabel.Text = string.Format(AppStrings.BluetoothListFailed, ex.Message);
        }
    }

    /// <summary>
    /// Lists the devices by their labels and selects the saved one, which stays listed by its
    /// address when the phone does not report it now.
    /// </summary>
    private static void ShowDevices(Picker picker, IEnumerable<string> labels, string savedAddress)
    {
        var items = labels.ToList();
        var saved = items.FirstOrDefault(label => AppState.NormalizeBluetoothAddress(label) == savedAddress);
        if (saved is null && !string.IsNullOrWhiteSpace(savedAddress))
        {
            saved = savedAddress;
            items.Insert(0, saved);
        }

        picker.ItemsSource = items;
        picker.SelectedItem = saved;
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        var baudText = BaudRateEntry.Text?.Trim();
        if (!int.TryParse(PortEntry.Text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535 ||
            !int.TryParse(IntervalEntry.Text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var intervalMs) || intervalMs < 1 ||
            !int.TryParse(string.IsNullOrEmpty(baudText) ? "0" : baudText, NumberStyles.None, CultureInfo.InvariantCulture, out var baudRate))
        {
            StatusLabel.Text = AppStrings.InvalidSettings;
            return;
        }

        // The picker labels are passed as they are; AppState keeps the address out of a
        // "Name (address)" label.
        AppState.SaveConnectionSettings(
            HostEntry.Text?.Trim() ?? string.Empty,
            port,
            intervalMs,
            SelectedConnectionType,
            baudRate,
            int.Parse((string?)DataBitsPicker.SelectedItem ?? "8", CultureInfo.InvariantCulture),
            (string?)ParityPicker.SelectedItem ?? AppState.UsbParityNone,
            (string?)StopBitsPicker.SelectedItem ?? AppState.UsbStopBitsOne,
            (string?)CommandEndingPicker.SelectedItem ?? AppState.UsbCommandEndingNone,
            (string?)SppDevicePicker.SelectedItem ?? string.Empty,
            (string?)BleDevicePicker.SelectedItem ?? string.Empty);
        StatusLabel.Text = AppStrings.SettingsSaved;

        if (LanguagePicker.SelectedItem is LanguageOption language && AppLanguage.Save(language.Code))
        {
            await DisplayAlertAsync(AppStrings.Language, AppStrings.RestartToApplyLanguage, AppStrings.Ok);
            AppLanguage.RestartApp();
        }
    }

    private async void OnHistoryClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("HistoryPage");
    }

    private async void OnRawClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("RawPage");
    }
}
