/*
 * Checks that each offered language other than en has a resource file holding every key in the
 * neutral strings. It also checks that pages pick up the translation through CurrentUICulture. The
 * culture is set for each language in turn before a SettingsPage is built, and is reset to
 * invariant in a finally block, because that setting would otherwise leak into later tests.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using SolbeDex.App;
using SolbeDex.App.Resources.Strings;
using Xunit;

namespace SolbeDex.Tests;

public sealed class AppStringsTests
{
    [Fact]
    public void EveryLanguageOptionHasEveryStringTranslated()
    {
        var neutral = Keys(CultureInfo.InvariantCulture);
        Assert.Contains(nameof(AppStrings.Settings), neutral);
        var titles = new Dictionary<string, string>();
        try
        {
            foreach (var option in AppLanguage.Options.Where(option => option.Code != "en"))
            {
                var culture = CultureInfo.GetCultureInfo(option.Code);
                // Any neutral key that is missing from the culture's own file shows up in this
                // difference and fails the test.
                Assert.Empty(neutral.Except(Keys(culture)));

                CultureInfo.CurrentUICulture = culture;
                // The page reads its title when it is built, so it has to be built after the
                // culture is set.
                titles[option.Code] = new SettingsPage().Title;
            }
        }
        finally
        {
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        }

        Assert.Equal("Einstellungen", titles["de"]);
        Assert.Equal("Paramètres", titles["fr"]);
        Assert.Equal("Ajustes", titles["es"]);
        Assert.Equal("設定", titles["zh-Hant"]);
        // With the culture back to invariant, the neutral string is "Settings".
        Assert.Equal("Settings", AppStrings.Settings);
    }

    /// <summary>
    /// The keys one culture's own file holds, without falling back to the neutral file.
    /// </summary>
    private static HashSet<string> Keys(CultureInfo culture)
    {
        // tryParents is false, so keys that exist only in the neutral file are not counted for the
        // culture. When there is no set for the culture, the exception names the culture.
        var set = AppStrings.ResourceManager.GetResourceSet(culture, createIfNotExists: true, tryParents: false)
            ?? throw new MissingSatelliteAssemblyException(culture.Name);
        return set.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToHashSet();
    }
}
