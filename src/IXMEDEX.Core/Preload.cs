using System.Text.Json;
namespace IXMEDEX;

// Pré-carregamento de ligações ao passar o rato: para outros sites só se abre a ligação (preconnect);
// páginas do mesmo site são descarregadas antes do clique (prefetch).
public static class Preload
{
    // Já carregados; limite de 200 pedidos; nada se pré-carrega com "poupança de dados" ativa
    public const string Script = @"(() => {
  if (window.__ixmedexPreload || !document.documentElement) return;
  window.__ixmedexPreload = true;
  const done = new Set();
  const add = (rel, href) => {
    const key = rel + href;
    if (done.has(key) || done.size > 200) return;
    done.add(key);
    const l = document.createElement('link');
    l.rel = rel; l.href = href;
    if (rel === 'preconnect') l.crossOrigin = '';
    (document.head || document.documentElement).appendChild(l);
  };
  let timer;
  const target = e => {
    const a = e.target.closest && e.target.closest('a[href]');
    if (!a || !/^https?:$/.test(a.protocol) || a.hasAttribute('download')) return null;
    const u = new URL(a.href);
    if (u.origin === location.origin && u.pathname === location.pathname && u.search === location.search) return null;
    return u;
  };
  const hover = e => {
    const u = target(e);
    if (!u) return;
    if (u.origin !== location.origin) add('preconnect', u.origin);
    clearTimeout(timer);
    // Só páginas do mesmo site: descarregar outras levaria os cookies delas sem o utilizador clicar
    if (u.origin === location.origin && !(navigator.connection && navigator.connection.saveData))
      timer = setTimeout(() => add('prefetch', u.href), e.type === 'touchstart' ? 0 : 65);
  };
  document.addEventListener('mouseover', hover, { capture: true, passive: true });
  document.addEventListener('touchstart', hover, { capture: true, passive: true });
  document.addEventListener('mouseout', () => clearTimeout(timer), { capture: true, passive: true });
})();";

    // Script que abre já a ligação (DNS+TLS) à origem indicada, antes de ser precisa
    public static string Connect(string origin)
        => "(() => { const l = document.createElement('link'); l.rel = 'preconnect'; l.href = "
           + JsonSerializer.Serialize(origin) + "; l.crossOrigin = ''; (document.head || document.documentElement).appendChild(l); })()";
}
