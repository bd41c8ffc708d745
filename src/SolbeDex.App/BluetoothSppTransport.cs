using SolbeDex.Core;

#if ANDROID
using Android.Bluetooth;
#endif

namespace SolbeDex.App;

/// <summary>
/// Bluetooth SPP (classic serial port profile): an RFCOMM socket to the paired device saved in
/// Settings.
/// </summary>
internal sealed class BluetoothSppTransport : ScaleTransportBase
{
    public BluetoothSppTransport(string commandEnding)
        : base(commandEnding)
    {
    }

#if ANDROID
    private static readonly Java.Util.UUID SerialPortServiceUuid = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805F9B34FB")!;

    private readonly byte[] _readBuffer = new byte[1024];
    private BluetoothSocket? _socket;

    protected override async Task OpenAsync(string endpoint, CancellationToken cancellationToken)
    {
        await BluetoothBleSupport.EnsureConnectPermissionAsync();

        var address = AppState.NormalizeBluetoothAddress(endpoint);
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new InvalidOperationException("Please select a paired Bluetooth SPP device in Settings.");
        }

        var adapter = BluetoothAdapter.DefaultAdapter
            ?? throw new InvalidOperationException("Bluetooth is not available on this Android device.");
        if (!adapter.IsEnabled)
        {
            throw new InvalidOperationException("Bluetooth is turned off. Please turn Bluetooth on.");
        }

        var device = adapter.GetRemoteDevice(address)
            ?? throw new InvalidOperationException("The selected Bluetooth SPP device was not found.");
        var socket = device.CreateRfcommSocketToServiceRecord(SerialPortServiceUuid)
            ?? throw new InvalidOperationException("Could not open the Bluetooth SPP socket.");
        _socket = socket;

        // A blocked connect ends only when the socket closes, so the timeout closes it.
        using var closeOnTimeout = cancellationToken.Register(socket.Close);
        try
        {
            await Task.Run(socket.Connect);
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    protected override async Task<byte[]?> ReadAsync(CancellationToken cancellationToken)
    {
        var input = _socket?.InputStream ?? throw new IOException("Bluetooth SPP is not connected.");
        var read = await input.ReadAsync(_readBuffer, cancellationToken);
        return read <= 0 ? null : _readBuffer[..read];
    }

    protected override async Task WriteAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        var output = _socket?.OutputStream ?? throw new IOException("Bluetooth SPP is not connected.");
        await output.WriteAsync(bytes, cancellationToken);
        await output.FlushAsync(cancellationToken);
    }

    protected override void Close()
    {
        var socket = _socket;
        _socket = null;
        socket?.Close();
    }

    /// <summary>
    /// The phone's paired devices, for the SPP picker in Settings.
    /// </summary>
    public static async Task<IReadOnlyList<BluetoothBleDeviceOption>> GetPairedDevicesAsync()
    {
        await BluetoothBleSupport.EnsureConnectPermissionAsync();
        var adapter = BluetoothAdapter.DefaultAdapter
            ?? throw new InvalidOperationException("Bluetooth is not available on this Android device.");

        return (adapter.BondedDevices ?? [])
            .Where(device => !string.IsNullOrWhiteSpace(device.Address))
            .Select(device => new BluetoothBleDeviceOption(device.Name ?? string.Empty, device.Address!))
            .OrderBy(device => device.Name)
            .ToList();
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
