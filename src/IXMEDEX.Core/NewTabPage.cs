/*
 * Builds the browser's new-tab page as one static HTML document and hands it to
 * Storage.SaveNewTabPage. Write appends, in order, the head with the inline Style, the corner
 * widgets, the optional system panel, the logo, the search form, two tile sections and an inline
 * script. Section draws the tiles and passes a shared counter through both sections, so the
 * Alt+1…9 numbering runs across the whole page. MostVisited filters history top sites, and Site
 * folds hosts into one key per site. The logo, the font and the favicons are copied into
 * Storage.NewTabDir so the saved page can refer to them by relative paths.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
namespace IXMEDEX;
public static class NewTabPage
{
    /// <summary>
    /// Fallback badge colours for tiles without an icon. Section picks one by hashing the short
    /// name, so the same name gets the same colour on every rebuild.
    /// </summary>
    static readonly string[] Colors = ["#2b6cd4", "#2e8b57", "#cd5c5c", "#b8860b", "#7b5cc4", "#20808d", "#c0569a", "#5f6b7a"];
    /// <summary>
    /// Page stylesheet, inlined into the head. CSS variables hold light and dark palettes, swapped
    /// by prefers-color-scheme. Breakpoints: at 1150px the system panel is hidden; at 760px wide or
    /// 560px high the assist buttons move above the logo; at 600px the tiles become an auto-filling
    /// grid. Quotes are doubled because this is a verbatim string.
    /// </summary>
    const string Style = @":root { color-scheme: light dark; --bg:#f3f3f3; --card:#fff; --fg:#1f1f1f; --muted:#5f6368; --border:#ddd;
        --accent:#2b6cd4; --glow:rgba(43,108,212,.16); --chip:transparent; }
@media (prefers-color-scheme: dark) { :root { --bg:#202020; --card:#2b2b2b; --fg:#e8e8e8; --muted:#a8a8a8; --border:#444;
        --accent:#6ea2f0; --glow:rgba(43,108,212,.22); --chip:#c9c9c9; } }
* { box-sizing: border-box; }
::selection { background:rgba(43,108,212,.3); }
body { margin:0; min-height:100vh; color:var(--fg); caret-color:var(--accent);
       background:radial-gradient(900px 420px at 50% -120px, var(--glow), transparent 70%), var(--bg);
       font:15px/1.4 ""Segoe UI"", system-ui, sans-serif; display:flex; flex-direction:column; align-items:center; }
@font-face { font-family:Orbitron; src:url(""orbitron.ttf"") format(""truetype""); font-weight:400 900; }
h1 { display:flex; align-items:center; gap:14px; font:700 38px Orbitron, ""Segoe UI"", sans-serif; margin:9vh 0 24px; letter-spacing:2px; color:var(--accent); }
h1 img { width:44px; height:44px; filter:drop-shadow(0 4px 10px rgba(43,108,212,.3)); }
form { width:min(620px, 92vw); }
input { width:100%; padding:14px 20px; font:inherit; font-size:17px; color:var(--fg); background:var(--card);
        border:1px solid var(--border); border-radius:24px; outline:none; }
input { box-shadow:0 2px 10px rgba(0,0,0,.06); }
input:focus { border-color:var(--accent); box-shadow:0 0 0 3px rgba(43,108,212,.18); }
h2 { font-size:14px; font-weight:600; color:var(--muted); margin:36px 0 12px; width:min(620px, 92vw); }
.grid { display:flex; flex-wrap:wrap; justify-content:center; gap:12px; width:min(620px, 92vw); }
.grid a.tile { width:112px; }
.empty { margin-top:36px; color:var(--muted); font-size:14px; }
a.tile { display:flex; flex-direction:column; align-items:center; gap:8px; padding:14px 8px; text-decoration:none;
         color:var(--fg); background:var(--card); border:1px solid var(--border); border-radius:10px; }
a.tile { transition:transform .12s, box-shadow .12s, border-color .12s; }
a.tile:focus-visible { outline:2px solid var(--accent); outline-offset:2px; }
a.tile:hover { border-color:var(--accent); transform:translateY(-2px); box-shadow:0 6px 16px rgba(43,108,212,.15); }
.icon { width:36px; height:36px; display:grid; place-items:center; }
.icon img { width:28px; height:28px; object-fit:contain; }
@media (prefers-color-scheme: dark) { .icon { background:var(--chip); border-radius:50%; } .icon img { width:22px; height:22px; } }
.letter { width:36px; height:36px; border-radius:50%; display:grid; place-items:center; color:#fff; font-weight:600; }
.name { font-size:12px; max-width:100%; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }
.corner { position:fixed; top:16px; right:22px; display:flex; align-items:center; gap:22px; }
.assist { position:fixed; top:16px; left:22px; display:flex; flex-direction:column; align-items:stretch; gap:8px; }
/* Janela estreita ou baixa: os botões saem do canto e vão, lado a lado, para cima do logótipo (sem chocar com a Velocidade) */
@media (max-width: 760px), (max-height: 560px) { .assist { position:static; flex-direction:row; flex-wrap:wrap; justify-content:center; margin:68px 16px 0; } .assist + .corner + h1, .assist ~ h1 { margin-top:24px; } }
.weather { display:flex; align-items:center; gap:8px; color:var(--fg); }
.speed { display:flex; align-items:center; gap:10px; padding:6px 12px; font:inherit; font-size:13px; color:var(--fg); background:var(--card);
         border:1px solid var(--border); border-radius:18px; cursor:pointer; transition:border-color .12s; }
