/*
 * Turns ASCII bytes from a transport's read loop into trimmed, non-empty lines and gives them to
 * the readers of command answers. AddReceivedBytes appends to a shared buffer under a lock, moves
 * each complete line into a queue and releases the semaphore once per line. The readers dequeue
 * lines and wait on that semaphore between tries. Text that has no line ending yet stays in the
 * buffer, where ReadShortResponseAsync can take it whole once input has been quiet long enough.
 * ClearReceiveBuffer empties both the buffer and the queue, so answers to earlier commands do not
 * mix into the next one.
 */
using System.Collections.Concurrent;
using System.Text;

namespace SolbeDex.Core;

/// <summary>
/// Cuts the bytes a transport receives into lines and reads the scale's answers from them: the
/// next line, a short answer that may lack its terminator, or a long answer ending at OK.
/// </summary>
public sealed class ScaleLineReceiver
{
    private static readonly Encoding WireEncoding = Encoding.ASCII;

    private readonly ConcurrentQueue<string> _lines = new();
    /// <summary>
    /// Released once per queued line, so its count is at least the queue length. ClearReceiveBuffer
    /// drains the queue but not this count, so a later wait can return with nothing queued; every
    /// reader loops back and checks the queue again.
    /// </summary>
    private readonly SemaphoreSlim _lineSignal = new(0);
    private readonly object _bufferSync = new();
    private readonly StringBuilder _receiveBuffer = new();
    /// <summary>
    /// Environment.TickCount64 in milliseconds at the last append. The quiet-period check in
    /// ReadShortResponseAsync measures from this value.
    /// </summary>
    private long _lastReceiveActivity;

    public void ClearReceiveBuffer()
    {
        lock (_bufferSync)
        {
            _receiveBuffer.Clear();
            _lastReceiveActivity = 0;
            // Drops lines that no reader has taken, so the next answer starts clean.
            while (_lines.TryDequeue(out _))
            {
            }
        }
    }

    public async Task<string> ReadLineAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            if (_lines.TryDequeue(out var line))
            {
                return line;
            }

            // A leftover count from cleared lines only sends the loop round once more.
            await _lineSignal.WaitAsync(cancellationToken);
        }
    }

    public async Task<string> ReadShortResponseAsync(int quietPeriodMs, CancellationToken cancellationToken)
    {
        while (true)
        {
            if (_lines.TryDequeue(out var line))
            {
                return line;
            }

            lock (_bufferSync)
            {
                // Unterminated text counts as a whole answer only after input has been silent for
                // the quiet period. Example: with quietPeriodMs 150 and "123;4" arriving at tick
                // 1000 without CR or LF, the text is returned at the first check at or after tick
                // 1150.
                if (_receiveBuffer.Length > 0 && Environment.TickCount64 - _lastReceiveActivity >= quietPeriodMs)
                {
                    var data = _receiveBuffer.ToString().Trim('\r', '\n');
                    _receiveBuffer.Clear();
                    return data;
                }
            }

            using var slice = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 50 ms slice makes the quiet check run even when no line ever arrives. The catch
            // swallows only the slice's own timeout, so the caller's cancellation still
            // propagates.
            slice.CancelAfter(50);
            try
            {
                await _lineSignal.WaitAsync(slice.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A short response may have no terminator; the quiet period marks it complete.
            }
        }
    }

    public async Task<string> ReadLongResponseAsync(int idleTimeoutMs, int quietPeriodMs, CancellationToken cancellationToken, Action<string>? progress)
    {
        var builder = new StringBuilder();
        var lastActivity = Environment.TickCount64;
        var receivedAny = false;

        while (true)
        {
            if (_lines.TryDequeue(out var line))
            {
                builder.AppendLine(line);
                // Progress receives the whole text gathered so far, not just the new line.
                progress?.Invoke(builder.ToString());
                lastActivity = Environment.TickCount64;
                receivedAny = true;
                if (string.Equals(line.Trim(), "OK", StringComparison.OrdinalIgnoreCase))
                {
                    return builder.ToString();
                }

                continue;
            }

            // Only dequeued lines reset lastActivity; a partial line still sitting in the buffer
            // does not count as activity.
            var silentFor = Environment.TickCount64 - lastActivity;
            // Example with idleTimeoutMs 1000 and quietPeriodMs 100: no line within 1000 ms
            // throws, while 100 ms of silence after at least one line returns what has arrived,
            // even without OK.
            if (receivedAny && silentFor >= quietPeriodMs)
            {
                return builder.ToString();
            }
            if (!receivedAny && silentFor >= idleTimeoutMs)
            {
                throw new TimeoutException("No report data was received before timeout.");
            }

            using var slice = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            slice.CancelAfter(100);
            try
            {
                await _lineSignal.WaitAsync(slice.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Poll the idle/quiet clocks on the next pass.
            }
        }
    }

    public void AddReceivedBytes(ReadOnlySpan<byte> bytes)
    {
        lock (_bufferSync)
        {
            _receiveBuffer.Append(WireEncoding.GetString(bytes));
            _lastReceiveActivity = Environment.TickCount64;
            ExtractLinesLocked();
        }
    }

    private void ExtractLinesLocked()
    {
        while (true)
        {
            var data = _receiveBuffer.ToString();
            // Example: a buffer of "12\r\n\r\n34" yields the line "12", skips the run of endings
            // and keeps "34" for later. Empty lines are never queued, so bare endings wake no
            // reader.
            var lineEnding = data.IndexOfAny(['\r', '\n']);
            if (lineEnding < 0)
            {
                break;
            }

            var line = data[..lineEnding].Trim();
            var next = lineEnding + 1;
            while (next < data.Length && (data[next] == '\r' || data[next] == '\n'))
            {
                next++;
            }

            _receiveBuffer.Clear();
            _receiveBuffer.Append(data[next..]);
            if (line.Length > 0)
            {
                _lines.Enqueue(line);
                _lineSignal.Release();
            }
        }
    }
}
