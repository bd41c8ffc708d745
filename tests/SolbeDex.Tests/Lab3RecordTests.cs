/*
 * Checks how Lab3Record.Parse reads a semicolon-separated scale line by the mode code in its third
 * field, how it reports bad lines, and how CsvExporter quotes the values it writes.
 */
using SolbeDex.Core;
using Xunit;

namespace SolbeDex.Tests;

public sealed class Lab3RecordTests
{
    [Fact]
    public void EachModeIsReadByItsOwnLayout()
    {
        // Mode 1 (Counting) has 21 fields, and its primary value is the piece count "20", shown in
        // pcs instead of the weight unit.
        var counting = Lab3Record.Parse("2;5;1;3;4;13-12-26;10:11:12;C1;P9;1.020;0.020;1.000;6.000;kg;20;0.050;kg;10;30;Accept;120");
        // Mode 2 has 17 fields. Its primary value is the net "1.000", and its unit "lb" comes from
        // the last field.
        var autoTare = Lab3Record.Parse("2;5;2;3;4;13-12-26;10:11:12;C1;P9;1.020;0.020;1.000;0.5;1.5;Accept;6.000;lb");
        // Mode 3 (Animal Weighing) has 15 fields and no check-result field, so CheckResult is
        // empty.
        var animal = Lab3Record.Parse("2;5;3;3;4;13-12-26;10:11:12;C1;P9;81.2;1.2;80.0;240.0;kg");

        Assert.Equal(("OK", "Counting", "20", "pcs"), (counting.ParseStatus, counting.ModeName, counting.PrimaryValue, counting.PrimaryUnit));
        Assert.Equal(("0.050", "kg", "10", "30", "Accept", "120"),
            (counting.AveragePieceWeight, counting.AverageWeightUnit, counting.LowLimit, counting.HighLimit, counting.CheckResult, counting.TotalAccumulatedPieces));
        Assert.Equal(("1.000", "lb", "0.5", "6.000"), (autoTare.PrimaryValue, autoTare.PrimaryUnit, autoTare.LowLimit, autoTare.TotalAccumulatedNetWeight));
        Assert.Equal(("Animal Weighing", "80.0", "kg", "240.0", ""), (animal.ModeName, animal.PrimaryValue, animal.Unit, animal.TotalAccumulatedNetWeight, animal.CheckResult));
        Assert.Equal(("C1", "P9", "13-12-26", "10:11:12"), (animal.CustomerCode, animal.ProductCode, animal.ScaleDate, animal.ScaleTime));
    }

    [Fact]
    public void BadLinesAreNotOkAndHaveNoPrimaryValue()
    {
        // Mode 0 needs 17 fields. A 10-field line is flagged, yet the fields that are present,
        // such as the gross "2.500", are still filled in.
        var truncated = Lab3Record.Parse("1;0;0;1;1;13-12-26;10:11:12;0;1;2.500");
        var unknownMode = Lab3Record.Parse("1;0;7;1;1;13-12-26;10:11:12;0;1;2.500;0.000;2.500;;;;0.000;kg");

        Assert.Equal("Expected 17 fields, got 10", truncated.ParseStatus);
        Assert.Equal("2.500", truncated.GrossWeight);
        Assert.Equal("Unknown mode code '7'", unknownMode.ParseStatus);
        Assert.Equal("Empty response", Lab3Record.Parse("").ParseStatus);
        // A record that is not OK leaves PrimaryValue empty, even when the weight fields were
        // read.
        Assert.All([truncated, unknownMode], record => Assert.Equal("", record.PrimaryValue));
    }

    [Fact]
    public void CsvQuotesValuesWithCommasQuotesOrLineBreaks()
    {
        // The customer code contains a comma and quotes, and the product code contains a line
        // feed.
        var record = Lab3Record.Parse("1;0;0;1;1;13-12-26;10:11:12;A,\"B\";Line\nTwo;2.500;0.000;2.500;;;;0.000;kg");

        var csv = CsvExporter.BuildCsv([record]);

        // Fields with a comma, quote or line break are wrapped in quotes with the inner quotes
        // doubled, so A,"B" becomes "A,""B""". Empty fields stay bare.
        Assert.Contains(",\"A,\"\"B\"\"\",,\"Line\nTwo\",,2.500,", csv);
    }
}
