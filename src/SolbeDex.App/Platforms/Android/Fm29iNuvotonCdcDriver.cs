/*
 * Drives a USB CDC serial device on Android through the platform UsbManager API. OpenAsync runs
 * OpenCore on a worker thread, which picks the control and data interfaces and their bulk
 * endpoints, claims both interfaces, then sends SET_LINE_CODING and SET_CONTROL_LINE_STATE to the
 * control interface. ReadAsync and WriteAsync each do one bulk transfer on a worker thread with
 * the endpoints chosen at open. The DTR and RTS flags persist across opens and are resent whenever
 * they change while connected.
 */
using Android.App;
using Android.Hardware.Usb;
using System;
using System.IO;
using System.Threading.Tasks;
using UsbSerialForAndroid.Net.Enums;

namespace SolbeDex.App;

internal sealed class Fm29iNuvotonCdcDriver : IAndroidSerialDriver
{
    private const int UsbClassComm = 2;
    private const int UsbClassCdcData = 10;
    private const int UsbEndpointTransferTypeBulk = 2;
    private const int UsbDirectionIn = 0x80;
    private const int CdcRequestTypeHostToInterface = 0x21;
    private const int CdcSetLineCoding = 0x20;
    private const int CdcSetControlLineState = 0x22;

    private readonly UsbDevice _device;
    private UsbDeviceConnection? _connection;
    private UsbInterface? _controlInterface;
    private UsbInterface? _dataInterface;
    private UsbEndpoint? _readEndpoint;
    private UsbEndpoint? _writeEndpoint;
    /// <summary>
    /// DTR starts on and RTS off, and they are sent as bits 0 and 1 of the control-line request.
    /// </summary>
    private bool _dtr;
    private bool _rts;

    public Fm29iNuvotonCdcDriver(UsbDevice device)
    {
        _device = device;
        _dtr = true;
        // Timeouts are in milliseconds, and the short read timeout makes a ReadAsync call with no
        // incoming data return null quickly.
        ReadTimeout = 80;
        WriteTimeout = 1000;
        ControlTimeout = 1000;
    }

    public int ReadTimeout { get; set; }

    public int WriteTimeout { get; set; }

    public int ControlTimeout { get; set; }

    public bool Connected => _connection != null;

    public Task OpenAsync(int baudRate, byte dataBits, StopBits stopBits, Parity parity)
    {
        return Task.Run(() => OpenCore(baudRate, dataBits, stopBits, parity));
    }

    private void OpenCore(int baudRate, byte dataBits, StopBits stopBits, Parity parity)
    {
        Close();

        var manager = (UsbManager?)Android.App.Application.Context.GetSystemService(Android.Content.Context.UsbService)
            ?? throw new InvalidOperationException("Android USB manager is not available.");

        var connection = manager.OpenDevice(_device)
            ?? throw new InvalidOperationException("Could not open FM29i USB-C device.");

        try
        {
            // Close does not clear the interface and endpoint fields, so a reopen keeps what an
            // earlier open found and only fills gaps.
            SelectInterfacesAndEndpoints();

            if (_controlInterface == null || _dataInterface == null || _readEndpoint == null || _writeEndpoint == null)
                throw new InvalidOperationException("FM29i USB-C CDC endpoints were not found.");

            if (!connection.ClaimInterface(_controlInterface, true))
                throw new InvalidOperationException("Could not claim FM29i CDC control interface.");

            if (!connection.ClaimInterface(_dataInterface, true))
                throw new InvalidOperationException("Could not claim FM29i CDC data interface.");

            // The field is set before the two requests below because both helpers read _connection
            // and throw when it is null.
            _connection = connection;
            SetLineCoding(baudRate, dataBits, stopBits, parity);
            SetControlLineState();
        }
        catch
        {
            // On any failure the new connection is closed and the field cleared, so Connected
            // stays false and the original exception is rethrown.
            try { connection.Close(); } catch { }
            _connection = null;
            throw;
        }
    }

    public Task<byte[]?> ReadAsync()
    {
        // Fields are copied to locals so a concurrent Close cannot null them during the transfer,
        // and a closed driver returns null at once.
        var connection = _connection;
        var endpoint = _readEndpoint;

        if (connection == null || endpoint == null)
            return Task.FromResult<byte[]?>(null);

        return Task.Run<byte[]?>(() =>
        {
            var buffer = new byte[4096];
            var read = connection.BulkTransfer(endpoint, buffer, buffer.Length, ReadTimeout);

            // A negative result (timeout or error) and a zero-length transfer are both reported as
            // null rather than as an exception.
            if (read <= 0)
                return null;

            var data = new byte[read];
            Array.Copy(buffer, data, read);
            return data;
        });
    }

    public Task WriteAsync(byte[] buffer)
    {
        // These checks run before Task.Run, so a missing connection throws from WriteAsync itself
        // rather than from the returned task.
        var connection = _connection ?? throw new InvalidOperationException("FM29i USB-C is not connected.");
        var endpoint = _writeEndpoint ?? throw new InvalidOperationException("FM29i USB-C write endpoint is not available.");

        return Task.Run(() =>
        {
            var written = connection.BulkTransfer(endpoint, buffer, buffer.Length, WriteTimeout);
            // A short write throws, and Math.Max shows a negative error result as 0 sent.
            if (written != buffer.Length)
                throw new IOException($"FM29i USB-C write failed. Sent {Math.Max(written, 0)} of {buffer.Length} bytes.");
        });
    }

