using SolbeDex.App.Resources.Strings;
using Microsoft.Maui.Controls;

namespace SolbeDex.App;

public partial class RawPage : ContentPage
{
    public RawPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Capture is switched on each time the page appears, including a return to the same page.
        AppState.CaptureRawLines = true;
    }

    protected override void OnDisappearing()
    {
        // Stops raw line capture whenever this page leaves the screen.
        AppState.CaptureRawLines = false;
        base.OnDisappearing();
    }
}
