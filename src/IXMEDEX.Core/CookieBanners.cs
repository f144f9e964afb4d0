/*
 * Builds a JavaScript snippet that, once injected into a page or frame, looks for cookie-consent
 * buttons and clicks them according to a mode. Script puts the mode into the template, or returns
 * an empty string for Off. In the page, a flag on window stops a second run in the same window,
 * and some Google account hosts are skipped. Every 500 ms a tick tries known framework selectors
 * first, then buttons matched by their text that sit inside a banner. In reject mode, when no
 * direct reject button is found, it opens a manage panel once and then clicks a save button. The
 * interval stops after 51 ticks, or once it has clicked and three ticks in a row find nothing.
 */
namespace IXMEDEX;

/// <summary>
/// Script injected on every page that handles cookie consent banners according to
/// the configured mode. Watches for up to ~25 s, so it also catches banners that appear late.
/// </summary>
public static class CookieBanners
{
    /// <summary>
    /// Selects the reject selector and word lists, and only this mode enables the manage-then-save
    /// path in tick. Example: a banner with only "Accept" and "Manage options". Tick 1 finds no
    /// reject button and clicks manage, setting opened. Tick 2 clicks "Reject all" in the panel, or
    /// a save button, and sets acted. Ticks 3 to 5 find nothing, idle reaches 3, and the timer
    /// clears. Each element is clicked at most once through the WeakSet. Labels matching the paid
    /// pattern are skipped, and so are links to another host.
    /// </summary>
    public const string Reject = "reject";
    /// <summary>
    /// Selects the accept lists; tick then only tries direct clicks and never opens a manage panel.
    /// Word matching runs over the words in list order in the outer loop, so earlier, longer
    /// phrases win over later, shorter ones. A label matches when it equals the word or starts with
    /// the word plus a space. So "accept" matches "accept cookies now" but not "acceptable". Only
    /// labels shorter than 45 characters are considered, after trimming, lowercasing, collapsing
    /// whitespace and dropping a trailing arrow.
    /// </summary>
    public const string Accept = "accept";
    /// <summary>
    /// Script compares against this value with exact string equality and returns an empty string,
    /// so no script text is produced for this mode.
    /// </summary>
    public const string Off = "off";

