/*
 * Lets the user choose a PLU number and unit and set low and high check limits for weighing or
 * counting. It sends each choice as a text command to the connected monitor held in AppState. Each
 * time the page appears, its fields are filled from the last stored history record. After a
 * successful PLU selection, they are refilled from a fresh read of the monitor. Each button
 * handler first checks the connection and validates input, and all progress and outcomes appear in
 * the status label.
 */
using SolbeDex.App.Resources.Strings;
using SolbeDex.Core;
using System.Globalization;

namespace SolbeDex.App;

public partial class ProductionSettingsPage : ContentPage
{
    public ProductionSettingsPage()
    {
        InitializeComponent();
        UnitPicker.SelectedIndex = 0;
        LimitFunctionPicker.SelectedIndex = 0;
        // Shows the last saved PLU, using invariant digits.
        PluNoEntry.Text = AppState.LastSelectedPlu.ToString(CultureInfo.InvariantCulture);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so returning to the page overwrites unsaved edits whenever
        // history has a record.
        LoadCurrentRecordDefaults();
    }

    private void LoadCurrentRecordDefaults()
    {
        var record = AppState.History.LastOrDefault();

        // With empty history the fields keep whatever they already hold.
        if (record == null)
            return;

        ApplyRecordDefaults(record);
    }

    private void ApplyRecordDefaults(Lab3Record record)
    {
        // The unit text is trimmed and lowercased before matching, so " LB" selects index 2, and
        // any other text falls back to index 0.
        UnitPicker.SelectedIndex = record.Unit.Trim().ToLowerInvariant() switch
        {
            "g" => 1,
            "lb" => 2,
            _ => 0
        };

        // Only the exact mode code "1" selects the counting function at index 1.
        LimitFunctionPicker.SelectedIndex = record.ModeCode == "1" ? 1 : 0;
        LoLimitEntry.Text = record.LowLimit.Trim();
        HiLimitEntry.Text = record.HighLimit.Trim();
    }

    private async void OnSelectPluClicked(object sender, EventArgs e)
    {
        if (!TryGetConnectedMonitor(out var monitor))
        {
            await DisplayAlertAsync(AppStrings.NotConnected, AppStrings.PleaseConnectFirst, AppStrings.Ok);
            return;
        }

        if (!TryGetPluNo(out var pluNo))
        {
            await DisplayAlertAsync(AppStrings.InvalidPluNo, AppStrings.PleaseEnterPluNo, AppStrings.Ok);
            return;
        }

        // Maps picker index 0, 1 and 2 to unit codes 1, 2 and 3, and an unselected picker (-1)
        // also gives 1.
        int unitCode = UnitPicker.SelectedIndex switch
        {
            1 => 2,
            2 => 3,
            _ => 1
        };
        // The format "00" only pads, so unit index 1 with PLU 7 gives "*E2LP;07#", while PLU 123
        // gives "*E2LP;123#".
        var command = $"*E{unitCode}LP;{pluNo.ToString("00", CultureInfo.InvariantCulture)}#";

        if (!await SendProductionCommandAsync(monitor, command, string.Format(AppStrings.PluSelectionSent, pluNo)))
            return;

        // The PLU is stored only after the send completed without an exception.
        AppState.SaveLastSelectedPlu(pluNo);
        // Reads the monitor back so the unit and limit fields show its values for the new PLU.
        await RefreshSelectedPluLimitsAsync(monitor, pluNo);
    }

    private async void OnSetLimitsClicked(object sender, EventArgs e)
    {
        if (!TryGetConnectedMonitor(out var monitor))
        {
            await DisplayAlertAsync(AppStrings.NotConnected, AppStrings.PleaseConnectFirst, AppStrings.Ok);
            return;
        }

        bool isCountingFunction = LimitFunctionPicker.SelectedIndex == 1;

        var lowLimit = NormalizeLimit(LoLimitEntry.Text);
        var highLimit = NormalizeLimit(HiLimitEntry.Text);

        if (isCountingFunction)
        {
            // Empty limits pass validation, so a command such as "*STCHKQ;;50#" can be sent.
            if (!IsValidCountingLimit(lowLimit) || !IsValidCountingLimit(highLimit))
            {
                await DisplayAlertAsync(AppStrings.InvalidLimit, AppStrings.CountingLimitInvalid, AppStrings.Ok);
                return;
            }
        }
        else
        {
            if (!IsValidWeighingLimit(lowLimit) || !IsValidWeighingLimit(highLimit))
            {
                await DisplayAlertAsync(AppStrings.InvalidLimit, AppStrings.WeighingLimitInvalid, AppStrings.Ok);
                return;
            }
        }

        var command = isCountingFunction
            ? $"*STCHKQ;{lowLimit};{highLimit}#"
            : $"*STCHKW;{lowLimit};{highLimit}#";

        await SendProductionCommandAsync(monitor, command, AppStrings.LoHiLimitCommandSent);
    }

