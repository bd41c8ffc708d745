using System.Net;
using System.Net.Sockets;
using SolbeDex.Core;
using SolbeDex.ScaleSimulator;
using Xunit;

namespace SolbeDex.Tests;

/// <summary>
/// The jobs the Core carries, through PollingMonitor over TCP against the simulated scale, which
/// starts each test with 2.5 kg on the platform.
/// </summary>
public sealed class MonitorTests : IAsyncLifetime
{
    private readonly SimulatedScale _scale = new();
    private PollingMonitor _monitor = null!;

    public async Task InitializeAsync()
    {
        var port = _scale.Start(0);
        _scale.ApplyInput("2.5");
        _monitor = new PollingMonitor(new ScaleTcpClient());
        await _monitor.ConnectAsync("127.0.0.1", port);
    }

    public async Task DisposeAsync()
    {
        await _monitor.DisposeAsync();
        _scale.Dispose();
    }

    [Fact]
    public async Task PollingShowsTheLoadAsItChanges()
    {
        var raws = new List<string>();
        var fourKilos = new TaskCompletionSource<Lab3Record>();
        var first = new TaskCompletionSource<Lab3Record>();
        _monitor.RawReceived += (_, raw) => raws.Add(raw);
        _monitor.RecordReceived += (_, record) =>
        {
            first.TrySetResult(record);
            if (record.NetWeight == "4.000")
            {
                fourKilos.TrySetResult(record);
            }
        };

        _monitor.StartPolling(50);
        var record = await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
        _scale.ApplyInput("4");
        await fourKilos.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("OK", record.ParseStatus);
        Assert.Equal(("2.500", "kg"), (record.PrimaryValue, record.PrimaryUnit));
        Assert.Equal("Weighing", record.ModeName);
        Assert.Equal(record.RawData, raws[0]);
        Assert.True(_monitor.IsPolling);
    }

    [Fact]
    public async Task RemoteKeysTareZeroAndPrintTheWeighing()
    {
        await _monitor.SendRemoteKeyAsync("*KBT#");
        var tared = await _monitor.ReadOnceAsync(2000, CancellationToken.None);
        _scale.ApplyInput("3.5");
        await _monitor.SendRemoteKeyAsync("*KBE#");
        var printed = await _monitor.ReadOnceAsync(2000, CancellationToken.None);
        await _monitor.SendRemoteKeyAsync("*KBZ#");
        var zeroed = await _monitor.ReadOnceAsync(2000, CancellationToken.None);

        Assert.Equal(("2.500", "0.000"), (tared.TareWeight, tared.NetWeight));
        Assert.Equal(("1", "1.000", "1.000"), (printed.SequenceNo, printed.NetWeight, printed.TotalAccumulatedNetWeight));
        Assert.Equal("0.000", zeroed.GrossWeight);
    }

    [Fact]
    public async Task SelectingAPluChangesProductAndUnit()
    {
        await _monitor.SendProductionCommandAsync("*E2LP;07#", CancellationToken.None);
        var record = await _monitor.ReadOnceAsync(2000, CancellationToken.None);

        Assert.Equal(("7", "2500", "g"), (record.ProductCode, record.NetWeight, record.Unit));
    }

    [Fact]
    public async Task LimitsAreCheckedInWeighingAndCounting()
    {
        await _monitor.SendProductionCommandAsync("*STCHKW;1;2#", CancellationToken.None);
        var weighing = await _monitor.ReadOnceAsync(2000, CancellationToken.None);
        _scale.ApplyInput("count 0.05");
        await _monitor.SendProductionCommandAsync("*STCHKQ;40;#", CancellationToken.None);
        var counting = await _monitor.ReadOnceAsync(2000, CancellationToken.None);

        Assert.Equal(("1", "2", "Above"), (weighing.LowLimit, weighing.HighLimit, weighing.CheckResult));
        Assert.Equal(("50", "pcs", "40", "", "Accept"), (counting.PrimaryValue, counting.PrimaryUnit, counting.LowLimit, counting.HighLimit, counting.CheckResult));
    }

    [Fact]
    public async Task RefusedProductionCommandThrows()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _monitor.SendProductionCommandAsync("*STCHKW;5;1#", CancellationToken.None));

        Assert.Contains("ERR", error.Message);
    }

    [Fact]
    public async Task AlibiReportListsEachPrintedWeighing()
    {
        await _monitor.SendRemoteKeyAsync("*KBE#");
        await _monitor.ReadOnceAsync(2000, CancellationToken.None);
        _scale.ApplyInput("1");
        await _monitor.SendRemoteKeyAsync("*KBE#");
        var progress = new List<string>();

        var report = await _monitor.SendLongCommandAsync("*RPALB#", progress.Add, CancellationToken.None);

        var lines = report.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("1;", lines[0]);
        Assert.EndsWith(";2.500;0.000;2.500;kg", lines[0]);
        Assert.EndsWith(";1.000;0.000;1.000;kg", lines[1]);
        Assert.Equal("OK", lines[2]);
        Assert.Equal(report, progress[^1]);
    }

    [Fact]
    public async Task CsvHoldsAHeaderAndARowPerRecord()
    {
        var records = new[]
        {
            await _monitor.ReadOnceAsync(2000, CancellationToken.None),
            await _monitor.ReadOnceAsync(2000, CancellationToken.None)
        };

        var rows = CsvExporter.BuildCsv(records).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(3, rows.Length);
        Assert.StartsWith("Received At,Mode,Status,Operator,", rows[0]);
        Assert.Contains(",Weighing,,1,0,1,1,", rows[1]);
        Assert.Contains(",2.500,0.000,2.500,kg,", rows[2]);
    }

    [Fact]
    public async Task LostLinkReconnectsOnceThenStopsPolling()
    {
        var statuses = new List<string>();
        var stopped = new TaskCompletionSource();
        var first = new TaskCompletionSource();
        _monitor.StatusChanged += (_, status) => statuses.Add(status);
        _monitor.RecordReceived += (_, _) => first.TrySetResult();
        _monitor.PollingStopped += (_, _) => stopped.TrySetResult();
        _monitor.StartPolling(50);
        await first.Task.WaitAsync(TimeSpan.FromSeconds(10));

        _scale.Dispose();
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Equal("Reconnecting...", statuses[0]);
        Assert.StartsWith("Error: ", statuses[1]);
        Assert.False(_monitor.IsConnected);
        Assert.False(_monitor.IsPolling);
    }

    [Fact]
    public async Task PollThatGetsNoBytesReportsAndGoesOn()
    {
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
        monitor.StartPolling(50, readTimeoutMs: 1000);
        await noBytes.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(monitor.IsPolling);
        Assert.True(monitor.IsConnected);
    }
}
