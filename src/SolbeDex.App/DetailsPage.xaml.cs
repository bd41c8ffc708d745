/*
 * Shows the fields of the last record in AppState.History as a two-column name and value grid,
 * rebuilt from scratch each time the page appears or OnRefreshClicked runs. RefreshDetails clears
 * the grid, then calls AddRow once per field. AddRow appends an auto-height row holding a bold
 * name label and a word-wrapped value label. Blank values show as "---" through Dash and
 * JoinValueUnit, and weights are shown with their unit appended.
 */
using SolbeDex.Core;
using System;
using System.Linq;

namespace SolbeDex.App;

public partial class DetailsPage : ContentPage
{
    public DetailsPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Rebuilding on every appearance lets the page pick up a record added to the history while
        // it was hidden.
        RefreshDetails();
    }

    private void OnRefreshClicked(object sender, EventArgs e)
    {
        RefreshDetails();
    }

    private void RefreshDetails()
    {
        // Children and row definitions must both be cleared, because AddRow takes each new row
        // index from RowDefinitions.Count and leftover rows would push the new labels below stale
        // ones.
        DetailsGrid.Clear();
        DetailsGrid.RowDefinitions.Clear();

        // An empty history gives null here, and the page then shows a single status row instead of
        // the field list.
        var record = AppState.History.LastOrDefault();
        if (record == null)
        {
            AddRow(SolbeDex.App.Resources.Strings.AppStrings.Status, SolbeDex.App.Resources.Strings.AppStrings.NoRecordReceived);
            return;
        }

        AddRow(SolbeDex.App.Resources.Strings.AppStrings.ReceivedAt, record.PcReceivedAt.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.Mode, record.ModeName);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.Status, record.Status);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.Operator, record.OperatorCode);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.Sequence, record.SequenceNo);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.Machine, record.Machine);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.Group, record.Group);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.ScaleDate, record.ScaleDate);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.ScaleTime, record.ScaleTime);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.CustomerCode, record.CustomerCode);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.CustomerDescription, record.CustomerDescription);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.ProductCode, record.ProductCode);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.ProductDescription, record.ProductDescription);
        // A blank weight shows as "---" with no unit, and the shared Unit also gets its own row
        // further down.
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.Gross, JoinValueUnit(record.GrossWeight, record.Unit));
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.TareWeight, JoinValueUnit(record.TareWeight, record.Unit));
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.Net, JoinValueUnit(record.NetWeight, record.Unit));
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.Unit, record.Unit);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.LoLimit, record.LowLimit);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.HiLimit, record.HighLimit);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.CheckResult, record.CheckResult);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.AveragePieceWeight, JoinValueUnit(record.AveragePieceWeight, record.AverageWeightUnit));
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.NoOfPieces, record.NoOfPieces);
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.TotalNet, JoinValueUnit(record.TotalAccumulatedNetWeight, record.Unit));
        AddRow(SolbeDex.App.Resources.Strings.AppStrings.TotalPieces, record.TotalAccumulatedPieces);
    }

    private void AddRow(string name, string value)
    {
        // Reading the count before adding gives the new row's zero-based index, so the first call
        // after a clear uses row 0 and the next uses row 1.
        var row = DetailsGrid.RowDefinitions.Count;
        DetailsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var label = new Label
        {
            Text = name,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#333333"),
            VerticalTextAlignment = TextAlignment.Start
        };

        var valueLabel = new Label
        {
            Text = Dash(value),
            TextColor = Color.FromArgb("#005FB8"),
            LineBreakMode = LineBreakMode.WordWrap
        };

        DetailsGrid.Add(label, 0, row);
        DetailsGrid.Add(valueLabel, 1, row);
    }

    /// <summary>
    /// Example: value " 12.5 " with unit "kg" gives "12.5 kg", and with a blank unit it gives
    /// "12.5". A blank value gives "---" even when a unit is present. The result is never blank, so
    /// Dash in AddRow leaves it unchanged.
    /// </summary>
    private static string JoinValueUnit(string value, string unit)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "---";

        return string.IsNullOrWhiteSpace(unit)
            ? value.Trim()
            : $"{value.Trim()} {unit.Trim()}";
    }

    private static string Dash(string value)
    {
        // Null, empty or whitespace-only values become "---" so no value cell is left empty, and
        // other values are trimmed.
        return string.IsNullOrWhiteSpace(value) ? "---" : value.Trim();
    }
}