    public void SetDtrEnabled(bool value)
    {
        // The flag is stored even while closed and is applied by OpenCore on the next open.
        _dtr = value;
        if (_connection != null)
            SetControlLineState();
    }

    public void SetRtsEnabled(bool value)
    {
        _rts = value;
        if (_connection != null)
            SetControlLineState();
    }

    public void Close()
    {
        var connection = _connection;
        // Clearing the field first makes Connected false at once and turns a second Close into a
        // no-op.
        _connection = null;
        if (connection == null)
            return;

        try
        {
            if (_controlInterface != null)
                connection.ReleaseInterface(_controlInterface);

            if (_dataInterface != null)
                connection.ReleaseInterface(_dataInterface);
        }
        catch
        {
        }
        finally
        {
            connection.Close();
        }
    }

    private void SelectInterfacesAndEndpoints()
    {
        for (var index = 0; index < _device.InterfaceCount; index++)
        {
            var usbInterface = _device.GetInterface(index);

            // The first communication-class interface becomes control and the first CDC-data
            // interface becomes data, and later matches are ignored.
            if (usbInterface.InterfaceClass == (UsbClass)UsbClassComm && _controlInterface == null)
                _controlInterface = usbInterface;
            else if (usbInterface.InterfaceClass == (UsbClass)UsbClassCdcData && _dataInterface == null)
                _dataInterface = usbInterface;
        }

        // Fallbacks apply when no class matches: control becomes interface 0, and data becomes
        // interface 1, or the control interface on a single-interface device.
        _controlInterface ??= _device.InterfaceCount > 0 ? _device.GetInterface(0) : null;
        _dataInterface ??= _device.InterfaceCount > 1 ? _device.GetInterface(1) : _controlInterface;

        if (_dataInterface == null)
            return;

        for (var index = 0; index < _dataInterface.EndpointCount; index++)
        {
            var endpoint = _dataInterface.GetEndpoint(index);
            if (endpoint == null)
                continue;

            // Only bulk endpoints are kept, judged by the low two type bits. The first IN endpoint
            // becomes read and the first OUT endpoint becomes write.
            var transferType = endpoint.Type & (UsbAddressing)0x03;
            var direction = endpoint.Direction & (UsbAddressing)UsbDirectionIn;
            if (transferType != (UsbAddressing)UsbEndpointTransferTypeBulk)
                continue;

            if (direction == (UsbAddressing)UsbDirectionIn)
            {
                if (_readEndpoint == null)
                    _readEndpoint = endpoint;
            }
            else if (_writeEndpoint == null)
            {
                _writeEndpoint = endpoint;
            }
        }
    }

    private void SetLineCoding(int baudRate, byte dataBits, StopBits stopBits, Parity parity)
    {
        var connection = _connection ?? throw new InvalidOperationException("FM29i USB-C is not connected.");
        var dataInterface = _controlInterface ?? throw new InvalidOperationException("FM29i CDC control interface is not available.");

        // The 7-byte CDC line coding holds the baud rate in bytes 0-3 in host byte order (9600
        // becomes 80 25 00 00 on a little-endian host). Byte 4 holds stop bits: only Two is sent
        // as 2 and anything else as 0. Byte 5 holds parity, and byte 6 holds data bits.
        var lineCoding = new byte[7];
        Array.Copy(BitConverter.GetBytes(baudRate), lineCoding, 4);
        lineCoding[4] = stopBits == StopBits.Two ? (byte)2 : (byte)0;
        lineCoding[5] = parity switch
        {
            Parity.Odd => 1,
            Parity.Even => 2,
            _ => 0
        };
        lineCoding[6] = dataBits;

        var result = connection.ControlTransfer(
            (UsbAddressing)CdcRequestTypeHostToInterface,
            CdcSetLineCoding,
            0,
            dataInterface.Id,
            lineCoding,
            lineCoding.Length,
            ControlTimeout);

        // Success requires all 7 bytes to be transferred.
        if (result != lineCoding.Length)
            throw new IOException("FM29i USB-C SET_LINE_CODING failed.");
    }

    private void SetControlLineState()
    {
        var connection = _connection ?? throw new InvalidOperationException("FM29i USB-C is not connected.");
        var dataInterface = _controlInterface ?? throw new InvalidOperationException("FM29i CDC control interface is not available.");

        // Example: the defaults (DTR on, RTS off) give 0x01, and both on give 0x03.
        var value = (_dtr ? 0x01 : 0) | (_rts ? 0x02 : 0);
        var result = connection.ControlTransfer(
            (UsbAddressing)CdcRequestTypeHostToInterface,
            CdcSetControlLineState,
            value,
            dataInterface.Id,
            null,
            0,
            ControlTimeout);

        // This request has no data stage, so only a negative result counts as failure.
        if (result < 0)
            throw new IOException("FM29i USB-C SET_CONTROL_LINE_STATE failed.");
    }
}
