namespace IXMEDEX;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using IXMEDEX.Core;

public sealed partial class MainWindow
{
    // ----- Sessões e várias janelas --------------------------

    // Every open window of this process, in the order they were made; a window counts from its
    // constructor on. The first one heads the saved session.
    internal static IEnumerable<MainWindow> All => Application.Current.Windows.OfType<MainWindow>();

    // A copy of the list is walked, so the action may close windows.
    internal static void ForAll(Action<MainWindow> action)
    {
        foreach (var w in All.ToList()) action(w);
    }

    // The window last activated that is still open, else any: links from other programs arrive
    // while the browser is in the background. Null only with no window open.
    internal static MainWindow? Active => _lastActive is { } w && All.Contains(w) ? w : All.LastOrDefault();

    // Another window of this profile. The arguments come the other way round from the constructor's;
    // what the window opens is decided by OpenStartupTabs.
    private static void NewWindow(List<SessionTab>? session = null, List<string>? urls = null) =>
        new MainWindow(urls ?? [], session).Show();

    private static void SaveSessions()
    {
        // Depois de escolher sair, a última janela não pode reconduzir a uma janela que se tenha
        // acabado de fechar. Conclui apenas o que já estiver a ser guardado sem voltar a escrever.
        if (_quitting) return;

        // Closing windows and windows with no savable tabs are dropped, so an empty window never
        // claims the first slot.
        var janelas = All.Where(w => !w._closing).Select(w => w.SessionTabs()).Where(t => t.Count > 0).ToList();

        // A ordem é a que o utilizador escolher; a primeira janela encabeça, as outras são extra.
        Storage.SaveSession(janelas.FirstOrDefault() ?? new List<SessionTab>());
        Storage.SaveOtherWindows(janelas.Skip(1).ToList());
    }

    private List<SessionTab> SessionTabs()
    {
        // Private tabs and tabs without a URL are never written to the session file.
        return _tabs.Where(t => !t.Private && t.Url != null)
                    .Select(t => new SessionTab(t.Url!, t.TitleText, t.Pinned)).ToList();
    }

    private static void CloseAll()
    {
        // The session is saved before _quitting is set, because SaveSessions returns early once it
        // is true. The Closing handlers of the windows then write no session at all.
        SaveSessions();
        _quitting = true;
        ForAll(w => w.Close());
    }

