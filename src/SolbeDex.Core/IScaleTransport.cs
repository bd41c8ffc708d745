namespace SolbeDex.Core;

/// <summary>
/// One link to the scale (TCP, USB OTG serial, Bluetooth SPP or BLE); commands go out one at a
/// time and their answers come back as lines.
/// </summary>
public interface IScaleTransport : IAsyncDisposable
{
    bool IsConnected { get; }

    Task ConnectAsync(string endpoint, int timeoutMs, CancellationToken cancellationToken);

    Task DisconnectAsync();

    Task<string> SendCommandAsync(string command, bool expectResponse, int timeoutMs, CancellationToken cancellationToken);

    Task<string> SendLongCommandAsync(string command, int idleTimeoutMs, int quietPeriodMs, CancellationToken cancellationToken, Action<string>? progress = null);

    Task ResetReceiveStateAsync(CancellationToken cancellationToken);
}
