using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace IXMEDEX;

/// <summary>
/// Localization of the UI chrome — Portuguese source strings, other languages' catalogs
/// loaded from embedded Lang/*.json resources. Portuguese is the built-in fallback, so a
/// missing key degrades to PT. Language follows the system locale unless
/// CoreHooks.PreferredLanguage gives one.
/// </summary>
public static class L
{
    public static readonly (string Code, string Name, string? Culture)[] Languages =
        [("pt", "Português", "pt-PT"), ("en", "English", "en-US"),
         ("es", "Español", "es-ES"), ("fr", "Français", "fr-FR"), ("de", "Deutsch", "de-DE"), ("ru", "Русский", "ru-RU")];
    private static Dictionary<string, string>? _map;
    private static string? _code;

    /// <summary>
    /// The first access runs Load and caches the code; after that it is read from the cache until
    /// Reset.
    /// </summary>
    public static string Code => _code ??= Load();

    /// <summary>Descarta o catálogo carregado para reler o idioma da próxima vez.</summary>
    public static void Reset() { _map = null; _code = null; }

    /// <summary>Locale of the active language, e.g. "pt-PT".</summary>
    public static CultureInfo Culture =>
        CultureInfo.GetCultureInfo(Languages.FirstOrDefault(l => l.Code == Code).Culture ?? "en-US");

    /// <summary>
    /// Resolves the language and fills _map. For "pt" the map stays null, because the Portuguese
    /// keys are the text itself. A code with no embedded catalog falls back to "en". If the "en"
    /// resource is missing too, _map stays null and T returns Portuguese.
    /// </summary>
    private static string Load()
    {
        // TwoLetterISOLanguageName gives e.g. "pt" for pt-BR, so every regional variant goes to
        // the same catalog.
        var code = CoreHooks.PreferredLanguage() ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        if (code == "pt") return code; // PT here is the built-in fallback
        var asm = typeof(L).Assembly;
        if (asm.GetManifestResourceInfo("IXMEDEX.Lang." + code + ".json") == null)
            code = "en"; // no embedded catalog for this language
        using var fs = asm.GetManifestResourceStream("IXMEDEX.Lang." + code + ".json");
        if (fs != null) _map = JsonSerializer.Deserialize<Dictionary<string, string>>(fs);
        return code;
    }

    /// <summary>
    /// Reads Code first, so the lazy load has run before _map is checked. Keys missing from the
    /// catalog return the Portuguese source.
    /// </summary>
    public static string T(string pt) => Code == "pt" || _map == null || !_map.TryGetValue(pt, out var translated) ? pt : translated;
    /// <summary>
    /// Formats after translation, so the catalog entry must keep the same {0}… placeholders. Too
    /// few args makes string.Format throw FormatException.
    /// </summary>
    public static string T(string pt, params object[] args) => string.Format(T(pt), args);
}