    // A cada meio minuto: a sessão e o histórico vão para o disco e os separadores parados adormecem.
    private void SaveTimer_Tick(object? sender, EventArgs e)
    {
        // Session and history belong to the whole process, so only the first window writes them,
        // and the history only when a visit changed it ("o tick ao fim do minuto", Storage.cs).
        if (All.FirstOrDefault() == this)
        {
            SaveSessions();
            if (Storage.HistoryDirty) Storage.SaveHistory();
            // Updater.CheckAsync is meant for a background timer; once a day is enough, and it
            // downloads at most once per run. A failed check is only logged.
            if (DateTime.Now - _updateChecked >= TimeSpan.FromDays(1))
            {
                _updateChecked = DateTime.Now;
                _ = Updater.CheckAsync().ContinueWith(t => App.LogError(t.Exception!), TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        // SleepIfIdle leaves shown tabs alone and applies the sleep and discard times itself.
        foreach (var tab in _tabs.ToList()) _ = tab.SleepIfIdle(Pages);
    }

    internal BrowserTab? CurrentTab => _current;

    private Settings S => Storage.Settings;

    private CoreWebView2? Core => _current?.Core;

    private readonly List<object> _bookmarkOverflow = new();
    private readonly Dictionary<BrowserTab, nint> _devTools = new();
    private readonly Dictionary<nint, int> _devToolsCaption = new();
    private readonly Dictionary<BrowserTab, Microsoft.Web.WebView2.Wpf.WebView2> _extPanels = new();
    private string _extPanelName = "";
    private readonly List<(BrowserTab Tab, Border Card)> _mosaicItems = new();
    private double _cardW = 248;
    private readonly Dictionary<Border, Border> _mosaicThumbs = new();
    private readonly Dictionary<DateTime, bool> _dayOpen = new();
    private readonly HashSet<string> _openGroups = new();
    private double _splitRatio = 0.5;
    private readonly List<BrowserTab> _tabs = new();
    private readonly List<ClosedTab> _closed = new();
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _notesTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _zoomTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    private static DateTime _updateChecked;

    public MainWindow(List<string> urls, List<SessionTab>? session = null)
    {
        // Only the first window built in the process loads storage and subscribes to the static
        // events. Later windows would otherwise attach the handlers again and fire them twice.
        _first = !_started;
        _started = true;
        _ = BrowserTab.SharedEnvironment;
        if (_first)
        {
            Storage.Failed += Storage_Failed;
            Storage.LoadAll();
        }
        InitializeComponent();
        BuildLanguageChoices();
        if (_first)
        {
            AdBlocker.Changed += AdBlocker_Changed;
            AdBlockExtension.ActiveChanged += AdBlockExtension_ActiveChanged;
            AdBlocker.LoadAsync();
            SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
        }
        RestoreWindowPlacement();
        AdBlockItem.IsChecked = S.AdBlock;
        UpdateCookieMenu();
        UpdateFolderMenu();
        RadioButton arranque = S.OnStartup switch
        {
            "newtab" => SettingsPage.StartupNewTab,
            "home" => SettingsPage.StartupHome,
            _ => SettingsPage.StartupContinue,
        };
        arranque.IsChecked = true;
        UpdateHistorySettings();
        UpdateDownloadSettings();
        SettingsPage.OfferPasswordsBox.IsChecked = S.OfferPasswords;
        RefreshBookmarksBar();
        // Startup tabs open at ApplicationIdle priority, after the rest of this constructor and
        // the first layout have run.
        Dispatcher.BeginInvoke(new Action(() => OpenStartupTabs(urls, session)), DispatcherPriority.ApplicationIdle);
        ApplyTheme();
        if (S.VerticalTabs) SetVerticalTabs(true);
        NewPrivateTabButton.Content = TabIcons.Incognito();
        UpdateProfileButton();
        WireTabMoves();
        AboutItem.Icon = new Image { Source = TabIcons.AppLogo, Width = 16, Height = 16 };
        SettingsMenuItem.Icon = new Image { Source = TabIcons.Settings(), Width = 16, Height = 16 };
        TabRow.SizeChanged += TabRow_SizeChanged;
        TabScroll.PreviewMouseWheel += TabScroll_PreviewMouseWheel;
        BookmarksBar.SizeChanged += BookmarksBar_SizeChanged;
        BookmarksMore.Click += (_, _) => ShowMenu(BookmarksMore, _bookmarkOverflow, null);
        _saveTimer.Tick += SaveTimer_Tick;
        _saveTimer.Start();
        _notesTimer.Tick += NotesTimer_Tick;
        _toastTimer.Tick += ToastTimer_Tick;
        _zoomTimer.Tick += ZoomTimer_Tick;
        ZoomPopupBox.MouseEnter += ZoomPopupBox_MouseEnter;
        ZoomPopupBox.MouseLeave += ZoomPopupBox_MouseLeave;
        Deactivated += Window_Deactivated;
        Activated += Window_Activated;
        StateChanged += Window_StateChanged;
        LocationChanged += Window_LocationChanged;
        Loaded += Window_Loaded;
        Closed += Window_Closed;
        PreviewKeyDown += Window_PreviewKeyDown;
        SetupCleanCopy();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Core?.GoBack();
    private void Forward_Click(object sender, RoutedEventArgs e) => Core?.GoForward();
    private void Home_Click(object sender, RoutedEventArgs e) => Go(S.HomePage);
    private void NewTab_Click(object sender, RoutedEventArgs e) => AddTab(UrlHelper.NewTabUrl, at: _tabs.Count);
    private void NewPrivateTab_Click(object sender, RoutedEventArgs e) => AddTab(UrlHelper.NewTabUrl, true, at: _tabs.Count);
    private void Reopen_Click(object sender, RoutedEventArgs e) => ReopenClosed();
    private void ZoomReset_Click(object sender, RoutedEventArgs e) => Zoom(0);
    private void Retry_Click(object sender, RoutedEventArgs e) => Core?.Reload();

    // Durante o carregamento o botão pára a página; fora disso volta a carregá-la.
    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        if (_current?.Loading == true) Core?.Stop();
        else ReloadCurrent();
    }

    // Abre o menu do botão, ancorado por baixo dele.
    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        var botão = (Button)sender;
        UpdateRecordMenu();
        botão.ContextMenu.PlacementTarget = botão;
        botão.ContextMenu.Placement = PlacementMode.Bottom;
        botão.ContextMenu.IsOpen = true;
    }

    private void ReloadCurrent()
    {
        var url = _current?.Url;
        if (url != null) NavigateOrRevive(url, () => Core?.Reload());
    }
    private void Reader_Click(object sender, RoutedEventArgs e) => Core?.ExecuteScriptAsync(ReaderScript);

    private void VerticalTabs_Click(object sender, RoutedEventArgs e) => SetVerticalTabsAll(VerticalTabsItem.IsChecked);

    private void AdBlock_Click(object sender, RoutedEventArgs e) => SetAdBlock(AdBlockItem.IsChecked);

    private void SetAdBlock(bool on)
    {
        S.AdBlock = on;
        AdBlockItem.IsChecked = on;
        SettingsPage.AdBlockBox.IsChecked = on;
        Storage.SaveSettings();
        ForAll(w =>
        {
            w.AdBlockItem.IsChecked = on;
            w.SettingsPage.AdBlockBox.IsChecked = on;
            foreach (var tab in w._tabs) tab.SetAdBlock(on);
            w.UpdateBar();
        });
        _ = AdBlockExtension.SyncAsync();
    }

    // As listas carregaram, numa thread de fundo: a extensão recebe-as e as Definições mostram a contagem.
    private static void AdBlocker_Changed() => Application.Current.Dispatcher.BeginInvoke(() =>
    {
        // SyncAsync does nothing until AdBlocker.Ready, which is set just before this event.
        _ = AdBlockExtension.SyncAsync();
        ForAll(w => w.SettingsPage.AdBlockInfo.Text = L.T("Usa a EasyList e a EasyPrivacy ({0:N0} domínios), renovadas todas as semanas", AdBlocker.Count));
    });

    // Com a extensão ativa o filtro próprio dos separadores pára; sem ela volta (BrowserTab.SetAdBlock).
    private static void AdBlockExtension_ActiveChanged() => Application.Current.Dispatcher.BeginInvoke(() =>
        ForAll(w => { foreach (var tab in w._tabs) tab.SetAdBlock(Storage.Settings.AdBlock); }));

    private void UpdateCookieMenu()
    {
        CookieReject.IsChecked = S.CookieBanners == "reject";
        CookieAccept.IsChecked = S.CookieBanners == "accept";
        CookieOff.IsChecked = S.CookieBanners == "off";
        UpdateSettingsPage();
    }

    internal async void CookieBanners_Click(object sender, RoutedEventArgs e)
    {
        S.CookieBanners = (string)((FrameworkElement)sender).Tag;
        Storage.SaveSettings();
        ForAll(w => w.UpdateCookieMenu());
        foreach (var tab in All.SelectMany(w => w._tabs).ToList())
            await tab.ApplyCookieBanners();
    }

    private void Star_Click(object sender, RoutedEventArgs e) => ShowStarPopup();

    private void DevTools_Click(object sender, RoutedEventArgs e) => ToggleDevTools();

    private void Print_Click(object sender, RoutedEventArgs e) => Core?.ShowPrintUI();

    // Guarda a página como PDF.
    private async void SavePdf_Click(object sender, RoutedEventArgs e)
    {
        var core = Core;
        if (core == null || _current == null) return;
        var nome = string.Join("_", _current.TitleText.Split(Path.GetInvalidFileNameChars())).Trim();
        var dlg = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = (nome == "" ? "pagina" : nome) + ".pdf" };
        if (dlg.ShowDialog(this) != true) return;
        var ok = await core.PrintToPdfAsync(dlg.FileName);
        ShowToast(ok ? L.T("PDF guardado: {0}", dlg.FileName) : L.T("Não foi possível guardar o PDF."));
    }

    internal void DefaultBrowser_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            DefaultBrowser.Register(null, openSettings: true);
            ShowToast(L.T("Escolha a IXMEDEX nas Definições do Windows para os tipos HTTP e HTTPS."));
        }
        catch (Exception ex)
        {
            ShowToast(L.T("Não foi possível registar a IXMEDEX: {0}", ex.Message));
        }
    }

    internal void ImportBookmarks_Click(object sender, RoutedEventArgs e)
    {
        var results = BookmarkImport.Run();
        BookmarkImport.ImportIcons();
        BookmarksChanged();
        var n = results.Sum(x => x.Added);
        ShowToast(n == 0
            ? L.T("Não havia favoritos novos; os que já existiam ficaram nas pastas do browser.")
            : L.T("Importados {0} favoritos: {1}.", n, string.Join(", ", results.Where(x => x.Added > 0).Select(x => $"{x.Browser} {x.Added}"))));
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        // Ctrl counts only without Alt, so AltGr (which sends Ctrl+Alt) does not trigger Ctrl
        // shortcuts.
        bool alt = mods.HasFlag(ModifierKeys.Alt), ctrl = mods.HasFlag(ModifierKeys.Control) && !alt, shift = mods.HasFlag(ModifierKeys.Shift);
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // The key is marked handled up front; only the final else clears it again for keys with no
        // shortcut.
        e.Handled = true;
        if (ctrl && shift && key == Key.X)
        {
            // Ctrl+Shift+X is taken only while a remote help session is active. Otherwise it falls
            // through to the other checks.
            if (RemoteHelp.Current != null)
            {
                RemoteHelp.Current.End(true);
                ShowToast(L.T("A ajuda remota terminou."));
                return;
            }
        }
        if (ctrl && shift && key == Key.N) { AddTab(UrlHelper.NewTabUrl, true, at: _tabs.Count); return; }
        if (ctrl && shift && key == Key.T) { ReopenClosed(); return; }
        if (ctrl && shift && key == Key.A) { ToggleMosaic(); return; }
        if (ctrl && shift && key == Key.S) { ToggleSplit(); return; }
        if (ctrl && key == Key.N) { NewWindow(); return; }
        if (ctrl && key == Key.T) { AddTab(UrlHelper.NewTabUrl, at: _tabs.Count); return; }
        if (ctrl && (key == Key.W || key == Key.F4) && _current != null) { CloseTab(_current); return; }
        if (ctrl && key == Key.L) { AddressBar.Focus(); return; }
        if (ctrl && key == Key.K) { TogglePalette(); return; }

        // The 'and' binds tighter than 'or', so the pattern is either row of digits 1 to 9, and
        // Ctrl is required with both.
        if (ctrl && key is >= Key.D1 and <= Key.D9 or >= Key.NumPad1 and <= Key.NumPad9)
        {
            int n = key is >= Key.D1 and <= Key.D9 ? (int)key - (int)Key.D1 : (int)key - (int)Key.NumPad1;
            // Digits 1 to 8 select that tab, clamped to the last tab. 9 (n == 8) always selects
            // the last tab. For example, with 3 tabs, Ctrl+5 picks the third tab.
            if (_tabs.Count > 0) Select(_tabs[n == 8 ? _tabs.Count - 1 : Math.Min(n, _tabs.Count - 1)]);
        }
        else if (ctrl && key == Key.M && _current != null) { _current.ToggleMute(); }
        else if (ctrl && key == Key.Tab && _tabs.Count > 1 && _current != null)
        {
            // Adding Count before the modulo keeps the index non-negative when going back from the
            // first tab: (0 - 1 + 4) % 4 = 3.
            Select(_tabs[(_tabs.IndexOf(_current) + (shift ? -1 : 1) + _tabs.Count) % _tabs.Count]);
        }
        else if (key == Key.F5 || ctrl && key == Key.R) ReloadCurrent();
        else if (alt && key == Key.Left) Core?.GoBack();
        else if (alt && key == Key.Right) Core?.GoForward();
        else if (alt && key == Key.Home) Go(S.HomePage);
        else if (ctrl && key == Key.F) ShowFind();
        else if (ctrl && shift && key == Key.B) ToggleBookmarksBar();
        else if (ctrl && shift && key == Key.O) TogglePanel(4);
        else if (ctrl && key == Key.D) Star_Click(this, e);
        else if (ctrl && key == Key.J) TogglePanel(1);
        else if (ctrl && key == Key.H) TogglePanel(2);
        else if (key == Key.F1) ShowShortcuts();
        else if (key == Key.F9) Reader_Click(this, e);
        else if (key == Key.F11) SetFullScreen(!_fullScreen);
        else if (ctrl && key == Key.F12) ToggleRecording(shift);
        else if (key == Key.F12 || ctrl && shift && key == Key.I) ToggleDevTools();
        else if (ctrl && key == Key.P) Core?.ShowPrintUI();
        else if (key == Key.Escape && _fullScreen) SetFullScreen(false);
        else if (ctrl && (key == Key.OemPlus || key == Key.Add)) Zoom(1);
        else if (ctrl && (key == Key.OemMinus || key == Key.Subtract)) Zoom(-1);
        else if (ctrl && (key == Key.D0 || key == Key.NumPad0)) Zoom(0);
        else if (key == Key.Escape && (_current?.Loading ?? false) && !AddressBar.IsKeyboardFocused)
            Core?.Stop();
        else e.Handled = false;
    }

    // Importa os ícones dos favoritos em segundo plano, no máximo uma vez por dia.
    private async Task ImportIconsLater()
    {
        await Task.Delay(TimeSpan.FromSeconds(10));
        var marcador = Path.Combine(Storage.Dir, "favicons", ".importado");
        // The marker file's write time limits the import to once every 24 hours.
        if (File.Exists(marcador) && File.GetLastWriteTime(marcador) > DateTime.Now.AddDays(-1)) return;
        var n = await Task.Run(() =>
        {
            var importados = BookmarkImport.ImportIcons();
            // If the marker cannot be written, the error is ignored and the import is simply tried
            // again next time.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(marcador)!);
                File.WriteAllText(marcador, "");
            }
            catch
            {
            }
            return importados;
        });
        if (n > 0) RefreshBookmarks();
    }

    private void RestoreWindowPlacement()
    {
        if (S.WindowBounds is { Length: 4 } b)
        {
            double left = b[0], top = b[1], width = b[2], height = b[3];
            // Só repõe a posição se a janela continuar visível no ecrã atual.
            if (width >= MinWidth && height >= MinHeight
                && left + width > SystemParameters.VirtualScreenLeft + 50
                && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50
                && top >= SystemParameters.VirtualScreenTop
                && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                (Left, Top, Width, Height) = (left, top, width, height);
            }
        }
        // As janelas extra abrem em cascata em vez de ficarem por cima da primeira.
        if (!_first && WindowStartupLocation == WindowStartupLocation.Manual)
        {
            // Each extra window moves 30 pixels further per window that is already open. For
            // example, the third window moves by 60.
            Left += 30 * (All.Count() - 1);
            Top += 30 * (All.Count() - 1);
        }
        if (S.Maximized) WindowState = WindowState.Maximized;
        // Called directly because setting WindowState before the window is shown does not raise
        // StateChanged.
        Window_StateChanged(this, EventArgs.Empty);
    }

    // Ecrã inteiro: só a página, a cobrir o monitor onde a janela está.
    private void SetFullScreen(bool on)
    {
        if (on == _fullScreen) return;
        _fullScreen = on;
        var chrome = on ? Visibility.Collapsed : Visibility.Visible;
        TabRow.Visibility = Toolbar.Visibility = TabScroll.Visibility = chrome;
        if (on)
        {
            _stateBeforeFullScreen = WindowState;
            // RestoreBounds are the normal-size bounds, also when the window is maximised.
            _boundsBeforeFullScreen = RestoreBounds;
            // A maximised window keeps its frame at the screen's edges; a normal one can take the
            // whole monitor, taskbar included. Without caption and frame only the page shows there.
            // Sizes here are device pixels.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var info = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(MonitorFromWindow(hwnd, 2 /* MONITOR_DEFAULTTONEAREST */), ref info))
            {
                var m = info.rcMonitor;
                SetWindowPos(hwnd, IntPtr.Zero, m.Left, m.Top, m.Right - m.Left, m.Bottom - m.Top, SWP_NOZORDER);
            }
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            var b = _boundsBeforeFullScreen;
            (Left, Top, Width, Height) = (b.Left, b.Top, b.Width, b.Height);
            WindowState = _stateBeforeFullScreen;
            // Leaving by F11 or Esc also takes the page out of an element it had put in full screen.
            Core?.ExecuteScriptAsync("document.fullscreenElement && document.exitFullscreen()");
        }
        UpdateRecordIndicator();
        UpdateBookmarksBarVisibility();
        PlaceDevTools();
    }

    // In full screen the toolbar is away; after an extension's popup closes it shows for a moment,
    // and goes again once the pointer is not on it.
    private void ShowToolbarTransiently()
    {
        if (!_fullScreen) return;
        Toolbar.Visibility = Visibility.Visible;
        var hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        hide.Tick += (_, _) =>
        {
            if (Toolbar.IsMouseOver) return;
            hide.Stop();
            if (_fullScreen) Toolbar.Visibility = Visibility.Collapsed;
        };
        hide.Start();
    }

    internal void NotePageCloseRequest() => _pageCloseRequested = true;

    private bool FromWebViewCloseRequest()
    {
        // Returns false when the close is already confirmed or the app is ending, so
        // Window_Closing carries on at once. True means Closing has to be cancelled for now.
        if (_closeConfirmed || App.Ending) return false;
        _pageCloseRequested = false;
        // The close goes ahead one dispatcher cycle later, and only if no page called
        // NotePageCloseRequest in the meantime. _closeConfirmed keeps the second Close() from
        // scheduling another check.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_pageCloseRequested)
            {
                _pageCloseRequested = false;
                return;
            }
            _closeConfirmed = true;
            Close();
        }));
        return true;
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Uma página pode chamar window.close(), o que também dispara Closing. Por isso o fecho
        // só é confirmado um ciclo depois, se entretanto nenhuma página o tiver pedido.
        if (FromWebViewCloseRequest())
        {
            // Cancelling here lets a page's window.close() undo the request during the one
            // dispatcher cycle before the window really closes.
            e.Cancel = true;
            return;
        }
        SaveSettingsText(this, new RoutedEventArgs());
        // Se estava em ecrã inteiro, guarda o estado anterior em vez do próprio ecrã
        S.Maximized = (_fullScreen ? _stateBeforeFullScreen : WindowState) == WindowState.Maximized;
        if (!_fullScreen)
        {
            // RestoreBounds gives the normal-size bounds even when the window is maximised, so the
            // saved size is not the maximised one.
            var r = RestoreBounds;
            if (!r.IsEmpty) S.WindowBounds = new[] { r.Left, r.Top, r.Width, r.Height };
        }
        // Fechar uma janela extra não pode inscrever no session.json as páginas que ela
        // tinha apenas porque este processo continua com outras janelas.
        if (All.Any(w => w != this && !w._closing)) _closing = true;
        SaveSessions();
        Storage.SaveHistory();
        if (_notesLoaded) Storage.SaveNotes(NotesBox.Text);
        Storage.SaveSettings();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // As notas só se gravam depois de carregadas, para o texto vazio do arranque não apagar o ficheiro.
        var notes = Storage.LoadNotes();
        NotesBox.Text = notes ?? "";
        _notesLoaded = notes != null;
        // Uma vez por dia e em segundo plano: a limpeza da cache e os ícones dos favoritos, pela primeira janela.
        if (_first)
        {
            _ = TrimCacheLater();
            _ = ImportIconsLater();
        }
    }

    private void Window_Activated(object? sender, EventArgs e)
    {
        _lastActive = this;
        // O aviso que chegou com a janela inativa mostra-se agora.
        if (_pendingToast is { } text) ShowToast(text);
        // In full screen the recording indicator is a popup shown only while the window is active.
        if (_fullScreen) UpdateRecordIndicator();
    }

    // Inativa, a janela não deixa popups por cima dos outros programas.
    private void Window_Deactivated(object? sender, EventArgs e)
    {
        SuggestPopup.IsOpen = false;
        ZoomPopup.IsOpen = false;
        Toast.IsOpen = false;
        if (_fullScreen) UpdateRecordIndicator();
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // The settings follow whether the window is maximised, which OpenFromOtherInstance restores
        // a minimised window to and TearOff sizes by; minimised and full screen are passing states.
        if (WindowState != WindowState.Minimized && !_fullScreen) S.Maximized = WindowState == WindowState.Maximized;
        // Back from the taskbar, a toast kept while minimised shows (ShowToast keeps it again if
        // the window is not active yet).
        if (_pendingToast is { } text) ShowToast(text);
    }

    // Os popups não acompanham a janela: as sugestões fecham e um aviso ou o zoom abertos voltam a ser colocados.
    private void Window_LocationChanged(object? sender, EventArgs e)
    {
        SuggestPopup.IsOpen = false;
        foreach (var popup in new[] { Toast, ZoomPopup })
            if (popup.IsOpen) { popup.HorizontalOffset++; popup.HorizontalOffset--; }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // The timers would keep ticking for a closed window; disposing the tabs also saves a
        // recording in progress.
        _saveTimer.Stop();
        _notesTimer.Stop();
        _toastTimer.Stop();
        _zoomTimer.Stop();
        _devToolsWatch?.Stop();
        foreach (var tab in _tabs) tab.Dispose(Pages);
        if (_lastActive == this) _lastActive = null;
    }

    // Cálculo do próximo patamar de zoom.
    private static double NextZoom(double now, int direction)
    {
        // Direction 0 means a reset to 100 %.
        if (direction == 0) return 1;
        // The 0.001 tolerance keeps floating-point error from matching the current level. At
        // either end the zoom stays at the smallest or largest level.
        if (direction < 0) return ZoomLevels.LastOrDefault(l => l < now - 0.001, ZoomLevels[0]);
        return ZoomLevels.FirstOrDefault(l => l > now + 0.001, ZoomLevels[^1]);
    }

    private void Zoom(int direction)
    {
        // Nas configurações o zoom escala a própria página, não o do Chromium como nos outros sítios.
        if (_current?.IsSettings == true) { ZoomSettings(direction); return; }
        var tab = _current;
        if (tab?.View == null) return;
        var d = NextZoom(tab.Zoom, direction);
        tab.SetZoom(d);
        ZoomChosen(tab, d);
    }

    // Estende um zoom a todas as outras abas desse sítio e guarda-o.
    private void ZoomChosen(BrowserTab tab, double zoom)
    {
        // Private tabs and URLs without a host are not saved or shared with other tabs. They only
        // get their own zoom and the popup.
        if (!tab.Private && UrlHelper.Host(tab.Url) is string host)
        {
            Storage.SetZoom(tab.Url, zoom);
            Storage.SaveSettings();
            ForAll(w =>
            {
                foreach (var other in w._tabs)
                    if (other != tab && !other.Private && UrlHelper.Host(other.Url) == host)
                        other.SetZoom(zoom);
                // The bar is redrawn in every other window whose current tab is not the one that
                // was zoomed. This window is updated below only when the tab is its current tab.
                if (w._current != null && w._current != tab) w.UpdateBar();
            });
        }
        if (tab == _current)
        {
            UpdateBar();
            ShowZoomPopup(zoom);
        }
    }

    private static double SettingsZoom => Storage.Settings.SiteZoom.TryGetValue(SettingsZoomKey, out var z) ? z : 1;

    private void ZoomSettings(int direction)
    {
        var d = NextZoom(SettingsZoom, direction);
        // A zoom of about 100 % removes the key, so the default is stored as a missing entry.
        if (Math.Abs(d - 1) < 0.01) Storage.Settings.SiteZoom.Remove(SettingsZoomKey);
        else Storage.Settings.SiteZoom[SettingsZoomKey] = d;
        Storage.SaveSettings();
        ForAll(w => w.ApplySettingsZoom());
        ShowZoomPopup(d);
    }

    private void ApplySettingsZoom()
    {
        var z = SettingsZoom;
        SettingsPage.LayoutTransform = Math.Abs(z - 1) < 0.01 ? Transform.Identity : new ScaleTransform(z, z);
    }

    private void OnUserZoomed(BrowserTab tab) => ZoomChosen(tab, tab.Zoom);

    private void ShowZoomPopup(double zoom)
    {
        ZoomPercent.Text = $"{zoom * 100:0} %";
        // Numa janela inativa ou minimizada só o texto é atualizado; o popup não aparece.
        if (!IsActive || WindowState == WindowState.Minimized) return;
        ZoomPopupBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Keeps the popup Gap pixels from the right edge of the page, and never past the left
        // edge.
        ZoomPopup.HorizontalOffset = Math.Max(0, PageArea.ActualWidth - ZoomPopupBox.DesiredSize.Width - Gap);
        ZoomPopup.VerticalOffset = 12;
        ZoomPopup.IsOpen = true;
        _zoomTimer.Stop();
        // While the pointer is over the popup the hide timer is not started, so the popup stays
        // open.
        if (!ZoomPopupBox.IsMouseOver) _zoomTimer.Start();
    }

    private void ZoomTimer_Tick(object? sender, EventArgs e)
    {
        _zoomTimer.Stop();
        ZoomPopup.IsOpen = false;
    }

    private void ZoomPopupBox_MouseEnter(object sender, MouseEventArgs e) => _zoomTimer.Stop();
    private void ZoomPopupBox_MouseLeave(object sender, MouseEventArgs e) => _zoomTimer.Start();

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Zoom(1);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Zoom(-1);
}