    // Script injected in every frame: __MODE__ (reject | accept). Clicks, in priority order:
    // 1) known banner frameworks' buttons (selectors); 2) the main buttons written inside
    // banner containers, by text (multi-language).
    const string Template =
        "(() => {\r\n" +
        "  if (window.__ixmedexConsent) return;\r\n" +
        "  window.__ixmedexConsent = true;\r\n" +
        "  // Páginas da conta Google: não há avisos de cookies e um clique errado leva a outra página (safety.google)\r\n" +
        "  if (/^(myaccount|accounts|passwords|security)\\.google\\./.test(location.hostname)) return;\r\n" +
        "  const MODE = '__MODE__';\r\n" +
        "  const SELECTORS = {\r\n" +
        "    reject: ['#onetrust-reject-all-handler', '.ot-pc-refuse-all-handler', '#CybotCookiebotDialogBodyButtonDecline',\r\n" +
        "             '#didomi-notice-disagree-button', '.didomi-continue-without-agreeing', '.qc-cmp2-summary-buttons button[mode=\"secondary\"]',\r\n" +
        "             '[data-testid=\"uc-deny-all-button\"]', '.sp_choice_type_REJECT_ALL', '#truste-consent-required',\r\n" +
        "             '.fc-cta-do-not-consent', '[data-cookiefirst-action=\"reject\"]', '.cky-btn-reject', '#cmplz-deny',\r\n" +
        "             '#fides-reject-all-button', '.cmpboxbtnno', '#banner-reject-btn', '#W0wltc', '.iubenda-cs-reject-btn'],\r\n" +
        "    accept: ['#onetrust-accept-btn-handler', '#CybotCookiebotDialogBodyLevelButtonLevelOptinAllowAll',\r\n" +
        "             '#CybotCookiebotDialogBodyButtonAccept', '#didomi-notice-agree-button',\r\n" +
        "             '.qc-cmp2-summary-buttons button[mode=\"primary\"]', '[data-testid=\"uc-accept-all-button\"]',\r\n" +
        "             '.sp_choice_type_11', '#truste-consent-button', '.fc-cta-consent', '[data-cookiefirst-action=\"accept\"]',\r\n" +
        "             '.cky-btn-accept', '#cmplz-accept', '#fides-accept-all-button', '.cmpboxbtnyes', '#banner-accept-btn', '#L2AGLb'],\r\n" +
        "  };\r\n" +
        "  const WORDS = {\r\n" +
        "    reject: ['rejeitar tudo', 'rejeitar todos', 'rejeitar todos os cookies', 'recusar tudo', 'recusar todos', 'recusar cookies opcionais',\r\n" +
        "             'rejeitar cookies opcionais', 'rejeitar', 'recusar', 'não aceito', 'não concordo', 'discordar de tudo', 'discordar',\r\n" +
        "             'apenas necessários', 'apenas essenciais', 'apenas o necessário', 'apenas cookies necessários', 'só necessários',\r\n" +
        "             'continuar sem aceitar', 'continuar sem concordar', 'não, obrigado',\r\n" +
        "             'reject all', 'decline all', 'refuse all', 'deny all', 'reject', 'decline', 'disagree', 'only necessary',\r\n" +
        "             'necessary only', 'essential only', 'only essential cookies', 'use necessary cookies only', 'reject optional cookies',\r\n" +
        "             'decline optional cookies', 'continue without accepting', 'continue without agreeing', 'do not consent', 'no, thanks', 'no thanks',\r\n" +
        "             'rechazar todo', 'rechazar', 'tout refuser', 'refuser', 'continuer sans accepter', 'alle ablehnen', 'ablehnen',\r\n" +
        "             'rifiuta tutto', 'rifiuta'],\r\n" +
        "    accept: ['aceitar tudo', 'aceitar todos', 'aceitar e fechar', 'aceitar', 'concordo', 'aceito', 'permitir todos',\r\n" +
        "             'accept all', 'allow all', 'accept cookies', 'i accept', 'i agree', 'agree', 'accept', 'got it',\r\n" +
        "             'aceptar todo', 'aceptar', 'tout accepter', 'accepter', 'alle akzeptieren', 'akzeptieren', 'accetta tutto', 'accetta'],\r\n" +
        "  };\r\n" +
        "  // Um aviso pelo nome da caixa (plataformas conhecidas) ou, sem nome que ajude, por ser uma janela fixa sobre cookies\r\n" +
        "  const CONTEXT = /cookie|consent|gdpr|privacy|privacidade|cmp|didomi|onetrust|truste|usercentrics|sp_message|qc-cmp|fides|ketch|iubenda|cybot/i;\r\n" +
        "  const COOKIE_TEXT = /cookie|consentimento|consent|rgpd|gdpr|datenschutz|privacidad|confidentialit|parceiros|partners/i;\r\n" +
        "  const CONSENT_PAGE = /(^|\\.)consent\\.|(^|\\.)guce\\.|privacy-mgmt|cookiebot|didomi|cmp\\./i;\r\n" +
        "  const inConsentFrame = (window !== top && CONTEXT.test(location.href)) || CONSENT_PAGE.test(location.hostname);\r\n" +
        "\r\n" +
        "  // Percorre também shadow DOM (algumas plataformas escondem lá os botões)\r\n" +
        "  function* all(root, sel) {\r\n" +
        "    for (const el of root.querySelectorAll(sel)) yield el;\r\n" +
        "    for (const host of root.querySelectorAll('*')) if (host.shadowRoot) yield* all(host.shadowRoot, sel);\r\n" +
        "  }\r\n" +
        "  const visible = el => { const r = el.getBoundingClientRect(); return r.width > 0 && r.height > 0; };\r\n" +
        "  const label = el => (el.innerText || el.value || el.getAttribute('aria-label') || '').trim().toLowerCase().replace(/\\s+/g, ' ').replace(/\\s*[→›»]$/, '');\r\n" +
        "  const up = n => n.parentElement || (n.getRootNode && n.getRootNode().host) || null;\r\n" +
        "  const inBanner = el => {\r\n" +
        "    if (inConsentFrame) return true;\r\n" +
        "    for (let n = el; n && n !== document.body; n = up(n)) {\r\n" +
        "      if (CONTEXT.test((n.id || '') + ' ' + (typeof n.className === 'string' ? n.className : '') + ' ' + (n.getAttribute?.('aria-label') || '')))\r\n" +
        "        return true;\r\n" +
        "      if (n.nodeType === 1) {\r\n" +
        "        const s = getComputedStyle(n);\r\n" +
        "        if ((s.position === 'fixed' || s.position === 'sticky' || n.getAttribute('role') === 'dialog' || n.getAttribute('aria-modal') === 'true')\r\n" +
        "            && COOKIE_TEXT.test((n.innerText || '').slice(0, 4000))) return true;\r\n" +
        "      }\r\n" +
        "    }\r\n" +
        "    return false;\r\n" +
        "  };\r\n" +
        "\r\n" +
        "  // Quando a 1.ª camada não tem \"rejeitar\": abrir as opções; lá dentro recusar tudo e gravar\r\n" +
        "  const MANAGE_SEL = ['#onetrust-pc-btn-handler', '#CybotCookiebotDialogBodyButtonDetails', '#didomi-notice-learn-more-button',\r\n" +
        "                      '#fides-manage-preferences-button', '#more-options-btn'];\r\n" +
        "  const MANAGE = ['gerir opções', 'gerir preferências', 'gerir cookies', 'gerir', 'personalizar', 'definições de cookies',\r\n" +
        "                  'ver definições de cookies', 'configurar cookies', 'configurar', 'mais opções', 'opções', 'ver mais detalhes', 'saiba mais',\r\n" +
        "                  'manage options', 'manage preferences', 'manage cookies', 'manage settings', 'manage or reject cookies',\r\n" +
        "                  'show purposes', 'cookie settings', 'customize', 'customise', 'more options', 'settings', 'preferences',\r\n" +
        "                  'your privacy choices'];\r\n" +
        "  const SAVE_SEL = ['.save-preference-btn-handler', '#CybotCookiebotDialogBodyLevelButtonLevelOptinAllowallSelection',\r\n" +
        "                    '#didomi-consent-popup-disagree-all', '.sp_choice_type_SAVE_AND_EXIT', '#fides-save-button'];\r\n" +
        "  const SAVE = ['confirmar as minhas escolhas', 'confirmar escolhas', 'guardar preferências', 'guardar e sair', 'guardar',\r\n" +
        "                'gravar', 'aceitar seleção', 'permitir seleção', 'confirmar', 'confirm my choices', 'save my choices',\r\n" +
        "                'save preferences', 'save settings', 'save & exit', 'save and exit', 'save', 'allow selection'];\r\n" +
        "\r\n" +
        "  // Nunca escolher opções pagas (\"rejeitar e subscrever\", \"pay or ok\", \"rifiuta e abbonati\", ...)\r\n" +
        "  const PAID = /subscri|suscri|assin|abonn|abbon|abo\\b|pagar|pay|premium|pur\\b|kaufen/i;\r\n" +
        "  const done = new WeakSet(); // cada botão só uma vez (alguns alternam: carregar outra vez desfazia)\r\n" +
        "  // Links que saem para outro site nunca são botões de consentimento (\"Saiba mais\" levava a safety.google)\r\n" +
        "  const leaves = el => {\r\n" +
        "    if (el.tagName !== 'A' || !el.href || el.getAttribute('href').startsWith('#') || /^javascript:/i.test(el.href)) return false;\r\n" +
        "    try { return new URL(el.href).host !== location.host; } catch { return false; }\r\n" +
        "  };\r\n" +
        "  const ok = el => visible(el) && !done.has(el) && !PAID.test(label(el)) && !leaves(el);\r\n" +
        "  function first(sels) {\r\n" +
        "    for (const sel of sels) for (const el of all(document, sel)) if (ok(el)) return el;\r\n" +
        "    return null;\r\n" +
        "  }\r\n" +
        "  function byWords(words) {\r\n" +
        "    const buttons = [...all(document, 'button, [role=\"button\"], a, span[class*=\"continue\"], input[type=\"button\"], input[type=\"submit\"]')]\r\n" +
        "      .filter(el => ok(el) && label(el).length < 45);\r\n" +
        "    // Primeiro as frases mais específicas (\"rejeitar tudo\" antes de \"rejeitar\")\r\n" +
        "    for (const w of words)\r\n" +
        "      for (const el of buttons) if ((label(el) === w || label(el).startsWith(w + ' ')) && inBanner(el)) return el;\r\n" +
        "    return null;\r\n" +
        "  }\r\n" +
        "  const click = el => { done.add(el); el.click(); return true; };\r\n" +
        "\r\n" +
        "  let opened = false, acted = false, idle = 0;\r\n" +
        "  function tick() {\r\n" +
        "    const direct = first(SELECTORS[MODE]) || byWords(WORDS[MODE]);\r\n" +
        "    if (direct) { acted = true; return click(direct); }\r\n" +
        "    if (MODE === 'reject') {\r\n" +
        "      if (opened || acted) { const save = first(SAVE_SEL) || byWords(SAVE); if (save) { acted = true; return click(save); } }\r\n" +
        "      if (!opened) { const manage = first(MANAGE_SEL) || byWords(MANAGE); if (manage) { opened = true; return click(manage); } }\r\n" +
        "    }\r\n" +
        "    return false;\r\n" +
        "  }\r\n" +
        "\r\n" +
        "  // Até 25 s; depois de agir, pára quando 3 voltas seguidas já não encontram nada (o aviso foi-se)\r\n" +
        "  let tries = 0;\r\n" +
        "  const timer = setInterval(() => {\r\n" +
        "    if (tick()) idle = 0; else idle++;\r\n" +
        "    if (++tries > 50 || (acted && idle >= 3)) clearInterval(timer);\r\n" +
        "  }, 500);\r\n" +
        "})();";

    /// <summary>
    /// Replace puts the mode into the single '__MODE__' placeholder, which lies between single
    /// quotes with no escaping. Callers therefore pass Reject or Accept, and the page script uses
    /// that value as a key into its SELECTORS and WORDS objects. Example: Script("reject") yields
    /// the template with const MODE = 'reject'. A button found by text counts only if inBanner
    /// accepts it. That happens when the script runs in a subframe whose URL looks consent-related,
    /// or on a consent host. It also happens when an ancestor, crossing shadow roots through their
    /// host, has a consent-like id, class or aria-label. Finally, it happens when an ancestor is
    /// fixed, sticky or a dialog and its first 4000 text characters mention cookies.
    /// </summary>
    public static string Script(string mode) => mode == Off ? "" : Template.Replace("__MODE__", mode);
}
