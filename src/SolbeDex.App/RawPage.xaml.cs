using SolbeDex.App.Resources.Strings;
using Microsoft.Maui.Controls;

namespace SolbeDex.App;

public partial class RawPage : ContentPage
{
    public RawPage()
    {
        InitializeComponent();
        // Capture is switched on once, when the page is built, not each time it appears.
        AppState.CaptureRawLines = true;
    }

    protected override void OnDisappearing()
    {
        // Stops raw line capture whenever this page leaves the screen.
        AppState.CaptureRawLines = false;
        base.OnDisappearing();
    }
}
