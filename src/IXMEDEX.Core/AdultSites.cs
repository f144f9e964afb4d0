/*
 * Decides whether a page is adult content from its host and title. Is checks the host and each
 * parent domain against a fixed list, then adult top-level suffixes, then searches the host and
 * lower-cased title for listed words, with the short ones counting only where Whole finds no
 * letter or digit beside them.
 */
namespace IXMEDEX;

public static class AdultSites {
    // Well-known adult domains.
    // Substring matching against host+title; false positives possible but rare
    // (eg "Dickens" contains "dick").
    private static readonly HashSet<string> Known = new(
        ("pornhub.com xvideos.com xnxx.com xhamster.com redtube.com youporn.com "
        + "tube8.com spankbang.com tnaflix.com onlyfans.com chaturbate.com "
        + "stripchat.com bongacams.com cam4.com livejasmin.com eporner.com "
        + "beeg.com motherless.com rule34.xxx e-hentai.org nhentai.net fansly.com "
        + "brazzers.com camsoda.com myfreecams.com hqporner.com txxx.com "
        + "porntrex.com thumbzilla.com drtuber.com sunporno.com").Split(' ', StringSplitOptions.RemoveEmptyEntries),
        StringComparer.OrdinalIgnoreCase);

    private static readonly string[] Words = {
        "porn", "xxx", "boobs", "nude", "naked", "milf", "hentai", "fuck", "camgirl",
        "escort", "nsfw", "tits", "erotic", "pussy", "dick",
    };
    /// <summary>
    /// These are matched only as whole words, so "camera" does not count as "cam".
    /// </summary>
    private static readonly string[] WholeWords = { "sex", "cam", "cams", "adult" };

    public static bool Is(string host, string title) {
        host = host.ToLowerInvariant();
        // walk up the suffix chain so a known adult domain also covers subdomains
        for (var h = host; h.Contains('.'); h = h[(h.IndexOf('.') + 1)..])
            if (Known.Contains(h)) return true;
        if (host.EndsWith(".xxx") || host.EndsWith(".porn") || host.EndsWith(".sex") || host.EndsWith(".adult"))
            return true;
        // The space keeps the end of the host and the start of the title from forming one word,
        // and a null title counts as empty.
        var text = host + " " + (title ?? "").ToLowerInvariant();
        return Words.Any(text.Contains) || WholeWords.Any(w => Whole(text, w));
    }

    private static bool Whole(string text, string word) {
        // Every occurrence is tried, so "camera cam" still matches at the second "cam" after the
        // first is rejected.
        for (var i = text.IndexOf(word); i >= 0; i = text.IndexOf(word, i + 1)) {
            if (i > 0 && char.IsLetterOrDigit(text[i - 1])) continue;
            if (i + word.Length < text.Length && char.IsLetterOrDigit(text[i + word.Length])) continue;
            return true;
        }
        return false;
    }
}