    private async Task<bool> SendProductionCommandAsync(PollingMonitor monitor, string command, string successMessage)
    {
        try
        {
            SetStatus(AppStrings.SendingCommand, Colors.Gray);
            await monitor.SendProductionCommandAsync(command, CancellationToken.None);
            SetStatus(successMessage, Color.FromArgb("#008000"));
            return true;
        }
        catch (Exception ex)
        {
            SetStatus(AppStrings.CommandFailed, Color.FromArgb("#D00000"));
            // Shows the exception message in an alert, unlike a failed refresh, which only updates
            // the status label.
            await DisplayAlertAsync(AppStrings.CommandError, ex.Message, AppStrings.Ok);
            return false;
        }
    }

    private async Task RefreshSelectedPluLimitsAsync(PollingMonitor monitor, int pluNo)
    {
        try
        {
            SetStatus(AppStrings.ReadingSelectedPlu, Colors.Gray);

            var record = await monitor.ReadOnceAsync(5000, CancellationToken.None);

            if (!string.Equals(record.ParseStatus, "OK", StringComparison.Ordinal))
            {
                // A parse status other than exactly "OK" becomes an exception so the catch below
                // reports it with the PLU.
                throw new InvalidOperationException(record.ParseStatus);
            }

            ApplyRecordDefaults(record);
            SetStatus(string.Format(AppStrings.PluSelectionSynced, pluNo), Color.FromArgb("#008000"));
        }
        catch (Exception ex)
        {
            SetStatus(string.Format(AppStrings.PluLimitsRefreshFailed, pluNo, ex.Message), Color.FromArgb("#D00000"));
        }
    }

    private static bool TryGetConnectedMonitor(out PollingMonitor monitor)
    {
        monitor = AppState.ActiveMonitor;

        if (monitor != null && monitor.IsConnected)
            return true;

        // Clears the out value so a disconnected monitor is never handed to callers.
        monitor = null;
        return false;
    }

    private bool TryGetPluNo(out int pluNo)
    {
        // NumberStyles.None rejects signs and inner spaces, and null text fails to parse.
        if (int.TryParse(PluNoEntry.Text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out pluNo))
            return pluNo >= 0 && pluNo <= 999;

        return false;
    }

    private void OnPluNoTextChanged(object sender, TextChangedEventArgs e)
    {
        var text = e.NewTextValue ?? string.Empty;

        if (text.Length == 0)
            return;

        // Drops non-digits and keeps the first three digits, so "1a2345" becomes "123". Setting
        // Text raises this event again, but the second pass finds nothing to change.
        var corrected = new string(text.Where(char.IsDigit).Take(3).ToArray());

        if (!string.Equals(text, corrected, StringComparison.Ordinal))
            PluNoEntry.Text = corrected;
    }

    private static string NormalizeLimit(string text)
    {
        return (text ?? string.Empty).Trim();
    }

    private static bool IsValidWeighingLimit(string text)
    {
        return string.IsNullOrEmpty(text)
            || (text.Length <= 8 && decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _));
    }

    private static bool IsValidCountingLimit(string text)
    {
        // char.IsDigit also accepts non-ASCII Unicode digits.
        return string.IsNullOrEmpty(text) || (text.Length <= 8 && text.All(char.IsDigit));
    }

    private void SetStatus(string message, Color color)
    {
        CommandStatusLabel.Text = message;
        CommandStatusLabel.TextColor = color;
    }

    private async void OnOkClicked(object sender, EventArgs e)
    {
        // OK and Cancel both just navigate back, and neither saves anything.
        await Shell.Current.GoToAsync("..");
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }
}
