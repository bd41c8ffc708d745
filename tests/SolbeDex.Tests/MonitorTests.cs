/*
 * Drives PollingMonitor against a simulated scale over TCP and checks the results: polling, remote
 * keys, refused commands, CSV export, link loss and silent peers. Most tests use the scale and
 * monitor that ConnectedScaleTests sets up fresh for each test. Events are turned into awaitable
 * tasks with TaskCompletionSource, and each wait has a time limit, so a missing event fails the
 * test instead of hanging it.
 */
using System.Net;
using System.Net.Sockets;
using SolbeDex.Core;
using Xunit;

namespace SolbeDex.Tests;

/// <summary>
/// The jobs the Core carries, through PollingMonitor over the transport the app picks for TCP,
/// against the simulated scale, which starts each test with 2.5 kg on the platform.
/// </summary>
public sealed class MonitorTests : ConnectedScaleTests
{
    [Fact]
    public async Task PollingShowsTheLoadAsItChanges()
    {
        var raws = new List<string>();
        // Records keep arriving, so TrySetResult is used: the first result wins and later calls
        // are ignored.
        var fourKilos = new TaskCompletionSource<Lab3Record>();
        var first = new TaskCompletionSource<Lab3Record>();
        Monitor.RawReceived += (_, raw) => raws.Add(raw);
        Monitor.RecordReceived += (_, record) =>
        {
            first.TrySetResult(record);
            if (record.NetWeight == "4.000")
            {
                fourKilos.TrySetResult(record);
            }
        };

        Monitor.StartPolling(50);
        var record = await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The load changes only after the first record has arrived, which proves that polling
        // keeps reading new values.
        Scale.ApplyInput("4");
        await fourKilos.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("OK", record.ParseStatus);
        Assert.Equal(("2.500", "kg"), (record.PrimaryValue, record.PrimaryUnit));
        Assert.Equal("Weighing", record.ModeName);
        // The first raw line passed to RawReceived is the same line that the first record was
        // parsed from.
        Assert.Equal(record.RawData, raws[0]);
        Assert.True(Monitor.IsPolling);
    }

    [Fact]
    public async Task RemoteKeysTareZeroAndPrintTheWeighing()
    {
        // Tare at 2.5 kg leaves a net of 0. After the load is raised to 3.5 kg, the print key
        // reports a net of 3.5 − 2.5 = 1.000, sequence 1, and a total of 1.000.
        await Monitor.SendRemoteKeyAsync("*KBT#");
        var tared = await Monitor.ReadOnceAsync(2000, CancellationToken.None);
        Scale.ApplyInput("3.5");
        await Monitor.SendRemoteKeyAsync("*KBE#");
        var printed = await Monitor.ReadOnceAsync(2000, CancellationToken.None);
        // Zeroing brings the gross reading back to 0.000.
        await Monitor.SendRemoteKeyAsync("*KBZ#");
        var zeroed = await Monitor.ReadOnceAsync(2000, CancellationToken.None);

        Assert.Equal(("2.500", "0.000"), (tared.TareWeight, tared.NetWeight));
        Assert.Equal(("1", "1.000", "1.000"), (printed.SequenceNo, printed.NetWeight, printed.TotalAccumulatedNetWeight));
        Assert.Equal("0.000", zeroed.GrossWeight);
    }

    [Fact]
    public async Task RefusedProductionCommandThrows()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Monitor.SendProductionCommandAsync("*STCHKW;5;1#", CancellationToken.None));

        // The monitor throws the scale's ERR reply as an InvalidOperationException, and the reply
        // text appears in the message.
        Assert.Contains("ERR", error.Message);
    }

    [Fact]
    public async Task CsvHoldsAHeaderAndARowPerRecord()
    {
        var records = new[]
        {
            await Monitor.ReadOnceAsync(2000, CancellationToken.None),
            await Monitor.ReadOnceAsync(2000, CancellationToken.None)
        };

        // Rows end with CRLF. Two records give three rows: the header and one row per record.
        var rows = CsvExporter.BuildCsv(records).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(3, rows.Length);
        Assert.StartsWith("Received At,Mode,Status,Operator,", rows[0]);
        Assert.Contains(",Weighing,,1,0,1,1,", rows[1]);
        // With nothing tared, the 2.5 kg load appears as gross 2.500, tare 0.000, net 2.500 in kg.
        Assert.Contains(",2.500,0.000,2.500,kg,", rows[2]);
    }

    [Fact]
    public async Task LostLinkReconnectsOnceThenStopsPolling()
    {
        var statuses = new List<string>();
        var stopped = new TaskCompletionSource();
        var first = new TaskCompletionSource();
        Monitor.StatusChanged += (_, status) => statuses.Add(status);
        Monitor.RecordReceived += (_, _) => first.TrySetResult();
        Monitor.PollingStopped += (_, _) => stopped.TrySetResult();
        Monitor.StartPolling(50);
        await first.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Disposing the scale cuts the link after at least one good read. The monitor reports one
        // reconnect attempt, then an error, then raises PollingStopped.
        Scale.Dispose();
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Equal("Reconnecting...", statuses[0]);
        Assert.StartsWith("Error: ", statuses[1]);
        Assert.False(Monitor.IsConnected);
        Assert.False(Monitor.IsPolling);
    }

    [Fact]
    public async Task PollThatGetsNoBytesReportsAndGoesOn()
    {
        // The listener takes connections but never replies, so each poll times out with no bytes.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        await using var monitor = new PollingMonitor(new ScaleTcpClient());
        var noBytes = new TaskCompletionSource<string>();
        monitor.StatusChanged += (_, status) =>
        {
            if (status.Contains("No bytes"))
            {
                noBytes.TrySetResult(status);
            }
        };

        await monitor.ConnectAsync("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port);
        // With a 1000 ms read timeout, a poll that gets no bytes only reports a "No bytes" status.
        // Polling and the connection both stay up.
        monitor.StartPolling(50, readTimeoutMs: 1000);
        await noBytes.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(monitor.IsPolling);
        Assert.True(monitor.IsConnected);
    }
}