.speed:hover { border-color:var(--accent); }
.speed:focus-visible { border-color:var(--accent); outline:2px solid var(--accent); outline-offset:2px; }
.ico { width:16px; height:16px; fill:none; stroke:var(--accent); stroke-width:1.5; stroke-linecap:round; stroke-linejoin:round; flex:none; }
.speed:disabled { cursor:progress; }
.speed .sicon { font-family:""Segoe UI Emoji"", sans-serif; }
.speed b { font-size:15px; font-weight:600; font-variant-numeric:tabular-nums; }
.speed small { color:var(--muted); }
.pc { position:fixed; top:72px; right:22px; width:250px; padding:14px 16px; background:var(--card); border:1px solid var(--border);
      border-radius:12px; font-size:13px; box-shadow:0 2px 10px rgba(0,0,0,.04); }
.pc h3 { margin:0 0 10px; font-size:13px; font-weight:600; color:var(--muted); }
.pc .row { display:grid; grid-template-columns:20px minmax(0, 1fr); column-gap:10px; align-items:start; padding:6px 0; }
.pc .row + .row { border-top:1px solid var(--border); }
.pc svg { width:18px; height:18px; margin-top:1px; color:var(--accent); fill:none; stroke:currentColor; stroke-width:1.6; stroke-linecap:round; stroke-linejoin:round; }
.pc .k { color:var(--muted); font-size:11px; }
.pc .v { overflow-wrap:anywhere; font-variant-numeric:tabular-nums; } /* textos compridos passam à linha seguinte */
.pc .bar { height:4px; margin-top:4px; background:var(--border); border-radius:2px; overflow:hidden; }
.pc .bar i { display:block; height:100%; width:0; background:var(--accent); border-radius:2px; transition:width .4s; }
.pc .bar i.hot { background:#d9534f; }
.pc .reveal { cursor:pointer; color:var(--accent); }
.pc [hidden], .pc .row[hidden] { display:none; }
@media (max-width: 1150px) { .pc { display:none; } }
.wicon { font-size:26px; font-family:""Segoe UI Emoji"", sans-serif; }
.wtemp { font-size:22px; font-weight:600; }
.wcity { font-size:13px; color:var(--muted); }
/* Telemóvel (ou janela estreita): atalhos pequenos, 4 a 5 por linha, a largura reparte-se pela linha; menos espaço em cima */
@media (max-width: 600px) {
  .corner { position:static; justify-content:center; gap:18px; margin:16px 16px 0; }
  h1 { font-size:30px; margin:20px 0 18px; } h1 img { width:36px; height:36px; }
  h2 { margin:24px 0 8px; }
  .grid { display:grid; grid-template-columns:repeat(auto-fill, minmax(64px, 1fr)); gap:8px; }
  .grid a.tile { width:auto; min-width:0; padding:10px 4px; gap:5px; border-radius:12px; }
  .icon, .letter { width:30px; height:30px; } .icon img { width:24px; height:24px; }
  .name { font-size:11px; }
}";
    /// <summary>
    /// Regenerates the whole page from the current settings, bookmarks, history and cached weather;
    /// each call rewrites it in full.
    /// </summary>
    public static void Write()
    {
        // Assets are copied first, so logo.png and orbitron.ttf sit beside the page that
        // references them.
        CopyPageAssets();
        var html = new StringBuilder();
        // The page language and the title come from L. Style is inserted without encoding because
        // it is a constant.
        html.Append($"<!doctype html><html lang=\"{L.Code}\"><head><meta charset=\"utf-8\"><title>{L.T("Novo separador")}</title>" +
            $"<style>{Style}</style></head><body>");
        // Markup from CoreHooks is inserted unencoded. The script later looks for an element with
        // id help and wires it up only if one exists.
        html.Append(CoreHooks.NewTabAssistHtml());
        // Opens the corner box that holds the speed button and, when cached, the weather; the box
        // is closed by the </div> appended after the weather block. The ids sp and spt are what
        // the speed-test script binds to.
        html.Append($"<div class=\"corner\"><button class=\"speed\" id=\"sp\" title=\"{WebUtility.HtmlEncode(L.T("Testar a velocidade da Internet (Cloudflare)"))}\">" +
            $"<span class=\"sicon\">⚡</span><span id=\"spt\">{WebUtility.HtmlEncode(L.T("Velocidade"))}</span></button>");
        // Tempo: do cache (sem esperar pela rede); RefreshAsync corrige-o e manda voltar a escrever
        if (Weather.Current is { } wx)
        {
            // Describe turns the weather code and the day flag into an emoji icon and a tooltip
            // text.
            var (icon, tip) = Weather.Describe(wx.Code, wx.IsDay);
            // The temperature is rounded to a whole degree with Math.Round's default to-even rule:
            // 17.4 gives 17, 17.5 gives 18 and 18.5 also gives 18. The place and the tip are
            // HTML-encoded.
            html.Append($"<div class=\"weather\" title=\"{WebUtility.HtmlEncode(tip)}\"><span class=\"wicon\">{icon}</span>" +
                $"<span class=\"wtemp\">{(int)Math.Round(wx.Temp)}°</span><span class=\"wcity\">{WebUtility.HtmlEncode(wx.Place)}</span></div>");
        }
        // Closes the corner box whether or not weather was added.
        html.Append("</div>");
        // The panel markup carries the pc-* ids the page script fills. Without it, the panel
        // script finds no element pc and returns at once.
        if (Storage.Settings.SystemPanel) html.Append(SystemPanelHtml());
        // Starts a weather refresh without awaiting it and passes Write as the callback, so this
        // build uses whatever value is cached now.
        Weather.RefreshAsync(Write);
        // logo.png is the file CopyPageAssets placed in the same folder.
        html.Append("<h1><img src=\"logo.png\" alt=\"\">IXMEDEX</h1>");
        // The form f and the input q are the ids the submit handler in the script reads.
        html.Append($"<form id=\"f\"><input id=\"q\" aria-label=\"{WebUtility.HtmlEncode(L.T("Pesquisar ou escrever um endereço"))}\" autofocus autocomplete=\"off\" " +
            $"placeholder=\"{WebUtility.HtmlEncode(L.T("Pesquisar ou escrever um endereço"))}\"></form>");
        // Favoritos: só os que estão no nível principal, até 12
        var favs = Storage.Bookmarks.Where(b => b.Folder is not { Length: > 0 }).Take(12)
            .Select(b => (b.Url, b.Title)).ToList();
        // This counter is shared by both sections through ref. Section increments it once per
        // tile, so it ends as the total tile count.
        int tileCount = 0; // Alt+1…9 abre o 1.º…9.º atalho desde Favoritos
        // Favourites are added first, so they take the lowest Alt numbers.
        Section(html, L.T("Favoritos"), favs, ref tileCount);
        // Favourite URLs are passed in so that sites already shown as favourites are not repeated
        // here.
        Section(html, L.T("Mais visitados"),
            MostVisited(favs.Select(f => f.Url)).ToList(), ref tileCount);
        // A count of zero means both lists were empty, so a hint is shown in place of any tiles.
        if (tileCount == 0)
            html.Append("<p class=\"empty\">" + WebUtility.HtmlEncode(L.T("Os favoritos e os sites que visitar aparecem aqui.")) + "</p>");
        html.Append($@"<script>const S={JsonSerializer.Serialize(Storage.Settings.SearchUrl)};" +
            // Textos da página localizados
            $"const PC={JsonSerializer.Serialize(new { free = L.T("livres"), cable = L.T("Cabo"), offline = L.T("Sem ligação"), charging = L.T("a carregar"), show = L.T("Mostrar") })};" +
            $"const T={JsonSerializer.Serialize(new { ping = L.T("A medir latência…"), down = L.T("Descarga…"), up = L.T("Envio…"), err = L.T("Sem ligação"), again = L.T("Clique para repetir"),
                lat = L.T("Latência"), dl = L.T("Descarga"), ul = L.T("Envio") })};" +
            @"// Teste de velocidade contra a Cloudflare; nada é guardado
