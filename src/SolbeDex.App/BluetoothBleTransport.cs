using System.Text;
using SolbeDex.Core;

#if ANDROID
using Android.Bluetooth;
#endif

namespace SolbeDex.App;

internal sealed class BluetoothBleTransport : IScaleTransport
{
#if ANDROID
    private static readonly Java.Util.UUID NordicUartServiceUuid = Java.Util.UUID.FromString("6e400001-b5a3-f393-e0a9-e50e24dcca9e")!;
    private static readonly Java.Util.UUID NordicUartWriteUuid = Java.Util.UUID.FromString("6e400002-b5a3-f393-e0a9-e50e24dcca9e")!;
    private static readonly Java.Util.UUID NordicUartNotifyUuid = Java.Util.UUID.FromString("6e400003-b5a3-f393-e0a9-e50e24dcca9e")!;
    private static readonly Java.Util.UUID Ffe0ServiceUuid = Java.Util.UUID.FromString("0000ffe0-0000-1000-8000-00805f9b34fb")!;
    private static readonly Java.Util.UUID Ffe1CharacteristicUuid = Java.Util.UUID.FromString("0000ffe1-0000-1000-8000-00805f9b34fb")!;
    private static readonly Java.Util.UUID ClientCharacteristicConfigurationUuid = Java.Util.UUID.FromString("00002902-0000-1000-8000-00805f9b34fb")!;
    private static readonly Encoding WireEncoding = Encoding.ASCII;

    private readonly string _commandEnding;
    private readonly SemaphoreSlim _commandGate = new(1, 1);

    private BluetoothGatt? _gatt;
    private BluetoothGattCharacteristic? _writeCharacteristic;
    private BluetoothGattCharacteristic? _notifyCharacteristic;
    private BleGattCallback? _callback;

    public BluetoothBleTransport(string commandEnding)
    {
        _commandEnding = commandEnding;
    }

    public bool IsConnected => _gatt is not null && _writeCharacteristic is not null && _notifyCharacteristic is not null;

