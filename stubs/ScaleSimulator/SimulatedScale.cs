// Stand-in for the FM29i scale, which is not here. It keeps a scale's state (load, zero, tare,
// unit, mode, PLUs with limits, accumulation, alibi memory) and answers every command the app
// sends from that state, over TCP on 127.0.0.1.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeDex.ScaleSimulator;

public sealed partial class SimulatedScale : IDisposable
{
    private const decimal CapacityKg = 30m;
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private readonly object _sync = new();
    private readonly List<TcpClient> _clients = [];
    private readonly Dictionary<int, PluLimits> _plus = [];
    private readonly List<string> _alibiMemory = [];
    private TcpListener? _listener;

    private decimal _loadKg;
    private decimal _zeroKg;
    private decimal _tareKg;
    private decimal _pieceKg;
    private decimal _totalNetKg;
    private int _totalPieces;
    private int _sequence;
    private int _mode;
    private int _unit = 1;
    private int _plu = 1;

    /// <summary>
    /// Starts listening on 127.0.0.1 and returns the port, which port 0 leaves to the system.
    /// </summary>
    public int Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _listener = listener;
        _ = AcceptLoopAsync(listener);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// One typed line: a load in kg, "count {kg a piece}" for piece counting, or "weigh".
    /// </summary>
    public string ApplyInput(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (_sync)
        {
            if (words is ["weigh"])
            {
                _mode = 0;
                return "Weighing.";
            }

            if (words is ["count", var piece] && decimal.TryParse(piece, NumberStyles.Float, Invariant, out var pieceKg) && pieceKg > 0)
            {
                _mode = 1;
                _pieceKg = pieceKg;
                return $"Counting at {pieceKg} kg a piece.";
            }

            if (words is [var load] && decimal.TryParse(load, NumberStyles.Float, Invariant, out var loadKg))
            {
                _loadKg = loadKg;
                return loadKg > CapacityKg ? $"Load {loadKg} kg: overload." : $"Load {loadKg} kg.";
            }
        }

        return "Type a load in kg, 'count <kg a piece>' or 'weigh'.";
    }

    /// <summary>
    /// The lines the scale answers to one command, *CODE;param;...#; none for the remote keys.
    /// </summary>
    public IReadOnlyList<string> Answer(string command)
    {
        var fields = command.Trim().TrimStart('*').TrimEnd('#').Split(';');
        lock (_sync)
        {
            switch (fields[0])
            {
                case "RDF004":
                    return [RecordLine()];
                case "KBZ":
                    if (!Overloaded)
                    {
                        _zeroKg = _loadKg;
                    }
                    return [];
                case "KBT":
                    if (!Overloaded)
                    {
                        _tareKg = Math.Max(0, GrossKg);
                    }
                    return [];
                case "KBE":
                    Print();
                    return [];
                case "STCHKW":
                    return [SetLimits(fields, counting: false)];
                case "STCHKQ":
                    return [SetLimits(fields, counting: true)];
                case "RPALB":
                    return [.. _alibiMemory, "OK"];
                default:
                    return [SelectPlu(fields)];
            }
        }
    }

    public void Dispose()
    {
        _listener?.Stop();
        lock (_clients)
        {
            foreach (var client in _clients)
            {
                client.Dispose();
            }
        }
    }

    private decimal GrossKg => _loadKg - _zeroKg;
    private decimal NetKg => GrossKg - _tareKg;
    private bool Overloaded => _loadKg > CapacityKg;
    private int Pieces => _pieceKg > 0 ? (int)Math.Round(NetKg / _pieceKg) : 0;
    private string UnitName => _unit switch { 2 => "g", 3 => "lb", _ => "kg" };
    private PluLimits CurrentLimits => _plus.TryGetValue(_plu, out var limits) ? limits : new PluLimits();

    private string Weight(decimal kg)
    {
        return _unit switch
        {
            2 => (kg * 1000m).ToString("0", Invariant),
            3 => (kg * 2.20462262m).ToString("0.000", Invariant),
            _ => kg.ToString("0.000", Invariant)
        };
    }