(() => {
  const b = document.getElementById('sp'), t = document.getElementById('spt'), CF = 'https://speed.cloudflare.com/';
  const now = () => performance.now(), mbps = (bytes, ms) => bytes * 8 / ms / 1000;
  const fmt = v => v >= 100 ? v.toFixed(0) : v.toFixed(1);
  const show = (p, d, u) => {
    t.innerHTML = `<small title=""${T.lat}"">${p} ms</small> <b title=""${T.dl}"">↓ ${d}</b> <b title=""${T.ul}"">↑ ${u}</b> <small>Mbps</small>`;
    b.title = `${T.lat}: ${p} ms\n${T.dl}: ${d} Mbps\n${T.ul}: ${u} Mbps`;
  };
  async function ping() {
    let best = Infinity;
    for (let i = 0; i < 6; i++) {
      const s = now(); await fetch(CF + '__down?bytes=0', { cache: 'no-store' }); best = Math.min(best, now() - s);
    }
    return Math.round(best);
  }
  async function down(p) {
    const ctl = new AbortController(), s = now(); let got = 0;
    const stop = setTimeout(() => ctl.abort(), 8000);
    try {
      const r = await fetch(CF + '__down?bytes=100000000', { cache: 'no-store', signal: ctl.signal });
      const rd = r.body.getReader();
      for (;;) {
        const { done, value } = await rd.read(); if (done) break;
        got += value.length; show(p, fmt(mbps(got, now() - s)), '…');
      }
    } catch (e) { if (e.name !== 'AbortError') throw e; }
    clearTimeout(stop);
    return mbps(got, now() - s);
  }
  async function up(p, d) {
    const chunk = new Uint8Array(4e6), s = now(); let sent = 0;
    while (now() - s < 8000 && sent < 1e8) {
      await fetch(CF + '__up', { method: 'POST', body: chunk, cache: 'no-store' });
      sent += chunk.length; show(p, d, fmt(mbps(sent, now() - s)));
    }
    return mbps(sent, now() - s);
  }
  b.onclick = async () => {
    b.disabled = true; b.title = '';
    try {
      t.textContent = T.ping; const p = await ping();
      const d = fmt(await down(p));
      show(p, d, fmt(await up(p, d)));
    } catch { t.textContent = T.err; }
    b.title += (b.title ? '\n\n' : '') + T.again; b.disabled = false;
  };
})();

