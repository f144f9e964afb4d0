/*
 * Runs the browser window's top bar and address bar. UpdateBar copies the current tab's state into
 * the title, address text, buttons, security glyph, bookmark star, zoom label, block counter and
 * error overlay. The address-bar handlers list suggestions as the user types and open a connection
 * early to the likely origin. Enter or a click hands a URL to Go, which opens settings, replaces a
 * settings tab, or navigates through NavigateOrRevive. The lock icon builds a popup with the
 * site's saved permissions, a per-site ad-block switch and a button that clears site data. Toasts
 * are held back while the window is inactive or minimized.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Path = System.Windows.Shapes.Path;

namespace IXMEDEX;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds the text of a toast that ShowToast could not show yet; a later toast replaces it, and
    /// showing one clears it.
    /// </summary>
    string? _pendingToast;
    /// <summary>
    /// The origin last sent to Preload.Connect, so keystrokes that resolve to the same host don't
    /// send it again.
    /// </summary>
    string? _preconnected;

    const string DragFormat = "ixmedex-favorito";
    TreeViewItem? _bmPress;
    Point _bmDragStart;
    Point _bmGrab;
    bool _barDropWired;
    const string BarDragFormat = "ixmedex-barra";
    ContextMenu? _folderMenu;
    string? _menuFolderKey;
    FrameworkElement? _folderMenuTarget;
    MenuItem? _menuPress;
    Point _menuPressStart;
    Point _menuPressGrab;
    DragGhost.Follower? _menuGhost;

    /// <summary>
    /// 1073741824 bytes is 1 GiB (2^30).
    /// </summary>
    const long CacheLimit = 1073741824L;
    /// <summary>
    /// Disk cache plus CacheStorage, combined as flags so one clear call can cover both.
    /// </summary>
    const CoreWebView2BrowsingDataKinds CacheKinds =
        CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage;

    /// <summary>
    /// Standard Win32 values: style and owner indices for Get/SetWindowLongPtr, ShowWindow modes,
    /// window style bits, SetWindowPos flags and the WM_CLOSE message.
    /// </summary>
    const int GWL_STYLE = -16;
    const int GWLP_HWNDPARENT = -8;
    const int SW_HIDE = 0;
    const int SW_SHOWNOACTIVATE = 4;
    const long WS_CAPTION = 0xC00000L;
    const long WS_THICKFRAME = 0x40000L;
    const long WS_SYSMENU = 0x80000L;
    const long WS_MINIMIZEBOX = 0x20000L;
    const long WS_MAXIMIZEBOX = 0x10000L;
    const uint SWP_NOZORDER = 0x4;
    const uint SWP_NOACTIVATE = 0x10;
    const uint SWP_FRAMECHANGED = 0x20;
    const uint WM_CLOSE = 0x10;
    DispatcherTimer? _devToolsWatch;

    string? _extPanelId;
    bool _extensionBarReady;
    Window? _extensionPopup;
    string? _popupClosedId;
    DateTime _popupClosedAt;
    const string StoreUrl = "https://chromewebstore.google.com/";

    Grid? _mosaic;
    WrapPanel? _mosaicCards;
    TextBox? _mosaicFilter;
    int _mosaicIndex;
    const double MinCardW = 200;
    const double MaxCardW = 640;
    const double Gap = 16;
    const double TitleH = 44;
    const double ThumbRatio = 0.625;
    ScrollViewer? _mosaicScroll;
    bool _mosaicClosing;

    Popup? _palette;
    bool _downloadsActive;
    bool _syncingTimers;
    bool _syncingEngine;
    bool _syncingLanguage;
    bool _syncingHistory;
    bool _settingsFilled;
    GridSplitter? _splitter;
    BrowserTab? _splitLeft;
    /// <summary>
    /// These statics are shared by every MainWindow in the process, unlike the instance fields
    /// around them.
    /// </summary>
    static bool _recovering;
    const int MaxClosed = 25;
    bool _fitPending;
    Rect _boundsBeforeFullScreen;
    BrowserTab? _edgeTab;
    static bool _started;
    static bool _quitting;
    static MainWindow? _lastActive;
    readonly bool _first;
    bool _closing;

    /// <summary>Modo de leitura: fica só o texto principal da página.</summary>
    const string ReaderScript =
        "(() => {\r\n" +
        "  const best = document.querySelector('article') ||\r\n" +
        "    [...document.querySelectorAll('main,section,div')].reduce((b, e) => {\r\n" +
        "      const n = e.querySelectorAll(':scope > p').length; return n > b.n ? { e, n } : b;\r\n" +
        "    }, { e: document.body, n: 0 }).e;\r\n" +
        "  const title = document.title, html = best.innerHTML;\r\n" +
        "  const dark = matchMedia('(prefers-color-scheme: dark)').matches;\r\n" +
        "  document.head.innerHTML = '<meta charset=\"utf-8\"><style>body{max-width:720px;margin:40px auto;padding:0 20px;' +\r\n" +
        "    'font:19px/1.7 Georgia,serif;' + (dark ? 'color:#ddd;background:#1e1e1e}a{color:#8ab4f8}' : 'color:#222;background:#fbf8f1}a{color:#0645ad}') +\r\n" +
        "    'img,video,figure{max-width:100%;height:auto}</style>';\r\n" +
        "  document.title = title;\r\n" +
        "  document.body.innerHTML = '<h1></h1>' + html;\r\n" +
        "  document.querySelector('h1').textContent = title;\r\n" +
        "  document.querySelectorAll('script,style,iframe,nav,aside,form,button,input').forEach(e => e.remove());\r\n" +
        "})();";

    /// <summary>
    /// The tab that UpdateBar, Go and the address bar act on; while it is null, UpdateBar does
    /// nothing.
    /// </summary>
    BrowserTab? _current;
    Point _dragStart;
    bool _fullScreen;
    bool _notesLoaded;
    WindowState _stateBeforeFullScreen;
    bool _closeConfirmed;
    bool _pageCloseRequested;
    const string SettingsZoomKey = "ixmedex-settings";

    /// <summary>
    /// Functions that return text use CharSet.Unicode, so the StringBuilder is filled with UTF-16
    /// and its capacity is counted in characters.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(nint h, StringBuilder s, int n);

    [DllImport("user32.dll")]
    static extern bool IsWindow(nint h);

    [DllImport("user32.dll")]
    static extern bool PostMessage(nint h, uint msg, nint w, nint l);

    /// <summary>
    /// The W entry points are named explicitly so these calls bind to the pointer-sized variants
    /// and return nint.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern nint GetWindowLongPtr(nint h, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern nint SetWindowLongPtr(nint h, int index, nint value);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint h, StringBuilder s, int n);

    [DllImport("user32.dll")]
    static extern int SetWindowRgn(nint h, nint rgn, bool redraw);

    [DllImport("gdi32.dll")]
    static extern nint CreateRectRgn(int l, int t, int r, int b);

    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    static extern int GetSystemMetricsForDpi(int index, uint dpi);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>Título, endereço, botões e indicadores do separador atual.</summary>
    void UpdateBar()
    {
        var tab = _current;
        if (tab == null) return;

        // The profile name is added only when several profiles exist, e.g. "Page - IXMEDEX
        // (profile)".
        Title = Profiles.Many
            ? tab.TitleText + " - IXMEDEX (" + Profiles.Current.Display + ")"
            : tab.TitleText + " - IXMEDEX";
        // The text isn't overwritten while the user is typing in the bar. New-tab URLs show as an
        // empty box.
        if (!AddressBar.IsKeyboardFocused)
            AddressBar.Text = UrlHelper.IsNewTab(tab.Url) ? "" : tab.Url ?? "";

        // When there is no Core, both buttons fall back to disabled.
        BackButton.IsEnabled = Core?.CanGoBack ?? false;
        ForwardButton.IsEnabled = Core?.CanGoForward ?? false;
        LoadingBar.Visibility = tab.Loading ? Visibility.Visible : Visibility.Hidden;
        // While the page loads, the reload button works as the stop button, and its icon and
        // tooltip change with it.
        ReloadButton.Content = tab.Loading ? StopIcon.Value : ReloadIcon.Value;
        ReloadButton.ToolTip = tab.Loading ? L.T("Parar (Esc)") : L.T("Recarregar (F5)");

        string url = tab.Url ?? "";
        // A certificate error is checked first, so an https page with a bad certificate shows the
        // stop sign, not the lock. Schemes other than http and https get no glyph.
        if (tab.CertError)
        {
            LockIcon.Text = "⛔";
            LockIcon.ToolTip = L.T("Erro no certificado");
        }
        else if (url.StartsWith("https://"))
        {
            LockIcon.Text = "🔒";
            LockIcon.ToolTip = L.T("Ligação segura (HTTPS)");
        }
        else if (url.StartsWith("http://"))
        {
            LockIcon.Text = "⚠";
            LockIcon.ToolTip = L.T("Ligação não segura");
        }
        else
        {
            LockIcon.Text = "";
            LockIcon.ToolTip = null;
        }

        // The install button shows only in non-private tabs, and only for URLs that
        // ExtensionFiles.StoreId recognises as store items.
        StoreInstallButton.Visibility = !tab.Private && ExtensionFiles.StoreId(url) != null
            ? Visibility.Visible : Visibility.Collapsed;

        // Both sides are cleaned before comparing, so small differences in a URL still match the
        // saved bookmark.
        string clean = UrlHelper.Clean(url);
        bool marked = Storage.Bookmarks.Any(b => UrlHelper.Clean(b.Url) == clean);
        // Tag keeps the last state so the icon is rebuilt only when it changes. At first Tag is
        // null, null never equals a bool, so the first call always builds the icon.
        if (StarButton.Tag as bool? != marked)
        {
            StarButton.Tag = marked;
            StarButton.Content = StarIcon(marked);
        }
        UpdateBookmarksBarVisibility();

        double zoom = tab.View?.ZoomFactor ?? 1;
        // The label is hidden within 0.01 of 100%: a factor of 1.25 shows "125%", while 1.004
        // stays hidden.
        ZoomLabel.Visibility = Math.Abs(zoom - 1) < 0.01 ? Visibility.Collapsed : Visibility.Visible;
        ZoomLabel.Content = $"{zoom * 100:0}%";

        // The counter shows only while ad blocking is on and at least one request was blocked.
        BlockedLabel.Text = S.AdBlock && tab.Blocked > 0 ? $"🛡 {tab.Blocked}" : "";

        // A tab counts as failed only after loading has ended. While the mosaic is open, both the
        // overlay and the page stay hidden. A failed page's view is collapsed so the overlay shows
        // in its place.
        bool failed = tab.Error != null && !tab.Loading;
        ErrorOverlay.Visibility = failed && _mosaic == null ? Visibility.Visible : Visibility.Collapsed;
        if (tab.View != null)
            tab.View.Visibility = failed || _mosaic != null ? Visibility.Collapsed : Visibility.Visible;
        ErrorText.Text = tab.Error;
        ErrorUrl.Text = url;
    }

    /// <summary>Aviso curto; com a janela inativa ou minimizada fica para depois.</summary>
    internal void ShowToast(string text)
    {
        // Only the latest deferred text is kept; earlier ones are lost.
        if (!IsActive || WindowState == WindowState.Minimized)
        {
            _pendingToast = text;
            return;
        }
        _pendingToast = null;
        ToastText.Text = text;
        Toast.IsOpen = true;
        // Stop and then Start restarts the countdown, so each new toast gets the full time even if
        // one is already showing.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    void ToastTimer_Tick(object? sender, EventArgs e)
    {
        _toastTimer.Stop();
        Toast.IsOpen = false;
    }

    /// <summary>Uma gravação falhou: avisa na janela ativa.</summary>
    static void Storage_Failed(string message) =>
        // Failed is raised by whoever was saving, on any thread; the message is already translated.
        Application.Current.Dispatcher.BeginInvoke(() => Active?.ShowToast(message));

    void Go(string url)
    {
        // Suggestions are closed first on every path, including when settings open instead of a
        // page.
        SuggestPopup.IsOpen = false;
        if (UrlHelper.IsSettings(url))
        {
            OpenSettings();
            return;
        }
        var tab = _current;
        // A settings tab is not navigated in place. A new tab is inserted just after it and the
        // settings tab is then closed, so the page takes its place.
        if (tab != null && tab.IsSettings)
        {
            AddTab(url, at: _tabs.IndexOf(tab) + 1);
            CloseTab(tab);
            return;
        }
        // Marks the tab so that it takes focus when the load finishes.
        if (_current != null) _current.FocusOnLoad = true;
        NavigateOrRevive(url, () => Core?.Navigate(url));
        _current?.View?.Focus();
    }

    void NavigateOrRevive(string url, Action go)
    {
        var tab = _current;
        // With no tab or no view there is nothing to wake or watch, so the navigation runs
        // directly.
        if (tab == null || tab.View == null)
        {
            go();
            return;
        }
        // The navigation count taken before waking lets UnresponsiveWatch tell whether this call
        // started a new navigation.
        var before = tab.NavigationStarts;
        // The tab is woken before navigating, so the call reaches a live view.
        tab.Wake();
        go();
        // The watch is not awaited; it runs on its own after this method returns.
        _ = new UnresponsiveWatch { tab = tab, before = before, owner = this, url = url }.Run();
    }

    void AddressBar_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter on blank or whitespace-only text does nothing.
        if (e.Key == Key.Enter && AddressBar.Text.Trim() != "")
        {
            // A highlighted suggestion wins only while the popup is open. Otherwise ToUrl turns
            // the typed text into a URL or a search with S.SearchUrl.
            string target = SuggestList.SelectedItem is ListBoxItem { Tag: string picked } && SuggestPopup.IsOpen
                ? picked
                : UrlHelper.ToUrl(AddressBar.Text, S.SearchUrl);
            Go(target);
            return;
        }
        if (e.Key == Key.Escape)
        {
            SuggestPopup.IsOpen = false;
            // Escape throws away the edit and restores the current tab's URL.
            AddressBar.Text = _current?.Url ?? "";
            _current?.View?.Focus();
        }
    }

    void AddressBar_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview phase so the arrows move the selection before the TextBox can use
        // them. AddressBar_TextChanged opens the popup only when it has items, which keeps count
        // above zero for the modulo.
        if (!SuggestPopup.IsOpen || (e.Key != Key.Up && e.Key != Key.Down)) return;
        int count = SuggestList.Items.Count;
        // Selection wraps at both ends; from no selection (-1), Down goes to the first item and Up
        // to the last, e.g. (0 - 1 + 5) % 5 = 4 with five items.
        SuggestList.SelectedIndex = e.Key == Key.Down
            ? (SuggestList.SelectedIndex + 1) % count
            : (Math.Max(SuggestList.SelectedIndex, 0) - 1 + count) % count;
        e.Handled = true;
    }

    void AddressBar_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips changes the user didn't type, such as UpdateBar writing the URL while the bar
        // lacks focus.
        if (!AddressBar.IsKeyboardFocused) return;

        SuggestList.Items.Clear();
        foreach (var (url, title) in Storage.Suggest(AddressBar.Text.Trim()))
            SuggestList.Items.Add(new ListBoxItem { Content = SuggestRow(url, title), Tag = url, ToolTip = url });
        SuggestPopup.IsOpen = SuggestList.Items.Count > 0;

        // liga-se já ao site provável, para a página abrir mais depressa
        string typed = AddressBar.Text.Trim();
        // The likely target is the first suggestion. With no suggestions, text such as
        // "example.org" (a dot and no space) is turned into a URL, while "two words" gives null.
        string? likely = SuggestList.Items.Count > 0
            ? (string)((ListBoxItem)SuggestList.Items[0]).Tag
            : typed.Contains('.') && !typed.Contains(' ') ? UrlHelper.ToUrl(typed, S.SearchUrl) : null;
        // StartsWith("http") lets both http and https through.
        if (likely != null && Uri.TryCreate(likely, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http"))
        {
            string origin = uri.GetLeftPart(UriPartial.Authority);
            if (origin != _preconnected)
            {
                _preconnected = origin;
                Core?.ExecuteScriptAsync(Preload.Connect(origin));
            }
        }
    }

    static FrameworkElement SuggestRow(string url, string title)
    {
        var row = new DockPanel { LastChildFill = true };
        var icon = SiteIcon(url, false);
        icon.Margin = new Thickness(0, 0, 10, 0);
        row.Children.Add(icon);

        var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        // The title shows only when it is non-empty and differs from the URL. The URL is always
        // shown, in the muted colour.
        if (title.Length > 0 && title != url)
            text.Inlines.Add(new Run(title + "   "));
        var address = new Run(url);
        // A resource reference, not a fixed brush, so the colour follows theme changes.
        address.SetResourceReference(TextElement.ForegroundProperty, "Muted");
        text.Inlines.Add(address);
        row.Children.Add(text);
        return row;
    }

    void SuggestList_Click(object sender, MouseButtonEventArgs e)
    {
        if (SuggestList.SelectedItem is ListBoxItem { Tag: string url })
            Go(url);
    }

    void AddressBar_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Deferred so the selection is made after the click that gave focus, which would otherwise
        // set the caret and clear it.
        Dispatcher.BeginInvoke(new Action(AddressBar.SelectAll));
    }

    void AddressBar_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The popup stays open when focus moved into the suggestion list, so a click on an item
        // still reaches SuggestList_Click.
        if (!SuggestList.IsKeyboardFocusWithin)
            SuggestPopup.IsOpen = false;
    }

    /// <summary>Informação do site: ligação, permissões, bloqueio de anúncios e dados guardados.</summary>
    void LockIcon_Click(object sender, MouseButtonEventArgs e)
    {
        string? url = _current?.Url;
        // Relative or unparsable URLs open no popup.
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        string host = uri.Host;

        var box = new StackPanel { Margin = new Thickness(14, 12, 14, 12), MinWidth = 260 };
        box.Children.Add(new TextBlock { Text = host, FontWeight = FontWeights.SemiBold, FontSize = 14 });
        // Reuses the glyph and tooltip that UpdateBar set for this tab.
        box.Children.Add(new TextBlock { Text = $"{LockIcon.Text} {LockIcon.ToolTip}", Margin = new Thickness(0, 6, 0, 0) });

        // StaysOpen false closes it on an outside click. The popup is made before the rows so
        // their handlers can close it.
        var popup = new Popup
        {
            PlacementTarget = LockIcon,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 8,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
        };
        var perms = new StackPanel();
        box.Children.Add(perms);
        ShowSitePermissions(uri, perms, popup);

        // The switch is offered only while ad blocking is on globally and the page is http or
        // https.
        if (S.AdBlock && uri.Scheme.StartsWith("http"))
        {
            var block = new CheckBox
            {
                Style = (Style)FindResource("Switch"),
                IsChecked = !AdBlocker.IsSiteAllowed(url),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var row = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
            DockPanel.SetDock(block, Dock.Right);
            row.Children.Add(block);
            row.Children.Add(new TextBlock
            {
                Text = L.T("Bloquear anúncios neste site"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            });
            box.Children.Add(row);
            block.Click += (_, _) => SetSiteAdBlock(uri, block, popup);
        }

        if (uri.Scheme.StartsWith("http"))
        {
            var clear = new Button
            {
                Content = L.T("Apagar cookies e dados deste site"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(0, 12, 0, 0),
            };
            clear.Click += (_, _) =>
            {
                popup.IsOpen = false;
                // Not awaited. With no Core, the popup closes and nothing is cleared.
                if (Core is { } core) _ = ClearSiteData(core, uri);
            };
            box.Children.Add(clear);
        }

        var frame = new Border
        {
            Child = box,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(6),
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.18 },
        };
        // Theme resources by reference, so the popup follows the current theme.
        frame.SetResourceReference(Border.BackgroundProperty, "BarBg");
        frame.SetResourceReference(Border.BorderBrushProperty, "ChromeEdge");
        popup.Child = frame;
        popup.IsOpen = true;
    }

    /// <summary>As permissões lembradas deste site, cada uma com o seu interruptor.</summary>
    void ShowSitePermissions(Uri site, Panel into, Popup popup)
    {
        // Answers are remembered under "host|kind" (OnPermissionRequested); checked means allowed.
        foreach (var (key, allowed) in Storage.Permissions.Where(p => p.Key.StartsWith(site.Host + "|")).OrderBy(p => p.Key).ToList())
        {
            // The kind is the part after "host|": "example.org|Camera" yields "Camera". Entries
            // whose name doesn't parse as a permission kind are skipped.
            if (!Enum.TryParse<CoreWebView2PermissionKind>(key[(site.Host.Length + 1)..], out var kind)) continue;
            var box = new CheckBox
            {
                Style = (Style)FindResource("Switch"),
                IsChecked = allowed,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(box, Dock.Right);
            row.Children.Add(box);
            row.Children.Add(new TextBlock
            {
                Text = PermissionName(kind),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            });
            into.Children.Add(row);
            // The page holds the answer it was given, so it is reloaded to be asked again.
            box.Click += (_, _) =>
            {
                // The new answer is stored and saved before the reload, so the page is answered
                // from the updated value.
                Storage.Permissions[key] = box.IsChecked == true;
                Storage.SavePermissions();
                RefreshPermissions();
                popup.IsOpen = false;
                Core?.Reload();
            };
        }
    }

    /// <summary>Bloqueio de anúncios ligado ou desligado só neste site.</summary>
    async void SetSiteAdBlock(Uri site, CheckBox box, Popup popup)
    {
        // Unchecked puts the site on the allow list, which the extension carries in its rules,
        // so it is synced before the page reloads.
        AdBlocker.AllowSite(site.Host, box.IsChecked != true);
        // The allow list change is saved with the settings before the extension is synced.
        Storage.SaveSettings();
        popup.IsOpen = false;
        await AdBlockExtension.SyncAsync();
        Core?.Reload();
        // Refreshes the bar, including the blocked counter, after the reload starts.
        UpdateBar();
    }

    Path StarIcon(bool filled)
    {
        var icon = NavIcon("M8,1.8 L9.9,5.8 L14.2,6.3 L11,9.3 L11.9,13.6 L8,11.4 L4.1,13.6 L5,9.3 L1.8,6.3 L6.1,5.8 Z");
        // Setting Stroke here replaces the foreground binding from NavIcon, so the filled star
        // stays in the accent colour.
        if (filled)
            icon.Stroke = icon.Fill = (Brush)FindResource("Accent");
        return icon;
    }

    Path DownloadIcon(bool active)
    {
        var icon = NavIcon("M8,2.5 V10.5 M4.5,7 L8,10.5 L11.5,7 M3,13.5 H13");
        if (active)
            icon.Stroke = (Brush)FindResource("Accent");
        return icon;
    }

    /// <summary>Ícone de linha que segue a cor do texto do botão.</summary>
    static Path NavIcon(string data)
    {
        // Path data uses a 16-unit box matching Width and Height.
        var icon = new Path
        {
            Data = Geometry.Parse(data),
            Width = 16,
            Height = 16,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // Binding to the path's own inherited TextElement.Foreground makes the stroke follow the
        // text colour of the button holding it.
        icon.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new Binding
        {
            Path = new PropertyPath(TextElement.ForegroundProperty),
            RelativeSource = RelativeSource.Self,
        });
        return icon;
    }

    static string BarName => L.T("Barra de favoritos");

    /// <summary>
    /// An empty folder path names the bar itself; ["A", "B"] becomes "A / B".
    /// </summary>
    static string Label(string[] path) => path.Length != 0 ? string.Join(" / ", path) : BarName;

    void BookmarksChanged()
    {
        // Saved before anything is redrawn. The manager is rebuilt only while the side panel is
        // showing the bookmarks tab.
        Storage.SaveBookmarks();
        RefreshBookmarks();
        UpdateBar();
        if (SidePanel.Visibility == Visibility.Visible && SidePanel.SelectedItem == BookmarksTab)
            RefreshBookmarkManager();
    }
}
