namespace IXMEDEX;

/// <summary>
/// Hooks that let platform-specific code feed the shared Core without the Core
/// referencing platform types.
/// </summary>
public static class CoreHooks
{
    /// <summary>
    /// Sink for exceptions. The default does nothing, so errors are dropped until platform code
    /// sets it.
    /// </summary>
    public static Action<Exception> LogError { get; set; } = _ => { };

    /// <summary>Preferred language code; null = auto (system language).</summary>
    public static Func<string?> PreferredLanguage { get; set; } = () => null;

    /// <summary>
    /// Maps a favicon lookup result to a file path, or null when unavailable.
    /// </summary>
    public static Func<string, string?> FaviconFile { get; set; } = _ => null;

    /// <summary>
    /// Extra HTML appended to the new-tab start page; empty by default.
    /// </summary>
    public static Func<string> NewTabAssistHtml { get; set; } = () => "";
}
