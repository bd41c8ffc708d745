using System.Net.Sockets;

namespace SolbeDex.Core;

/// <summary>
/// The TCP link to the scale's network module. Commands go out as they are, with no line ending.
/// </summary>
public sealed class ScaleTcpClient : ScaleTransportBase
{
    private readonly byte[] _readBuffer = new byte[4096];
    private TcpClient? _client;
    private NetworkStream? _stream;

    public ScaleTcpClient()
        : base("None")
    {
    }

    /// <summary>
    /// The port that ConnectAsync dials at the endpoint's host; the monitor sets it from the
    /// settings before each connect.
    /// </summary>
    public int Port { get; set; } = 8899;

    protected override async Task OpenAsync(string endpoint, CancellationToken cancellationToken)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(endpoint, Port, cancellationToken);
        }
        catch
        {
            client.Dispose();
            throw;
        }

        _client = client;
        _stream = client.GetStream();
    }

    protected override async Task<byte[]?> ReadAsync(CancellationToken cancellationToken)
    {
        var stream = _stream ?? throw new IOException("TCP is not connected.");
        var read = await stream.ReadAsync(_readBuffer, cancellationToken);
        return read == 0 ? null : _readBuffer[..read];
    }

    protected override Task WriteAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        var stream = _stream ?? throw new IOException("TCP is not connected.");
        return stream.WriteAsync(bytes, cancellationToken).AsTask();
    }

    protected override void Close()
    {
        var client = _client;
        _client = null;
        _stream = null;
        client?.Dispose();
    }
}