    private string RecordLine()
    {
        var now = DateTime.Now;
        var over = Overloaded;
        var limits = CurrentLimits;
        string[] fields =
        [
            "1", _sequence.ToString(Invariant), _mode.ToString(Invariant), "1", "1", now.ToString("dd-MM-yy", Invariant),
            now.ToString("HH:mm:ss", Invariant), "0", _plu.ToString(Invariant),
            over ? "OVER" : Weight(GrossKg), Weight(_tareKg), over ? "OVER" : Weight(NetKg)
        ];

        if (_mode == 1)
        {
            var check = over ? string.Empty : Check(Pieces, limits.CountLow, limits.CountHigh);
            return string.Join(';', [
                .. fields, Weight(_totalNetKg), UnitName, over ? "OVER" : Pieces.ToString(Invariant), Weight(_pieceKg), UnitName,
                Format(limits.CountLow), Format(limits.CountHigh), check, _totalPieces.ToString(Invariant)]);
        }

        var weighCheck = over ? string.Empty : Check(decimal.Parse(Weight(NetKg), Invariant), limits.WeighLow, limits.WeighHigh);
        return string.Join(';', [
            .. fields, Format(limits.WeighLow), Format(limits.WeighHigh), weighCheck, Weight(_totalNetKg), UnitName]);
    }

    private static string Check(decimal value, decimal? low, decimal? high)
    {
        if (low is null && high is null)
        {
            return string.Empty;
        }

        return value < low ? "Below" : value > high ? "Above" : "Accept";
    }

    private static string Format(decimal? limit) => limit?.ToString(Invariant) ?? string.Empty;

    /// <summary>
    /// The Print key accumulates the weighing and stores it in the alibi memory; an overload is
    /// not printed.
    /// </summary>
    private void Print()
    {
        if (Overloaded)
        {
            return;
        }

        _sequence++;
        _totalNetKg += NetKg;
        if (_mode == 1)
        {
            _totalPieces += Pieces;
        }

        var now = DateTime.Now;
        _alibiMemory.Add(string.Join(';',
            (_alibiMemory.Count + 1).ToString(Invariant), now.ToString("dd-MM-yy", Invariant), now.ToString("HH:mm:ss", Invariant),
            Weight(GrossKg), Weight(_tareKg), Weight(NetKg), UnitName));
    }

    /// <summary>
    /// *E{unit}LP;{plu}#: unit 1 kg, 2 g, 3 lb; PLU 0 to 999 in at least two digits.
    /// </summary>
    private string SelectPlu(string[] fields)
    {
        var match = SelectPluCode().Match(fields[0]);
        if (!match.Success || fields.Length != 2 || !PluNumber().IsMatch(fields[1]))
        {
            return "ERR";
        }

        _unit = match.Groups[1].Value[0] - '0';
        _plu = int.Parse(fields[1], Invariant);
        return "OK";
    }

    /// <summary>
    /// *STCHKW;lo;hi# and *STCHKQ;lo;hi#: an empty field is no limit; counting limits are whole.
    /// </summary>
    private string SetLimits(string[] fields, bool counting)
    {
        if (fields.Length != 3 || !TryLimit(fields[1], counting, out var low) || !TryLimit(fields[2], counting, out var high) ||
            (low is not null && high is not null && low > high))
        {
            return "ERR";
        }

        var limits = CurrentLimits;
        _plus[_plu] = counting ? limits with { CountLow = low, CountHigh = high } : limits with { WeighLow = low, WeighHigh = high };
        return "OK";
    }

    private static bool TryLimit(string text, bool counting, out decimal? limit)
    {
        limit = null;
        if (text.Length == 0)
        {
            return true;
        }

        var styles = counting ? NumberStyles.None : NumberStyles.AllowDecimalPoint;
        if (!decimal.TryParse(text, styles, Invariant, out var value))
        {
            return false;
        }

        limit = value;
        return true;
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                lock (_clients)
                {
                    _clients.Add(client);
                }
                _ = ServeAsync(client);
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // The listener was stopped.
        }
    }

    /// <summary>
    /// Commands run from '*' to '#'; any line ending the app appends after '#' is skipped.
    /// </summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var pending = new StringBuilder();
            var buffer = new byte[1024];
            try
            {
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    pending.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    int end;
                    while ((end = pending.ToString().IndexOf('#')) >= 0)
                    {
                        var text = pending.ToString(0, end + 1);
                        pending.Remove(0, end + 1);
                        var start = text.LastIndexOf('*');
                        if (start < 0)
                        {
                            continue;
                        }

                        foreach (var line in Answer(text[start..]))
                        {
                            await stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\r\n"));
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // The app or Dispose closed the link.
            }
        }
    }

    [GeneratedRegex("^E([123])LP$")]
    private static partial Regex SelectPluCode();

    [GeneratedRegex("^[0-9]{2,3}$")]
    private static partial Regex PluNumber();

    private sealed record PluLimits(decimal? WeighLow = null, decimal? WeighHigh = null, decimal? CountLow = null, decimal? CountHigh = null);
}
