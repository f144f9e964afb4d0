using System.Text.Json;

namespace IXMEDEX;

public static class AdBlocker {
    // A subset of EasyList's domain rules, always included so blocking works
    // before the real lists have been downloaded. Domain-anchoring means a rule
    // also covers subdomains.
    private static readonly string[] BaseHosts = {
        "doubleclick.net", "googlesyndication.com", "googleadservices.com",
        "google-analytics.com", "googletagmanager.com", "googletagservices.com",
        "adservice.google.com", "amazon-adsystem.com",
        "adnxs.com", "criteo.com", "criteo.net", "taboola.com", "outbrain.com",
        "scorecardresearch.com", "quantserve.com", "hotjar.com", "facebook.net",
        "ads-twitter.com", "adsrvr.org", "rubiconproject.com", "pubmatic.com",
        "openx.net", "casalemedia.com", "moatads.com", "zedo.com", "media.net",
    };

    // Full lists, refreshed weekly into the config directory.
    private static readonly (string file, string url)[] Lists = {
        ("easylist-auto.txt", "https://easylist.to/easylist/easylist.txt"),
        ("easyprivacy-auto.txt", "https://easylist.to/easylist/easyprivacy.txt"),
    };

    // Swapped wholesale once the lists have been read, so readers never see a
    // half-built set.
    private static volatile HashSet<string> _hosts =
        new HashSet<string>(BaseHosts, StringComparer.OrdinalIgnoreCase);

    private static volatile CosmeticRules _cosmetic =
        new CosmeticRules(Array.Empty<string>(), new Dictionary<string, List<string>>());

    /// <summary>Element-hiding rules: Generic apply everywhere, ByDomain to the
    /// one host they were written for and its subdomains.</summary>
    public sealed record CosmeticRules(IReadOnlyList<string> Generic,
        IReadOnlyDictionary<string, List<string>> ByDomain);

    public static int Count => _hosts.Count;
    public static IReadOnlyCollection<string> Hosts => _hosts;
    public static bool Ready { get; private set; }
    public static event Action? Changed;

    /// <summary>Cached lists first (instant), then a network refresh if any is
    /// missing or over a week old. Both steps fall back silently on failure.</summary>
    public static async Task LoadAsync() {
        // Reads whatever is cached first so blocking and hiding start without waiting on the
        // network; the second Build forces the swap even if the fresh lists yield fewer hosts.
        await Task.Run(() => Build(false));
        if (Lists.Any(l => IsStale(Path.Combine(Storage.Dir, l.file))) && await Download())
            await Task.Run(() => Build(true));
    }

    /// <summary>
    /// A list counts as stale when missing or last written more than seven days ago, by local time.
    /// </summary>
    private static bool IsStale(string path)
        => !File.Exists(path) || File.GetLastWriteTime(path) < DateTime.Now.AddDays(-7);

    private static async Task<bool> Download() {
        var any = false;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        foreach (var (file, url) in Lists) {
            var path = Path.Combine(Storage.Dir, file);
            if (!IsStale(path)) continue;
            try {
                var text = await http.GetStringAsync(url);
                Directory.CreateDirectory(Storage.Dir);
                // Writing to a .tmp file and moving it over the old one means a failed or partial
                // download never replaces a readable list.
                await File.WriteAllTextAsync(path + ".tmp", text);
                File.Move(path + ".tmp", path, true);
                any = true;
            } catch { /* keep the stale or bundled copy */ }
        }
        // True only if at least one list was actually replaced, so an all-failed refresh skips the
        // rebuild.
        return any;
    }

    private static void Build(bool force) {
        var set = new HashSet<string>(BaseHosts, StringComparer.OrdinalIgnoreCase);
        var cosmetic = new Cosmetic();
        // The bundled easylist.txt is read alongside the downloaded files; any of them may be
        // absent.
        foreach (var file in Lists.Select(l => l.file).Append("easylist.txt")) {
            var path = Path.Combine(Storage.Dir, file);
            if (!File.Exists(path)) continue;
            try {
                foreach (var line in File.ReadLines(path)) {
                    // A line is either a host rule or offered to the cosmetic parser, which
                    // ignores what it can't use.
                    if (ParseRule(line) is { } h) set.Add(h);
                    else cosmetic.Add(line);
                }
            } catch { /* unreadable list - skip it */ }
        }
        // Without force, a rebuild only replaces the current set when it is larger, so an
        // unreadable or truncated cache can't shrink blocking below what is already loaded.
        if (force || set.Count > _hosts.Count) {
            _hosts = set;
            _cosmetic = cosmetic.Finish();
        } else if (_cosmetic.Generic.Count == 0) {
            _cosmetic = cosmetic.Finish();   // first pass of a fresh cache
        }
        Ready = true;
        Changed?.Invoke();
    }

    // ——— Cosmetic filtering ———

    /// <summary>The element-hiding rules currently loaded.</summary>
    public static CosmeticRules CosmeticList => _cosmetic;

