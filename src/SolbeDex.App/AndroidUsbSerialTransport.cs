using SolbeDex.Core;

#if ANDROID
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using UsbSerialForAndroid.Net;
using UsbSerialForAndroid.Net.Drivers;
using UsbSerialForAndroid.Net.Enums;
#endif

namespace SolbeDex.App;

/// <summary>
/// USB OTG serial: the attached USB device, through the FM29i's own CDC driver (Nuvoton, vendor
/// 0x0416) or the UsbSerialForAndroid.Net driver for other serial chips.
/// </summary>
internal sealed class AndroidUsbSerialTransport : ScaleTransportBase
{
    private readonly int _baudRate;
    private readonly int _dataBits;
    private readonly string _parity;
    private readonly string _stopBits;

    public AndroidUsbSerialTransport(int baudRate, int dataBits, string parity, string stopBits, string commandEnding)
        : base(commandEnding)
    {
        _baudRate = baudRate;
        _dataBits = dataBits;
        _parity = parity;
        _stopBits = stopBits;
    }

#if ANDROID
    private const int NuvotonVendorId = 0x0416;
    private const string UsbPermissionAction = "com.solbedex.app.USB_PERMISSION";

    private IAndroidSerialDriver? _driver;

    protected override async Task OpenAsync(string endpoint, CancellationToken cancellationToken)
    {
        var manager = (UsbManager?)Android.App.Application.Context.GetSystemService(Context.UsbService)
            ?? throw new InvalidOperationException("Android USB manager is not available.");
        var devices = manager.DeviceList?.Values.ToList() ?? [];
        var device = devices.FirstOrDefault(candidate => candidate.VendorId == NuvotonVendorId) ?? devices.FirstOrDefault()
            ?? throw new InvalidOperationException("No USB device is attached. Please connect the scale with a USB OTG cable.");

        // The permission dialog waits for the operator, so the connect timeout does not apply.
        if (!manager.HasPermission(device) && !await RequestPermissionAsync(manager, device))
        {
            throw new UnauthorizedAccessException("USB permission was not granted for the scale.");
        }

        IAndroidSerialDriver driver = device.VendorId == NuvotonVendorId
            ? new Fm29iNuvotonCdcDriver(device)
            : new PackageSerialDriver(UsbDriverFactory.CreateUsbDriver(device.DeviceId));

        // A baud rate of 0 means the driver's default.
        await driver.OpenAsync(
            _baudRate > 0 ? _baudRate : UsbDriverBase.DefaultBaudRate,
            (byte)_dataBits,
            _stopBits == AppState.UsbStopBitsTwo ? StopBits.Two : StopBits.One,
            _parity switch
            {
                AppState.UsbParityEven => Parity.Even,
                AppState.UsbParityOdd => Parity.Odd,
                _ => Parity.None
            });
        _driver = driver;
    }

    protected override async Task<byte[]?> ReadAsync(CancellationToken cancellationToken)
    {
        var driver = _driver ?? throw new IOException("USB is not connected.");
        var data = await driver.ReadAsync();
        if (data is { Length: > 0 })
        {
            return data;
        }

        if (!driver.Connected)
        {
            return null;
        }

        // Nothing came within the driver's read timeout; a short pause keeps a failing read from
        // spinning.
        await Task.Delay(20, cancellationToken);
        return [];
    }

    protected override Task WriteAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        var driver = _driver ?? throw new IOException("USB is not connected.");
        return driver.WriteAsync(bytes);
    }

    protected override void Close()
    {
        var driver = _driver;
        _driver = null;
        driver?.Close();
    }

    private static async Task<bool> RequestPermissionAsync(UsbManager manager, UsbDevice device)
    {
        var context = Android.App.Application.Context;
        var receiver = new UsbPermissionReceiver();
        var filter = new IntentFilter(UsbPermissionAction);
        if (OperatingSystem.IsAndroidVersionAtLeast(33))
        {
            context.RegisterReceiver(receiver, filter, ReceiverFlags.NotExported);
        }
        else
        {
            context.RegisterReceiver(receiver, filter);
        }

        try
        {
            // The system adds the answer to the intent, so from Android 12 it must be mutable.
            var intent = new Intent(UsbPermissionAction).SetPackage(context.PackageName);
            var flags = OperatingSystem.IsAndroidVersionAtLeast(31) ? PendingIntentFlags.Mutable : 0;
            manager.RequestPermission(device, PendingIntent.GetBroadcast(context, 0, intent, flags));
            return await receiver.Granted;
        }
        finally
        {
            context.UnregisterReceiver(receiver);
        }
    }

    private sealed class UsbPermissionReceiver : BroadcastReceiver
    {
        private readonly TaskCompletionSource<bool> _granted = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<bool> Granted => _granted.Task;

        public override void OnReceive(Context? context, Intent? intent)
        {
            _granted.TrySetResult(intent?.GetBooleanExtra(UsbManager.ExtraPermissionGranted, false) == true);
        }
    }

    /// <summary>
    /// A UsbSerialForAndroid.Net driver behind the app's driver interface.
    /// </summary>
    private sealed class PackageSerialDriver(UsbDriverBase driver) : IAndroidSerialDriver
    {
        public bool Connected => driver.Connected;

        public Task OpenAsync(int baudRate, byte dataBits, StopBits stopBits, Parity parity) =>
            Task.Run(() => driver.Open(baudRate, dataBits, stopBits, parity));

        public Task<byte[]?> ReadAsync() => driver.ReadAsync();

        public Task WriteAsync(byte[] buffer) => driver.WriteAsync(buffer);

        public void Close() => driver.Close();
    }
#else
    protected override Task OpenAsync(string endpoint, CancellationToken cancellationToken) => throw new PlatformNotSupportedException("Android only.");
    protected override Task<byte[]?> ReadAsync(CancellationToken cancellationToken) => throw new PlatformNotSupportedException("Android only.");
    protected override Task WriteAsync(byte[] bytes, CancellationToken cancellationToken) => throw new PlatformNotSupportedException("Android only.");
    protected override void Close()
    {
    }
#endif
}
