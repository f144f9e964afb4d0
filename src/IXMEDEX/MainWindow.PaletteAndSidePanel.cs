/*
 * Builds a command palette, manages the side panel and downloads list, saves notes and renders the
 * history list. The palette is a popup that is rebuilt each time it opens. On each keystroke it
 * lists open tabs from every window, palette commands, bookmarks, history and a web search entry.
 * AddDownload puts new downloads at the top of a list and opens panel tab 1. ShowPanel and
 * SidePanel_SelectionChanged refresh tabs 2, 3 and 4 when they come into view. RefreshHistory
 * groups history by day and by runs of visits to the same host, and keeps each day's and group's
 * open or closed state in _dayOpen and _openGroups across rebuilds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace IXMEDEX;

public sealed partial class MainWindow : Window
{
    // ---- Paleta de comandos -------------------------------------------------

    void TogglePalette()
    {
        // A second call while the palette is open only closes it. Otherwise a new popup and new
        // controls are built from scratch, so no search state carries over between openings.
        if (_palette is { IsOpen: true }) { _palette.IsOpen = false; return; }

        var box   = new TextBox { FontSize = 15, Padding = new Thickness(10, 7, 10, 7),
                                  BorderThickness = new Thickness(0, 0, 0, 1) };
        box.SetResourceReference(Control.BackgroundProperty, "BarBg");
        box.SetResourceReference(Control.ForegroundProperty, "Fg");
        box.SetResourceReference(Control.BorderBrushProperty, "ChromeEdge");
        var hint  = new TextBlock { Text = L.T("Procurar separadores, favoritos, histórico e comandos"),
                                    IsHitTestVisible = false, Margin = new Thickness(13, 8, 0, 0), FontSize = 15 };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var list  = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                                  MaxHeight = 420, Margin = new Thickness(0, 4, 0, 4) };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);

        // The hint sits in the same grid cell as the box, over it. Because it is not hit-test
        // visible, clicks go through to the TextBox underneath.
        var field = new Grid { Children = { box, hint } };
        var panel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(field, Dock.Top);
        panel.Children.Add(field);
        panel.Children.Add(list);

        // Width is kept between 320 and 640. A window 1000 wide gives 920, which is capped to 640.
        // A window 300 wide gives 220, which is raised to 320.
        var card = new Border
        {
            Child = panel, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Margin = new Thickness(8), Width = Math.Min(640, Math.Max(320, ActualWidth - 80)),
            ClipToBounds = true,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.25 },
        };
        card.SetResourceReference(Border.BackgroundProperty, "BarBg");
        card.SetResourceReference(Border.BorderBrushProperty, "ChromeEdge");
        // Painel flutuante sobre o topo da janela.
        var popup = new Popup
        {
            Child = card, PlacementTarget = this, Placement = PlacementMode.Relative,
            StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
            HorizontalOffset = (ActualWidth - card.Width) / 2 - 8, VerticalOffset = 70,
        };
        // Kept in _palette so the next TogglePalette call can see the popup is open and close it.
        _palette = popup;

        // Ao fechar, o foco volta à página, se o separador atual não mudou.
        var focusBefore = _current;
        // The list follows the text; the first row is selected, so Enter runs it.
        void Refresh()
        {
            // The whole list is rebuilt on every change. Search returns a lazy sequence, and it is
            // evaluated here.
            list.Items.Clear();
            foreach (var item in Search(box.Text.Trim()))
                list.Items.Add(Row(item));
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            // The hint checks the raw text, but the search uses trimmed text. Typing only spaces
            // therefore hides the hint and still shows the empty-query results.
            hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        box.TextChanged += (_, _) => Refresh();
        // PreviewKeyDown sees the keys before the TextBox handles them. This lets the arrows move
        // the list selection while focus stays in the box.
        box.PreviewKeyDown += (_, ev) =>
        {
            switch (ev.Key)
            {
                case Key.Down:
                    // Selection wraps around. With 5 rows, Down from index 4 gives 0, and Up from
                    // 0 gives (0 - 1 + 5) % 5 = 4.
                    if (list.Items.Count > 0)
                        list.SelectedIndex = (list.SelectedIndex + 1) % list.Items.Count;
                    break;
                case Key.Up:
                    if (list.Items.Count > 0)
                        list.SelectedIndex = (list.SelectedIndex - 1 + list.Items.Count) % list.Items.Count;
                    break;
                case Key.Enter:
                    if (list.SelectedItem is ListBoxItem { Tag: PaletteItem p })
                    {
                        // The popup closes before the item runs, so the Closed handler sees the tab that
                        // was current before the action.
                        popup.IsOpen = false;
                        p.Run();
                    }
                    break;
                case Key.Escape:
                    popup.IsOpen = false;
                    break;
            }
        };
        // A click runs the selected row in the same order as Enter: close first, then run.
        list.MouseLeftButtonUp += (_, _) =>
        {
            if (list.SelectedItem is ListBoxItem { Tag: PaletteItem p })
            {
                popup.IsOpen = false;
                p.Run();
            }
        };
        // Focus goes back to the page only if the current tab did not change. If the item switched
        // to another tab, its focus is left alone.
        popup.Closed += (_, _) => { if (_current == focusBefore) focusBefore?.View?.Focus(); };

        Refresh();
        popup.IsOpen = true;
        // Focusing is deferred to Input priority so the box takes focus after the popup has
        // opened.
        Dispatcher.BeginInvoke(() => box.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Results come in this order: tabs, commands, then bookmarks, history and the search entry.
    /// With empty text, only up to 12 tabs and 30 commands are returned. With text, the caps are 8
    /// tabs, 6 commands, 6 bookmarks and 8 history entries, plus one search entry always placed
    /// last.
    /// </summary>
    IEnumerable<PaletteItem> Search(string text)
    {
        // Each tab is paired with its owning window so running the item can select the tab in that
        // window and activate it.
        static IEnumerable<(MainWindow w, BrowserTab t)> AllTabs() =>
            All.SelectMany(w => w._tabs.Select(t => (w, t)));

        // Separadores: a escrever filtram-se, e escolher um faz-nos saltar
        // para a janela em que está.
        static bool TabMatches(BrowserTab t, string q) =>
            t.TitleText.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            (t.Url ?? "").Contains(q, StringComparison.OrdinalIgnoreCase);

        // With empty text, Contains("") is true, so every tab matches. The title gets a ▮ prefix
        // when Partner returns a tab. A blank title falls back to the display form of the URL.
        IEnumerable<PaletteItem> tabs = AllTabs()
            .Where(x => TabMatches(x.t, text))
            .Select(x => new PaletteItem("◉",
                (x.w.Partner(x.t) != null ? "▮ " : "") + (!string.IsNullOrWhiteSpace(x.t.TitleText)
                ? x.t.TitleText
                : UrlHelper.ToDisplay(x.t.Url)),
                UrlHelper.ToDisplay(x.t.Url),
                () => { x.w.Select(x.t); x.w.Activate(); }))
            .Take(text.Length == 0 ? 12 : 8);

        // Commands are matched on their title only.
        IEnumerable<PaletteItem> commands = PaletteCommands()
            .Where(c => c.Title.Contains(text, StringComparison.OrdinalIgnoreCase))
            .Take(text.Length == 0 ? 30 : 6);

        if (text.Length == 0)
            return tabs.Concat(commands);

        // URLs already open in any tab are left out of the bookmark and history suggestions, so
        // the same site does not appear as both a tab row and a link.
        var openUrls = All.SelectMany(w => w._tabs).Select(t => t.Url).ToHashSet();

        // Saltos rápidos: favoritos e histórico, para abrir um sítio a
        // escrever o nome, sem passar pelo menu ou pelo gestor.
        IEnumerable<PaletteItem> marks = Storage.Bookmarks
            .Where(b => !openUrls.Contains(b.Url))
            .Where(b => b.Title.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                        b.Url.Contains(text, StringComparison.OrdinalIgnoreCase))
            .Take(6)
            .Select(b => new PaletteItem("★", string.IsNullOrWhiteSpace(b.Title) ? UrlHelper.ToDisplay(b.Url) : b.Title,
                                         UrlHelper.ToDisplay(b.Url), () => Go(b.Url)));
        // History also skips every bookmarked URL, including bookmarks that did not match the
        // text, so a site appears at most once among these rows.
        var bookmarked = Storage.Bookmarks.Select(b => b.Url).ToHashSet();
        // History is searched only from 2 characters. DistinctBy keeps the first entry per URL in
        // Storage.History order before the cap of 8 is applied.
        IEnumerable<PaletteItem> hist = text.Length >= 2
            ? Storage.History
                .Where(h => !openUrls.Contains(h.Url) && !bookmarked.Contains(h.Url))
                .Where(h => h.Title.Contains(text, StringComparison.OrdinalIgnoreCase) || h.Url.Contains(text, StringComparison.OrdinalIgnoreCase))
                .DistinctBy(h => h.Url)
                .Take(8)
                .Select(h => new PaletteItem("▸", string.IsNullOrWhiteSpace(h.Title) ? UrlHelper.ToDisplay(h.Url) : h.Title,
                                             UrlHelper.ToDisplay(h.Url), () => Go(h.Url)))
            : [];

        // A null detail means Row draws no second line and no tooltip. On run, UrlHelper.ToUrl
        // turns the text into a URL using the configured search URL.
        var search = new PaletteItem("🔍", L.T("Pesquisar \"{0}\"", text), null,
                                     () => Go(UrlHelper.ToUrl(text, Storage.Settings.SearchUrl)));
        return tabs.Concat(commands).Concat(marks).Concat(hist).Append(search);
    }

    /// <summary>
    /// The PaletteItem is stored in Tag. The Enter and click handlers read it back from there to
    /// run it.
    /// </summary>
    ListBoxItem Row(PaletteItem item)
    {
        var icon = new TextBlock { Text = item.Kind, Width = 26, FontSize = 13,
                                   VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var title = new TextBlock { Text = item.Title, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 13.5 };
        var textColumn = new StackPanel { Children = { title }, Margin = new Thickness(8, 0, 0, 0) };
        if (!string.IsNullOrEmpty(item.Detail))
        {
            var detail = new TextBlock { Text = item.Detail, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11.5 };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            textColumn.Children.Add(detail);
        }
        // The icon is docked left, and the text column fills the remaining width because DockPanel
        // fills its last child by default.
        var row = new DockPanel { Children = { icon, textColumn } };
        DockPanel.SetDock(icon, Dock.Left);
        return new ListBoxItem { Content = row, Tag = item, Padding = new Thickness(10, 5, 12, 5), ToolTip = item.Detail };
    }

    // ---- Downloads ----------------------------------------------------------

    void AddDownload(CoreWebView2DownloadOperation op, string path)
    {
        var item = new DownloadItem(op, path, (Style)FindResource("BarButton"));
        // Each update rechecks whether any download in the list is still in progress. The button
        // icon is replaced only when that overall state flips.
        item.Updated += () =>
        {
            var active = DownloadList.Children.OfType<DownloadItem>().Any(d => d.InProgress);
            if (active != _downloadsActive)
            {
                _downloadsActive = active;
                DownloadsButton.Content = DownloadIcon(active);
            }
        };
        // Inserted at index 0 so the newest download is at the top.
        DownloadList.Children.Insert(0, item);
        ShowPanel(1);
    }

    // ---- Painel lateral -----------------------------------------------------

    /// <summary>Mostra o painel ou esconde se já estava com essa aba.</summary>
    void TogglePanel(int index)
    {
        // Clicking the tab that is already showing hides the panel. Any other case shows the panel
        // on that tab.
        if (SidePanel.Visibility == Visibility.Visible && SidePanel.SelectedIndex == index)
            SidePanel.Visibility = Visibility.Collapsed;
        else
            ShowPanel(index);
    }

    /// <summary>Mostra o painel e seleciona a aba, actualizando o que é
    /// preciso.</summary>
    void ShowPanel(int index)
    {
        SidePanel.Visibility = Visibility.Visible;
        SidePanel.SelectedIndex = index;
        // Selecting the already-selected index raises no SelectionChanged. So these refreshes also
        // cover reopening the panel on the same tab.
        if (index == 2) RefreshHistory();
        else if (index == 4) RefreshBookmarkManager();
    }

    // Ao mudar de aba, carrega o conteúdo das abas que o precisam.
    void SidePanel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the panel, such as lists. Only changes
        // of the panel's own tab are handled.
        if (e.OriginalSource != SidePanel) return;
        if (SidePanel.SelectedIndex == 2) RefreshHistory();
        else if (SidePanel.SelectedIndex == 3) _ = FillExtensionList();
        else if (SidePanel.SelectedIndex == 4) RefreshBookmarkManager();
    }

    void ShowPanel_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the tab index as a string. The same show-or-hide rule as
        // TogglePanel then applies.
        var index = int.Parse((string)((FrameworkElement)sender).Tag!);
        if (SidePanel.Visibility == Visibility.Visible && SidePanel.SelectedIndex == index)
            SidePanel.Visibility = Visibility.Collapsed;
        else
            ShowPanel(index);
    }

    void TogglePanel_Click(object sender, RoutedEventArgs e)
    {
        // Reopens the last selected tab, or tab 0 when nothing was ever selected.
        if (SidePanel.Visibility == Visibility.Visible)
            SidePanel.Visibility = Visibility.Collapsed;
        else
            ShowPanel(SidePanel.SelectedIndex < 0 ? 0 : SidePanel.SelectedIndex);
    }

    // ---- Notas --------------------------------------------------------------

    void NotesBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Changes made before the window is loaded or before the notes are filled in are ignored,
        // so loading the notes does not schedule a save.
        if (!IsLoaded || !_notesLoaded) return;
        // Stopping and restarting the timer on each change pushes the save back until typing
        // pauses for one full interval.
        _notesTimer.Stop();
        _notesTimer.Start();
    }

    // Typing has paused: the notes go to disk.
    void NotesTimer_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped so each pause leads to exactly one save.
        _notesTimer.Stop();
        Storage.SaveNotes(NotesBox.Text);
    }

    // ---- Histórico ----------------------------------------------------------

    void RefreshHistory()
    {
        // The list is rebuilt from nothing on every refresh. Open and closed states come back from
        // _dayOpen and _openGroups.
        HistoryList.Items.Clear();
        var filter = HistoryFilter.Text.Trim();

        // O prefixo `site:` filtra por sítio; o que vem a seguir é o termo.
        string? site = null;
        if (filter.StartsWith("site:", StringComparison.OrdinalIgnoreCase))
        {
            // For "site:wiki cats", site is "wiki" and filter is "cats". A bare "site:" leaves
            // both empty, so the list counts as not searching.
            var rest = filter[5..].Split(' ', 2, StringSplitOptions.TrimEntries);
            site = rest[0];
            filter = rest.Length > 1 ? rest[1] : "";
        }
        // Numa pesquisa, o arquivo entra se estiver marcado, e os resultados
        // ficam limitados a 1000.
        var searching = filter != "" || !string.IsNullOrEmpty(site);
        // The archive is added only while searching and when the archive box is checked.
        IEnumerable<HistoryEntry> source = !searching || !(HistoryArchived.IsChecked ?? false)
            ? Storage.History
            : Storage.History.Concat(Storage.HistoryArchive);
        // The 1000-row cap applies only while searching. Otherwise every matching entry is kept.
        var all = source.Where(h =>
                        (string.IsNullOrEmpty(site) || (UrlHelper.Host(h.Url) ?? "").Contains(site, StringComparison.OrdinalIgnoreCase)) &&
                        (filter == "" || h.Url.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                         h.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)))
                   .Take(searching ? 1000 : int.MaxValue).ToList();

        // A day group takes entries only while they are adjacent, so a new header starts at each
        // change of date. i is advanced by the inner loop, not by the for statement.
        for (var i = 0; i < all.Count;)
        {
            var date = all[i].Visited.Date;
            var dayItems = new List<ListBoxItem>();

            // Numa pesquisa todos os dias ficam abertos; senão vale o que se
            // escolheu, ou, por omissão, hoje e ontem abertos e os outros fechados.
            var open = searching || (_dayOpen.TryGetValue(date, out var o) ? o : date >= DateTime.Today.AddDays(-1));
            var header = new ListBoxItem
            {
                Content = (open ? "▾  " : "▸  ") + DayTitle(date), FontWeight = FontWeights.SemiBold,
                Focusable = false, Cursor = Cursors.Hand,
                Margin = new Thickness(0, HistoryList.Items.Count == 0 ? 2 : 10, 0, 2),
                ContextMenu = new ContextMenu { Items = { MenuItemFor(L.T("Apagar este dia"), () =>
                    DeleteHistory(h => h.Visited.Date == date,
                        L.T("Apagar o histórico deste dia?")))
                }}
            };
            // Toggling a day saves its state in _dayOpen so it survives rebuilds. Grouped rows
            // reopen only if their own group is open, checked through GroupChild.IsGroupOpen.
            header.PreviewMouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                open = !open;
                _dayOpen[date] = open;
                header.Content = (open ? "▾  " : "▸  ") + DayTitle(date);
                foreach (var c in dayItems)
                    c.Visibility = open && (c.Tag is not GroupChild gc || gc.IsGroupOpen()) ? Visibility.Visible : Visibility.Collapsed;
            };
            HistoryList.Items.Add(header);

            while (i < all.Count && all[i].Visited.Date == date)
            {
                var host = UrlHelper.Host(all[i].Url) ?? "";
                // j moves over a run of visits from the same day and the same non-empty host. An
                // empty host always gives a run of length 1.
                int j = i + 1;
                while (j < all.Count && host != "" && all[j].Visited.Date == date &&
                       (UrlHelper.Host(all[j].Url) ?? "") == host) j++;

                // Grouping is skipped while searching, so every result shows as its own row.
                if (j - i >= 3 && !searching)
                {
                    // Três ou mais visitas seguidas ao mesmo sítio ficam num
                    // grupo que se abre e fecha.
                    var first = all[i];
                    // The key joins the day, the host and the time of the run's first visit. It is
                    // the identity under which the group's open state is kept in _openGroups.
                    var key = $"{date:yyyyMMdd}|{host}|{first.Visited:HHmmss}";
                    var gOpen = _openGroups.Contains(key);
                    var children = new List<ListBoxItem>();
                    var arrow = new TextBlock { Text = gOpen ? "▾ " : "▸ ", Opacity = 0.7 };
                    var gHeader = new ListBoxItem
                    {
                        Content = new StackPanel { Orientation = Orientation.Horizontal,
                            Children = { arrow, SiteIcon(first.Url, false),
                                         new TextBlock { Text = $"{first.Visited:HH:mm}  {host} ({j - i})",
                                                         TextTrimming = TextTrimming.CharacterEllipsis } } },
                        ToolTip = host, Cursor = Cursors.Hand,
                        Visibility = open ? Visibility.Visible : Visibility.Collapsed,
                        ContextMenu = new ContextMenu { Items =
                        {
                            MenuItemFor(L.T("Mostrar só este site"), () => HistoryFilter.Text = "site:" + host),
                            new Separator(),
                            MenuItemFor(L.T("Apagar todas deste site"), () => DeleteHistory(h => UrlHelper.Host(h.Url) == host,
                                string.Format(L.T("Apagar todo o histórico de {0}?"), host)))
                        }}
                    };
                    // Toggles only this group's rows and records the state under its key.
                    gHeader.PreviewMouseLeftButtonDown += (_, e) =>
                    {
                        e.Handled = true;
                        gOpen = !gOpen;
                        if (gOpen) _openGroups.Add(key); else _openGroups.Remove(key);
                        arrow.Text = gOpen ? "▾ " : "▸ ";
                        foreach (var c in children)
                            c.Visibility = gOpen ? Visibility.Visible : Visibility.Collapsed;
                    };
                    dayItems.Add(gHeader);
                    HistoryList.Items.Add(gHeader);
                    for (int k = i; k < j; k++)
                    {
                        var row = HistoryRow(all[k], indent: true);
                        // Tag replaces whatever HistoryRow set. The closure reads gOpen live, so
                        // the day header sees the group's current state, and HistoryUrl can still
                        // get the URL.
                        row.Tag = new GroupChild(all[k].Url, () => gOpen);
                        // A grouped row shows only when both its day and its group are open.
                        row.Visibility = open && gOpen ? Visibility.Visible : Visibility.Collapsed;
                        children.Add(row);
                        dayItems.Add(row);
                        HistoryList.Items.Add(row);
                    }
                }
                else for (int k = i; k < j; k++)
                {
                    var row = HistoryRow(all[k], indent: false);
                    row.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                    dayItems.Add(row);
                    HistoryList.Items.Add(row);
                }
                // Moves past the whole run, whether it was grouped or not.
                i = j;
            }
        }

        // Pesquisa no texto das páginas, sem repetir o que já está na lista.
        if (filter.Length >= 3 && string.IsNullOrEmpty(site))
        {
            // Headers carry no URL tag, so HistoryUrl gives null for them and OfType<string> drops
            // them.
            var shown = HistoryList.Items.OfType<ListBoxItem>().Select(HistoryUrl).OfType<string>().ToHashSet();
            // shown.Add returns false for URLs already listed or already taken among the hits, so
            // the hits are unique. 100 are requested and 50 are kept.
            var hits = PageText.Search(filter, 100).Where(h => shown.Add(h.Url)).Take(50).ToList();
            // With no hits, no section heading is added.
            if (hits.Count == 0) return;
            HistoryList.Items.Add(new ListBoxItem
            {
                Content = L.T("No texto das páginas"), FontWeight = FontWeights.SemiBold,
                Focusable = false, Margin = new Thickness(0, HistoryList.Items.Count == 0 ? 2 : 10, 0, 2)
            });
            foreach (var h in hits)
            {
                var li = new ListBoxItem
                {
                    Content = new StackPanel { Children =
                    {
                        new TextBlock { Text = $"{h.Visited:dd/MM HH:mm}  {(string.IsNullOrWhiteSpace(h.Title) ? h.Url : h.Title)}",
                                        TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock { Text = h.Snippet, Opacity = 0.65, FontSize = 11.5,
                                        TextTrimming = TextTrimming.CharacterEllipsis }
                    }},
                    Tag = h.Url, ToolTip = h.Url
                };
                // Tag holds the URL as a plain string, which is the form HistoryUrl reads.
                HookHistoryClicks(li, h.Url);
                HistoryList.Items.Add(li);
            }
        }
    }

    /// <summary>
    /// Plain rows and text hits store the URL as a string. Grouped rows store it inside a
    /// GroupChild. Headers give null.
    /// </summary>
    static string? HistoryUrl(ListBoxItem item) =>
        item.Tag is string u ? u : (item.Tag as GroupChild)?.Url;
}
