using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;

namespace IXMEDEX;

public sealed partial class MainWindow : Window
{
    BrowserTab AddTab(string url, bool isPrivate = false,
        bool select = true, string? title = null, int? at = null,
        bool waitForOpener = false)
    {
        // A new-tab request is swapped for the local new-tab page, which is written out first so
        // it exists before the tab loads it.
        if (UrlHelper.IsNewTab(url))
        {
            url = UrlHelper.NewTabUrl;
            NewTabPage.Write();
        }
        var tab = new BrowserTab(url, isPrivate, title)
        {
            WaitForOpener = waitForOpener,
        };
        // With no explicit position, a selected tab opens just after the current one, otherwise at
        // the end; e.g. current at 2 gives 3, with 5 tabs and select false gives 5.
        int index = at ?? ((_current != null && select) ? _tabs.IndexOf(_current) + 1 : _tabs.Count);
        // A computed position never lands among the pinned tabs: with 3 pinned tabs, index 1
        // becomes 3. An explicit position is taken as given.
        if (at == null)
            index = Math.Max(index, _tabs.Count(t => t.Pinned));
        _tabs.Insert(index, tab);
        TabStrip.Children.Insert(index, tab.Header);
        ScheduleFit();
        tab.Header.CornerRadius = TabRadius;
        tab.ApplyTheme(false);
        tab.Header.ContextMenu = BuildTabMenu(tab);
        // Every tab starts hidden; only the select path below makes it visible, so a background
        // tab never covers the current page.
        tab.SetVisible(false);
        WireDrag(tab);
        tab.SelectRequested += Select;
        tab.HoverChanged += _ => UpdateDividers();
        tab.RemoteHelpRequested += _ => RemoteHelp.Start(this);
        tab.CloseRequested += CloseTab;
        tab.PageCloseRequested += _ => NotePageCloseRequest();
        tab.NewTabRequested += (u, p) => AddTab(u, p);
        // The deferral holds the page's new-window request open until the child tab's engine is
        // ready; finally completes it even when creation throws, so the request is never left
        // hanging.
        tab.OpenerTabRequested += async (e, deferral) =>
        {
            try
            {
                CoreWebView2? core = await AddTab(e.Uri, tab.Private,
                    waitForOpener: true).Ready;
                // If the child never got an engine, the new window is left unset.
                if (core is not null) e.NewWindow = core;
            }
            catch (Exception ex) { App.LogError(ex); }
            finally { deferral.Complete(); }
        };
        tab.DownloadStarted += AddDownload;
        tab.EmptyAfterDownload += CloseAfterDownload;
        tab.Changed += t => { if (t == _current) UpdateBar(); };
        tab.UserZoomed += OnUserZoomed;
        tab.StoreInstallRequested += t =>
        {
            if (t.Private)
                ShowToast(L.T("Abra um separador normal antes de adicionar extensões."));
            else if (t == _current) StoreInstall_Click(StoreInstallButton,
                new RoutedEventArgs());
        };
        tab.FullScreenChanged += (t, on) => { if (t == _current) SetFullScreen(on); };
        tab.PermissionRequested += OnPermissionRequested;
        tab.RecordingSaved += OnRecordingSaved;
        tab.RecordingChanged += _ => UpdateRecordIndicator();
        tab.BrowserCrashed += OnBrowserCrashed;
        tab.PageFocused += OnPageFocused;
        if (select)
        {
            // New-tab pages are selected through the path that also puts focus in the address bar.
            if (UrlHelper.IsNewTab(url)) _ = SelectNewTab(tab);
            else Select(tab);
        }
        return tab;
    }

    async Task SelectNewTab(BrowserTab tab)
    {
        // Focus is asked for both before and after the await: the first call covers a fast switch,
        // the second a slow engine start, and each checks the tab is still current.
        FocusAddressBarSoon(tab);
        ScheduleFit();
        await SelectAsync(tab);
        if (tab == _current && _mosaic == null) FocusAddressBarSoon(tab);
    }

