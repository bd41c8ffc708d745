namespace SolbeDex.Core;

/// <summary>
/// One Lab 3 record as the scale answers *RDF004#: fields separated by ';', the first twelve the
/// same in every mode, the rest laid out by the mode code.
/// </summary>
public sealed class Lab3Record
{
    private Lab3Record(string rawData, DateTime pcReceivedAt)
    {
        RawData = rawData;
        PcReceivedAt = pcReceivedAt;
        var fields = rawData.Trim().Split(';').Select(field => field.Trim()).ToArray();
        SplitFields = fields;

        // Field numbers count from 1, as the Lab 3 layout numbers them; a missing field is empty.
        string Field(int number) => number <= fields.Length ? fields[number - 1] : string.Empty;

        OperatorCode = Field(1);
        SequenceNo = Field(2);
        ModeCode = Field(3);
        Machine = Field(4);
        Group = Field(5);
        ScaleDate = Field(6);
        ScaleTime = Field(7);
        CustomerCode = Field(8);
        ProductCode = Field(9);
        GrossWeight = Field(10);
        TareWeight = Field(11);
        NetWeight = Field(12);

        int expectedFields;
        switch (ModeCode)
        {
            case "0":
            case "2":
                LowLimit = Field(13);
                HighLimit = Field(14);
                CheckResult = Field(15);
                TotalAccumulatedNetWeight = Field(16);
                Unit = Field(17);
                expectedFields = 17;
                break;
            case "1":
                TotalAccumulatedNetWeight = Field(13);
                Unit = Field(14);
                NoOfPieces = Field(15);
                AveragePieceWeight = Field(16);
                AverageWeightUnit = Field(17);
                LowLimit = Field(18);
                HighLimit = Field(19);
                CheckResult = Field(20);
                TotalAccumulatedPieces = Field(21);
                expectedFields = 21;
                break;
            case "3":
                TotalAccumulatedNetWeight = Field(13);
                Unit = Field(14);
                expectedFields = 14;
                break;
            default:
                expectedFields = 0;
                break;
        }

        ParseStatus = string.IsNullOrWhiteSpace(rawData) ? "Empty response"
            : expectedFields == 0 ? $"Unknown mode code '{ModeCode}'"
            : fields.Length < expectedFields ? $"Expected {expectedFields} fields, got {fields.Length}"
            : "OK";

        // Only a record that parsed gets a primary value; the main page shows a parse summary for
        // the others.
        if (ParseStatus == "OK")
        {
            PrimaryValue = ModeCode == "1" ? NoOfPieces : NetWeight;
            PrimaryUnit = ModeCode == "1" ? "pcs" : Unit;
        }
    }

    public string RawData { get; }
    public IReadOnlyList<string> SplitFields { get; }
    public string ParseStatus { get; }
    public DateTime PcReceivedAt { get; }

    public string OperatorCode { get; }
    public string SequenceNo { get; }
    public string ModeCode { get; }
    public string Machine { get; }
    public string Group { get; }
    public string ScaleDate { get; }
    public string ScaleTime { get; }
    public string CustomerCode { get; }
    public string ProductCode { get; }
    public string GrossWeight { get; }
    public string TareWeight { get; }
    public string NetWeight { get; }
    public string LowLimit { get; } = string.Empty;
    public string HighLimit { get; } = string.Empty;
    public string CheckResult { get; } = string.Empty;
    public string TotalAccumulatedNetWeight { get; } = string.Empty;
    public string Unit { get; } = string.Empty;
    public string NoOfPieces { get; } = string.Empty;
    public string AveragePieceWeight { get; } = string.Empty;
    public string AverageWeightUnit { get; } = string.Empty;
    public string TotalAccumulatedPieces { get; } = string.Empty;

    /// <summary>
    /// The Lab 3 line carries no status or descriptions; these stay empty.
    /// </summary>
    public string Status { get; } = string.Empty;
    public string CustomerDescription { get; } = string.Empty;
    public string ProductDescription { get; } = string.Empty;

    public string PrimaryValue { get; } = string.Empty;
    public string PrimaryUnit { get; } = string.Empty;

    public string ModeName => ModeCode switch
    {
        "0" => "Weighing",
        "1" => "Counting",
        "2" => "Auto Tare Accumulation",
        "3" => "Animal Weighing",
        _ => string.Empty
    };

    public static Lab3Record Parse(string rawData) => new(rawData ?? string.Empty, DateTime.Now);
}