// Pedir ajuda: a IXMEDEX abre a janela do código
const help = document.getElementById('help');
if (help) help.onclick = () => window.chrome && chrome.webview && chrome.webview.postMessage('ixmedex-pedir-ajuda');

// Painel ""Este PC"": pede os valores à IXMEDEX de 3 em 3 s, só com o separador à vista
(() => {
  const pc = document.getElementById('pc'), wv = window.chrome && chrome.webview;
  if (!pc || !wv) return;
  const $ = id => document.getElementById(id);
  const gb = b => (b / 1073741824).toFixed(b >= 107374182400 ? 0 : 1) + ' GB';
  const set = (id, text, pct) => {
    const v = $('pc-' + id + '-v'); v.textContent = text; v.title = text;
    const b = $('pc-' + id + '-b');
    if (b && pct != null) { b.style.width = pct + '%'; b.classList.toggle('hot', pct >= 90); }
  };
  const since = s => { const d = Math.floor(s / 86400), h = Math.floor(s % 86400 / 3600), m = Math.floor(s % 3600 / 60);
                       return (d ? d + ' d ' : '') + (d || h ? h + ' h ' : '') + m + ' min'; };
  const cpuName = n => n.replace(/\((R|TM)\)/gi, '').replace(/ CPU| Processor/gi, '').replace(/\s+@.*$/, '').replace(/\s+/g, ' ').trim();
  $('pc-bat').hidden = true;
  wv.addEventListener('message', e => {
    const d = e.data; if (!d || d.type !== 'ixmedex-sysinfo') return;
    set('cpu', d.cpuUse + '% · ' + cpuName(d.cpu) + ' (' + d.cores + ')', d.cpuUse);
    set('ram', gb(d.ramUsed) + ' / ' + gb(d.ramTotal), Math.round(100 * d.ramUsed / d.ramTotal));
    if (d.diskTotal) set('disk', d.diskName + ' ' + gb(d.diskFree) + ' ' + PC.free + ' / ' + gb(d.diskTotal), Math.round(100 * (d.diskTotal - d.diskFree) / d.diskTotal));
    set('net', d.localIp ? (d.netKind === 'wifi' ? 'Wi-Fi' + (d.wifi ? ' «' + d.wifi + '»' : '') : PC.cable) + ' · ' + d.localIp : PC.offline);
    $('pc-bat').hidden = d.battery == null;
    if (d.battery != null) set('bat', d.battery + '%' + (d.charging ? ' · ' + PC.charging : ''), d.battery);
    set('up', since(d.uptime));
    set('win', d.windows);
  });
  const ask = () => { if (document.visibilityState === 'visible') wv.postMessage('ixmedex-sysinfo'); };
  ask(); setInterval(ask, 3000);
  document.addEventListener('visibilitychange', ask);
  // IP público: IPv4 e IPv6 vêm da IXMEDEX; o operador da Cloudflare. Os IP ficam escondidos até se clicar
  const pub = $('pc-pub-v');
  let org = '', shown = false, ips = '';
  const showPub = () => {
    pub.textContent = shown ? (ips || '…') + (org ? ' · ' + org : '') : PC.show + (org ? ' · ' + org : '');
    pub.title = shown ? pub.textContent : ''; pub.classList.toggle('reveal', !shown);
  };
  pub.onclick = () => { shown = true; showPub(); };
  wv.addEventListener('message', e => {
    const d = e.data; if (!d || d.type !== 'ixmedex-sysinfo') return;
    ips = [d.ip4 && 'IPv4 ' + d.ip4, d.ip6 && 'IPv6 ' + d.ip6].filter(Boolean).join('\n');
    showPub();
  });
  pub.style.whiteSpace = 'pre-line';
  showPub();
  fetch('https://speed.cloudflare.com/meta', { cache: 'no-store' }).then(r => r.json())
    .then(m => { org = (m.asOrganization || '').split(',')[0].trim(); showPub(); }).catch(() => {});
})();