    /// <summary>The script injected into each page: generic rules plus everything
    /// written for that host and the domains it belongs to. Skipped entirely for
    /// sites that are allowed.</summary>
    public static string CosmeticScript() {
        // Read once so the rules checked and the rules serialized come from the same snapshot.
        var c = _cosmetic;
        // No rules means nothing to inject, so pages get an empty script.
        if (c.Generic.Count == 0 && c.ByDomain.Count == 0) return "";
        return
            "(()=>{const off=" +
            JsonSerializer.Serialize(Storage.Settings.AdBlockAllowed) +
            ";let h=location.hostname.toLowerCase();if(h.startsWith('www.'))h=h.slice(4);" +
            "for(let d=h;;){if(off.includes(d))return;const i=d.indexOf('.');if(i<0)break;d=d.slice(i+1)}" +
            "const m=" + JsonSerializer.Serialize(c.ByDomain) + ";" +
            "const s=" + JsonSerializer.Serialize(c.Generic) + ".slice();" +
            "for(let d=location.hostname.toLowerCase();;){const a=m[d];if(a)s.push(...a);" +
            "const i=d.indexOf('.');if(i<0)break;d=d.slice(i+1)}" +
            "if(!s.length)return;" +
            "const e=document.createElement('style');" +
            "e.textContent=s.map(x=>x+'{display:none!important}').join('\\n');" +
            "(document.head||document.documentElement).appendChild(e)})();";
    }

    /// <summary>Accumulates element-hiding rules one line at a time.</summary>
    public sealed class Cosmetic {
        private readonly List<string> _generic = new();
        private readonly Dictionary<string, List<string>> _byDomain = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _excepted = new();

        public void Add(string line) {
            // Lines starting with ! are comments and [ opens a list header; both carry no rules.
            if (line.Length < 3 || line[0] is '!' or '[') return;
            int i;
            // Checked before "##" because an exception line "#@#" would not contain "##" but must
            // not fall through as a hiding rule.
            if ((i = line.IndexOf("#@#", StringComparison.Ordinal)) >= 0) {
                var sel = Safe(line[(i + 3)..]);
                if (sel != null) _excepted.Add(sel);
                return;
            }
            if ((i = line.IndexOf("##", StringComparison.Ordinal)) < 0) return;
            if (Safe(line[(i + 2)..]) is not { } selector) return;

            var domains = line[..i];
            if (domains == "") { _generic.Add(selector); return; }
            var parts = domains.Split(',');
            // A rule with any negated domain is dropped whole rather than applied too widely.
            if (parts.Any(d => d.StartsWith('~'))) return;   // negations - skip
            foreach (var d in parts) {
                // Domains with characters outside letters, digits, '-' and '.' are skipped because
                // they become keys in the injected script.
                if (d.Length == 0 || !d.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.')) continue;
                if (!_byDomain.TryGetValue(d, out var list)) list = _byDomain[d] = new();
                list.Add(selector);
            }
        }

        /// <summary>
        /// Exceptions remove a selector everywhere, generic or per domain, regardless of the domain
        /// the exception named.
        /// </summary>
        public CosmeticRules Finish() => new(
            _generic.Where(s => !_excepted.Contains(s)).Distinct().ToList(),
            _byDomain.ToDictionary(p => p.Key.ToLowerInvariant(),
                p => p.Value.Where(s => !_excepted.Contains(s)).Distinct().ToList()));

        /// <summary>Rejects selectors that could break out of their own rule
        /// (braces, backslashes), scriptlets, and procedural filters such as
        /// `:has-text` or `:remove(...)` that plain CSS can't express.</summary>
        private static string? Safe(string sel) {
            sel = sel.Trim();
            if (sel.Length == 0 || sel.StartsWith("+js") ||
                sel.IndexOfAny(new[] { '{', '}', '\\' }) >= 0) return null;
            if (new[] { ":-abp-", ":has-text", ":contains(", ":style(", ":remove",
                        ":xpath(", ":matches-", ":upward(", ":watch-attr", ":min-text-length",
                        ":others(" }.Any(e => sel.Contains(e, StringComparison.OrdinalIgnoreCase)))
                return null;
            return sel;
        }
    }

    /// <summary>Host of a `||example.com^` network rule, or null for anything else.</summary>
    public static string? ParseRule(string line) {
        if (!line.StartsWith("||")) return null;
        // The host ends at the first ^, /, $ or *; only rules ending the host with ^ count as pure
        // host rules.
        var sep = line.IndexOfAny(new[] { '^', '/', '$', '*' }, 2);
        if (sep < 0 || line[sep] != '^') return null;
        var rest = line[(sep + 1)..];
        // Trailing options are allowed only when they start with $ and don't restrict by domain=
        // or carry a path.
        if (rest != "" && (!rest.StartsWith('$') || rest.Contains("domain=") || rest.Contains('/'))) return null;
        var host = line[2..sep];
        // A host needs a dot and no port to be a usable blocking key.
        return host.Contains('.') && !host.Contains(':') ? host : null;
    }

    private static string SiteKey(string host) {
        var h = host.ToLowerInvariant();
        return h.StartsWith("www.") ? h[4..] : h;
    }

    /// <summary>Keys are stored lower-case and without the www.</summary>
    public static bool IsSiteAllowed(string url) {
        var host = UrlHelper.Host(url);
        return host is { Length: > 0 } && Storage.Settings.AdBlockAllowed.Contains(SiteKey(host));
    }

    public static void AllowSite(string host, bool allow) {
        var key = SiteKey(host);
        // Removing first keeps the key unique in the list when allowing a site already allowed.
        Storage.Settings.AdBlockAllowed.Remove(key);   // unique, and keeps Save's write
        if (allow) Storage.Settings.AdBlockAllowed.Add(key);
    }

    public static bool IsBlocked(string url) {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var set = _hosts;                 // one reference - concurrent swaps are fine
        var host = uri.Host;
        while (true) {
            if (set.Contains(host)) return true;
            var dot = host.IndexOf('.');
            // Stops before the last label, so a bare suffix like "com" is never looked up.
            if (dot < 0 || host.IndexOf('.', dot + 1) < 0) return false;
            host = host[(dot + 1)..];
        }
    }
}
