using UsbSerialForAndroid.Net.Enums;

namespace SolbeDex.App;

/// <summary>
/// A USB serial driver as the USB OTG transport drives it: the FM29i's own CDC driver, or a
/// driver of the UsbSerialForAndroid.Net package for other USB serial chips.
/// </summary>
internal interface IAndroidSerialDriver
{
    bool Connected { get; }

    Task OpenAsync(int baudRate, byte dataBits, StopBits stopBits, Parity parity);

    /// <summary>
    /// The bytes read, or null when nothing came before the read timeout.
    /// </summary>
    Task<byte[]?> ReadAsync();

    Task WriteAsync(byte[] buffer);

    void Close();
}
