using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace IXMEDEX;

// O bloqueador de anúncios montado à mão: um manifesto e um ficheiro com as regras são
// guardados numa pasta e carregados como extensão WebView2.
//
// Cosméticos (anúncios cujo pedido se confunde com o dos outros): CSS genérico e um script
// com as regras por domínio, injetados em todas as páginas http/https exceto nos domínios permitidos.
public static class AdBlockExtension
{
    public const string Name = "IXMEDEX — bloqueio de anúncios";

    private static string Dir => Path.Combine(Storage.Dir, "adblock");
    private static string RulesFile => Path.Combine(Dir, "rules.json");

    /// <summary>
    /// Starts from the rules file left by the last run; a failed sync deletes it, so the next start
    /// reports inactive.
    /// </summary>
    public static bool Active { get; private set; } = File.Exists(RulesFile);
    public static event Action? ActiveChanged;

    private static readonly SemaphoreSlim Lock = new(1, 1);
    private static CoreWebView2Profile? _profile;

    public static void Detach() => _profile = null;

    public static void Attach(CoreWebView2Profile profile)
    {
        // Only the first profile is kept until Detach clears it.
        if (_profile != null) return;
        _profile = profile;
        _ = SyncAsync();
    }

    public static async Task SyncAsync()
    {
        // Copied once, so a Detach during the awaits does not change the profile used.
        var profile = _profile;
        if (profile == null || !AdBlocker.Ready) return;
        // Serialises syncs, so two of them never remove and add the extension at the same time.
        await Lock.WaitAsync();
        var was = Active;
        try
        {
            var changed = await Task.Run(WriteFiles);
            var ext = (await profile.GetBrowserExtensionsAsync()).FirstOrDefault(e => e.Name == Name);
            // When files changed, the extension is removed and added again to load them.
            if (ext != null && changed) { await ext.RemoveAsync(); ext = null; }
            ext ??= await profile.AddBrowserExtensionAsync(Dir);
            if (ext.IsEnabled != Storage.Settings.AdBlock)
                await ext.EnableAsync(Storage.Settings.AdBlock);
            Active = true;
        }
        catch (Exception ex)
        {
            Active = false;
            try { File.Delete(RulesFile); } catch { }
            App.LogError(ex);
        }
        finally { Lock.Release(); }
        // Raised after releasing the lock, and only on a real change.
        if (Active != was) ActiveChanged?.Invoke();
    }

    // Devolve falso se os ficheiros já tinham o conteúdo desejado; se mudaram, a extensão é recarregada.
    private static bool WriteFiles()
    {
        // Só nomes de domínio válidos, em minúsculas, sem repetidos e ordenados.
        string[] hosts = AdBlocker.Hosts
            .Select(h => h.ToLowerInvariant())
            .Where(h => h.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.'))
            .Distinct().Order().ToArray();
        var rules = new List<object>
        {
            new { id = 1, priority = 1, action = new { type = "block" },
                condition = new { requestDomains = hosts, resourceTypes = "script image xmlhttprequest media stylesheet".Split(' ') } },
        };
        // Priority 2 beats the block rule: on pages of an allowed domain, allowAllRequests lets
        // every request of that frame through.
        if (Storage.Settings.AdBlockAllowed.Count > 0)
            rules.Add(new
            {
                id = 2, priority = 2, action = new { type = "allowAllRequests" },
                condition = new { requestDomains = Storage.Settings.AdBlockAllowed.Order().ToArray(), resourceTypes = new[] { "main_frame", "sub_frame" } },
            });
        // Sorted, de-duplicated hosts keep the JSON stable, so an unchanged list writes nothing
        // and causes no reload.
        var rulesJson = JsonSerializer.Serialize(rules);

        Directory.CreateDirectory(Dir);
        var cosmetics = AdBlocker.CosmeticList;
        var css = new System.Text.StringBuilder();
        foreach (var c in cosmetics.Generic) css.Append(c).Append("{display:none!important}\n");
        // O mapa por domínio vai embebido no script: este junta as regras do nome do site e de
        // cada domínio acima dele (a.b.com recebe as de a.b.com, b.com e com).
        var script = "(()=>{const m=" + JsonSerializer.Serialize(cosmetics.ByDomain) + ";" +
            "let h=location.hostname.toLowerCase();const s=[];for(;;){const a=m[h];if(a)s.push(...a);const i=h.indexOf('.');if(i<0)break;h=h.slice(i+1)}" +
            "if(!s.length)return;const e=document.createElement('style');" +
            "e.textContent=s.map(x=>x+'{display:none!important}').join('\\n');" +
            "(document.head||document.documentElement).appendChild(e)})();";
        // "*.d" also matches d itself, so each allowed domain covers itself and its subdomains.
        var allowMatches = Storage.Settings.AdBlockAllowed.Order().Select(d => $"*://*.{d}/*").ToArray();
        var manifest = new Dictionary<string, object?>
        {
            ["manifest_version"] = 3,
            ["name"] = Name,
            ["version"] = "1.1",
            ["permissions"] = new[] { "declarativeNetRequest" },
            ["host_permissions"] = new[] { "<all_urls>" },
            ["declarative_net_request"] = new
            {
                rule_resources = new[] { new { id = "lista", enabled = true, path = "rules.json" } },
            },
            ["content_scripts"] = new[]
            {
                new { matches = new[] { "http://*/*", "https://*/*" }, exclude_matches = allowMatches, css = new[] { "cosmetic.css" }, js = new[] { "cosmetic.js" }, run_at = "document_start" },
            },
        };
        var manifestJson = JsonSerializer.Serialize(manifest);

        // Plain | instead of || means every file is written, even after the first one changes.
        return WriteIfDifferent(Path.Combine(Dir, "cosmetic.css"), css.ToString())
            | WriteIfDifferent(Path.Combine(Dir, "cosmetic.js"), script)
            | WriteIfDifferent(Path.Combine(Dir, "manifest.json"), manifestJson)
            | WriteIfDifferent(RulesFile, rulesJson);
    }

    private static bool WriteIfDifferent(string path, string text)
    {
        if (File.Exists(path) && File.ReadAllText(path) == text) return false;
        File.WriteAllText(path, text);
        return true;
    }
}