    public async Task ConnectAsync(string endpoint, int timeoutMs, CancellationToken cancellationToken)
    {
        await _commandGate.WaitAsync(cancellationToken);
        try
        {
            await DisconnectCoreAsync();
            await BluetoothBleSupport.EnsureConnectPermissionAsync();

            var address = AppState.NormalizeBluetoothAddress(endpoint);
            if (string.IsNullOrWhiteSpace(address))
            {
                throw new InvalidOperationException("Please select a Bluetooth 4.0 BLE device in Settings.");
            }

            var adapter = BluetoothAdapter.DefaultAdapter
                ?? throw new InvalidOperationException("Bluetooth is not available on this Android device.");
            if (!adapter.IsEnabled)
            {
                throw new InvalidOperationException("Bluetooth is turned off. Please turn Bluetooth on.");
            }

            var device = adapter.GetRemoteDevice(address)
                ?? throw new InvalidOperationException("The selected Bluetooth BLE device was not found.");
            var callback = new BleGattCallback();
            var context = Microsoft.Maui.ApplicationModel.Platform.AppContext
                ?? throw new InvalidOperationException("Android context is not available.");
            var gatt = device.ConnectGatt(context, false, callback)
                ?? throw new InvalidOperationException("Could not open the Bluetooth BLE connection.");

            _gatt = gatt;
            _callback = callback;

            using (var connectCts = ScaleTransportBase.CreateLinkedTimeout(cancellationToken, timeoutMs))
            {
                await callback.WaitConnectedAsync(connectCts.Token);
                if (!gatt.DiscoverServices())
                {
                    throw new InvalidOperationException("Bluetooth BLE service discovery could not be started.");
                }

                using var servicesCts = ScaleTransportBase.CreateLinkedTimeout(cancellationToken, timeoutMs);
                await callback.WaitServicesDiscoveredAsync(servicesCts.Token);

                var endpoints = SelectUartCharacteristics(gatt);
                _writeCharacteristic = endpoints.Write;
                _notifyCharacteristic = endpoints.Notify;
                await EnableNotificationsAsync(gatt, endpoints.Notify, callback, timeoutMs, cancellationToken);
                callback.Receiver.ClearReceiveBuffer();
            }
        }
        catch
        {
            await DisconnectCoreAsync();
            throw;
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        if (!await _commandGate.WaitAsync(TimeSpan.FromMilliseconds(500)))
        {
            await DisconnectCoreAsync();
            return;
        }

        try
        {
            await DisconnectCoreAsync();
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public async Task<string> SendCommandAsync(string command, bool expectResponse, int timeoutMs, CancellationToken cancellationToken)
    {
        await _commandGate.WaitAsync(cancellationToken);
        try
        {
            var gatt = _gatt ?? throw new InvalidOperationException("Bluetooth BLE is not connected.");
            var callback = _callback ?? throw new InvalidOperationException("Bluetooth BLE is not connected.");
            var writeCharacteristic = _writeCharacteristic ?? throw new InvalidOperationException("Bluetooth BLE write characteristic was not found.");

            var bytes = WireEncoding.GetBytes(ScaleTransportBase.ApplyCommandEnding(command, _commandEnding));
            using var timeoutCts = ScaleTransportBase.CreateLinkedTimeout(cancellationToken, timeoutMs);
            await WriteAsync(gatt, writeCharacteristic, bytes, callback, timeoutCts.Token);

            if (!expectResponse)
            {
                return string.Empty;
            }

            return command.Equals("*RDF004#", StringComparison.OrdinalIgnoreCase)
                ? await callback.Receiver.ReadShortResponseAsync(150, timeoutCts.Token)
                : await callback.Receiver.ReadLineAsync(timeoutCts.Token);
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public async Task<string> SendLongCommandAsync(string command, int idleTimeoutMs, int quietPeriodMs, CancellationToken cancellationToken, Action<string>? progress = null)
    {
        await _commandGate.WaitAsync(cancellationToken);
        try
        {
            var gatt = _gatt ?? throw new InvalidOperationException("Bluetooth BLE is not connected.");
            var callback = _callback ?? throw new InvalidOperationException("Bluetooth BLE is not connected.");
            var writeCharacteristic = _writeCharacteristic ?? throw new InvalidOperationException("Bluetooth BLE write characteristic was not found.");

            callback.Receiver.ClearReceiveBuffer();
            var bytes = WireEncoding.GetBytes(ScaleTransportBase.ApplyCommandEnding(command, _commandEnding));
            await WriteAsync(gatt, writeCharacteristic, bytes, callback, cancellationToken);
            return await callback.Receiver.ReadLongResponseAsync(Math.Max(1000, idleTimeoutMs), Math.Max(100, quietPeriodMs), cancellationToken, progress);
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public async Task ResetReceiveStateAsync(CancellationToken cancellationToken)
    {
        await _commandGate.WaitAsync(cancellationToken);
        try
        {
            _callback?.Receiver.ClearReceiveBuffer();
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        _commandGate.Dispose();
    }

    private static async Task EnableNotificationsAsync(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, BleGattCallback callback, int timeoutMs, CancellationToken cancellationToken)
    {
        if (!gatt.SetCharacteristicNotification(characteristic, true))
        {
            throw new InvalidOperationException("Could not enable Bluetooth BLE notifications.");
        }

        var descriptor = characteristic.GetDescriptor(ClientCharacteristicConfigurationUuid);
        if (descriptor is null)
        {
            return;
        }

        var value = HasProperty(characteristic, GattProperty.Indicate)
            ? new byte[] { 2, 0 }
            : new byte[] { 1, 0 };
        descriptor.SetValue(value);
        callback.ResetDescriptorWrite();
        if (!gatt.WriteDescriptor(descriptor))
        {
            throw new InvalidOperationException("Could not write the Bluetooth BLE notification descriptor.");
        }

        using var descriptorCts = ScaleTransportBase.CreateLinkedTimeout(cancellationToken, timeoutMs);
        await callback.WaitDescriptorWrittenAsync(descriptorCts.Token);
    }

    private static async Task WriteAsync(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] bytes, BleGattCallback callback, CancellationToken cancellationToken)
    {
        callback.ResetCharacteristicWrite();
        var canAwaitResult = !HasProperty(characteristic, GattProperty.WriteNoResponse);
        characteristic.WriteType = canAwaitResult ? GattWriteType.Default : GattWriteType.NoResponse;
        characteristic.SetValue(bytes);

        if (!gatt.WriteCharacteristic(characteristic))
        {
            throw new IOException("Bluetooth BLE write could not be started.");
        }

        if (canAwaitResult)
        {
            await callback.WaitCharacteristicWrittenAsync(cancellationToken);
        }
    }

    private static (BluetoothGattCharacteristic Write, BluetoothGattCharacteristic Notify) SelectUartCharacteristics(BluetoothGatt gatt)
    {
        var services = gatt.Services ?? [];
        var nordicService = services.FirstOrDefault(service => UuidEquals(service.Uuid, NordicUartServiceUuid));
        var nordicWrite = nordicService?.GetCharacteristic(NordicUartWriteUuid);
        var nordicNotify = nordicService?.GetCharacteristic(NordicUartNotifyUuid);
        if (IsWritable(nordicWrite) && IsNotifiable(nordicNotify))
        {
            return (nordicWrite!, nordicNotify!);
        }

        var ffe0Service = services.FirstOrDefault(service => UuidEquals(service.Uuid, Ffe0ServiceUuid));
        var ffe1 = ffe0Service?.GetCharacteristic(Ffe1CharacteristicUuid);
        if (IsWritable(ffe1) && IsNotifiable(ffe1))
        {
            return (ffe1!, ffe1!);
        }

        foreach (var service in services)
        {
            var characteristics = service.Characteristics ?? [];
            var write = characteristics.FirstOrDefault(IsWritable);
            var notify = characteristics.FirstOrDefault(IsNotifiable);
            if (write is not null && notify is not null)
            {
                return (write, notify);
            }
        }

        throw new InvalidOperationException("Bluetooth BLE UART service was not found. Please confirm the scale BLE module exposes a UART-style write/notify service.");
    }

    private static bool IsWritable(BluetoothGattCharacteristic? characteristic)
    {
        return characteristic is not null && (HasProperty(characteristic, GattProperty.Write) || HasProperty(characteristic, GattProperty.WriteNoResponse));
    }

    private static bool IsNotifiable(BluetoothGattCharacteristic? characteristic)
    {
        return characteristic is not null && (HasProperty(characteristic, GattProperty.Notify) || HasProperty(characteristic, GattProperty.Indicate));
    }

    private static bool HasProperty(BluetoothGattCharacteristic characteristic, GattProperty property)
    {
        return (characteristic.Properties & property) == property;
    }

    private static bool UuidEquals(Java.Util.UUID? left, Java.Util.UUID right)
    {
        return left is not null && string.Equals(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private async Task DisconnectCoreAsync()
    {
        var gatt = Interlocked.Exchange(ref _gatt, null);
        _writeCharacteristic = null;
        _notifyCharacteristic = null;
        _callback = null;

        if (gatt is null)
        {
            return;
        }

        await Task.Run(() =>
        {
            try
            {
                gatt.Disconnect();
            }
            catch
            {
                // The stack may already be disconnected.
            }
            try
            {
                gatt.Close();
            }
            catch
            {
                // Ignore close failures during shutdown.
            }
        });
    }

    private sealed class BleGattCallback : BluetoothGattCallback
    {
        private readonly TaskCompletionSource _connected = NewCompletionSource();
        private readonly TaskCompletionSource _servicesDiscovered = NewCompletionSource();
        private TaskCompletionSource _descriptorWritten = NewCompletionSource();
        private TaskCompletionSource _characteristicWritten = NewCompletionSource();

        public ScaleLineReceiver Receiver { get; } = new();

        public override void OnConnectionStateChange(BluetoothGatt? gatt, GattStatus status, ProfileState newState)
        {
            if (status == GattStatus.Success && newState == ProfileState.Connected)
            {
                _connected.TrySetResult();
            }
            else if (newState == ProfileState.Disconnected)
            {
                _connected.TrySetException(new IOException("Bluetooth BLE disconnected."));
            }
        }

        public override void OnServicesDiscovered(BluetoothGatt? gatt, GattStatus status)
        {
            if (status == GattStatus.Success)
            {
                _servicesDiscovered.TrySetResult();
            }
            else
            {
                _servicesDiscovered.TrySetException(new IOException($"Bluetooth BLE service discovery failed: {status}."));
            }
        }

        public override void OnDescriptorWrite(BluetoothGatt? gatt, BluetoothGattDescriptor? descriptor, GattStatus status)
        {
            if (status == GattStatus.Success)
            {
                _descriptorWritten.TrySetResult();
            }
            else
            {
                _descriptorWritten.TrySetException(new IOException($"Bluetooth BLE descriptor write failed: {status}."));
            }
        }

        public override void OnCharacteristicWrite(BluetoothGatt? gatt, BluetoothGattCharacteristic? characteristic, GattStatus status)
        {
            if (status == GattStatus.Success)
            {
                _characteristicWritten.TrySetResult();
            }
            else
            {
                _characteristicWritten.TrySetException(new IOException($"Bluetooth BLE write failed: {status}."));
            }
        }

        public override void OnCharacteristicChanged(BluetoothGatt? gatt, BluetoothGattCharacteristic? characteristic)
        {
            if (OperatingSystem.IsAndroidVersionAtLeast(33))
            {
                return;
            }

            var bytes = characteristic?.GetValue();
            if (bytes is { Length: > 0 })
            {
                Receiver.AddReceivedBytes(bytes);
            }
        }

        public override void OnCharacteristicChanged(BluetoothGatt? gatt, BluetoothGattCharacteristic? characteristic, byte[]? value)
        {
            if (value is { Length: > 0 })
            {
                Receiver.AddReceivedBytes(value);
            }
        }

        public Task WaitConnectedAsync(CancellationToken cancellationToken) => _connected.Task.WaitAsync(cancellationToken);
        public Task WaitServicesDiscoveredAsync(CancellationToken cancellationToken) => _servicesDiscovered.Task.WaitAsync(cancellationToken);
        public Task WaitDescriptorWrittenAsync(CancellationToken cancellationToken) => _descriptorWritten.Task.WaitAsync(cancellationToken);
        public Task WaitCharacteristicWrittenAsync(CancellationToken cancellationToken) => _characteristicWritten.Task.WaitAsync(cancellationToken);

        public void ResetDescriptorWrite() => _descriptorWritten = NewCompletionSource();
        public void ResetCharacteristicWrite() => _characteristicWritten = NewCompletionSource();

        private static TaskCompletionSource NewCompletionSource() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
#else
    public BluetoothBleTransport(string commandEnding)
    {
    }

    public bool IsConnected => false;
    public Task ConnectAsync(string endpoint, int timeoutMs, CancellationToken cancellationToken) => throw new PlatformNotSupportedException("Android only.");
    public Task DisconnectAsync() => Task.CompletedTask;
    public Task<string> SendCommandAsync(string command, bool expectResponse, int timeoutMs, CancellationToken cancellationToken) => throw new PlatformNotSupportedException("Android only.");
    public Task<string> SendLongCommandAsync(string command, int idleTimeoutMs, int quietPeriodMs, CancellationToken cancellationToken, Action<string>? progress = null) => throw new PlatformNotSupportedException("Android only.");
    public Task ResetReceiveStateAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
#endif
}
