/*
 * Builds the app the way the platform would and checks the start-up state: the first window shows
 * the shell, the main page's weight label has its colour, a monitor has been published, and each
 * named route resolves to its page type.
 */
using Microsoft.Extensions.DependencyInjection;
using SolbeDex.App;
using Xunit;

namespace SolbeDex.Tests;

public sealed class AppStartTests
{
    [Fact]
    public void AppStartsOnTheShellWithEveryPageRouted()
    {
        var services = MauiProgram.CreateMauiApp().Services;
        var app = services.GetRequiredService<Microsoft.Maui.IApplication>();

        // CreateWindow is given no activation state, so the window comes from the app's own setup
        // alone.
        var window = (Window)app.CreateWindow(null!);
        var monitorPage = new MainPage();

        Assert.IsType<AppShell>(window.Page);
        Assert.Equal(Color.FromArgb("#005FB8"), monitorPage.FindByName<Label>("WeightLabel").TextColor);
        // Start-up leaves a monitor in the static AppState, so this test clears it at the end to
        // keep other tests from seeing it.
        Assert.NotNull(AppState.ActiveMonitor);
        foreach (var (route, page) in new[]
        {
            ("SettingsPage", typeof(SettingsPage)), ("DetailsPage", typeof(DetailsPage)), ("ProductionSettingsPage", typeof(ProductionSettingsPage)),
            ("AlibiReportPage", typeof(AlibiReportPage)), ("HistoryPage", typeof(HistoryPage)), ("RawPage", typeof(RawPage))
        })
        {
            // Routes are resolved through the app's service provider, so a route that is not
            // registered, or is mapped to the wrong page, fails here.
            Assert.IsType(page, Routing.GetOrCreateContent(route, services));
        }

        AppState.ActiveMonitor = null;
    }
}
