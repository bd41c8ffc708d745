namespace SolbeDex.App;

public partial class App : Application
{
    public App()
    {
        // The saved language is applied before the first page reads any string.
        AppLanguage.ApplySavedCulture();
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new AppShell());
    }

    protected override async void OnSleep()
    {
        base.OnSleep();
        await AppState.PauseForSleepAsync();
    }

    protected override async void OnResume()
    {
        base.OnResume();
        await AppState.ResumeAfterSleepAsync();
    }
}
