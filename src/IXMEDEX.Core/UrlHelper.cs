namespace IXMEDEX;

public static class UrlHelper
{
    /// <summary>
    /// Host of the new-tab page; IsNewTab matches by prefix, so query strings and fragments after
    /// newtab.html still count as the new tab.
    /// </summary>
    public const string NewTabHost = "ixmedex.example";
    public const string NewTabUrl = $"https://{NewTabHost}/newtab.html";
    /// <summary>
    /// Links saved with the older new-tab address are still recognised as the new tab.
    /// </summary>
    private const string OldNewTabUrl = "https://ixmedex.local/newtab.html";
    public const string SettingsUrl = "ixmedex://settings";

    public static bool IsSettings(string url) => string.Equals(url?.TrimEnd('/'), SettingsUrl, StringComparison.OrdinalIgnoreCase);
    public static bool IsNewTab(string url) => url != null && (url.StartsWith(NewTabUrl, StringComparison.OrdinalIgnoreCase) || url.StartsWith(OldNewTabUrl, StringComparison.OrdinalIgnoreCase));

    /// <summary>Remove parâmetros de rastreamento do link (utm_*, gclid, fbclid, si, mc_eid, _ga…), sem estragar o resto da query.</summary>
    public static string Clean(string url)
    {
        int q = url.Split('#')[0].IndexOf('?');   // um ? dentro do fragmento (#/r?x=1) não abre a query
        if (q < 0) return url;
        // The fragment is kept untouched; only the part between '?' and '#' is filtered.
        int frag = url.IndexOf('#', q);
        string query = frag < 0 ? url[(q + 1)..] : url[(q + 1)..frag];
        string host = Host(url) ?? "";
        // "si" is only dropped on these hosts and their subdomains, because elsewhere it may be a
        // real parameter.
        bool share = ShareTrackingHosts.Any(h => host == h || host.EndsWith("." + h));
        var keep = query.Split('&').Where(p =>
        {
            string name = p.Split('=')[0];
            // Empty pieces from "&&" or a leading '&' are dropped, so "?&a=1" becomes "?a=1".
            return name.Length > 0 && !TrackingParams.Contains(name) && !(share && name == "si") && !TrackingPrefixes.Any(t => name.StartsWith(t, StringComparison.OrdinalIgnoreCase));
        }).ToList();
        // If every parameter is removed the '?' goes too: "x.com/?utm_source=a#t" becomes
        // "x.com/#t".
        return url[..q] + (keep.Count > 0 ? "?" + string.Join('&', keep) : "") + (frag < 0 ? "" : url[frag..]);
    }
    private static readonly string[] TrackingPrefixes = ["utm_"];
    private static readonly HashSet<string> TrackingParams = new(StringComparer.OrdinalIgnoreCase)
    {
        "gclid", "gclsrc", "dclid", "gbraid", "wbraid", "fbclid", "msclkid", "mc_cid", "mc_eid", "igshid", "yclid", "_ga", "_gl", "ref_src",
        "ttclid", "twclid", "li_fat_id", "_hsenc", "_hsmi", "mkt_tok", "srsltid", "oly_enc_id", "oly_anon_id", "vero_id", "rb_clickid"
    };
    private static readonly string[] ShareTrackingHosts = ["youtube.com", "youtu.be", "spotify.com"];

    public static string ToUrl(string text, string searchUrl)
    {
        text = text.Trim();
        // URL com protocolo ou domínio conhecido → navega; senão busca
        if (Uri.TryCreate(text, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" or "file" or "about" or "edge") return u.ToString();
        // Other schemes typed with "://" are passed through as written, except script and data
        // schemes, which fall through to search.
        if (u != null && text.Contains("://") && u.Scheme is not ("javascript" or "data" or "vbscript" or "blob")) return text; // protocolos de página internos (ixmedex://, edge://…)
        // Bare names like "example.com" or "localhost:3000" get https; anything with a space is
        // always searched.
        if (!text.Contains(' ') && (text.Contains('.') || text.StartsWith("localhost")) && Uri.TryCreate("https://" + text, UriKind.Absolute, out var withHttps)) return withHttps.ToString();
        return searchUrl + Uri.EscapeDataString(text);
    }

    /// <summary>Endereço para ler numa linha: sem http(s)://, sem o www. e sem a / final solitária. O novo separador fica em branco, como na barra de endereços.</summary>
    public static string ToDisplay(string? url)
    {
        if (url is null || IsNewTab(url)) return "";
        var s = url.StartsWith("https://") ? url[8..] : url.StartsWith("http://") ? url[7..] : url;
        if (s.StartsWith("www.")) s = s[4..];
        return s.EndsWith('/') && s.IndexOf('/') == s.Length - 1 ? s[..^1] : s;
    }

    public static string? Host(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : null;
}
