/*
 * Checks that a regional language falls back to its base language, that an unknown key comes back
 * unchanged, and that the chosen language is saved and reloaded by Initialize.
 */
using Android.App;

namespace LockBox.Tests;

public class LocalizerTests
{
    [Fact]
    public void TranslationsFallBackAndTheChoiceIsSaved()
    {
        DeviceFixture.Start();
        try
        {
            Localizer.SetLanguage("de-AT");
            Assert.Equal("de", Localizer.CurrentLanguageCode);
            Assert.Equal("Zurück", Localizer.Translate("BackButton"));
            // The interrupted-work texts come from OperationRecoveryTranslations, not the catalog.
            Assert.Equal("Unterbrochene Arbeit", Localizer.Translate("InterruptedOperationTitle"));
            Assert.Equal("NoSuchKey", Localizer.Translate("NoSuchKey"));

            // Re-initializing reads the saved choice back, so "de" remains the current language.
            Localizer.Initialize(Application.Context);
            Assert.Equal("de", Localizer.CurrentLanguageCode);
        }
        finally
        {
            // Resetting in finally keeps later tests in English even when an assertion above
            // fails.
            Localizer.SetLanguage("en");
        }
        Assert.Equal("Back", Localizer.Translate("BackButton"));
    }
}
