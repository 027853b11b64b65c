/*
 * Loads a catalog of languages and translations from an embedded JSON resource on first use and
 * serves translated, formatted strings for the current language. Initialize reads the saved
 * language from app-private shared preferences, or else the device UI culture. Until Initialize
 * runs, the preferences stay null and SetLanguage saves nothing. SetLanguage maps a request onto a
 * catalog language, applies its culture and raises LanguageChanged when the code changes.
 * Translate falls back from the exact code to its neutral part, then to "en", and finally returns
 * the key itself.
 */
using Android.Content;
using System.Globalization;
using System.Text.Json;

namespace LockBox;

public sealed class LanguageOption
{
    public string Code { get; set; } = "";
    public string NativeName { get; set; } = "";

    public override string ToString() => this.NativeName;
}

public static class Localizer
{
    private const string DefaultLanguageCode = "en";
    private const string ResourceName = "LockBox.Resources.Localization.json";
    private static readonly object Sync = new();
    private static LocalizationCatalog? _catalog;
    private static ISharedPreferences? _preferences;
    /// <summary>
    /// Starts as "en" so that Translate and IsRightToLeft work before Initialize; only SetLanguage
    /// changes it.
    /// </summary>
    private static string _currentLanguageCode = DefaultLanguageCode;

    public static event EventHandler? LanguageChanged;

    public static IReadOnlyList<LanguageOption> Languages => Catalog.Languages;

    public static string CurrentLanguageCode => _currentLanguageCode;

    public static bool IsRightToLeft => GetCulture(_currentLanguageCode).TextInfo.IsRightToLeft;

    private static LocalizationCatalog Catalog
    {
        get
        {
            lock (Sync)
            {
                // The lock makes concurrent first readers deserialize only once. If
                // deserialization throws, _catalog stays null and the next access retries.
                if (_catalog is not null)
                {
                    return _catalog;
                }

                using var stream = typeof(Localizer).Assembly.GetManifestResourceStream(ResourceName)
                    ?? throw new InvalidOperationException("Localization resource is missing.");
                _catalog = JsonSerializer.Deserialize<LocalizationCatalog>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? throw new InvalidOperationException("Localization resource is invalid.");
                return _catalog;
            }
        }
    }

    public static void Initialize(Context context)
    {
        _preferences = context.ApplicationContext!.GetSharedPreferences("lockbox.settings", FileCreationMode.Private);
        var saved = _preferences?.GetString("language", null);
        // Neither saved nor announced, so a device-derived choice is not stored as if the user had
        // picked it.
        SetLanguage(string.IsNullOrWhiteSpace(saved) ? CultureInfo.CurrentUICulture.Name : saved, persist: false, raiseEvent: false);
    }

    public static void SetLanguage(string? requestedCode, bool persist = true, bool raiseEvent = true)
    {
        var code = NormalizeLanguage(requestedCode);
        var culture = GetCulture(code);
        // The culture is applied even when the code is unchanged, so every call resets it for the
        // calling thread.
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;

        // An unchanged code may still be saved, but it never raises LanguageChanged.
        if (_currentLanguageCode.Equals(code, StringComparison.OrdinalIgnoreCase))
        {
            if (persist)
            {
                _preferences?.Edit()?.PutString("language", code)?.Apply();
            }

            return;
        }

        _currentLanguageCode = code;
        if (persist)
        {
            _preferences?.Edit()?.PutString("language", code)?.Apply();
        }

        if (raiseEvent)
        {
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static string Translate(string key, params object[] args)
    {
        // For "pt-BR", lookups try "pt-BR", then "pt", then "en". At each level the other sources
        // are asked before the catalog, and the key itself is the last resort.
        var template = OperationRecoveryTranslations.Find(_currentLanguageCode, key)
            ?? global::Operations.A.fb(_currentLanguageCode, key)
            ?? FindTranslation(_currentLanguageCode, key)
            ?? global::Operations.A.fb(Neutral(_currentLanguageCode), key)
            ?? FindTranslation(Neutral(_currentLanguageCode), key)
            ?? global::Operations.A.fb(DefaultLanguageCode, key)
            ?? FindTranslation(DefaultLanguageCode, key)
            ?? key;
        // Without args the template is returned as is, so literal braces need no escaping. With
        // args, malformed placeholders make string.Format throw.
        return args.Length == 0 ? template : string.Format(CultureInfo.CurrentCulture, template, args);
    }

    private static string NormalizeLanguage(string? requestedCode)
    {
        if (string.IsNullOrWhiteSpace(requestedCode)) return DefaultLanguageCode;
        // This returns the catalog's own spelling. For "EN-gb" with only "en-US" listed, the exact
        // and "en" passes fail and the third pass matches "en-US" by its neutral part.
        var exact = Languages.FirstOrDefault(item => item.Code.Equals(requestedCode, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact.Code;

        var neutralCode = Neutral(requestedCode);
        return Languages.FirstOrDefault(item => item.Code.Equals(neutralCode, StringComparison.OrdinalIgnoreCase))?.Code
            ?? Languages.FirstOrDefault(item => Neutral(item.Code).Equals(neutralCode, StringComparison.OrdinalIgnoreCase))?.Code
            ?? DefaultLanguageCode;
    }

    private static string? FindTranslation(string code, string key) =>
        Catalog.Translations.TryGetValue(code, out var values) && values.TryGetValue(key, out var value)
            ? value
            : null;

    /// <summary>
    /// "zh-Hant-TW" gives "zh". A string made only of hyphens has no entries and is returned
    /// unchanged.
    /// </summary>
    private static string Neutral(string code) => code.Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? code;

    private static CultureInfo GetCulture(string code)
    {
        try
        {
            return CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            // Codes .NET does not recognise take the "en" culture, which also decides
            // IsRightToLeft.
            return CultureInfo.GetCultureInfo(DefaultLanguageCode);
        }
    }

    private sealed class LocalizationCatalog
    {
        public List<LanguageOption> Languages { get; set; } = [];
        /// <summary>
        /// Keyed by language code and then by key. The default comparer is case-sensitive, so these
        /// codes must be spelled as in Languages.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Translations { get; set; } = [];
    }
}