// Alt+1…9 abre o 1.º…9.º atalho da página
addEventListener('keydown', e => {
  if (!e.altKey || e.ctrlKey || e.shiftKey || e.key < '1' || e.key > '9') return;
  const a = document.querySelectorAll('a.tile')[e.key - 1];
  if (a) { e.preventDefault(); location.href = a.href; }
});
document.getElementById('f').onsubmit = e => {
  e.preventDefault();
  const v = document.getElementById('q').value.trim();
  if (!v) return;
  location.href = /^[a-z]+:\/\//i.test(v) ? v
    : (!v.includes(' ') && (v.includes('.') || v.startsWith('localhost'))) ? 'https://' + v
    : S + encodeURIComponent(v);
};
</script></body></html>");
        // The finished document is handed to Storage in one piece, after every part has been
        // appended.
        Storage.SaveNewTabPage(html.ToString());
    }

    // Painel opcional à direita, só no novo separador: os valores são pedidos à IXMEDEX pelo script da página,
    // que os renova enquanto o separador estiver à vista, a 3 s.
    static string SystemPanelHtml()
        => "<aside class=\"pc\" id=\"pc\"><h3>" + WebUtility.HtmlEncode(L.T("Este PC")) + "</h3>"
         + PanelRow("cpu", "<rect x='6' y='6' width='12' height='12' rx='2'/><rect x='9.5' y='9.5' width='5' height='5'/><path d='M9 2v3M15 2v3M9 19v3M15 19v3M2 9h3M2 15h3M19 9h3M19 15h3'/>", L.T("Processador"), bar: true)
         + PanelRow("ram", "<rect x='2' y='7' width='20' height='10' rx='1.5'/><path d='M6 10v4M10 10v4M14 10v4M18 10v4M5 17v3M19 17v3'/>", L.T("Memória (RAM)"), bar: true)
         + PanelRow("disk", "<ellipse cx='12' cy='6' rx='8' ry='3'/><path d='M4 6v12c0 1.7 3.6 3 8 3s8-1.3 8-3V6M4 12c0 1.7 3.6 3 8 3s8-1.3 8-3'/>", L.T("Disco"), bar: true)
         + PanelRow("net", "<path d='M2 8.5a15 15 0 0 1 20 0M5 12a10 10 0 0 1 14 0M8.5 15.5a5 5 0 0 1 7 0'/><circle cx='12' cy='19' r='1'/>", L.T("Rede local"))
         + PanelRow("pub", "<circle cx='12' cy='12' r='9'/><path d='M3 12h18M12 3a14 14 0 0 1 0 18M12 3a14 14 0 0 0 0 18'/>", L.T("IP público"))
         + PanelRow("bat", "<rect x='2' y='7' width='17' height='10' rx='2'/><path d='M22 11v2M6 10v4M10 10v4'/>", L.T("Bateria"))
         + PanelRow("up", "<circle cx='12' cy='12' r='9'/><path d='M12 7v5l3 2'/>", L.T("Ligado há"))
         + PanelRow("win", "<path d='M3 5.5l8-1.2v7.2H3zM13 4l8-1v8.5h-8zM3 12.5h8v7.2l-8-1.2zM13 12.5h8V21l-8-1z'/>", L.T("Sistema"))
         + "</aside>";

    // Mais visitados: domínios mais visitados do histórico (subdomínios do mesmo site contam um), fora o conteúdo
    // para maiores, os domínios de autenticação e os que já estão nos Favoritos
    static readonly string[] SignInPrefixes = ["accounts.", "account.", "id.", "login.", "auth.", "signin.", "sso."];

    /// <summary>
    /// Builds one panel row from an inline SVG icon, the encoded label and a value element
    /// pc-{id}-v that shows an ellipsis until the script fills it. When bar is true it also adds a
    /// bar pc-{id}-b. The icon and the id are inserted raw, so they must already be valid markup.
    /// </summary>
    internal static string PanelRow(string id, string icon, string label, bool bar = false)
        => $"<div class=\"row\" id=\"pc-{id}\"><svg viewBox=\"0 0 24 24\">{icon}</svg><div><div class=\"k\">{WebUtility.HtmlEncode(label)}</div>" +
           $"<div class=\"v\" id=\"pc-{id}-v\">…</div>{(bar ? "<div class=\"bar\"><i id=\"pc-" + id + "-b\"></i></div>" : "")}</div></div>";
    /// <summary>
    /// Returns up to eight history top sites, one per site, skipping favourites. Only the first 40
    /// TopSites entries are examined, so fewer than eight can come back after filtering.
    /// </summary>
    static IEnumerable<(string url, string title)> MostVisited(IEnumerable<string> favoriteUrls)
    {
        // The set is seeded with the site keys of favourite hosts; URLs without a host drop out
        // through OfType<string>. The same set then records each accepted site, and that is what
        // removes duplicates.
        var skip = favoriteUrls.Select(UrlHelper.Host).OfType<string>().Select(Site).ToHashSet();
        // A case-insensitive map from host to title, passed to AdultSites.Is as extra evidence.
        var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in Storage.History)
        {
            var host = UrlHelper.Host(h.Url);
            // TryAdd keeps the first title met for each host in History order; later titles for
            // the same host are ignored.
            if (host != null) titles.TryAdd(host, h.Title);
        }
        return Storage.TopSites(40)
            .Where(t => UrlHelper.Host(t.Url) is { } host && host.Contains('.') && !IPAddress.TryParse(host, out _)
                && !SignInPrefixes.Any(p => host.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                && !AdultSites.Is(host, titles.GetValueOrDefault(host)) && skip.Add(Site(host)))
            .Take(8);
    }

    /// <summary>
    /// Reduces a host to a site key. It keeps the last two labels, or three when the second-to-last
    /// label has at most three characters and the last has exactly two.
    /// </summary>
    static string Site(string host)
    {
        var parts = host.ToLowerInvariant().Split('.');
        // A host without a dot is returned unchanged, not lowercased.
        if (parts.Length < 2) return host;
        // "exemplo.co.uk" e "xxx.com.br" ficam como um só site; ".pt", ".com" etc. valem um nível
        int keep = parts.Length >= 3 && parts[^2].Length <= 3 && parts[^1].Length == 2 ? 3 : 2;
        // For example, mail.example.com gives example.com, shop.example.co.uk gives example.co.uk,
        // and a.b.com.br gives b.com.br. keep is 3 only when there are at least three labels, so
        // the Min never cuts it down.
        return string.Join('.', parts[^Math.Min(keep, parts.Length)..]);
    }

    // Título curto para o atalho ("GitHub - onde o código vive" → "GitHub")
    static string ShortName(string name)
    {
        // Separators are tried in this order, and the first that qualifies wins, even if a
        // different separator appears earlier in the title.
        foreach (var sep in new[] { " - ", " | ", " – ", " — ", " · " })
        {
            int i = name.IndexOf(sep, StringComparison.Ordinal);
            // The cut must leave at least two characters and fall within the first 24. For "GitHub
            // - where code lives" the cut is at 6, giving "GitHub". A match at index 0 or 1, or
            // past 24, moves on to the next separator.
            if (i > 1 && i <= 24) return name[..i];
        }
        // With no usable separator the full title is kept, and the CSS ellipsis shortens it on
        // screen.
        return name;
    }

    /// <summary>
    /// Appends a heading and a grid of tiles for one list, advancing n once per tile.
    /// </summary>
    static void Section(StringBuilder html, string title, List<(string url, string title)> list, ref int n)
    {
        // An empty list produces no heading at all.
        if (list.Count == 0) return;
        // The title is appended unencoded; both callers pass strings from L.T.
        html.Append("<h2>").Append(title).Append("</h2><div class=\"grid\">");
        foreach (var (url, rawTitle) in list)
        {
            // A blank or missing title falls back to the URL before it is shortened.
            string name = ShortName(string.IsNullOrWhiteSpace(rawTitle) ? url : rawTitle);
            // n is incremented before the test, so the first nine tiles on the page get
            // Alt+1…Alt+9 and later ones get no key. This matches the script, which indexes every
            // a.tile in document order.
            var key = ++n <= 9 ? $"Alt+{n}" : null; // o 1.º…9.º da página respondem a Alt+1…9
            // The hash starts at 17 and becomes h*31 plus each char code, wrapping freely in int.
            // The cast to uint keeps the index non-negative when the hash is negative. For "A"
            // (65), 17*31+65 = 592 and 592 % 8 = 0, the first colour.
            var color = Colors[(uint)name.Aggregate(17, (h, c) => h * 31 + c) % Colors.Length];
            // The URL goes into both href and title encoded. The shortcut is added to the tooltip
            // and as aria-keyshortcuts only when a key was assigned.
            html.Append("<a class=\"tile\" href=\"").Append(WebUtility.HtmlEncode(url)).Append("\" title=\"")
                .Append(WebUtility.HtmlEncode(key == null ? url : url + " (" + key + ")"))
                .Append(key == null ? "" : "\" aria-keyshortcuts=\"" + key).Append("\">");
            // A favicon copied into ico/ is used when there is one; otherwise the tile shows a
            // coloured circle with the uppercased first letter of the name.
            if (CopyIcon(url) is { } ico)
                html.Append("<span class=\"icon\"><img src=\"ico/").Append(ico).Append("\" alt=\"\"></span>");
            else
                html.Append("<span class=\"letter\" style=\"background:").Append(color).Append("\">")
                    .Append(WebUtility.HtmlEncode(name[..1].ToUpperInvariant())).Append("</span>");
            html.Append("<span class=\"name\">").Append(WebUtility.HtmlEncode(name)).Append("</span></a>");
        }
        html.Append("</div>");
    }

    // Logótipo e tipo de letra da página, copiados dos recursos para a pasta do novo separador
    static void CopyPageAssets()
    {
        // The target names logo.png and orbitron.ttf are the relative paths used by the h1 image
        // and by the @font-face rule.
        CopyResource("IXMEDEX.logo.png", "logo.png");
        CopyResource("IXMEDEX.orbitron.ttf", "orbitron.ttf");
    }

    /// <summary>
    /// Copies one embedded resource into NewTabDir unless the file is already there. Any exception
    /// is swallowed, which leaves the page without that asset.
    /// </summary>
    static void CopyResource(string resource, string name)
    {
        try
        {
            string dest = Path.Combine(Storage.NewTabDir, name);
            // The copy is skipped as soon as the file exists; size and date are not compared.
            if (File.Exists(dest)) return; // o recurso não muda dentro de uma versão
            Directory.CreateDirectory(Storage.NewTabDir);
            using var src = typeof(NewTabPage).Assembly.GetManifestResourceStream(resource);
            using var dst = File.Create(dest);
            src?.CopyTo(dst);
        }
        catch { }
    }

    // Ícone do site, copiado para a pasta do novo separador para ficar legível pela página local
    static string? CopyIcon(string url)
    {
        // Returns the escaped file name under ico/ for the URL's host. It returns null when there
        // is no host, the URL does not start with http, CoreHooks knows no favicon file, or the
        // copy throws.
        var host = UrlHelper.Host(url);
        if (host is not { Length: > 0 } || !url.StartsWith("http")) return null;
        // Lowercasing keeps one file per host, whatever case the URL used.
        host = host.ToLowerInvariant();
        if (CoreHooks.FaviconFile(host) is not { } src) return null;
        try
        {
            string dir = Path.Combine(Storage.NewTabDir, "ico");
            Directory.CreateDirectory(dir);
            // The file is named after the host with .img, whatever format the source image has.
            string file = host + ".img";
            string dest = Path.Combine(dir, file);
            // The icon is copied when the file is missing or the source favicon is newer than the
            // copy, so updated icons reach the page on the next rebuild.
            if (!File.Exists(dest) || File.GetLastWriteTimeUtc(src) > File.GetLastWriteTimeUtc(dest))
                File.Copy(src, dest, overwrite: true);
            // The name is escaped because it is placed in a src attribute right after ico/.
            return Uri.EscapeDataString(file);
        }
        catch { return null; }
    }
}
