/*
 * Connects the settings page controls to the values in S and to Storage, and manages the
 * side-by-side split of two tabs and the moving of tabs between windows. The _syncing flags are
 * set while the code itself selects items in a combo box, so the matching SelectionChanged
 * handlers return early instead of saving values or switching language. A split is a two-way
 * SplitWith link between two tabs, checked by Partner. LayoutSplit turns that link into a
 * three-column Pages grid with a GridSplitter, keeping the width ratio in _splitRatio. Tabs move
 * between windows through the drag handlers set up in WireTabMoves, or through TearOff into a new
 * window, and in both cases TakeTab reopens the tab's URL and closes the original.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using IXMEDEX.Core;
using static IXMEDEX.Core.Native;

namespace IXMEDEX;

public sealed partial class MainWindow : Window
{
    // Fill the settings page and sync it with the theme and cookie banners.
    private void UpdateSettingsPage()
    {
        // The nullable S.DarkTheme maps onto three radios: null checks the automatic box, false
        // the light one and true the dark one.
        SettingsPage.ThemeAutoBox.IsChecked = S.DarkTheme == null;
        SettingsPage.ThemeLightBox.IsChecked = S.DarkTheme == false;
        SettingsPage.ThemeDarkBox.IsChecked = S.DarkTheme == true;
        // Setting SelectedItem raises SelectionChanged, so the flag stops
        // LanguageBox_SelectionChanged from calling Language_Click. A null Profiles.Language is
        // matched against the item tagged "auto".
        _syncingLanguage = true;
        SettingsPage.LanguageBox.SelectedItem = SettingsPage.LanguageBox.Items.Cast<ComboBoxItem>()
            .First(i => (string)i.Tag == (Profiles.Language ?? "auto"));
        _syncingLanguage = false;
        SettingsPage.CookieRejectBox.IsChecked = S.CookieBanners == "reject";
        SettingsPage.CookieAcceptBox.IsChecked = S.CookieBanners == "accept";
        SettingsPage.CookieOffBox.IsChecked = S.CookieBanners == "off";
        SettingsPage.AdBlockBox.IsChecked = S.AdBlock;
        SettingsPage.VerticalTabsBox.IsChecked = S.VerticalTabs;
        SettingsPage.BookmarksBarBox.IsChecked = S.ShowBookmarksBar;
        // FillTimerBox clears and refills the boxes, which raises SelectionChanged several times;
        // the flag makes TabTimers_Changed ignore those events so no partial values are saved.
        _syncingTimers = true;
        FillTimerBox(SettingsPage.SleepBox, TabTimers.SleepChoices, TabTimers.RecommendedSleep, S.SleepMinutes);
        FillTimerBox(SettingsPage.DiscardBox, TabTimers.DiscardChoices, TabTimers.RecommendedDiscard, S.DiscardMinutes);
        _syncingTimers = false;
    }

    /// <summary>
    /// Integer division drops the leftover minutes. For example, 90 gives 90 / 60 = 1 and is shown
    /// in hours, 45 is shown in minutes, and 0 gets its own text.
    /// </summary>
    private static string MinutesText(int m) => m == 0 ? L.T("Nunca")
        : m >= 60 ? L.T("{0} h", m / 60) : L.T("{0} min", m);

    // First entry is the recommendation for this machine; its tag is null.
    private static void FillTimerBox(ComboBox box, int[] choices, int recommended, int? current)
    {
        // The box is cleared first so that repeated calls don't stack duplicate entries.
        box.Items.Clear();
        box.Items.Add(new ComboBoxItem
        {
            Content = L.T("Recomendado: {0} (PC com {1} GB)", MinutesText(recommended), TabTimers.RamGb),
            Tag = (int?)null
        });
        foreach (var m in choices)
            box.Items.Add(new ComboBoxItem { Content = MinutesText(m), Tag = (int?)m });
        // A null current value matches the recommended entry, whose tag is also null. A value that
        // isn't among the choices falls back to Items[0], so something is always selected.
        box.SelectedItem = box.Items.Cast<ComboBoxItem>()
                              .FirstOrDefault(i => (int?)i.Tag == current) ?? box.Items[0];
    }

    internal void TabTimers_Changed(object sender, SelectionChangedEventArgs e)
    {
        // This also returns while either box has no selection, which happens briefly while
        // FillTimerBox is rebuilding it.
        if (_syncingTimers || SettingsPage.SleepBox.SelectedItem is not ComboBoxItem sleep ||
            SettingsPage.DiscardBox.SelectedItem is not ComboBoxItem discard) return;
        // A null tag comes from the recommended entry, so null is what gets stored when that entry
        // is chosen.
        S.SleepMinutes = (int?)sleep.Tag;
        S.DiscardMinutes = (int?)discard.Tag;
        Storage.SaveSettings();
    }

    private void SyncSearchEngine()
    {
        var items = SettingsPage.SearchEngineBox.Items.Cast<ComboBoxItem>().ToList();
        var match = items.FirstOrDefault(i => (string)i.Tag == S.SearchUrl);
        _syncingEngine = true;
        // When no item's tag equals S.SearchUrl, the last item is selected and the custom panel is
        // shown. The flag keeps SearchEngineBox_SelectionChanged from overwriting SearchBox during
        // this selection.
        SettingsPage.SearchEngineBox.SelectedItem = match ?? items[^1];
        _syncingEngine = false;
        SettingsPage.SearchCustomPanel.Visibility = match == null ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void SearchEngineBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingEngine || SettingsPage.SearchEngineBox.SelectedItem is not ComboBoxItem
            { Tag: string tag }) return;
        // An item with an empty tag supplies no URL; it only opens the custom field for typing
        // one.
        if (tag == "")
        {
            SettingsPage.SearchCustomPanel.Visibility = Visibility.Visible;
            SettingsPage.SearchBox.Focus();
            SettingsPage.SearchBox.SelectAll();
        }
        else
        {
            // The preset URL goes into SearchBox first, because SaveSettingsText reads the search
            // URL from that box.
            SettingsPage.SearchBox.Text = tag;
            SettingsPage.SearchCustomPanel.Visibility = Visibility.Collapsed;
            SaveSettingsText(sender, e);
        }
    }

    internal void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute makes the shell open the folder path. Any failure is logged rather than
        // thrown out of the click handler.
        try { Process.Start(new ProcessStartInfo(Storage.Dir) { UseShellExecute = true }); }
        catch (Exception ex) { App.LogError(ex); }
    }

    internal void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This call happens only for a real user change to a language other than the current one.
        // Picking the item that is already active does nothing.
        if (!_syncingLanguage && SettingsPage.LanguageBox.SelectedItem is ComboBoxItem item &&
            (string)item.Tag != (Profiles.Language ?? "auto"))
            Language_Click(item, e);
    }

    // The three theme radios: light or dark is kept as chosen, automatic (null) follows Windows.
    internal void Theme_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than the dark or light radio, that is the automatic one, stores null.
        S.DarkTheme = sender == SettingsPage.ThemeDarkBox ? true
            : sender == SettingsPage.ThemeLightBox ? false : null;
        Storage.SaveSettings();
        // The theme is applied through ForAll rather than only on this window.
        ForAll(w => w.ApplyTheme());
    }

    internal void Startup_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag carries the startup choice, so all the startup radios share
        // this one handler.
        S.OnStartup = (string)((FrameworkElement)sender).Tag;
        Storage.SaveSettings();
    }

    private void UpdateHistorySettings()
    {
        SettingsPage.SaveHistoryBox.IsChecked = S.SaveHistory;
        _syncingHistory = true;
        // Only 30 and 90 have their own items. Any other stored value, including 0, selects the
        // item tagged "0".
        var days = S.HistoryDays is 30 or 90 ? S.HistoryDays.ToString() : "0";
        SettingsPage.HistoryDaysBox.SelectedItem = SettingsPage.HistoryDaysBox.Items.Cast<ComboBoxItem>()
            .First(i => (string)i.Tag == days);
        _syncingHistory = false;
        // The retention box is disabled while history saving is turned off.
        SettingsPage.HistoryDaysBox.IsEnabled = S.SaveHistory;
    }

    internal void HistorySettings_Click(object sender, RoutedEventArgs e)
    {
        // Assigning the selection in UpdateHistorySettings fires this handler again, so it returns
        // early during that assignment.
        if (_syncingHistory) return;
        S.SaveHistory = SettingsPage.SaveHistoryBox.IsChecked == true;
        // The selected tag is parsed to a number, so "90" becomes 90; with no selection the value
        // is 0.
        S.HistoryDays = (SettingsPage.HistoryDaysBox.SelectedItem as ComboBoxItem)?.Tag as string is { } d
            ? int.Parse(d) : 0;
        Storage.SaveSettings();
        // Pruning right away makes a shorter retention take effect now. History is rewritten only
        // if pruning marked it dirty.
        Storage.PruneHistory();
        if (Storage.HistoryDirty) Storage.SaveHistory();
        // The controls are set back from the stored values, which also enables or disables the
        // days box.
        UpdateHistorySettings();
        // When the side panel is on index 2, the history list is refreshed so the pruning is
        // shown.
        if (SidePanel.SelectedIndex == 2) RefreshHistory();
    }

    private void FillSettings()
    {
        SettingsPage.HomePageBox.Text = S.HomePage;
        SettingsPage.SearchBox.Text = S.SearchUrl;
        SettingsPage.WeatherCityBox.Text = S.WeatherCity;
        SettingsPage.WeatherCheck.IsChecked = S.Weather;
        SettingsPage.SystemPanelCheck.IsChecked = S.SystemPanel;
        SettingsPage.WeatherCityBox.IsEnabled = S.Weather;
        // Until this flag is set, SaveSettingsText returns at once, so events raised while the
        // boxes are being filled save nothing.
        _settingsFilled = true;
        SyncSearchEngine();
        SettingsPage.AdBlockInfo.Text = L.T("Usa a EasyList e a EasyPrivacy ({0:N0} domínios), renovadas todas as semanas", AdBlocker.Count);
        SettingsPage.AboutVersionText.Text = "IXMEDEX " + App.Version;
        SettingsPage.AboutDataText.Text = Storage.Dir;
    }

    internal void SaveSettingsText(object sender, RoutedEventArgs e)
    {
        if (!_settingsFilled) return;
        var homeChanged = false;
        // Empty home page text keeps the old home page. Other text goes through UrlHelper.ToUrl
        // together with the current search URL.
        var text = SettingsPage.HomePageBox.Text.Trim();
        if (text.Length > 0)
        {
            var home = UrlHelper.ToUrl(text, S.SearchUrl);
            if (home != S.HomePage) { S.HomePage = home; homeChanged = true; }
        }
        var search = SettingsPage.SearchBox.Text.Trim();
        // A changed search URL also sets homeChanged, and that flag only decides whether settings
        // are saved below.
        if (search.Length > 0 && search != S.SearchUrl) { S.SearchUrl = search; homeChanged = true; }
        var city = SettingsPage.WeatherCityBox.Text.Trim();
        var weather = SettingsPage.WeatherCheck.IsChecked == true;
        var panel = SettingsPage.SystemPanelCheck.IsChecked == true;
        // The comparison is made before the new values are assigned. These three values drive
        // NewTabPage.Write at the end.
        var newPage = city != S.WeatherCity || weather != S.Weather || panel != S.SystemPanel;
        S.SystemPanel = panel;
        S.WeatherCity = city;
        S.Weather = weather;
        SettingsPage.WeatherCityBox.IsEnabled = weather;
        // A focused box is not rewritten, so text the user is typing isn't replaced. Unfocused
        // boxes get back the normalized stored value.
        if (!SettingsPage.HomePageBox.IsKeyboardFocused) SettingsPage.HomePageBox.Text = S.HomePage;
        if (!SettingsPage.SearchBox.IsKeyboardFocused) SettingsPage.SearchBox.Text = S.SearchUrl;
        if (!SettingsPage.SearchBox.IsKeyboardFocused && !SettingsPage.SearchEngineBox.IsKeyboardFocusWithin)
            SyncSearchEngine();   // the focused fields wait until focus leaves them
        // If nothing changed, nothing is saved and the new tab page is not rewritten.
        if (!homeChanged && !newPage) return;
        Storage.SaveSettings();
        if (newPage) NewTabPage.Write();
    }

    internal void SettingsText_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits without leaving the field. Because the box keeps focus, SaveSettingsText
        // leaves its text as typed.
        if (e.Key == Key.Return) SaveSettingsText(sender, e);
    }

    internal void VerticalTabsBox_Click(object sender, RoutedEventArgs e) =>
        SetVerticalTabsAll(SettingsPage.VerticalTabsBox.IsChecked == true);

    internal void AdBlockBox_Click(object sender, RoutedEventArgs e) =>
        SetAdBlock(SettingsPage.AdBlockBox.IsChecked == true);

    internal void Shortcuts_Click(object sender, RoutedEventArgs e) => ShowShortcuts();

    private void ShowShortcuts()
    {
        // Two columns: the key column sizes to its widest entry and the description takes the
        // rest, with one row per Shortcuts entry.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, Gap) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var (key, action) in Shortcuts)
        {
            var row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition());
            var k = new TextBlock { Text = key, FontWeight = FontWeights.SemiBold,
                                    Margin = new Thickness(0, 3, 20, 3) };
            var a = new TextBlock { Text = L.T(action), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(k, row); Grid.SetRow(a, row); Grid.SetColumn(a, 1);
            grid.Children.Add(k); grid.Children.Add(a);
        }
        // IsDefault and IsCancel let both Enter and Esc press OK.
        var ok = new Button { Content = L.T("OK"), Width = 80, Padding = new Thickness(0, 4, 0, 4),
            IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(grid);
        panel.Children.Add(ok);
        var dialog = new Window
        {
            Title = L.T("Atalhos de teclado"), Content = panel, Owner = this, Width = 520,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        // A resource reference keeps the dialog background tied to the current theme's BarBg
        // brush.
        dialog.SetResourceReference(Control.BackgroundProperty, "BarBg");
        ok.Click += delegate { dialog.Close(); };
        dialog.ShowDialog();
    }

    // The tab split with this one, if it is still part of a live side-by-side layout.
    private BrowserTab? Partner(BrowserTab? t) =>
        t?.SplitWith is { } p && p.SplitWith == t && _tabs.Contains(p) && _tabs.Contains(t) ? p : null;

    private void ToggleSplit()
    {
        var t = _current;
        // No split happens without a current tab, on the settings tab, or while _mosaic is set.
        if (t == null || t.IsSettings || _mosaic != null) return;
        // Calling this on a tab that is already split turns the split off.
        if (Partner(t) != null) { Unsplit(t); return; }
        // The new tab goes right after the current one with the same privacy, and it is paired
        // before being selected so that selecting it lays out the split.
        var added = AddTab(UrlHelper.NewTabUrl, t.Private, select: false, at: _tabs.IndexOf(t) + 1);
        Pair(t, added);
        SelectNewTab(added);
    }

    private void Split_Click(object sender, RoutedEventArgs e) => ToggleSplit();

    // Drop a tab onto the other one to see both side by side.
    private void SplitWithCurrent(BrowserTab other)
    {
        var cur = _current;
        if (cur == null || cur.IsSettings || other == cur || other.IsSettings) return;
        // Both tabs leave any earlier pairing first, so neither keeps a stale partner.
        if (Partner(cur) != null) Unsplit(cur);
        if (Partner(other) != null) Unsplit(other);
        // The two tabs of a split have to be next to each other in the strip.
        if (!other.Pinned && !cur.Pinned)
        {
            // _tabs and TabStrip.Children are changed at the same index, so the list and the strip
            // stay in the same order. Pinned tabs are not moved.
            _tabs.Remove(other);
            TabStrip.Children.Remove(other.Header);
            // The index is read again after the removal, because removing other may have shifted
            // cur.
            var at = _tabs.IndexOf(cur) + 1;
            _tabs.Insert(at, other);
            TabStrip.Children.Insert(at, other.Header);
            ScheduleFit();
        }
        Pair(cur, other);
        Select(other);
    }

    /// <summary>
    /// The link goes both ways because Partner accepts a pair only when each tab points at the
    /// other.
    /// </summary>
    private static void Pair(BrowserTab a, BrowserTab b) { a.SplitWith = b; b.SplitWith = a; }

    // Back to a single tab; the partner stays in the strip.
    private void Unsplit(BrowserTab t)
    {
        var partner = t.SplitWith;
        t.SplitWith = null;
        // The partner's link is cleared only if it points back, so a partner that is already
        // paired with a different tab keeps that pairing.
        if (partner != null && partner.SplitWith == t) partner.SplitWith = null;
        // The current tab stays visible and the other tab is hidden.
        foreach (var p in new[] { t, partner })
            if (p != null && p != _current) p.SetVisible(false);   // only one of them can still be on
        LayoutSplit();
        // Focus goes back to the remaining page so keyboard input reaches it.
        if (_current?.View != null) { _current.View.Focus(); _current.FocusPage(); }
    }

    // Two columns with a splitter while a tab is in a split, one otherwise.
    private void LayoutSplit()
    {
        var cur = _current;
        // A split layout is used only with no mosaic and a current tab that is not the settings
        // tab.
        var other = _mosaic == null && cur is { IsSettings: false } ? Partner(cur) : null;
        if (other == null || other.IsSettings)
        {
            // With no column definitions the grid is already single-column, so there is nothing to
            // undo.
            if (Pages.ColumnDefinitions.Count == 0) return;
            Pages.ColumnDefinitions.Clear();
            // Every view goes back to column 0 so that it fills the single column.
            foreach (var t in _tabs) if (t.View != null) Grid.SetColumn(t.View, 0);
            if (_splitter != null) _splitter.Visibility = Visibility.Collapsed;
            return;
        }
        // Three existing columns mean the split is already laid out, so the widths the user set
        // are kept.
        var reused = Pages.ColumnDefinitions.Count == 3;
        if (!reused)
        {
            // The star widths divide the space by _splitRatio, so 0.6 gives 0.6* and 0.4*. Each
            // side is at least 200 wide.
            Pages.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(_splitRatio, GridUnitType.Star), MinWidth = 200 });
            Pages.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Pages.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(1 - _splitRatio, GridUnitType.Star), MinWidth = 200 });
        }
        if (_splitter == null)
        {
            _splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch,
                                           ResizeBehavior = GridResizeBehavior.PreviousAndNext, Cursor = Cursors.SizeWE,
                                           Focusable = false, ToolTip = L.T("Ecrã dividido") };
            _splitter.SetResourceReference(Control.BackgroundProperty, "ChromeEdge");
            // Keep the ratio when the user repositions the splitter.
            _splitter.DragCompleted += delegate
            {
                // The new ratio is the left width over the total. For example, 600 and 400 give
                // 0.6. The sum check avoids dividing by zero.
                var leftWidth = Pages.ColumnDefinitions[0].ActualWidth;
                var rightWidth = Pages.ColumnDefinitions[2].ActualWidth;
                if (leftWidth + rightWidth > 0) _splitRatio = leftWidth / (leftWidth + rightWidth);
            };
            Grid.SetColumn(_splitter, 1);
            Pages.Children.Add(_splitter);
        }
        _splitter.Visibility = Visibility.Visible;
        // The order of the tabs in the strip decides which one is on the left.
        var currentOnLeft = _tabs.IndexOf(cur) < _tabs.IndexOf(other);
        var left = currentOnLeft ? cur : other;
        // If the tab that was on the left is now on the right, the ratio is mirrored so each tab
        // keeps its width. A ratio of 0.7 becomes 0.3.
        if (reused && _splitLeft == (currentOnLeft ? other : cur))
        {
            _splitRatio = 1 - _splitRatio;  // mirror it
            Pages.ColumnDefinitions[0].Width = new GridLength(_splitRatio, GridUnitType.Star);
            Pages.ColumnDefinitions[2].Width = new GridLength(1 - _splitRatio, GridUnitType.Star);
        }
        _splitLeft = left;
        // cur can't be null here, because other is found only when cur is set.
        if (cur!.View != null) Grid.SetColumn(cur.View, currentOnLeft ? 0 : 2);
        other.SetVisible(true);
        if (other.View != null) { Grid.SetColumn(other.View, currentOnLeft ? 2 : 0); return; }
        // A partner without a view is built asynchronously and the returned task is not awaited.
        _ = ShowPartner(other);   // builds it and lays out again
    }

    private async Task ShowPartner(BrowserTab p)
    {
        await p.EnsureView(Pages);
        if (p.Core != null) p.Core.Profile.PreferredColorScheme = ColorScheme;
        // The pairing is checked again after the await, because the split may have ended while the
        // view was being built. In that case the new view is hidden.
        if (Partner(_current) == p) LayoutSplit();
        else p.SetVisible(false);
    }

    // Clicking the other page of a split makes it the active tab.
    private void OnPageFocused(BrowserTab t)
    {
        // Focus on a page only changes the selection when that page belongs to the current tab's
        // partner.
        if (t != _current && Partner(_current) == t) Select(t);
    }

    // Drop a tab anywhere on another window to move it there.
    private void WireTabMoves()
    {
        AllowDrop = true;

        // The whole page is a drop target; only the one on top receives the drag.
        DragOver += (_, e) =>
        {
            // Only tabs from other windows are accepted, and an event already handled by an
            // element on top is left alone.
            if (e.Handled || e.Data.GetData(typeof(BrowserTab)) is not BrowserTab src ||
                _tabs.Contains(src)) return;
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            if (e.Handled || e.Data.GetData(typeof(BrowserTab)) is not BrowserTab src ||
                _tabs.Contains(src) || All.FirstOrDefault(w => w._tabs.Contains(src)) is not { } from) return;
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            // A WebView inside another window may still be busy with this same drag.
            Dispatcher.BeginInvoke(() => TakeTab(src, from));
        };
    }

    private void TakeTab(BrowserTab src, MainWindow from)
    {
        var url = src.Url;
        // The tab is skipped if it has no URL or if its window no longer holds it.
        if (url == null || !from._tabs.Contains(src)) return;   // already taken by the other drop target
        // Only the URL, the privacy and the title carry over, so the page loads again from its URL
        // in the new tab at the end of this strip.
        AddTab(url, src.Private, select: true, title: src.TitleText, at: _tabs.Count);
        from.CloseTab(src);
        Activate();
    }

    // Where a tab dragged outside the window was let go, unless it landed on any of our windows.
    private static POINT? CursorOutsideAll()
    {
        // GetCursorPos gives screen pixels, and PointFromScreen turns them into each window's own
        // coordinates.
        GetCursorPos(out var p);
        foreach (var w in All)
        {
            var c = w.PointFromScreen(new Point(p.X, p.Y));
            // Minimized windows don't count. A point inside any visible window returns null.
            if (w.WindowState != WindowState.Minimized && c.X >= 0 && c.Y >= 0 &&
                c.X < w.ActualWidth && c.Y < w.ActualHeight) return null;
        }
        return p;
    }

    // The tab follows the cursor into a window of its own.
    private void TearOff(BrowserTab tab, POINT at)
    {
        var w = new MainWindow([], []);
        // Cursor coordinates are screen pixels; the new window's position is in this one's units.
        var source = PresentationSource.FromVisual(this);
        // Without a presentation source the pixel values are used unchanged.
        var c = source == null ? new Point(at.X, at.Y) : source.CompositionTarget.TransformFromDevice.Transform(new Point(at.X, at.Y));
        w.WindowState = WindowState.Normal;                       // a maximized parent won't place it
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        // The window is placed so the cursor lands 120 units from its left edge and 20 from its
        // top.
        w.Left = c.X - 120;
        w.Top = c.Y - 20;
        // When this window is maximized, the new one is limited to 70% of its size. A width of
        // 1920 gives at most 1344.
        if (S.Maximized && ActualWidth > 0)
        {
            w.Width = Math.Min(w.Width, ActualWidth * 0.7);
            w.Height = Math.Min(w.Height, ActualHeight * 0.7);
        }
        // The tab is taken only once the new window has loaded, and TakeTab closes it in this
        // window.
        w.Loaded += delegate { w.TakeTab(tab, this); };
        w.Show();
    }

    private void OpenArg(string url, bool select = true)
    {
        // The private argument opens a blank private tab instead of being treated as a URL.
        if (url == SingleInstance.PrivateArg) AddTab(UrlHelper.NewTabUrl, true, select);
        else AddTab(url, false, select);
    }

    public void OpenFromOtherInstance(string[] urls)
    {
        // The updater closes us before installing the new IXMEDEX.
        if (urls.Contains(SingleInstance.UpdateCloseArg))
        {
            // Any failure writing RestoreAllMarker is ignored so that CloseAll still runs.
            try { File.WriteAllText(RestoreAllMarker, ""); }
            catch { }
            CloseAll();
            return;
        }
        if (urls.Contains(SingleInstance.NewWindowArg))
        {
            // The remaining arguments open in the new window and not in this one.
            var rest = urls.Where(u => u != SingleInstance.NewWindowArg).ToList();
            NewWindow(null, rest);
            return;
        }
        foreach (var u in urls) OpenArg(u);
        // A minimized window comes back maximized or normal, following S.Maximized.
        if (WindowState == WindowState.Minimized) WindowState = S.Maximized ? WindowState.Maximized : WindowState.Normal;
        Activate();
    }

    private void AddSessionTab(SessionTab s, int? at = null)
    {
        // Session tabs are restored as non-private and unselected, with their saved title.
        var t = AddTab(s.Url, false, false, s.Title, at: at);
        // AddTab built the tab menu for an unpinned tab; a pinned one gets it again, with "Desafixar".
        if (s.Pinned) { t.Pinned = true; t.Header.ContextMenu = BuildTabMenu(t); }
    }
}
