using Android.App;
using Android.Content.PM;
using Android.OS;

namespace SolbeDex.App;

[Activity(
    Theme = "@style/Maui.MainTheme.NoActionBar",
    MainLauncher = true,
    LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        // The saved language becomes the Android locale before the activity builds its views.
        AppLanguage.ApplySavedAndroidLocale();
        base.OnCreate(savedInstanceState);
    }
}
