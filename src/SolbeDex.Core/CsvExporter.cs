using System.Globalization;
using System.Text;

namespace SolbeDex.Core;

/// <summary>
/// Writes records as CSV: a header row, then one row per record with the fields the details page
/// shows, in its order.
/// </summary>
public static class CsvExporter
{
    private static readonly string[] Header =
    [
        "Received At", "Mode", "Status", "Operator", "Sequence", "Machine", "Group", "Scale Date", "Scale Time",
        "Customer Code", "Customer Description", "Product Code", "Product Description", "Gross", "Tare", "Net", "Unit",
        "Lo Limit", "Hi Limit", "Check Result", "Average Piece Weight", "Average Weight Unit", "No. of Pieces",
        "Total Net", "Total Pieces"
    ];

    public static string BuildCsv(IEnumerable<Lab3Record> records)
    {
        var builder = new StringBuilder();
        AppendRow(builder, Header);
        foreach (var record in records)
        {
            AppendRow(builder,
            [
                record.PcReceivedAt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), record.ModeName, record.Status,
                record.OperatorCode, record.SequenceNo, record.Machine, record.Group, record.ScaleDate, record.ScaleTime,
                record.CustomerCode, record.CustomerDescription, record.ProductCode, record.ProductDescription,
                record.GrossWeight, record.TareWeight, record.NetWeight, record.Unit, record.LowLimit, record.HighLimit,
                record.CheckResult, record.AveragePieceWeight, record.AverageWeightUnit, record.NoOfPieces,
                record.TotalAccumulatedNetWeight, record.TotalAccumulatedPieces
            ]);
        }

        return builder.ToString();
    }

    private static void AppendRow(StringBuilder builder, IEnumerable<string> values)
    {
        builder.Append(string.Join(",", values.Select(Quote))).Append("\r\n");
    }

    /// <summary>
    /// A value holding a comma, a quote or a line break is quoted, its quotes doubled.
    /// </summary>
    private static string Quote(string value)
    {
        return value.IndexOfAny([',', '"', '\r', '\n']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
