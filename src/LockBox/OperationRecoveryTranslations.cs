/*
 * Holds built-in English and German texts for the notice about interrupted work, looked up by
 * language code and then by key.
 */
namespace LockBox;

/// <summary>The interrupted-work notice's title and message in English and German.</summary>
internal static class OperationRecoveryTranslations
{
    /// <summary>
    /// Language codes match regardless of case, so "DE" finds German. Keys inside a language are
    /// case-sensitive, because the inner dictionaries use the default comparer.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = new()
        {
            ["InterruptedOperationTitle"] = "Interrupted work",
            ["InterruptedOperationMessage"] = "LockBox was closed while a job was running. " +
                "Its unfinished output has been removed; please run it again."
        },
        ["de"] = new()
        {
            ["InterruptedOperationTitle"] = "Unterbrochene Arbeit",
            ["InterruptedOperationMessage"] = "LockBox wurde beendet, während ein Auftrag lief. " +
                "Seine unfertige Ausgabe wurde entfernt; bitte führen Sie ihn erneut aus."
        }
    };

    /// <summary>
    /// Gives null, and never throws, when either the language or the key is missing.
    /// </summary>
    public static string? Find(string languageCode, string key)
        => Texts.TryGetValue(languageCode, out var values) && values.TryGetValue(key, out var value) ? value : null;
}
