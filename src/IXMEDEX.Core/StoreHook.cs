namespace IXMEDEX;

/// <summary>O botão "Adicionar ao Chrome" da loja de extensões não funciona dentro do WebView2. Este script troca "Chrome"
/// pelo nome do navegador no botão, intercepta o click e avisa o app por <c>chrome.webview.postMessage</c>.
/// Só roda em chromewebstore.google.com.</summary>
public static class StoreHook
{
    public const string Message = "ixmedex-store-install";

    public const string Script = @"(() => {
  if (location.hostname !== 'chromewebstore.google.com' || window.__ixmedexStore) return;
  window.__ixmedexStore = true;
  // Botão da loja: o texto tem ""Chrome"" (em qualquer língua) e é curto; ""Remover do Chrome"" fica como está
  const isAdd = b => { const t = (b.textContent || '').trim(); return /Chrome/.test(t) && t.length < 40 && !/Remov|Quitar|Supprim|Entfern/i.test(t); };
  const relabel = () => {
    if (!/\/detail\//.test(location.pathname)) return;
    for (const b of document.querySelectorAll('button')) {
      if (!isAdd(b)) continue;
      const walk = document.createTreeWalker(b, NodeFilter.SHOW_TEXT);
      for (let n; (n = walk.nextNode());) if (n.nodeValue.includes('Chrome')) n.nodeValue = n.nodeValue.replace('Chrome', 'IXMEDEX');
    }
  };
  document.addEventListener('click', e => {
    const b = e.target.closest && e.target.closest('button');
    if (!b || !/\/detail\//.test(location.pathname)) return;
    const t = (b.textContent || '').trim();
    if (!/IXMEDEX|Chrome/.test(t) || t.length >= 40 || /Remov|Quitar|Supprim|Entfern/i.test(t)) return;
    e.preventDefault(); e.stopImmediatePropagation();
    window.chrome.webview.postMessage('ixmedex-store-install');
  }, true);
  new MutationObserver(relabel).observe(document, { childList: true, subtree: true, characterData: true });
  relabel();
})();";
}