    void FocusAddressBarSoon(BrowserTab tab)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // By the time the dispatcher runs this, the user may have moved to another tab or
            // window; then focus is left alone.
            if (tab != _current || !IsActive) return;
            AddressBar.Focus();
            AddressBar.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    // What the buttons at the right of the strip take, to shrink the titles.
    double TabButtonsWidth =>
        new FrameworkElement[] { NewTabButton, MosaicButton, NewPrivateTabButton }
            .Sum(b => (b.ActualWidth > 0 ? b.ActualWidth : 36) + b.Margin.Left + b.Margin.Right) + 4;

    // The horizontal strip gets what the row leaves beside its buttons; FitTabs shares it out.
    void TabRow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!S.VerticalTabs) TabScroll.MaxWidth = Math.Max(0, TabRow.ActualWidth - TabButtonsWidth);
        ScheduleFit();
    }

    // The wheel scrolls the horizontal strip sideways; the vertical one scrolls as any list.
    void TabScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (S.VerticalTabs) return;
        TabScroll.ScrollToHorizontalOffset(TabScroll.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    // Headers on top are open at the bottom, into the page; in the vertical strip they are round.
    CornerRadius TabRadius => S.VerticalTabs ? new CornerRadius(6) : new CornerRadius(6, 6, 0, 0);

    /// <summary>
    /// Fire-and-forget: callers cannot await, and the strip must re-fit even while the page is
    /// still loading.
    /// </summary>
    void Select(BrowserTab tab) { _ = SelectAsync(tab); ScheduleFit(); }

    async Task SelectAsync(BrowserTab tab)
    {
        // While the mosaic is open, choosing a tab closes the mosaic with that tab instead; the
        // close path decides what to show.
        if (_mosaic != null && !_mosaicClosing)
        {
            CloseMosaic(tab);
            return;
        }

        // The page being left behind is asked for its image now, while it is
        // still alive, but only for a short while.
        BrowserTab? before = _current;
        // No thumbnail is taken when staying on the same tab, moving to its split partner, or when
        // the old tab has already been removed.
        if (before != null && before != tab && Partner(before) != tab
            && _tabs.Contains(before))
        {
            // The capture is capped at 150 ms so a stuck page cannot delay the switch.
            await Task.WhenAny(before.CaptureThumbnail(), Task.Delay(150));
        }

        _current = tab;
        var partner = Partner(tab);
        foreach (var t in _tabs)
        {
            t.Current = t == tab;
            // Only the chosen tab and its split partner are shown, and nothing at all while the
            // mosaic covers the pages.
            t.SetVisible((t == tab || t == partner) && _mosaic == null);
        }
        LayoutSplit();
        UpdateDividers();
        ShowSettingsPage(tab.IsSettings);
        tab.Header.BringIntoView();
        AddressBar.Text = UrlHelper.IsNewTab(tab.Url) ? "" : tab.Url ?? "";
        UpdateBar();
        // Creating the view can await; while it does, another selection may take over, so
        // everything after this point checks the tab is still current.
        await tab.EnsureView(Pages);
        if (tab.Core is { } pageCore)
            pageCore.Profile.PreferredColorScheme = ColorScheme;
        if (!_extensionBarReady && !tab.Private && tab.Core is not null)
            RefreshExtensionBar();
        // Visibility and layout are set again because the view may only exist now that EnsureView
        // has finished.
        if (tab == _current)
        {
            tab.SetVisible(_mosaic == null);
            LayoutSplit();
            UpdateBar();
        }
        ShowDevTools();
        if (tab == _current) await ShowExtensionPanelFor(tab);
    }

    async void OnBrowserCrashed()
    {
        // The engine is dead: every page has gone with it.  Restart it once,
        // for the first tab that noticed.
        if (_recovering) return;
        _recovering = true;
        try
        {
            // Tabs in all windows are reset before the shared environment is replaced, because
            // they all die with the one engine.
            ForAll(w =>
            {
                foreach (var t in w._tabs) t.Reset(w.Pages);
            });
            BrowserTab.ResetEnvironment();
            AdBlockExtension.Detach();
            ShowToast(L.T("O motor do browser falhou e foi reiniciado."));
            // Yield lets the reset settle before each window reselects its current tab, which
            // rebuilds its view on the new environment.
            await Task.Yield();
            ForAll(w => { if (w._current != null) w.Select(w._current); });
        }
        finally { _recovering = false; }
    }

    void CloseTab(BrowserTab tab)
    {
        int index = _tabs.IndexOf(tab);
        if (index < 0) return;
        string? closedUrl = tab.Url;
        // Tabs that never had a URL are not remembered.
        if (closedUrl != null)
        {
            // remember it for reopening, up to 25
            _closed.Insert(0, new ClosedTab(closedUrl, tab.TitleText, tab.Private));
            // The newest entry sits at 0, so trimming the entry at MaxClosed drops the oldest.
            if (_closed.Count > MaxClosed) _closed.RemoveAt(MaxClosed);
        }
        // Un-split the partner along with it.
        var partner = Partner(tab);
        if (partner != null)
        {
            // Both links are cleared so the survivor no longer counts as split; it stays visible
            // only if it is the current tab.
            tab.SplitWith = partner.SplitWith = null;
            if (partner != _current) partner.SetVisible(false);
        }
        _tabs.RemoveAt(index);
        TabStrip.Children.Remove(tab.Header);
        ScheduleFit();
        tab.Dispose(Pages);
        LayoutSplit();

        if (_tabs.Count == 0)
        {
            // Closing the last tab closes the window.
            Close();
            return;
        }
        if (tab == _current)
            _ = SelectAfterClose(_tabs[Math.Min(index, _tabs.Count - 1)]);
    }

    async Task SelectAfterClose(BrowserTab tab)
    {
        await SelectAsync(tab);
        // The user may have switched tabs during the await, or the mosaic may be open; then focus
        // is not moved.
        if (tab != _current || _mosaic != null) return;
        if (UrlHelper.IsNewTab(tab.Url))
            FocusAddressBarSoon(tab);
        else if (tab.View != null)
        {
            tab.View.Focus();
            tab.FocusPage();
        }
        else Keyboard.Focus(this);
    }

    void CloseAllTabs_Click(object sender, RoutedEventArgs e)
    {
        // Every unpinned tab is closed.
        var toClose = _tabs.Where(t => !t.Pinned).ToList();
        if (toClose.Count == 0) return;
        string message = _tabs.Any(t => t.Pinned)
            ? L.T("Fechar os {0} separadores desta janela? Os separadores fixos ficam.", toClose.Count)
            : L.T("Fechar os {0} separadores desta janela? Fica só um separador novo.", toClose.Count);
        if (!Dialog.Confirm(L.T("Fechar todos os separadores"), message, L.T("Fechar todos")))
            return;
        // The fresh tab is added at the end before the others are removed, so the window never
        // drops to zero tabs and never closes itself here.
        var fresh = AddTab(UrlHelper.NewTabUrl, at: _tabs.Count);
        foreach (var tab in toClose)
        {
            _tabs.Remove(tab);
            TabStrip.Children.Remove(tab.Header);
            tab.Dispose(Pages);
        }
        Select(fresh);
        ScheduleFit();
        SaveSessions();
    }

    // A tab left empty by a download is closed; its page is kept alive
    // until the download has ended.
    void CloseAfterDownload(BrowserTab tab, CoreWebView2DownloadOperation? op)
    {
        int index = _tabs.IndexOf(tab);
        // The last tab of a window is never taken away this way.
        if (index < 0 || _tabs.Count <= 1) return;
        _tabs.RemoveAt(index);
        TabStrip.Children.Remove(tab.Header);
        ScheduleFit();
        // The next tab is selected before this one is hidden, so the page area never stands empty.
        if (tab == _current) Select(_tabs[Math.Min(index, _tabs.Count - 1)]);
        tab.SetVisible(false);
        // With no operation, or one already finished, nothing keeps the page alive, so it is
        // disposed now.
        if (op is null || op.State != CoreWebView2DownloadState.InProgress)
        {
            tab.Dispose(Pages);
            return;
        }
        // Dispose the WebView only once WebView2 reports a terminal state.
        op.StateChanged += (_, _) => Dispatcher.Invoke(() =>
        {
            if (op.State == CoreWebView2DownloadState.InProgress) return;
            tab.Dispose(Pages);
        });
    }

    // Reopens a recently closed tab.
    void ReopenClosed(int i = 0)
    {
        // An index past the list is ignored, which also covers an empty list.
        if (i >= _closed.Count) return;
        var rec = _closed[i];
        _closed.RemoveAt(i);
        AddTab(rec.Url, rec.Private, title: rec.Title);
    }

    void RecentlyClosed_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        var menu = (MenuItem)sender;
        // Opening a nested menu bubbles here too; only this menu's own opening rebuilds it.
        if (e.OriginalSource != menu) return;      // answer to a sub-menu
        menu.Items.Clear();
        for (int i = 0; i < Math.Min(_closed.Count, 10); i++)
        {
            // The loop variable is copied so each item reopens its own entry. The menu shows at
            // most 10 entries.
            int n = i;
            var rec = _closed[i];
            var item = new MenuItem
            {
                Header = string.IsNullOrWhiteSpace(rec.Title) ? rec.Url : rec.Title,
                ToolTip = rec.Url,
                Icon = rec.Private ? TabIcons.Incognito() : null,
            };
            item.Click += (_, _) => ReopenClosed(n);
            menu.Items.Add(item);
        }
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem { Header = L.T("(nenhum)"), IsEnabled = false });
    }

    void TogglePin(BrowserTab tab)
    {
        tab.Pinned = !tab.Pinned;
        _tabs.Remove(tab);
        TabStrip.Children.Remove(tab.Header);
        // pinned tabs live at the front of the strip
        int index = _tabs.Count(t => t.Pinned);
        _tabs.Insert(index, tab);
        TabStrip.Children.Insert(index, tab.Header);
        ScheduleFit();
        tab.Header.ContextMenu = BuildTabMenu(tab);
        SaveSessions();
    }

    static (string Name, Color Color)[] Groups =>
        [
            (L.T("Vermelho"), Colors.IndianRed),
            (L.T("Verde"), Colors.SeaGreen),
            (L.T("Azul"), Colors.SteelBlue),
            (L.T("Amarelo"), Colors.Goldenrod),
        ];

    ContextMenu BuildTabMenu(BrowserTab tab)
    {
        var menu = new ContextMenu();
        void Add(ItemsControl parent, string header, Action action) =>
            AddMenuItem(parent, header, action);

        Add(menu, tab.Pinned ? L.T("Desafixar") : L.T("Fixar"),
            () => TogglePin(tab));
        Add(menu, L.T("Duplicar"),
            () => AddTab(tab.Url ?? S.HomePage, tab.Private));
        Add(menu, L.T("Silenciar / ativar som"), tab.ToggleMute);
        Add(menu, L.T("Recarregar"), () => tab.Core?.Reload());

        // Coloured groups: a stripe at the left of the tab.
        var group = new MenuItem { Header = L.T("Grupo") };
        foreach (var (name, color) in Groups)
        {
            Add(group, name, () =>
            {
                tab.Group = new SolidColorBrush(color);
                tab.SetVisible(tab == _current);
            });
        }
        Add(group, L.T("Nenhum"), () => { tab.Group = null; tab.SetVisible(tab == _current); });
        menu.Items.Add(group);

        // Ecrã dividido / desfazer
        var split = new MenuItem();
        split.Click += (_, _) =>
        {
            if (Partner(tab) != null) Unsplit(tab);
            else if (tab == _current) ToggleSplit();
            else SplitWithCurrent(tab);
        };
        menu.Items.Add(split);
        // Header and enabled state are worked out when the menu opens, because split state and
        // current tab change after it is built.
        menu.Opened += (_, _) =>
        {
            split.Header = Partner(tab) != null ? L.T("Desfazer o ecrã dividido")
                : tab == _current ? L.T("Ecrã dividido")
                : L.T("Dividir o ecrã com este separador");
            split.IsEnabled = !tab.IsSettings
                && _current != null && !_current.IsSettings;
        };

        menu.Items.Add(new Separator());
        Add(menu, L.T("Fechar"), () => CloseTab(tab));
        Add(menu, L.T("Fechar os outros"), () =>
        {
            // ToList takes a snapshot first, since CloseTab changes _tabs during the loop.
            foreach (var t in _tabs.Where(t => t != tab && !t.Pinned).ToList())
                CloseTab(t);
        });
        Add(menu, L.T("Fechar os da direita"), () =>
        {
            foreach (var t in _tabs.Skip(_tabs.IndexOf(tab) + 1)
                .Where(t => !t.Pinned).ToList())
                CloseTab(t);
        });
        return menu;
    }

    // Drag a header to reorder; dropped outside every window, the tab is
    // torn off.
    void WireDrag(BrowserTab tab)
    {
        var h = tab.Header;
        Point grab = default;
        h.PreviewMouseLeftButtonDown += (_, e) =>
        { _dragStart = e.GetPosition(this); grab = e.GetPosition(h); };
        h.MouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed
                || !DragGhost.Moved(_dragStart, e.GetPosition(this))) return;

            // Dropped outside a window (None): a tab is torn off only if it is still in this
            // window, is not the only tab, and the cursor is outside every window.
            if (DragTabItself(h, tab, grab) == DragDropEffects.None && _tabs.Contains(tab) && _tabs.Count > 1
                && CursorOutsideAll() is { } where)
                TearOff(tab, where);
        };
        // While something other than a tab is dragged over this one, it comes
        // forward after a moment.
        var selectTimer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(400) };
        selectTimer.Tick += (_, _) =>
        {
            selectTimer.Stop();
            if (_tabs.Contains(tab)) Select(tab);
        };
        h.DragEnter += (_, e) =>
        { if (!e.Data.GetDataPresent(typeof(BrowserTab)) && tab != _current) selectTimer.Start(); };
        h.DragLeave += (_, _) => selectTimer.Stop();
        h.Drop += (_, _) => selectTimer.Stop();
    }

    // Drags the tab itself; afterwards it slides back into place.
    DragDropEffects DragTabItself(FrameworkElement h, BrowserTab tab, Point grab)
    {
        var t = h.RenderTransform as TranslateTransform;
        if (t == null) h.RenderTransform = t = new TranslateTransform();
        bool vertical = TabStrip.Orientation == Orientation.Vertical;
        var along = vertical ? TranslateTransform.YProperty : TranslateTransform.XProperty;

        // any slide still running is retargeted from where the tab is
        t.BeginAnimation(TranslateTransform.XProperty, null);
        t.BeginAnimation(TranslateTransform.YProperty, null);
        Panel.SetZIndex(h, 1);
        // The dragged header stops taking hit tests so the drop lands on what lies beneath it.
        h.IsHitTestVisible = false;

        DragGhost.Follower? ghost = null;
        var preview = tab.Thumbnail;
        // Over the strip the header itself is the drag image and takes its place among the
        // others; away from it, a copy with the page's picture follows the cursor instead.
        void PlaceGhost()
        {
            var cursor = DragGhost.CursorScreen();
            if (!IsInsideStrip(cursor))
            {
                if (ghost == null) ghost = new DragGhost.Follower(h, grab, dimSource: true, preview: preview);
                else ghost.Move();
                return;
            }
            ghost?.Dispose();
            ghost = null;
            SlideAlong(h, tab, grab, TabStrip.PointFromScreen(cursor), vertical);
        }
        PlaceGhost();
        try
        {
            return DragGhost.DragWith(h, tab, () => PlaceGhost());
        }
        finally
        {
            ghost?.Dispose();
            h.IsHitTestVisible = true;
            // The slide back starts from the current offset and ends at 0 over 160 ms; once it
            // completes, the animation is cleared and the header returns to its normal layer.
            var slideBack = new DoubleAnimation(vertical ? t.Y : t.X, 0,
                TimeSpan.FromMilliseconds(160))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            slideBack.Completed += (_, _) =>
            {
                t.BeginAnimation(along, null);
                Panel.SetZIndex(h, 0);
                LayoutSplit();
            };
            // The offset given while dragging goes; the slide back shows it until it reaches 0.
            t.SetValue(along, 0.0);
            t.BeginAnimation(along, slideBack);
        }
    }

    // Whether a point on the screen (device pixels) is over the strip, with a little slack.
    bool IsInsideStrip(Point screenPx)
    {
        var p = TabScroll.PointFromScreen(screenPx);
        const double slack = 12;
        return p.X >= -slack && p.Y >= -slack
            && p.X < TabScroll.ActualWidth + slack && p.Y < TabScroll.ActualHeight + slack;
    }

    // The dragged header follows the cursor along the strip. Once its middle passes a
    // neighbour's, the two change places (pinned tabs only among pinned ones), and the neighbour
    // slides from where it was into its new slot.
    void SlideAlong(FrameworkElement h, BrowserTab tab, Point grab, Point at, bool vertical)
    {
        var along = vertical ? TranslateTransform.YProperty : TranslateTransform.XProperty;
        double size = vertical ? h.ActualHeight : h.ActualWidth;
        double extent = vertical ? TabStrip.ActualHeight : TabStrip.ActualWidth;
        // Where the header starts with the grabbed spot under the cursor, kept inside the strip.
        double start = Math.Clamp(vertical ? at.Y - grab.Y : at.X - grab.X, 0, Math.Max(0, extent - size));
        int i = _tabs.IndexOf(tab);
        int j = i > 0 && start + size / 2 < MidOf(_tabs[i - 1].Header, vertical) ? i - 1
            : i < _tabs.Count - 1 && start + size / 2 > MidOf(_tabs[i + 1].Header, vertical) ? i + 1 : i;
        if (j != i && _tabs[j].Pinned == tab.Pinned)
        {
            var other = _tabs[j].Header;
            var before = SlotsOf(i, j);
            (_tabs[i], _tabs[j]) = (_tabs[j], _tabs[i]);
            TabStrip.Children.Remove(other);
            TabStrip.Children.Insert(i, other);
            TabStrip.UpdateLayout();
            var after = SlotsOf(i, j);
            var slide = other.RenderTransform as TranslateTransform;
            if (slide == null) other.RenderTransform = slide = new TranslateTransform();
            double from = (double)slide.GetValue(along)
                + (vertical ? before[other].Y - after[other].Y : before[other].X - after[other].X);
            slide.BeginAnimation(along, new DoubleAnimation(from, 0, TimeSpan.FromMilliseconds(160))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            UpdateDividers();
        }
        // The offset counts from the header's slot, which may just have changed.
        ((TranslateTransform)h.RenderTransform).SetValue(along, start - (MidOf(h, vertical) - size / 2));
    }

    // Middle of a header along the strip, without the slide it is showing.
    double MidOf(FrameworkElement el, bool vertical)
    {
        var origin = el.TranslatePoint(new(), TabStrip);
        // The slide offset is taken off so the middle reflects the header's slot, not where it is
        // drawn.
        if (el.RenderTransform is TranslateTransform offset)
            origin.Offset(-offset.X, -offset.Y);
        return vertical ? origin.Y + el.ActualHeight / 2
            : origin.X + el.ActualWidth / 2;
    }

    // One re-fit per batch of changes: tabs can come and go many times at once.
    void ScheduleFit()
    {
        if (_fitPending) return;
        _fitPending = true;
        // Loaded priority runs after layout, so measured widths are up to date.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            () => { _fitPending = false; FitTabs(); });
    }

    // A separator stands only between two quiet tabs: neither current nor
    // hovered.
    void UpdateDividers()
    {
        var headers = TabStrip.Children.OfType<FrameworkElement>()
            .Select(h => _tabs.FirstOrDefault(t => t.Header == h)).ToList();

        bool Quiet(BrowserTab? x) => x != null && x != _current && !x.Hovered;

        for (int i = 0; i < headers.Count; i++)
        {
            var tab = headers[i];
            if (tab == null) continue;
            var next = i + 1 < headers.Count ? headers[i + 1] : null;
            tab.SetDivider(!S.VerticalTabs && next != null && Quiet(tab) && Quiet(next));
        }
    }

    void FitTabs()
    {
        UpdateDividers();
        var tabs = _tabs.Where(t => !t.Pinned).ToList();
        // Vertical strip: fixed-width titles.
        if (S.VerticalTabs || double.IsInfinity(TabScroll.MaxWidth))
        {
            foreach (var tab in tabs) tab.SetTitleWidth(150, true);
            return;
        }
        // An empty strip or a strip with no width leaves the titles as they are.
        if (tabs.Count == 0 || TabScroll.MaxWidth <= 0) return;
        // What the tabs take besides their titles.
        double fixedWidth = 0;
        foreach (var t in _tabs)
        {
            t.Header.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            // For unpinned tabs the close button is counted at 26 whatever its current width, so
            // showing or hiding it does not move the other tabs.
            fixedWidth += t.Header.DesiredSize.Width - (t.Pinned ? 0 : t.TitleWidth)
                + (t.Pinned ? 0 : 26 - t.CloseWidth);
        }
        // Example: MaxWidth 800, fixed 302, 4 unpinned tabs: floor(496/4) = 124 each, capped at
        // 150.
        double perTitle = Math.Floor(
            (TabScroll.MaxWidth - fixedWidth - 2) / tabs.Count);
        foreach (var tab in tabs)
            tab.SetTitleWidth(Math.Min(150, perTitle), tab == _current);
        TabScroll.ScrollToHorizontalOffset(0);
    }

    // Vertical tabs are one setting for every window. Applied even when unchanged, since a
    // reset of the settings calls it with the value it has just stored.
    static void SetVerticalTabsAll(bool on)
    {
        Storage.Settings.VerticalTabs = on;
        Storage.SaveSettings();
        ForAll(w => w.SetVerticalTabs(on));
    }

    // The strip leaves the tab row for the free column at the left of the pages (PageArea's column
    // 0; column 1 is the pages', as the mosaic shows) and comes back; the row keeps its buttons.
    void SetVerticalTabs(bool on)
    {
        BrowserTab.Vertical = on;
        if (on && TabScroll.Parent != PageArea)
        {
            TabRow.Children.Remove(TabScroll);
            Grid.SetColumn(TabScroll, 0);
            PageArea.Children.Add(TabScroll);
        }
        else if (!on && TabScroll.Parent == PageArea)
        {
            PageArea.Children.Remove(TabScroll);
            TabRow.Children.Insert(0, TabScroll);
        }
        TabStrip.Orientation = on ? Orientation.Vertical : Orientation.Horizontal;
        TabScroll.HorizontalScrollBarVisibility = on ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden;
        TabScroll.VerticalScrollBarVisibility = on ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        // An unbounded width is what FitTabs takes for the vertical strip.
        TabScroll.MaxWidth = on ? double.PositiveInfinity : Math.Max(0, TabRow.ActualWidth - TabButtonsWidth);
        var partner = Partner(_current);
        foreach (var t in _tabs)
        {
            t.Header.CornerRadius = TabRadius;
            t.ApplyTheme((t == _current || t == partner) && _mosaic == null);
        }
        VerticalTabsItem.IsChecked = on;
        SettingsPage.VerticalTabsBox.IsChecked = on;
        UpdateDividers();
        ScheduleFit();
    }

    Dictionary<FrameworkElement, Point> SlotsOf(int from, int to)
    {
        var slots = new Dictionary<FrameworkElement, Point>();
        // Both ends are included and the range works either way round; the slots ignore any
        // running slide.
        for (int i = Math.Min(from, to); i <= Math.Max(from, to); i++)
            if (TabStrip.Children[i] is FrameworkElement el)
            {
                var at = el.TranslatePoint(new(), TabStrip);
                if (el.RenderTransform is TranslateTransform off)
                    at.Offset(-off.X, -off.Y);
                slots[el] = at;
            }
        return slots;
    }
}
