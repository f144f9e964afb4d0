/*
 * Represents one browser tab as a clickable WPF header plus a WebView2 view that exists only after
 * EnsureView runs, so a tab can live with just a pending address. EnsureView attaches the view to
 * a host panel and waits for the shared engine environment. It then installs start-up scripts and
 * subscribes to engine events, which update Loading, Error, Blocked, title, icon and audio state
 * and pass requests to the owner through events. Ready completes once the first navigation is
 * issued, or with null if setup is abandoned. SetVisible starts and clears the hidden clock that
 * SleepIfIdle uses to suspend a hidden tab and later discard its engine; Wake, Reset, Revive and
 * Discard restore or release it. Recording injects a page script whose web messages stream media
 * data into a file until FinishRecording closes it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace IXMEDEX;

public sealed class BrowserTab
{
    /// <summary>
    /// Holds the creation task rather than its result, so every tab that asks while creation is
    /// still running awaits the same environment instead of starting another.
    /// </summary>
    static Task<CoreWebView2Environment>? _environment;

    /// <summary>
    /// Created on first access, with Storage.Root as the user data folder and browser extensions
    /// enabled. After ResetEnvironment clears the cache, the next access builds a new environment
    /// with the same options. A faulted task stays cached until that reset, so every later
    /// EnsureView rethrows the same failure.
    /// </summary>
    public static Task<CoreWebView2Environment> SharedEnvironment =>
        _environment ??= CoreWebView2Environment.CreateAsync(null, Storage.Root, new CoreWebView2EnvironmentOptions
        {
            AreBrowserExtensionsEnabled = true,
            AdditionalBrowserArguments = "--disk-cache-size=268435456 --disable-features=FedCm"
        });

    /// <summary>
    /// Builds the options for one view. Private mode follows isPrivate, and a profile name is set
    /// only when Profiles.EngineName returns one for the current profile; otherwise the engine's
    /// default profile is used.
    /// </summary>
    public static CoreWebView2ControllerOptions ControllerOptions(CoreWebView2Environment env, bool isPrivate = false)
    {
        var options = env.CreateCoreWebView2ControllerOptions();
        options.IsInPrivateModeEnabled = isPrivate;
        if (Profiles.EngineName(Profiles.Current) is { } engine)
            options.ProfileName = engine;
        return options;
    }

    const double AsleepOpacity = 0.55;
    /// <summary>
    /// Both delays are read on each access, so a change in TabTimers applies to the next
    /// SleepIfIdle call without recreating the tab.
    /// </summary>
    static TimeSpan SleepAfter => TabTimers.Sleep;
    // Separador descarregado do processo: libertar memória obriga a recarregar ao voltar
    static TimeSpan DiscardAfter => TabTimers.Discard;
    /// <summary>
    /// Stamped when the tab is first hidden and cleared when it is shown; SleepIfIdle measures both
    /// the suspend delay and the discard delay from this moment.
    /// </summary>
    DateTime? _hiddenSince;
    /// <summary>
    /// True while SetVisible has this tab shown; hover styling and the private-collapse rule read
    /// it.
    /// </summary>
    bool _shown;
    /// <summary>
    /// Shared by all tabs; selects vertical header styling instead of the horizontal outline,
    /// flares and top group strip.
    /// </summary>
    public static bool Vertical;
    /// <summary>
    /// Last address reported by SourceChanged; it survives Dispose, so Reset and Discard can reload
    /// it later.
    /// </summary>
    string? _lastUrl;
    public bool FocusOnLoad;
    public BrowserTab? SplitWith;
    public bool Current;

    public bool Discarded { get; private set; }
    public bool Sleeping { get; private set; }
    public Border Header { get; }
    public Brush? Group { get; set; }
    public WebView2 View { get; private set; }
    public bool Private { get; }
    public ImageSource? IconSource => _icon.Source;

    public ImageSource? Thumbnail { get; private set; }   // imagem pequena da página (em memória)
    public async Task CaptureThumbnail()
    {
        // Skipped for private tabs so no image of their pages is kept, for sleeping tabs whose
        // engine is suspended, and when the view is not on screen.
        if (Private || Sleeping || Core is not { } core || View is not { IsVisible: true }) return;
        try
        {
            using var ms = new MemoryStream();
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, ms);
            ms.Position = 0;
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Decoding at 320 px width keeps the stored image small whatever the window size;
            // Freeze makes it immutable so other threads can read it.
            image.DecodePixelWidth = 320;
            image.StreamSource = ms;
            image.EndInit();
            image.Freeze();
            Thumbnail = image;
        }
        catch { }   // mantém a miniatura anterior
    }
    public bool IsSettings { get; }
    public bool Loading { get; private set; }
    public bool CertError { get; private set; }
    public string? Error { get; private set; }
    public int Blocked { get; private set; }
    string _rawTitle = "";
    public string TitleText => _rawTitle;
    public void ToggleMute()
    {
        if (Core != null) Core.IsMuted = !Core.IsMuted;
        // A mute chosen by the user is no longer treated as automatic, so showing a collapsed
        // private tab again will not undo it.
        _privateAutoMuted = false;
    }

    public bool Hovered { get; private set; }
    const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Looked up once by reflection on the WebView2 control's private base field; either value is
    /// null when the control type lacks that member, and FocusPage and EnsureView check for this.
    /// </summary>
    public static readonly FieldInfo? BaseField = typeof(WebView2).GetField("m_webview2Base", AnyMember);
    public static readonly PropertyInfo? ControllerProp = BaseField?.FieldType.GetProperty("CoreWebView2Controller", AnyMember);
    static bool _focusFailLogged;
    readonly TextBlock _title;
    readonly Image _icon;
    readonly Button _audio, _close;
    readonly FrameworkElement _flareLeft, _flareRight;
    readonly Border _groupLine;
    string? _consentScriptId;
    string? _pendingUrl;
    string? _retryUrl;
    int _offlineTries;
    /// <summary>
    /// Id of the most recent navigation start; NavigationCompleted ignores completions that carry
    /// an older id.
    /// </summary>
    ulong _navigationId;
    /// <summary>
    /// Milliseconds to wait before each automatic reload after a Disconnected error, indexed by
    /// _offlineTries. The six retries span 1+2+3+5+8+13 = 32 s before the tab switches to waiting
    /// for the network.
    /// </summary>
    static readonly int[] OfflineDelays = [1000, 2000, 3000, 5000, 8000, 13000];
    // A vista pode ainda existir depois de o controlador ter sido descartado: nesse caso devolve nulo
    public CoreWebView2? Core
    {
        // The getter throws InvalidOperationException in that state; only that exception type is
        // caught, so other failures still surface.
        get
        {
            try { return View?.CoreWebView2; }
            catch (InvalidOperationException) { return null; }
        }
    }
    /// <summary>
    /// Before the engine exists this reports the address still to load, and after Dispose the last
    /// known address; it is null only when none of the three is set.
    /// </summary>
    public string? Url => Core?.Source ?? _pendingUrl ?? _lastUrl;
    public event Action<BrowserTab>? Changed;

    // Texto da página para o histórico (só sites, nunca o novo separador)
    static async Task CapturePageText(CoreWebView2 core, string url)
    {
        // Only http(s) pages are indexed, and only when history saving is on; the new-tab page is
        // excluded even if its address starts with http.
        if (!Storage.Settings.SaveHistory || !url.StartsWith("http") || UrlHelper.IsNewTab(url)) return;
        try
        {
            // Waits two seconds for the page to render. Comparing the source with the captured url
            // then avoids saving a later page's text under this address.
            await Task.Delay(2000);
            if (core.Source != url) return;   // já saiu desta página
            var json = await core.ExecuteScriptAsync("document.body ? document.body.innerText.slice(0, 10000) : ''");
            // ExecuteScriptAsync returns its result as JSON, hence the deserialize. Whitespace
            // runs collapse to single spaces, pages with under 50 characters are skipped, and
            // saving runs on the thread pool, off the UI thread.
            var text = JsonSerializer.Deserialize<string>(json) ?? "";
            text = Regex.Replace(text, "\\s+", " ").Trim();
            if (text.Length < 50) return;
            var title = core.DocumentTitle;
            await Task.Run(() => PageText.Save(url, title, text));
        }
        catch { }
    }

    public event Action<BrowserTab>? PageFocused;
    // MoveFocus no controlador em vez do Focus do WPF: mover o foco explícito para a página
    public void FocusPage()
    {
        if (View == null) return;
        try
        {
            // The controller's MoveFocus gives keyboard focus to the page content. If the
            // reflected value is null, the control's own Focus is used instead. A missing property
            // is turned into an exception so it reaches the one-time log below.
            if (ControllerProp?.GetValue(BaseField!.GetValue(View)) is CoreWebView2Controller controller)
                controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
            else if (ControllerProp == null)
                throw new MissingMemberException("WebView2.m_webview2Base.CoreWebView2Controller não existe (pacote WebView2 atualizado?)");
            else
                View.Focus();
        }
        catch (Exception ex)
        {
            // Se a reflexão deixar de encontrar o controlador (pacote WebView2 atualizado) o clique ficava sem efeito em silêncio — registar uma vez no log torna-o visível
            if (!_focusFailLogged) { _focusFailLogged = true; App.LogError(ex); }
            View.Focus();
        }
    }
    public event Action<BrowserTab>? UserZoomed;
    public double Zoom => View?.ZoomFactor ?? 1.0;
    /// <summary>
    /// Last zoom set by code or already reported; ZoomFactorChanged compares against it to tell
    /// user changes from programmatic ones.
    /// </summary>
    double _expectedZoom = 1.0;
    // Um zoom aplicado por código não conta como escolha do utilizador: só esse é guardado por site
    public void SetZoom(double zoom)
    {
        if (View is not { } view) return;
        // Recorded before ZoomFactor changes, so the change event that follows matches it and
        // raises only Changed. Example: SourceChanged applies a stored 1.25, the expected value
        // becomes 1.25, and the event sees a difference of 0, so UserZoomed is not raised.
        _expectedZoom = zoom;
        // Skips the assignment when the zoom is already within 0.001, so no redundant change event
        // fires.
        try { if (Math.Abs(view.ZoomFactor - zoom) > 0.001) view.ZoomFactor = zoom; }
        catch (InvalidOperationException) { }   // controlador destruído durante o descarte
    }
    public event Action<BrowserTab>? StoreInstallRequested;
    public event Action<BrowserTab>? SelectRequested, HoverChanged, RemoteHelpRequested, CloseRequested;
    public event Action<BrowserTab>? PageCloseRequested;   // a página em si pediu para fechar (window.close)
    public event Action<string, bool>? NewTabRequested;   // pedidos de "abrir em separador novo"
    /// <summary>
    /// When something subscribes, new-window requests go here with a deferral that the handler must
    /// complete; otherwise NewWindowRequested falls back to NewTabRequested with just the address.
    /// </summary>
    public event Action<CoreWebView2NewWindowRequestedEventArgs, CoreWebView2Deferral>? OpenerTabRequested;
    /// <summary>
    /// When set before EnsureView finishes, the first Navigate is skipped; EnsureView clears the
    /// flag afterwards either way.
    /// </summary>
    public bool WaitForOpener { get; set; }
    /// <summary>
    /// Completed once: with the core after setup, or with null when setup stops early. TrySetResult
    /// turns any later completion attempt into a no-op.
    /// </summary>
    readonly TaskCompletionSource<CoreWebView2?> _ready = new();
    public Task<CoreWebView2?> Ready => _ready.Task;
    public event Action<CoreWebView2DownloadOperation, string>? DownloadStarted;
    public event Action<BrowserTab, CoreWebView2DownloadOperation?>? EmptyAfterDownload;   // separador vazio que só queria descarregar: fecha-se em vez de ficar em branco
    public event Action<BrowserTab, CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event Action<BrowserTab, bool>? FullScreenChanged;
    public event Action? BrowserCrashed;   // o processo do motor caiu


    public BrowserTab(string url, bool isPrivate, string? title = null)
    {
        // Kept until EnsureView navigates to it; Url reports it in the meantime.
        _pendingUrl = url;
        Private = isPrivate;
        _icon = new Image { Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        // Starts at the maximum width; SetTitleWidth narrows it as the tab strip fills.
        _title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Width = MaxTitleWidth };
        _close = new Button
        {
            Content = "✕", Width = 20, Height = 20, Margin = new Thickness(6, 0, 0, 0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), FontSize = 10,
            Focusable = false, Style = (Style)Application.Current.FindResource("TabClose")
        };
        _audio = new Button
        {
            Width = 22, Height = 20, Margin = new Thickness(4, 0, 0, 0),
            Visibility = Visibility.Collapsed,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), FontSize = 11
        };
        _audio.Click += (_, _) => ToggleMute();
        // Children are added left to right: incognito mark (private only), recording dot, icon,
        // title, audio button, close button.
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        if (isPrivate)
            // Modo privado: a silhueta fica destacada no cabeçalho
            stack.Children.Add(_incognito = TabIcons.Incognito(new Thickness(0, 0, 4, 0), "Fg"));
        _recDot = new ContentControl { Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        stack.Children.Add(_recDot);
        stack.Children.Add(_icon);
        stack.Children.Add(_title);
        stack.Children.Add(_audio);
        stack.Children.Add(_close);

        // Flares stay collapsed until SetVisible shows this tab in horizontal layout.
        _flareLeft = Flare(left: true);
        _flareRight = Flare(left: false);
        // Faixa da cor do grupo por cima do topo do separador selecionado
        _groupLine = new Border { Height = 3, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, CornerRadius = new CornerRadius(4.5, 4.5, 0, 0), Visibility = Visibility.Collapsed };
        _divider = new Border
        {
            Width = 1.5, Height = 20, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false, Visibility = Visibility.Collapsed, CornerRadius = new CornerRadius(1),
            Margin = new Thickness(0, 0, -7.5, 0)
        };
        SetDividerBrush();
        // A Grid overlays the stack with the flares, group strip and divider, so these decorations
        // take no layout space from the title.
        var chrome = new Grid { Children = { stack, _flareLeft, _flareRight, _groupLine, _divider } };
        Header = new Border
        {
            Child = chrome,
            Padding = new Thickness(10, 6, 6, 6),
            Margin = new Thickness(0, 0, 2, 2),
            CornerRadius = new CornerRadius(6, 6, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            AllowDrop = true,
            BorderThickness = new Thickness(0, 0, 0, 3), BorderBrush = Brushes.Transparent,
            ToolTip = url
        };
        IsSettings = UrlHelper.IsSettings(url);
        // The new-tab page and settings get fixed labels. Otherwise the given title is used; with
        // no title, the host of the url; and when Host returns null, the whole url.
        SetTitle(UrlHelper.IsNewTab(url) ? L.T("Novo separador") : IsSettings ? L.T("Definições") : string.IsNullOrWhiteSpace(title) ? UrlHelper.Host(url) ?? url : title);
        // Settings and new-tab headers keep full opacity; a regular page header stays dimmed until
        // EnsureView sets opacity back to 1.
        if (IsSettings) _icon.Source = TabIcons.Settings();
        else if (UrlHelper.IsNewTab(url)) _icon.Source = TabIcons.Fallback(url);
        else
        {
            // Cabeçalho semitransparente de imediato: a página ainda não foi carregada
            Header.Opacity = AsleepOpacity;
            _icon.Source = TabIcons.Fallback(url);
            // Síncrono quando o ícone já está em memória: sem passar pelo agendador
            var pending = Favicons.GetAsync(url, true);
            // The continuation runs off the UI thread, so the icon is set through the dispatcher,
            // and only when the lookup returned an image; otherwise the fallback stays.
            if (pending.IsCompletedSuccessfully) _icon.Source = pending.Result ?? TabIcons.Fallback(url);
            else pending.ContinueWith(t => _icon.Dispatcher.BeginInvoke(() => { if (t.Result != null) _icon.Source = t.Result; }), TaskContinuationOptions.OnlyOnRanToCompletion);
        }
        Header.MouseLeftButtonDown += (_, _) => SelectRequested?.Invoke(this);
        Header.MouseUp += (_, e) => { if (e.ChangedButton == System.Windows.Input.MouseButton.Middle) CloseRequested?.Invoke(this); };
        // Hover changes the background only of tabs that are not shown; the selected tab keeps its
        // style.
        Header.MouseEnter += (_, _) => { Hovered = true; if (!_shown) SetInactiveBackground(true); HoverChanged?.Invoke(this); };
        Header.MouseLeave += (_, _) => { Hovered = false; if (!_shown) SetInactiveBackground(false); HoverChanged?.Invoke(this); };
        _close.Click += (_, _) => CloseRequested?.Invoke(this);
    }

    public async Task EnsureView(Panel host)
    {
        // Does nothing once a view exists; settings tabs never get a web view.
        if (View != null || IsSettings) return;
        Header.Opacity = 1;
        Discarded = false;
        View = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Transparent };
        host.Children.Add(View);
        // A new view starts at zoom 1, so the site zoom applied on the first SourceChanged counts
        // as programmatic.
        _expectedZoom = 1;
        View.ZoomFactorChanged += (_, _) =>
        {
            // Só guarda o zoom se foi o utilizador a mudá-lo
            if (View is { } v && Math.Abs(v.ZoomFactor - _expectedZoom) > 0.001) { _expectedZoom = v.ZoomFactor; UserZoomed?.Invoke(this); }
            Changed?.Invoke(this);
        };
        // An engine that fails to start also completes Ready with null, before the failure goes
        // on to the caller, so a page waiting on this tab is not left hanging.
        CoreWebView2Environment env;
        try { env = await SharedEnvironment; }
        catch { _ready.TrySetResult(null); throw; }
        if (View == null) { _ready.TrySetResult(null); return; }   // separador fechado durante o arranque do WebView2: não deixa _ready pendurado
        try { await View.EnsureCoreWebView2Async(env, ControllerOptions(env, Private)); }
        catch { _ready.TrySetResult(null); throw; }
        if (View == null) { _ready.TrySetResult(null); return; }   // fechado entre o EnsureCoreWebView2 e aqui
        var core = View.CoreWebView2;
        // GotFocus on the reflected controller raises PageFocused, telling the owner when the page
        // itself takes focus.
        try { if (ControllerProp?.GetValue(BaseField!.GetValue(View)) is CoreWebView2Controller c) c.GotFocus += (_, _) => PageFocused?.Invoke(this); }
        catch { }   // versões do pacote sem a propriedade: o foco só deixa de ser sinalizado
        // Extension-based blocking is attached only to regular tabs; private tabs rely on the
        // request filter set up by SetAdBlock.
        if (!Private) AdBlockExtension.Attach(core.Profile);
        // Both registrations start here and are awaited just before the first Navigate, so the
        // scripts run on the first document.
        var preload = core.AddScriptToExecuteOnDocumentCreatedAsync(Preload.Script);
        var store = core.AddScriptToExecuteOnDocumentCreatedAsync(StoreHook.Script);
        core.ContextMenuRequested += (_, e) =>
        {
            var target = e.ContextMenuTarget;
            // The extra entry is offered only for plain selected text: not on links or editable
            // fields, and not for empty selections or those over 2000 characters.
            if (!target.HasSelection || target.HasLinkUri || target.IsEditable) return;
            var text = target.SelectionText.Trim();
            if (text.Length == 0 || text.Length > 2000) return;
            var url = UrlHelper.ToUrl(text, Storage.Settings.SearchUrl);
            // ToUrl yields the search address when the text is not an address, so a result that
            // does not start with the search url means the selection looked like an address.
            // Example: "example.org" gets the open label, while "hello world" gets the search
            // label.
            bool isAddress = !url.StartsWith(Storage.Settings.SearchUrl);
            // The label shows at most 30 characters followed by an ellipsis.
            var shown = text.Length > 30 ? text[..30] + "…" : text;
            var label = isAddress ? L.T("Abrir em novo separador") : L.T("Pesquisar «{0}»", shown);
            var item = env.CreateContextMenuItem(label, null, CoreWebView2ContextMenuItemKind.Command);
            item.CustomItemSelected += (_, _) => NewTabRequested?.Invoke(url, Private);
            // Inserted at indices 0 and 1, so the entry and a separator sit above the engine's own
            // items.
            e.MenuItems.Insert(0, item);
            e.MenuItems.Insert(1, env.CreateContextMenuItem("", null, CoreWebView2ContextMenuItemKind.Separator));
        };
        core.WebMessageReceived += (_, e) =>
        {
            // Recorder messages are checked first, and a matching one stops processing here.
            if (OnRecorderMessage(e.WebMessageAsJson)) return;
            // Each request is accepted only from the expected source: the store host for the
            // install hook, and the new-tab page for help and system info.
            if (UrlHelper.Host(e.Source) == "chromewebstore.google.com" && e.TryGetWebMessageAsString() == StoreHook.Message)
                StoreInstallRequested?.Invoke(this);
            else if (UrlHelper.IsNewTab(e.Source) && e.TryGetWebMessageAsString() == "ixmedex-pedir-ajuda")
                RemoteHelpRequested?.Invoke(this);
            else if (UrlHelper.IsNewTab(e.Source) && e.TryGetWebMessageAsString() == "ixmedex-sysinfo")
                _ = Task.Run(SystemInfo.Json).ContinueWith(t =>
                {
                    if (t.IsCompletedSuccessfully)
                        View?.Dispatcher.BeginInvoke(() =>
                        {
                            if (Core is { } c && UrlHelper.IsNewTab(c.Source)) c.PostWebMessageAsJson(t.Result);
                        });
                });
        };
        // The pattern binds s only for a non-empty script, so with the feature off nothing is
        // registered and consent stays null.
        var consent = CookieBanners.Script(Storage.Settings.CookieBanners) is { Length: > 0 } s ? core.AddScriptToExecuteOnDocumentCreatedAsync(s) : null;
        ApplyPasswordSetting();   // separador privado: sem preenchimento automático nem palavras-passe guardadas
        core.Settings.IsGeneralAutofillEnabled = !Private;
        core.Settings.IsStatusBarEnabled = true;
        core.Settings.IsBuiltInErrorPageEnabled = false; // páginas de erro do IXMEDEX
        // A pasta do host tem de existir antes do mapeamento
        Directory.CreateDirectory(Storage.NewTabDir);
        // Maps the host name onto the new-tab folder so its files load under a normal address;
        // DenyCors refuses cross-origin access to those files.
        core.SetVirtualHostNameToFolderMapping("ixmedex.example", Storage.NewTabDir, CoreWebView2HostResourceAccessKind.DenyCors);
        core.ContainsFullScreenElementChanged += (_, _) => FullScreenChanged?.Invoke(this, core.ContainsFullScreenElement);
        core.PermissionRequested += (_, e) => PermissionRequested?.Invoke(this, e);
        core.IsDocumentPlayingAudioChanged += (_, _) => UpdateAudio();
        core.IsMutedChanged += (_, _) => UpdateAudio();
        // An empty title falls back to the url; the tooltip then shows the full text that the
        // header may trim.
        core.DocumentTitleChanged += (_, _) => { SetTitle(string.IsNullOrWhiteSpace(core.DocumentTitle) ? core.Source : core.DocumentTitle); Header.ToolTip = _rawTitle; Changed?.Invoke(this); };
        core.SourceChanged += (_, _) =>
        {
            _lastUrl = core.Source;
            // Stored per-site zoom is applied only to regular tabs. SetZoom marks it as expected,
            // so it is not saved back as a user choice.
            if (!Private) SetZoom(Storage.ZoomFor(core.Source));
            Changed?.Invoke(this);
        };
        core.HistoryChanged += (_, _) => Changed?.Invoke(this);
        core.ProcessFailed += (_, e) =>
        {
            // A browser process exit is passed to the owner through BrowserCrashed, and this tab
            // makes no attempt to reload.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) { BrowserCrashed?.Invoke(); return; }
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) { try { core.Reload(); } catch { } }   // a página caiu e é recarregada; GPU/utilitário não precisam de ação
        };
        core.WindowCloseRequested += (_, _) =>
        {
            // window.close() a partir do JS de uma página: fecha o separador
            PageCloseRequested?.Invoke(this);
            // PageCloseRequested is raised at once, while CloseRequested is queued on the
            // dispatcher, so disposal happens after this event handler has returned.
            View?.Dispatcher.BeginInvoke(() => CloseRequested?.Invoke(this));
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Um window.open com tamanho (pop-ups dos sites) abre uma janela própria no motor
            if (e.WindowFeatures.HasSize) return;
            // Marking the request handled stops the engine opening its own window. With
            // OpenerTabRequested subscribed, the deferral keeps the request open until that
            // handler completes it.
            e.Handled = true;
            if (OpenerTabRequested != null) OpenerTabRequested(e, e.GetDeferral());
            else NewTabRequested?.Invoke(e.Uri, Private);
        };
        core.NavigationStarting += (_, e) =>
        {
            // Stored so completion events of superseded navigations can be told apart.
            _navigationId = e.NavigationId;
            NavigationStarts++;
            FinishRecording();   // sair da página termina a captura
            // Navegação nova: esquece o endereço da recuperação automática
            if (!e.IsRedirected && e.Uri != _retryUrl) { _retryUrl = null; _offlineTries = 0; }
            // A network listener left over from an earlier offline wait is removed whenever a
            // navigation starts.
            StopWaitingNetwork();
            Loading = true;
            CertError = false;
            Error = null;
            Blocked = 0;
            Changed?.Invoke(this);
        };
        core.NavigationCompleted += async (_, e) =>
        {
            if (e.NavigationId != _navigationId) return;   // navegação já substituída por outra
            Loading = false;
            if (_icon.Source == null) _icon.Source = TabIcons.Fallback(core.Source);
            // The delay completes off the UI thread, so the capture is marshalled back to it.
            _ = Task.Delay(1500).ContinueWith(_ => View?.Dispatcher.BeginInvoke(() => CaptureThumbnail())); // miniatura depois de a página ter tido tempo de pintar
            // A 2xx or 3xx status counts as loaded even when IsSuccess is false, and so does an
            // aborted file: load; only other failures take the error path.
            var ok = e.HttpStatusCode is >= 200 and < 400
                || (e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted && core.Source.StartsWith("file:", StringComparison.OrdinalIgnoreCase));
            if (!e.IsSuccess && !ok && e.WebErrorStatus is not CoreWebView2WebErrorStatus.OperationCanceled and not CoreWebView2WebErrorStatus.Unknown)   // cancelada foi abortada de propósito; desconhecido acontece sem erro a reportar
            {
                var url = core.Source;
                // The last argument is true when this url already had its retry, so the log line
                // is marked as a second attempt.
                LogNavigationError(e.WebErrorStatus, url, _retryUrl == url);
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.Disconnected)
                {
                    // Queda de rede: primeiro tenta de novo com intervalos crescentes; depois espera pela rede
                    _retryUrl = url;
                    // Trace: the first Disconnected failure waits 1000 ms and tries becomes 1, and
                    // so on up to the sixth, which waits 13000 ms. The seventh finds tries = 6,
                    // arms WaitNetwork and falls through to set Error.
                    if (_offlineTries < OfflineDelays.Length)
                    {
                        Loading = true;   // mantém o ícone giratório enquanto tenta
                        Changed?.Invoke(this);
                        await Task.Delay(OfflineDelays[_offlineTries++]);
                        // Reloads only while the tab still has the same core on the same address.
                        if (Core == core && core.Source == url) core.Reload();
                        return;   // fechado ou já noutra página: a navegação nova trata do ícone e do erro
                    }
                    else WaitNetwork(core, url);
                }
                else if (e.WebErrorStatus is CoreWebView2WebErrorStatus.ConnectionReset or CoreWebView2WebErrorStatus.ConnectionAborted && _retryUrl != url)
                {
                    // Ligação cortada no meio da página: uma tentativa de imediato cobre o caso comum
                    _retryUrl = url;
                    // Reset or abort: a single retry per address after one second. When the same
                    // address fails again, _retryUrl already equals it, so this branch is skipped
                    // and the error is shown.
                    Loading = true;
                    Changed?.Invoke(this);
                    await Task.Delay(1000);
                    if (Core == core && core.Source == url) core.Reload();
                    return;   // fechado ou já noutra página: a navegação nova trata do ícone e do erro
                }
                // Also reached after WaitNetwork is armed; the error stays visible, and
                // WaitNetwork reloads only while Error is still set.
                Error = DescribeError(e.WebErrorStatus);
            }
            else
            {
                // Página falhada não entra no histórico
                if (!Private) { Storage.AddHistory(core.Source, core.DocumentTitle); _ = CapturePageText(core, core.Source); }
            }
            FocusOnLoad = false;
            // Separador atual com a janela ativa: a página nova leva o foco, salvo se estiver a escrever numa caixa de texto
            if (!UrlHelper.IsNewTab(core.Source) && Current && View is { IsVisible: true } && Window.GetWindow(View) is { IsActive: true } && System.Windows.Input.Keyboard.FocusedElement is not TextBox)
                FocusPage();
            Changed?.Invoke(this);
        };
        core.FaviconChanged += async (_, _) =>
        {
            var url = core.Source;   // captura o endereço antes de esperar: a página seguinte podia pôr o ícone dela
            // Tries the engine's favicon first, then the favicon cache, then the fallback;
            // LoadFavicon also saves the engine's icon through Favicons.
            _icon.Source = await LoadFavicon(core, url)
                           ?? await Favicons.GetAsync(url, true)
                           ?? TabIcons.Fallback(url);
        };
        core.ServerCertificateErrorDetected += (_, _) => { CertError = true; Changed?.Invoke(this); };
        core.DownloadStarting += (_, e) =>
        {
            // The deferral lets the file choice happen later on the UI thread; the finally below
            // completes it whether a path is chosen, the download is cancelled or an exception
            // occurs.
            var deferral = e.GetDeferral();
            // Captured before dispatching: a tab with no history on a blank page exists only for
            // this download.
            bool onlyForDownload = !core.CanGoBack && core.Source is "about:blank" or "";
            Header.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var path = DownloadPaths.Choose(e.ResultFilePath);
                    // A null path means no location was chosen, so the download is cancelled, and
                    // EmptyAfterDownload then receives null.
                    if (path == null) { e.Cancel = true; return; }
                    e.ResultFilePath = path;
                    e.Handled = true;   // motor não mostra o diálogo dele
                    DownloadStarted?.Invoke(e.DownloadOperation, path);
                }
                finally
                {
                    deferral.Complete();
                    if (onlyForDownload) EmptyAfterDownload?.Invoke(this, e.Cancel ? null : e.DownloadOperation);
                }
            });
        };
        // Applied before any navigation, so the first page is already filtered.
        SetAdBlock(Storage.Settings.AdBlock);
        core.WebResourceRequested += (_, e) =>
        {
            // Requests on the block list from sites that are not on the allow list get an empty
            // 403 response and raise the Blocked count.
            if (!AdBlocker.IsBlocked(e.Request.Uri) || AdBlocker.IsSiteAllowed(core.Source)) return;
            e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
            Blocked++;
            Changed?.Invoke(this);
        };
        // Navigation waits for these registrations so both scripts apply to the first page.
        await Task.WhenAll(preload, store);
        if (consent != null)
        {
            // The id is kept so ApplyCookieBanners can later remove this script.
            _consentScriptId = await consent;
        }
        // Navigates to the pending address unless the tab waits for an opener; the pending address
        // is cleared either way, so Url then comes from the core.
        if (!WaitForOpener) core.Navigate(_pendingUrl!);
        WaitForOpener = false;
        _pendingUrl = null;
        _ready.TrySetResult(core);
    }

    // Alterável depois de criado: palavras-passe só guardadas com permissão e nunca em separador privado
    public void ApplyPasswordSetting()
    {
        // Reads the setting at call time, so calling it after a settings change updates a live
        // tab.
        if (Core is { } core) core.Settings.IsPasswordAutosaveEnabled = !Private && Storage.Settings.OfferPasswords;
    }

    // O script dos avisos de cookies corre antes da página: uma mudança aplica-se também à página aberta
    public async Task ApplyCookieBanners()
    {
        if (Core is not { } core) return;
        // The previous registration is removed before a new one is added, so the old version does
        // not also run on later pages; an empty script means the feature is off and nothing is
        // added.
        if (_consentScriptId is { } id) core.RemoveScriptToExecuteOnDocumentCreated(id);
        _consentScriptId = null;
        var script = CookieBanners.Script(Storage.Settings.CookieBanners);
        if (script != "")
        {
            _consentScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
            // Applies the new script to the current document as well as to future ones.
            await core.ExecuteScriptAsync(script);   // aplicar já aos avisos que possam estar à vista
        }
    }

    // Tipos de pedido que o filtro intercepta
    static readonly CoreWebView2WebResourceContext[] BlockableContexts =
        [CoreWebView2WebResourceContext.Script, CoreWebView2WebResourceContext.Image, CoreWebView2WebResourceContext.XmlHttpRequest, CoreWebView2WebResourceContext.Fetch, CoreWebView2WebResourceContext.Media, CoreWebView2WebResourceContext.Stylesheet];
    bool _filtering;   // estado já aplicado no motor: não se repete
    public void SetAdBlock(bool on)
    {
        // Example: with the extension active, a regular tab gets on = false and removes its
        // filters, while a private tab, which the extension is not attached to, keeps its own
        // filter.
        on = on && (Private || !AdBlockExtension.Active);   // com a extensão ativa o filtro próprio fica parado
        // With no core yet nothing changes here; EnsureView calls this again once the core exists.
        if (Core is not { } core || on == _filtering) return;
        // One filter per resource context with the "*" pattern, so only these request types reach
        // WebResourceRequested.
        foreach (var context in BlockableContexts)
        {
            if (on) core.AddWebResourceRequestedFilter("*", context);
            else core.RemoveWebResourceRequestedFilter("*", context);
        }
        _filtering = on;
    }
    public void SetVisible(bool on)
    {
        if (View != null) View.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _shown = on;
        if (on) Header.SetResourceReference(Border.BackgroundProperty, Private ? "TabPrivate" : "TabSelected");
        else SetInactiveBackground(false);
        // A selected horizontal tab gets an outline on three sides, flares and a group-coloured
        // top strip; in every other case a 3 px bottom border carries the group colour.
        if (on && !Vertical)
        {
            Header.BorderThickness = new Thickness(1.5, 1.5, 1.5, 0);
            Header.SetResourceReference(Border.BorderBrushProperty, "TabOutline");
            _flareLeft.Visibility = _flareRight.Visibility = Visibility.Visible;
            // Negative margins cancel the header padding, so the strip spans the full width at the
            // top edge.
            _groupLine.Margin = new Thickness(-Header.Padding.Left, -Header.Padding.Top, -Header.Padding.Right, 0);
            _groupLine.Background = Group;
            _groupLine.Visibility = Group != null ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            Header.BorderThickness = new Thickness(0, 0, 0, 3);
            Header.BorderBrush = Group ?? Brushes.Transparent;   // cor do grupo na borda inferior
            _flareLeft.Visibility = _flareRight.Visibility = Visibility.Collapsed;
            _groupLine.Visibility = Visibility.Collapsed;
        }
        var fg = Private ? "TabPrivateFg" : on ? "TabSelectedFg" : "TabFg";
        _title.SetResourceReference(TextBlock.ForegroundProperty, fg);
        _close.SetResourceReference(Control.ForegroundProperty, fg);
        // Runs after _shown changes, so the private collapse follows the new state.
        ApplyPrivateCollapse();
        // Mostrar = MemoryUsageTargetLevel Normal; esconder = Low
        if (on)
        {
            _hiddenSince = null;
            // Showing wakes a suspended engine before restoring the normal memory level.
            if (Core is { } core) { Wake(); core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal; }
        }
        else if (_hiddenSince == null)
        {
            // Only the first hide stamps the time, so hiding an already hidden tab does not
            // restart the sleep clock.
            _hiddenSince = DateTime.Now;
            if (Core is { } core) core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
        }
    }

    /// <summary>
    /// Only clears the cache: existing views keep their environment, and the next SharedEnvironment
    /// access creates a fresh one.
    /// </summary>
    public static void ResetEnvironment() => _environment = null;

    // Sem internet: a app fica a ouvir a rede e recarrega sozinha quando a ligação volta
    NetworkAvailabilityChangedEventHandler? _waitNetwork;
    /// <summary>
    /// Replaces any earlier listener, so each tab holds at most one.
    /// </summary>
    void WaitNetwork(CoreWebView2 core, string url)
    {
        StopWaitingNetwork();
        _waitNetwork = (_, e) =>
        {
            // NetworkAvailabilityChanged may be raised off the UI thread, so the work moves to the
            // view's dispatcher.
            if (!e.IsAvailable) return;
            View?.Dispatcher.BeginInvoke(async () =>
            {
                // Unsubscribes first, so one restoration of the network causes one reload.
                StopWaitingNetwork();
                await Task.Delay(1500);   // o sinal chega antes da rota e do DNS
                // Reloads only if the same core is still on the same address with the error shown;
                // resetting _offlineTries gives a new drop the full series of delays.
                if (Core == core && core.Source == url && Error != null) { _offlineTries = 0; core.Reload(); }
            });
        };
        NetworkChange.NetworkAvailabilityChanged += _waitNetwork;
    }
    void StopWaitingNetwork()
    {
        if (_waitNetwork == null) return;
        // The static event keeps a reference to the handler, which captures this tab, so it must
        // be removed.
        NetworkChange.NetworkAvailabilityChanged -= _waitNetwork;
        _waitNetwork = null;
    }
    public void Dispose(Panel host)
    {
        // Stops the network listener and recording even for a tab that has no view.
        StopWaitingNetwork();
        FinishRecording();   // separador fechado com gravação: o que está capturado fica guardado
        if (View == null) return;
        host.Children.Remove(View);
        View.Dispose();
        View = null;
        // A new view starts with no filters, so SetAdBlock must see the state as off in order to
        // add them again.
        _filtering = false;
    }

    // Cada falha de navegação numa linha do navegacao.log (apagado a partir dos 200 KB)
    static void LogNavigationError(CoreWebView2WebErrorStatus status, string url, bool retried)
    {
        try
        {
            var file = Path.Combine(Storage.Dir, "navegacao.log");
            // Deleted once it exceeds 200,000 bytes, so the log restarts empty rather than growing
            // without limit.
            if (File.Exists(file) && new FileInfo(file).Length > 200_000) File.Delete(file);
            // One line per failure: time, status, an optional retry mark, then the url.
            File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {status}{(retried ? " (2.ª tentativa)" : "")} {url}{Environment.NewLine}");
        }
        catch { }
    }
    /// <summary>
    /// Statuses not listed get a generic message containing the status name.
    /// </summary>
    static string DescribeError(CoreWebView2WebErrorStatus s) => s switch
    {
        CoreWebView2WebErrorStatus.HostNameNotResolved => L.T("Não foi possível encontrar o servidor (DNS)."),
        CoreWebView2WebErrorStatus.Disconnected => L.T("Sem ligação à internet."),
        CoreWebView2WebErrorStatus.ConnectionReset or CoreWebView2WebErrorStatus.ConnectionAborted => L.T("A ligação foi interrompida."),
        CoreWebView2WebErrorStatus.CannotConnect => L.T("Não foi possível ligar ao servidor."),
        CoreWebView2WebErrorStatus.Timeout => L.T("O servidor demorou demasiado a responder."),
        CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect or CoreWebView2WebErrorStatus.CertificateExpired
            or CoreWebView2WebErrorStatus.CertificateIsInvalid or CoreWebView2WebErrorStatus.CertificateRevoked
            or CoreWebView2WebErrorStatus.ClientCertificateContainsErrors => L.T("O certificado do site não é válido."),
        _ => L.T("A página não pôde ser carregada ({0}).", s)
    };
    /// <summary>
    /// Returns null when the engine has no icon or reading fails, so FaviconChanged moves on to the
    /// cache.
    /// </summary>
    static async Task<ImageSource?> LoadFavicon(CoreWebView2 core, string url)
    {
        try
        {
            using var stream = await core.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
            if (stream == null || stream.Length == 0) return null;
            var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            Favicons.Save(url, ms.ToArray());   // disco: da próxima vez não vai à rede
            ms.Position = 0;   // depois de copiar: não ler a partir do fim
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = ms;
            image.EndInit();
            return image;
        }
        catch { return null; }
    }
    FrameworkElement? _incognito;
    /// <summary>
    /// True only when the collapse rule or UpdateAudio muted this tab, so showing it again unmutes
    /// only in that case.
    /// </summary>
    bool _privateAutoMuted;
    /// <summary>
    /// Private tabs hidden in horizontal layout collapse to just the incognito mark.
    /// </summary>
    bool PrivateHidden => Private && !_shown && !Vertical;
    void ApplyPrivateCollapse()
    {
        if (!Private) return;
        var collapsed = PrivateHidden;
        _icon.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        if (_incognito != null)
        {
            _incognito.Margin = new Thickness(0, 0, collapsed ? 0 : 4, 0);
            // Expects the mark to be a Panel whose first child is filled and second stroked; both
            // are rebound to the private foreground resource.
            var parts = ((Panel)_incognito).Children;
            ((FrameworkElement)parts[0]).SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TabPrivateFg");
            ((FrameworkElement)parts[1]).SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TabPrivateFg");
        }
        // Separador privado recolhido fica silenciado; ao voltar a mostrar, repõe o som só se foi esta regra a silenciá-lo
        if (Core is { } core)
        {
            if (collapsed && !core.IsMuted) { core.IsMuted = true; _privateAutoMuted = true; }
            else if (!collapsed && _privateAutoMuted) { core.IsMuted = false; _privateAutoMuted = false; }
        }
        // Reapplies the last requested width, so title and buttons follow the collapsed state.
        SetTitleWidth(_requestedTitleWidth, _tabActive);
    }
    Border _divider;
    void SetDividerBrush()
    {
        // Faixa vertical que desvanece nos extremos
        var c = (Application.Current.Resources["TabOutline"] as SolidColorBrush)?.Color ?? Colors.Gray;

        // An angle of 90 runs the gradient top to bottom: transparent at both ends and alpha 220
        // in the middle.
        _divider.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(0, c.R, c.G, c.B), 0),
            new(Color.FromArgb(220, c.R, c.G, c.B), 0.5),
            new(Color.FromArgb(0, c.R, c.G, c.B), 1)
        }, 90);
    }
    public void SetDivider(bool on)
    {
        SetDividerBrush();
        // Example: with the normal right padding of 6, the margin is -7.5, moving the line past
        // the padding and border into the gap before the next tab.
        _divider.Margin = new Thickness(0, 0, -(Header.Padding.Right + 1.5), 0);   // no meio do intervalo a seguir
        _divider.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }
    public const double MaxTitleWidth = 150;
    const double AudioSlot = 26;   // coluna do botão do som
    const double FlareSize = 6;
    /// <summary>
    /// The last requested width and active flag are kept so later state changes can reapply them.
    /// </summary>
    double _requestedTitleWidth = MaxTitleWidth;
    bool _tabActive = true;
    public double TitleWidth => _title.Visibility == Visibility.Visible ? _title.Width : 0;
    public void SetTitleWidth(double w, bool active = true)
    {
        _requestedTitleWidth = w;
        _tabActive = active;
        // Pinned tabs ignore width changes; the Pinned setter hides the title and close button.
        if (_pinned) return;
        // A collapsed private tab hides title and audio but keeps the close button.
        if (PrivateHidden) { _title.Visibility = _audio.Visibility = Visibility.Collapsed; _close.Visibility = Visibility.Visible; _title.Width = 0; return; }
        // The audio button takes 26 px from the title. Example: 150 becomes 124; 30 becomes
        // max(16, 4) = 16 and stays visible; 10 is below 16, so nothing is subtracted and the
        // title hides.
        if (_audio.Visibility == Visibility.Visible && w >= 16) w = Math.Max(16, w - AudioSlot);
        var show = w >= 16;
        _title.Width = show ? w : 0;
        _title.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The close button stays visible when the title shows or the tab is active, so only a
        // narrow inactive tab loses it.
        _close.Visibility = show || active ? Visibility.Visible : Visibility.Collapsed;
        _icon.Margin = new Thickness(0, 0, show ? 6 : 0, 0);
    }
    // 26 px: 20 do botão e 6 de margem esquerda
    public const double CloseSlot = 26;
    /// <summary>
    /// Example: a visible close button gives 20 + 6 = 26, the same as CloseSlot.
    /// </summary>
    public double CloseWidth => _close.Visibility == Visibility.Visible ? _close.Width + _close.Margin.Left : 0;
    bool _pinned;
    public bool Pinned
    {
        get => _pinned;
        set
        {
            _pinned = value;
            _title.Visibility = _close.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            _icon.Margin = new Thickness(0, 0, value ? 0 : 6, 0);
            // Pinned headers get equal side padding around the lone icon.
            Header.Padding = value ? new Thickness(10, 6, 10, 6) : new Thickness(10, 6, 6, 6);
            _groupLine.Margin = new Thickness(-Header.Padding.Left, -Header.Padding.Top, -Header.Padding.Right, 0);   // recalculada com o padding novo
        }
    }

    void SetTitle(string text)
    {
        _rawTitle = text;
        _title.Text = text;
    }
    public void ApplyTheme(bool selected)
    {
        // Only vertical tabs keep a bottom margin.
        Header.Margin = Vertical ? new Thickness(0, 0, 2, 2) : new Thickness(0, 0, 2, 0);
        SetTitle(_rawTitle);
        SetVisible(selected);
    }

    void UpdateAudio()
    {
        if (Core is not { } core) return;
        // Mutes a collapsed private tab that starts playing, marking the mute as automatic.
        if (PrivateHidden && core.IsDocumentPlayingAudio && !core.IsMuted) { core.IsMuted = true; _privateAutoMuted = true; }   // privado recolhido que começou a tocar
        // The button shows while audio plays or the tab is muted, except on collapsed private
        // tabs.
        _audio.Visibility = (core.IsDocumentPlayingAudio || core.IsMuted) && !PrivateHidden ? Visibility.Visible : Visibility.Collapsed;
        // The title width is recomputed because the audio button takes 26 px when shown.
        SetTitleWidth(_requestedTitleWidth, _tabActive);   // ajusta o título à largura do botão do som
        _audio.Content = core.IsMuted ? "🔇" : "🔊";
        _audio.ToolTip = core.IsMuted ? L.T("Ativar som do separador") : L.T("Silenciar separador");
    }
    /// <summary>
    /// Builds one small curved corner piece that joins a selected tab to the strip below it: a
    /// filled path in the selected background colour plus an outline arc. With R = 6, wide = 7.5
    /// and until = 5.25. Svg formats with the invariant culture so decimals keep the dot that
    /// Geometry.Parse expects.
    /// </summary>
    FrameworkElement Flare(bool left)
    {
        string Svg(FormattableString f) => FormattableString.Invariant(f);
        const double R = FlareSize;
        const double wide = R + 1.5;
        const double until = R - 0.75;   // o preenchimento recua 0,75 para o arco do contorno assentar na borda
        System.Windows.Shapes.Path fill, ring;
        if (left)
        {
            var body = Svg($"M{R},0 A{R},{R} 0 0 1 0,{until} L0,{R} L{wide},{R} L{wide},0 Z");
            fill = new System.Windows.Shapes.Path { Data = Geometry.Parse(body) };
            ring = new System.Windows.Shapes.Path { StrokeThickness = 1.5, Data = Geometry.Parse(Svg($"M{R},0 A{R},{R} 0 0 1 0,{until}")) };
        }
        else
        {
            var body = Svg($"M{wide - R},0 A{R},{R} 0 0 0 {wide},{until} L{wide},{R} L0,{R} L0,0 Z");
            fill = new System.Windows.Shapes.Path { Data = Geometry.Parse(body) };
            ring = new System.Windows.Shapes.Path { StrokeThickness = 1.5, Data = Geometry.Parse(Svg($"M{wide - R},0 A{R},{R} 0 0 0 {wide},{until}")) };
        }
        fill.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, Private ? "TabPrivate" : "TabSelected");
        ring.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TabOutline");
        return new Grid
        {
            Width = wide,
            Height = R,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            Margin = left ? new Thickness(-11.5 - R + 0.75, 0, 0, -R) : new Thickness(0, 0, -7.5 - R + 0.75, -R),
            Children = { fill, ring }
        };
    }
    /// <summary>
    /// Regular tabs bind theme resources. Private tabs get a new brush of the TabPrivate colour at
    /// opacity 0.6, or 0.8 on hover, so the shared resource is not modified.
    /// </summary>
    void SetInactiveBackground(bool hover)
    {
        if (!Private)
        {
            Header.SetResourceReference(Border.BackgroundProperty, hover ? "Hover" : "Transparent");
            return;
        }
        // Privado: mesma cor do fundo, mais opaca ao passar por cima
        var color = ((SolidColorBrush)Application.Current.Resources["TabPrivate"]).Color;
        Header.Background = new SolidColorBrush(color) { Opacity = hover ? 0.8 : 0.6 };
    }

    public async Task SleepIfIdle(Panel host)
    {
        // Discard stage: reached only for a tab already asleep that is regular, unpinned, not
        // recording, hidden for at least DiscardAfter, silent and on an http(s) page.
        if (Sleeping && !Private && !_pinned && !Recording && Core is { } core && _hiddenSince is { } hiddenAt && DateTime.Now - hiddenAt >= DiscardAfter && !core.IsDocumentPlayingAudio && core.Source.StartsWith("http"))
        {
            // Descarregar separadores ocultos não pode perder trabalho por gravar
            try
            {
                // The engine must be resumed for the dirty check script to run.
                core.Resume();
                // Formulário alterado ou página com aviso ao sair: adia o descarte
                var dirty = await core.ExecuteScriptAsync(DirtyScript);
                // Mostrado entretanto: acorda
                if (_hiddenSince == null) { Wake(); return; }
                // ExecuteScriptAsync returns JSON, so only the literal false counts as clean;
                // true, null or anything else defers the discard.
                if (dirty != "false")
                {
                    // Volta a contar o tempo para nova suspensão
                    Sleeping = false;
                    // Example: with SleepAfter 5 min, the clock is set 5 min back, so the next
                    // call suspends again at once and the discard check comes after DiscardAfter
                    // minus 5 min. With MaxValue, the subtraction would go below the smallest
                    // DateTime, so the clock restarts from now.
                    _hiddenSince = SleepAfter == TimeSpan.MaxValue ? DateTime.Now : DateTime.Now - SleepAfter;
                    return;
                }
            }
            catch { return; }   // separador foi fechado entretanto
            Discard(host);
            return;
        }
        // Suspend stage: needs a core, hidden for at least SleepAfter, not loading, not recording
        // and no audio playing.
        if (Sleeping || Loading || Recording) return;
        if (Core is not { } c || _hiddenSince is not { } t || DateTime.Now - t < SleepAfter || c.IsDocumentPlayingAudio) return;
        try
        {
            // TrySuspendAsync can return false; the tab then stays awake, and a later call tries
            // again.
            if (await c.TrySuspendAsync())
            {
                Sleeping = true;
                Header.Opacity = AsleepOpacity;
                LastSuspended = DateTime.Now;
            }
            if (_hiddenSince == null) Wake();   // mostrado entretanto (suspender é lento): corrige a suspensão errada
        }
        catch { }
    }

    /// <summary>
    /// Returns true when the page has a beforeunload handler or any contenteditable element, or
    /// when any form field differs from its default. Checkboxes and radios compare checked state,
    /// selects compare option selection, and other fields compare value, except hidden, submit and
    /// button. Any exception also counts as changed.
    /// </summary>
    const string DirtyScript = @"(() => { try {
  if (typeof window.onbeforeunload === 'function') return true;
  if (document.querySelector('[contenteditable=""""],[contenteditable=""true""],[contenteditable=""plaintext-only""]')) return true;
  return [...document.querySelectorAll('input,textarea,select')].some(e =>
    e.type === 'checkbox' || e.type === 'radio' ? e.checked !== e.defaultChecked
    : e.tagName === 'SELECT' ? [...e.options].some(o => o.selected !== o.defaultSelected)
    : e.type !== 'hidden' && e.type !== 'submit' && e.type !== 'button' && e.value !== e.defaultValue);
} catch { return true; } })()";

    // Última suspensão e último acordar deste separador; null até ocorrer cada um
    public DateTime? LastSuspended { get; private set; }
    public DateTime? LastResumed { get; private set; }
    // Estado de suspensão para o relatório de diagnóstico
    public string FreezeReport()
    {
        // Formats a time with the minutes since then, or a fixed word when it never happened.
        static string When(DateTime? d) => d is { } t ? $"{t:HH:mm:ss} (há {(DateTime.Now - t).TotalMinutes:0} min)" : "nunca";
        bool? frozen = null;
        // A null core or a throwing read leaves the state unknown, shown as "?".
        try { frozen = Core?.IsSuspended; } catch { }
        return $"marcado adormecido={Sleeping}, motor suspenso={frozen?.ToString() ?? "?"}, a carregar={Loading}, "
             + $"última suspensão {When(LastSuspended)}, último acordar {When(LastResumed)}";
    }
    // Conta as navegações iniciadas
    public long NavigationStarts { get; private set; }
    public void Revive(Panel host, string url)
    {
        // The new address is set before Dispose, so the next EnsureView loads it; header opacity
        // is left as it is.
        _pendingUrl = url;
        Dispose(host);
        Sleeping = false;
        Loading = false;
    }
    public void Wake()
    {
        if (Core is not { } c) return;
        try
        {
            // Also resumes when the flag is false but the engine reports itself suspended.
            if (Sleeping || c.IsSuspended)
            {
                c.Resume();
                LastResumed = DateTime.Now;
            }
        }
        catch { }
        // The flag and opacity reset even if Resume throws.
        Sleeping = false;
        Header.Opacity = 1;
    }

    // Descarte manual: liberta o motor mas mantém o separador
    public void Reset(Panel host)
    {
        // Keeps a pending address that is already set, for a view never created, and otherwise
        // uses the last loaded one.
        _pendingUrl ??= _lastUrl;
        Dispose(host);
        Sleeping = false;
        Loading = false;
        Header.Opacity = AsleepOpacity;
    }

    // Descarte automático (acima de DiscardAfter): guarda o endereço para recarregar ao voltar
    void Discard(Panel host)
    {
        // Prefers _lastUrl; Core.Source is used only if SourceChanged never recorded an address.
        _pendingUrl = _lastUrl ?? Core?.Source;
        if (_pendingUrl == null)        // sem endereço para recarregar: não descarta
            return;
        Dispose(host);
        Sleeping = false;
        Loading = false;
        // Marks an automatic discard for the owner; EnsureView clears the flag when the view
        // returns.
        Discarded = true;
        _audio.Visibility = Visibility.Collapsed;
        Header.Opacity = AsleepOpacity;
    }

    // Gravação do separador com o MediaRecorder da própria página; o ficheiro sai em WebM
    readonly ContentControl _recDot;
    /// <summary>
    /// Output file while recording; its presence is what Recording reports.
    /// </summary>
    FileStream? _recFile;
    string? _recPath;
    /// <summary>
    /// Tags every message from the page script so messages from another recording attempt are
    /// ignored.
    /// </summary>
    string? _recToken;
    /// <summary>
    /// Bytes written so far; zero at the end means the file is deleted.
    /// </summary>
    long _recBytes;
    public bool Recording => _recFile != null;
    public bool RecordingAudioOnly { get; private set; }
    public event Action<BrowserTab>? RecordingChanged;
    public event Action<BrowserTab, string?>? RecordingSaved;

    // Devolve a mensagem de erro (null se a partilha começou a gravar)
    public async Task<string?> StartRecording(bool audioOnly)
    {
        // Already recording or no engine: returns null and starts nothing.
        if (Recording || Core is not { } core) return null;
        // A new token per attempt, in "N" format: 32 hex digits, safe inside the script's quoted
        // string.
        _recToken = Guid.NewGuid().ToString("N");
        RecordingAudioOnly = audioOnly;
        // The no-audio message is JSON-serialized so it becomes a quoted JavaScript string
        // literal.
        var script = RecorderScript
            .Replace("__TOKEN__", _recToken)
            .Replace("__AUDIO__", audioOnly ? "true" : "false")
            .Replace("__CLICKS__", !audioOnly && Storage.Settings.RecordShowClicks ? "true" : "false")
            .Replace("__NOAUDIO__", JsonSerializer.Serialize(L.T("O separador não tem som para gravar.")));
        try
        {
            // Runtime.evaluate runs with userGesture true so getDisplayMedia sees a user
            // activation, and with awaitPromise so the script's final string comes back.
            using var r = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                JsonSerializer.Serialize(new { expression = script, awaitPromise = true, userGesture = true, returnByValue = true })));
            var result = r.RootElement.GetProperty("result");
            // Takes the returned string value, or the description when the evaluation threw;
            // anything other than "ok" is returned as the error message.
            var outcome = result.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()
                        : result.TryGetProperty("description", out var d) ? d.GetString() : null;
            if (outcome != "ok") { _recToken = null; return outcome ?? L.T("Não foi possível gravar."); }
        }
        catch (Exception ex) { _recToken = null; App.LogError(ex); return ex.Message; }

        // Uses the configured download folder when it exists, otherwise the profile's default
        // download folder.
        var folder = core.Profile.DefaultDownloadFolderPath;
        var pasta = Storage.Settings.DownloadFolder;
        if (!string.IsNullOrEmpty(pasta) && Directory.Exists(pasta)) folder = pasta;
        var titulo = !string.IsNullOrWhiteSpace(_rawTitle) ? _rawTitle : UrlHelper.Host(core.Source) ?? "gravacao";
        // Characters invalid in file names are removed and the name is cut to 60 characters, then
        // date and time are appended with dots instead of colons, plus a suffix for sound-only.
        // DownloadPaths.Free picks the final path.
        var nome = string.Concat(titulo.Split(Path.GetInvalidFileNameChars())).Trim();
        if (nome.Length > 60) nome = nome[..60].Trim();
        _recPath = DownloadPaths.Free(Path.Combine(folder, $"{nome} {DateTime.Now:yyyy-MM-dd HH.mm}{(audioOnly ? " (som)" : "")}.webm"));
        // FileShare.Read lets other programs read the file while it is written.
        _recFile = new FileStream(_recPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        _recBytes = 0;
        UpdateRecordingDot();
        RecordingChanged?.Invoke(this);
        return null;
    }

    // Pede à página que pare o MediaRecorder; se ela não fechar a gravação em 3 s, fecha-a daqui
    public async void StopRecording()
    {
        // Nothing awaits this method; a failure of the stop script is ignored, and the delay below
        // still closes the file.
        if (!Recording) return;
        try { await Core!.ExecuteScriptAsync("window.__ixmedexRecStop && window.__ixmedexRecStop()"); } catch { }
        // After 3 s the file is closed here only if the same recording is still open, so a
        // recording already ended by the page, or a newer one, is untouched.
        var file = _recFile;   // alternativa: a página pode não chegar a enviar o fim
        await Task.Delay(3000);
        if (ReferenceEquals(_recFile, file)) FinishRecording();
    }

    void FinishRecording()
    {
        // A second call finds _recFile null and returns, so the end message, the timeout and
        // navigation can all call this.
        if (_recFile is not { } file) return;
        // Cleared before disposing, so late messages from the script no longer match the token.
        _recFile = null;
        _recToken = null;
        try
        {
            file.Dispose();
        }
        catch { }
        var savedPath = _recPath;
        // With zero bytes written, the empty file is deleted and RecordingSaved receives null.
        if (_recBytes == 0) { try { File.Delete(_recPath!); } catch { } savedPath = null; }
        UpdateRecordingDot();
        RecordingChanged?.Invoke(this);
        RecordingSaved?.Invoke(this, savedPath);
    }

    void UpdateRecordingDot()
    {
        _recDot.Visibility = Recording ? Visibility.Visible : Visibility.Collapsed;
        _recDot.Content = Recording ? RecordIcons.Make(RecordingAudioOnly, 12, true) : null;
        _recDot.ToolTip = Recording ? (RecordingAudioOnly ? L.T("A gravar o som (Ctrl+F12 para parar)") : L.T("A gravar (Ctrl+F12 para parar)")) : null;
    }

    // Mensagens do script (dados em base64 do MediaRecorder e aviso de fim); ignora as que não são desta gravação
    bool OnRecorderMessage(string json)
    {
        // A cheap substring test avoids parsing every page message; with no recording active the
        // message goes to the other handlers.
        if (_recToken == null || !json.Contains("ixmedexRec")) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The message must be a JSON object whose token matches the current recording.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ixmedexRec", out var token) || token.GetString() != _recToken) return false;
            if (root.TryGetProperty("data", out var data) && _recFile != null)
            {
                // Each base64 chunk is decoded and appended in arrival order; Flush pushes it to
                // the file as it arrives.
                var bytes = Convert.FromBase64String(data.GetString() ?? "");
                _recFile.Write(bytes);
                _recFile.Flush();
                _recBytes += bytes.Length;
            }
            // An end marker closes the file after any data in the same message has been written.
            if (root.TryGetProperty("end", out _)) FinishRecording();
        }
        catch (Exception ex) { App.LogError(ex); }
        // Once parsing has begun, the message counts as handled even if it failed, so it is not
        // passed on to the other web message checks.
        return true;
    }

    /// <summary>
    /// Runs inside the page. It asks for a capture that prefers the current tab and stops all
    /// tracks on any failure. It records with the first supported WebM type, reads each chunk
    /// through a promise queue so chunks are sent in order and the end marker only after the last
    /// one, and splits the data URL at its last comma. A click overlay sits in a closed shadow root
    /// that ignores pointer events. start(1000) emits a chunk about every second, and the script
    /// returns "ok" or an error text.
    /// </summary>
    const string RecorderScript = @"(async () => {
  const token = '__TOKEN__', audioOnly = __AUDIO__, showClicks = __CLICKS__;
  const send = m => window.chrome.webview.postMessage(Object.assign({ ixmedexRec: token }, m));
  let stream;
  try {
    stream = await navigator.mediaDevices.getDisplayMedia({
      video: { displaySurface: 'browser' }, audio: { suppressLocalAudioPlayback: false },
      preferCurrentTab: true, selfBrowserSurface: 'include', systemAudio: 'exclude', surfaceSwitching: 'exclude' });
  } catch (e) { return String(e && e.message || e); }
  // Daqui em diante, qualquer falha pára a partilha e devolve a mensagem (antes ficava a partilhar sem gravar)
  try {
  const audio = stream.getAudioTracks();
  if (audioOnly && audio.length === 0) { stream.getTracks().forEach(t => t.stop()); return __NOAUDIO__; }
  const tracks = audioOnly ? audio : stream.getTracks();
  const pick = l => l.find(m => MediaRecorder.isTypeSupported(m)) || '';
  const mimeType = audioOnly ? pick(['audio/webm;codecs=opus', 'audio/webm'])
                             : pick(['video/webm;codecs=vp9,opus', 'video/webm;codecs=vp8,opus', 'video/webm']);
  const rec = new MediaRecorder(new MediaStream(tracks), { mimeType });
  let queue = Promise.resolve();
  rec.ondataavailable = e => {
    if (!e.data || !e.data.size) return;
    queue = queue.then(() => new Promise(done => {
      const r = new FileReader();
      // data:video/webm;codecs=vp9,opus;base64,XXXX: o tipo também tem vírgulas, os dados vêm depois da última
      r.onload = () => { send({ data: String(r.result).split(',').pop() || '' }); done(); };
      r.onerror = () => done();
      r.readAsDataURL(e.data);
    }));
  };
  // Rato à vista no vídeo: aro amarelo que o segue e uma onda em cada clique (por cima de tudo, sem apanhar cliques)
  let removeClicks = () => {};
  if (showClicks) {
    const host = document.createElement('div');
    host.style.cssText = 'position:fixed;inset:0;pointer-events:none;z-index:2147483647';
    const root = host.attachShadow({ mode: 'closed' });
    // Sem innerHTML: sites com Trusted Types (YouTube, Gmail) recusam-no e a gravação falhava
    const style = document.createElement('style');
    style.textContent = `
      .halo { position: fixed; width: 36px; height: 36px; margin: -18px 0 0 -18px; border-radius: 50%;
              background: rgba(255, 214, 0, .28); border: 2px solid rgba(255, 196, 0, .9); display: none; transition: transform .08s; }
      .halo.down { transform: scale(.75); background: rgba(255, 196, 0, .45); }
      .wave { position: fixed; width: 36px; height: 36px; margin: -18px 0 0 -18px; border-radius: 50%;
              border: 3px solid rgba(255, 196, 0, .95); animation: wave .55s ease-out forwards; }
      @keyframes wave { to { transform: scale(2.6); opacity: 0; } }`;
    const halo = document.createElement('div'); halo.className = 'halo';
    root.append(style, halo);
    (document.body || document.documentElement).appendChild(host);
    let x = -1, y = -1, last = 0;
    // O aro some com 3 s sem mexer o rato, ou quando a página esconde o rato (ex.: vídeos); volta ao mexer
    const sync = () => {
      const el = x < 0 ? null : document.elementFromPoint(x, y);
      const idle = Date.now() - last > 3000 && !halo.classList.contains('down');
      halo.style.visibility = idle || el && getComputedStyle(el).cursor === 'none' ? 'hidden' : 'visible';
    };
    const timer = setInterval(sync, 250);
    const move = e => {
      x = e.clientX; y = e.clientY; last = Date.now();
      halo.style.display = 'block'; halo.style.left = x + 'px'; halo.style.top = y + 'px';
      sync();
    };
    const down = e => {
      move(e); halo.classList.add('down');
      const w = document.createElement('div'); w.className = 'wave';
      w.style.left = e.clientX + 'px'; w.style.top = e.clientY + 'px';
      root.appendChild(w); setTimeout(() => w.remove(), 600);
    };
    const up = () => halo.classList.remove('down');
    const out = e => { if (!e.relatedTarget) halo.style.display = 'none'; };
    const opts = { capture: true, passive: true };
    addEventListener('pointermove', move, opts); addEventListener('pointerdown', down, opts);
    addEventListener('pointerup', up, opts); document.addEventListener('pointerout', out, opts);
    removeClicks = () => {
      clearInterval(timer);
      removeEventListener('pointermove', move, opts); removeEventListener('pointerdown', down, opts);
      removeEventListener('pointerup', up, opts); document.removeEventListener('pointerout', out, opts); host.remove();
    };
  }
  rec.onstop = () => { removeClicks(); stream.getTracks().forEach(t => t.stop()); queue.then(() => send({ end: true })); };
  // ""Parar a partilha"" na barra do motor também termina a gravação
  stream.getVideoTracks().forEach(t => t.onended = () => { if (rec.state !== 'inactive') rec.stop(); });
  window.__ixmedexRecStop = () => { if (rec.state !== 'inactive') rec.stop(); };
  rec.start(1000);
  return 'ok';
  } catch (e) { stream.getTracks().forEach(t => t.stop()); return String(e && e.message || e); }
})()";
}
