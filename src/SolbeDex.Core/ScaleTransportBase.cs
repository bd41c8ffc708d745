using System.Text;

namespace SolbeDex.Core;

/// <summary>
/// A transport over a byte link (TCP socket, Bluetooth SPP socket, USB serial driver), in the
/// manner of the BLE transport: one command at a time behind a gate, and a background read loop
/// that feeds a line receiver. Subclasses only open, read, write and close the link.
/// </summary>
public abstract class ScaleTransportBase : IScaleTransport
{
    private static readonly Encoding WireEncoding = Encoding.ASCII;

    private readonly string _commandEnding;
    private readonly SemaphoreSlim _commandGate = new(1, 1);

    private ScaleLineReceiver? _receiver;
    private CancellationTokenSource? _readLoopCts;
    private Task? _readLoop;

    protected ScaleTransportBase(string commandEnding)
    {
        _commandEnding = commandEnding;
    }

    /// <summary>
    /// The link counts as connected while its read loop runs; a closed or failed read ends it.
    /// </summary>
    public bool IsConnected => _readLoop is { IsCompleted: false };

    /// <summary>
    /// Opens the link to the endpoint, or throws; cancelled when the connect timeout passes.
    /// </summary>
    protected abstract Task OpenAsync(string endpoint, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the bytes received next, an empty array when none came yet, or null when the link
    /// was closed by the other side.
    /// </summary>
    protected abstract Task<byte[]?> ReadAsync(CancellationToken cancellationToken);

    protected abstract Task WriteAsync(byte[] bytes, CancellationToken cancellationToken);

    protected abstract void Close();

    public async Task ConnectAsync(string endpoint, int timeoutMs, CancellationToken cancellationToken)
    {
        await _commandGate.WaitAsync(cancellationToken);
        try
        {
            DisconnectCore();
            using (var connectCts = CreateLinkedTimeout(cancellationToken, timeoutMs))
            {
                await OpenAsync(endpoint, connectCts.Token);
            }

            var receiver = new ScaleLineReceiver();
            var readLoopCts = new CancellationTokenSource();
            _receiver = receiver;
            _readLoopCts = readLoopCts;
            _readLoop = Task.Run(() => ReadLoopAsync(receiver, readLoopCts.Token));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            DisconnectCore();
            throw new TimeoutException($"Could not connect to {endpoint} within {Math.Max(1000, timeoutMs)} ms.");
        }
        catch
        {
            DisconnectCore();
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
            DisconnectCore();
            return;
        }

        try
        {
            DisconnectCore();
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
            var receiver = ConnectedReceiver();
            using var timeoutCts = CreateLinkedTimeout(cancellationToken, timeoutMs);
            await WriteAsync(WireEncoding.GetBytes(ApplyCommandEnding(command, _commandEnding)), timeoutCts.Token);

            if (!expectResponse)
            {
                return string.Empty;
            }

            return command.Equals(PollingMonitor.ReadRecordCommand, StringComparison.OrdinalIgnoreCase)
                ? await receiver.ReadShortResponseAsync(150, timeoutCts.Token)
                : await receiver.ReadLineAsync(timeoutCts.Token);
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
            var receiver = ConnectedReceiver();
            receiver.ClearReceiveBuffer();
            await WriteAsync(WireEncoding.GetBytes(ApplyCommandEnding(command, _commandEnding)), cancellationToken);
            return await receiver.ReadLongResponseAsync(Math.Max(1000, idleTimeoutMs), Math.Max(100, quietPeriodMs), cancellationToken, progress);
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
            _receiver?.ClearReceiveBuffer();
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

    /// <summary>
    /// A token source that cancels with the caller's token or after the timeout, never under 1000 ms.
    /// </summary>
    public static CancellationTokenSource CreateLinkedTimeout(CancellationToken cancellationToken, int timeoutMs)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(Math.Max(1000, timeoutMs));
        return cts;
    }

    private ScaleLineReceiver ConnectedReceiver()
    {
        return IsConnected && _receiver is { } receiver
            ? receiver
            : throw new IOException("The scale is not connected.");
    }

    /// <summary>
    /// Appends the configured ending (None, CR, LF, CRLF) unless the command already ends a line.
    /// </summary>
    public static string ApplyCommandEnding(string command, string commandEnding)
    {
        if (command.EndsWith("\r", StringComparison.Ordinal) || command.EndsWith("\n", StringComparison.Ordinal))
        {
            return command;
        }

        return commandEnding switch
        {
            "CR" => command + "\r",
            "LF" => command + "\n",
            "CRLF" => command + "\r\n",
            _ => command
        };
    }

    private async Task ReadLoopAsync(ScaleLineReceiver receiver, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var bytes = await ReadAsync(cancellationToken);
                if (bytes is null)
                {
                    return;
                }

                receiver.AddReceivedBytes(bytes);
            }
        }
        catch
        {
            // A failed read means the link is gone; IsConnected turns false as the loop ends.
        }
    }

    private void DisconnectCore()
    {
        _readLoopCts?.Cancel();
        _readLoopCts?.Dispose();
        _readLoopCts = null;
        _readLoop = null;
        _receiver = null;
        try
        {
            Close();
        }
        catch
        {
            // The link may already be closed.
        }
    }
}
