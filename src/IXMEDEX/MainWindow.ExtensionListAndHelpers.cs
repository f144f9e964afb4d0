/*
 * Builds the extension manager pane from the normal WebView2 profile's installed extensions. Each
 * row's switches and buttons are wired to small handler objects that hold that row's state. Those
 * handlers change the extension or the hidden-extensions setting, save settings, refresh every
 * window's toolbar and rebuild the list. The same class also holds handler objects for bookmark
 * tree drag-and-drop, folder menus, bookmark context menus and favicons, plus a watch that
 * recreates a frozen tab, drop-zone enums and Win32 monitor structs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace IXMEDEX;

public sealed partial class MainWindow : Window
{
    // Fills the extension manager pane: one row per installed extension, with its switches and buttons.
    async Task FillExtensionList()
    {
        RefreshExtensionBar();
        // Clearing first means each call, including the rebuilds from the toggle and remove
        // handlers, replaces the rows instead of appending to them.
        ExtensionList.Children.Clear();

        CoreWebView2Profile profile = NormalProfile;
        // Without a normal profile, a hint replaces the list and nothing else is built, so the
        // install button keeps its previous visibility.
        if (profile == null)
        {
            ExtensionList.Children.Add(new TextBlock
            {
                Text = L.T("Abra um separador normal para gerir extensões."),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        // The ad-block extension is filtered out by name, so it gets no row and no switches here.
        List<CoreWebView2BrowserExtension> extensions = (await profile.GetBrowserExtensionsAsync())
            .Where(e => e.Name != AdBlockExtension.Name)
            .ToList();

        // The dedicated install button is hidden once any listed extension's name contains that
        // product name, compared case-insensitively.
        BitwardenButton.Visibility = extensions.Any(e => e.Name.Contains("Bitwarden", StringComparison.OrdinalIgnoreCase))
            ? Visibility.Collapsed
            : Visibility.Visible;

        // With no extensions, this note is the whole list: the header row is skipped and the loop
        // adds nothing.
        if (extensions.Count == 0)
            ExtensionList.Children.Add(new TextBlock
            {
                Text = L.T("Nenhuma extensão instalada."),
                Opacity = 0.7,
                Margin = new Thickness(0, 8, 0, 0)
            });

        Style barButton = (Style)FindResource("BarButton");

        if (extensions.Count > 0)
        {
            // The header order matches the rows. "Ativa" is rightmost, above the enable switch,
            // and "Na barra" sits to its left, above the pin slot. The negative bottom margin
            // pulls the headers close to the first row.
            StackPanel headers = new() { Orientation = Orientation.Horizontal };
            headers.HorizontalAlignment = HorizontalAlignment.Right;
            headers.Margin = new Thickness(0, 8, 0, -4);
            headers.Children.Add(MutedLabel(L.T("Na barra")));
            headers.Children.Add(MutedLabel(L.T("Ativa")));
            ExtensionList.Children.Add(headers);
        }

        foreach (CoreWebView2BrowserExtension ext in extensions)
        {
            // Each row gets its own entry, opener and pinner. The opener reaches the window and
            // the extension through the entry.
            ExtensionEntry entry = new() { owner = this, ext = ext };
            ExtensionOpener opener = new() { entry = entry };
            opener.open = new Button { Content = L.T("Abrir"), Style = barButton };

            CheckBox enable = new()
            {
                Style = (Style)FindResource("Switch"),
                IsChecked = ext.IsEnabled,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6, 2, 6, 0),
                ToolTip = ext.IsEnabled ? L.T("Desativar") : L.T("Ativar")
            };

            ImageSource icon = ExtensionFiles.Icon(ext.Id);
            // Without an icon there is no pin switch. This 46-wide empty border takes its place so
            // the enable switch stays aligned with the rows that do have one.
            FrameworkElement pinSlot = new Border { Width = 46 };
            if (icon != null)
            {
                ExtensionPinner pinner = new() { opener = opener, id = ext.Id };
                pinner.pin = new CheckBox
                {
                    Style = (Style)FindResource("Switch"),
                    IsChecked = !S.HiddenExtensions.Contains(pinner.id),
                    IsEnabled = ext.IsEnabled,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(6, 2, 6, 0),
                    ToolTip = L.T("Mostrar na barra")
                };
                pinner.pin.Click += pinner.OnClick;
                pinSlot = pinner.pin;
            }

            Button remove = new() { Content = L.T("Remover"), Style = barButton };
            opener.open.Click += opener.OnClick;
            enable.Click += entry.OnToggle;
            remove.Click += entry.OnRemove;
            // Open is usable only when the extension is enabled and its unpacked files include a
            // popup page.
            opener.open.IsEnabled = ext.IsEnabled && ExtensionFiles.PopupPage(ext.Id) != null;

            FrameworkElement glyph = icon == null
                ? new TextBlock { Text = "🧩", FontSize = 18, Width = 24, TextAlignment = TextAlignment.Center }
                : new Image { Source = icon, Width = 24, Height = 24 };
            glyph.VerticalAlignment = VerticalAlignment.Top;
            glyph.Margin = new Thickness(0, 2, 10, 0);
            // Disabled extensions show their icon or placeholder glyph at half opacity.
            glyph.Opacity = ext.IsEnabled ? 1 : 0.5;

            DockPanel row = new() { Margin = new Thickness(0, 10, 0, 0) };
            // In a DockPanel, the first right-docked child sits at the far right, so the enable
            // switch ends up outside the pin slot. The details panel, added last, fills the
            // remaining width.
            DockPanel.SetDock(enable, Dock.Right);
            DockPanel.SetDock(pinSlot, Dock.Right);
            row.Children.Add(glyph);
            row.Children.Add(enable);
            row.Children.Add(pinSlot);

            StackPanel details = new();
            details.Children.Add(new TextBlock
            {
                Text = ext.Name,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            StackPanel buttons = new() { Orientation = Orientation.Horizontal };
            buttons.Children.Add(opener.open);
            buttons.Children.Add(remove);
            details.Children.Add(buttons);
            row.Children.Add(details);

            ExtensionList.Children.Add(row);
        }
    }

    // One extension's row in the manager: its enable switch and its remove button.
    private sealed class ExtensionEntry
    {
        public MainWindow owner;
        public CoreWebView2BrowserExtension ext;

        internal async void OnToggle(object sender, RoutedEventArgs e)
        {
            // The new state is the inverse of the extension's current state, not the checkbox
            // value.
            await ext.EnableAsync(!ext.IsEnabled);
            // The list is rebuilt so the switches, the icon and Open follow the new state; every
            // window's toolbar shows only enabled extensions.
            await owner.FillExtensionList();
            ForAll(w => _ = w.RefreshExtensionBar());
        }

        internal async void OnRemove(object sender, RoutedEventArgs e)
        {
            // If the user cancels, the handler returns with nothing changed.
            if (!Dialog.Confirm(L.T("Extensões"), L.T("Remover a extensão {0}?", ext.Name), L.T("Remover"))) return;
            // The id is read first; it is also the key of the unpacked folder and of the hidden list.
            string id = ext.Id;
            await ext.RemoveAsync();
            ExtensionFiles.Forget(id);
            // Settings are saved only when the hidden list actually held this id.
            if (Storage.Settings.HiddenExtensions.Remove(id)) Storage.SaveSettings();
            ForAll(w =>
            {
                // Any window whose extension panel shows the removed extension closes that panel
                // before its bar is refreshed.
                if (w._extPanelId == id) w.CloseExtensionPanel();
                _ = w.RefreshExtensionBar();
            });
            await owner.FillExtensionList();
        }
    }

    // The Open button of a row: the extension's popup, under the button.
    private sealed class ExtensionOpener
    {
        public ExtensionEntry entry;
        public Button open;

        /// <summary>
        /// The popup is anchored to this row's Open button.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs e) => entry.owner.ShowExtensionPopup(entry.ext.Id, open);
    }

    // The "Na barra" switch of a row: the extension's toolbar button is shown, or hidden.
    private sealed class ExtensionPinner
    {
        public ExtensionOpener opener;
        public string id;
        public CheckBox pin;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            var hidden = Storage.Settings.HiddenExtensions;
            // Checking removes the id from the hidden list. Unchecking adds it only if it is
            // absent, so repeated clicks create no duplicates.
            if (pin.IsChecked == true) hidden.Remove(id);
            else if (!hidden.Contains(id)) hidden.Add(id);
            // Settings are saved on every click, even when the list did not change.
            Storage.SaveSettings();
            ForAll(w => _ = w.RefreshExtensionBar());
        }
    }

    // Drop handling for one row of the bookmark tree.
    private sealed partial class TreeRowDrop
    {
        internal void OnDragOver(object sender, DragEventArgs e)
        {
            // Only the first row to see the event reacts, so an enclosing row does not overwrite
            // the hint of the row under the pointer.
            if (e.Handled) return;
            e.Handled = true;
            // The previous hint is cleared on every move, so only the current zone's hint remains.
            ClearHint();
            if (!TryGetDragged(e, out _))
            {
                e.Effects = DragDropEffects.None;
                return;
            }
            e.Effects = DragDropEffects.Move;
            TreeDrop zone = Zone(e);
            // An Into drop highlights the whole row. Before or After draws a 2-pixel accent line
            // on the row's top or bottom edge.
            if (zone == TreeDrop.Into)
            {
                row.SetResourceReference(Border.BackgroundProperty, "Hover");
                return;
            }
            row.SetResourceReference(Border.BorderBrushProperty, "Accent");
            row.BorderThickness = zone == TreeDrop.Before ? new Thickness(0, 2, 0, 0) : new Thickness(0, 0, 0, 2);
        }

        internal void OnDragLeave(object sender, DragEventArgs e) => ClearHint();

        internal void OnDrop(object sender, DragEventArgs e)
        {
            ClearHint();
            // The hint is cleared before the checks, so a declined drop still leaves the row
            // unmarked.
            if (e.Handled || !TryGetDragged(e, out object dragged)) return;
            e.Handled = true;
            TreeDrop zone = Zone(e);
            // The move runs later on the dispatcher, after this drop handler has returned.
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Into counts only when the target's Tag is a folder path. Any other target falls
                // through to placement beside it.
                if (zone == TreeDrop.Into && target.Tag is string[] folder)
                {
                    if (dragged is Bookmark bookmark)
                        owner.MoveBookmark(bookmark, folder, null);
                    else if (dragged is string[] movedFolder)
                        owner.MoveFolder(movedFolder, folder);
                    return;
                }

                (string[] parent, Bookmark after) = Slot(target.Tag, zone == TreeDrop.After, dragged);
                if (dragged is Bookmark moved)
                    owner.MoveBookmark(moved, parent, after);
                else if (dragged is string[] placed)
                    owner.PlaceFolder(placed, parent, after);
            }));
        }
    }

    // Whether a bookmark goes along with what is being moved (the bookmark itself, or a folder holding it).
    private sealed class MovingFilter
    {
        public object moving;

        internal bool Moves(Bookmark b)
        {
            // A bookmark moves when it is the moving object itself (compared by reference). When a
            // folder path is moving, it also moves if BookmarkEdits.StartsWith holds for its path
            // and that folder.
            if (b != moving)
                return moving is string[] folder && BookmarkEdits.StartsWith(BookmarkEdits.PathOf(b), folder);
            return true;
        }

        /// <summary>
        /// The inverse of Moves, used to pick out the bookmarks left in place.
        /// </summary>
        internal bool Stays(Bookmark b) => !Moves(b);
    }

    private sealed class FolderFilter
    {
        public string[] folder;

        /// <summary>
        /// True for bookmarks whose path satisfies BookmarkEdits.StartsWith against this folder.
        /// </summary>
        internal bool InFolder(Bookmark b) => BookmarkEdits.StartsWith(BookmarkEdits.PathOf(b), folder);

        internal bool InFolderAgain(Bookmark b) => BookmarkEdits.StartsWith(BookmarkEdits.PathOf(b), folder);
    }

    // Recreates a tab whose navigation got no response within three seconds.
    private sealed class UnresponsiveWatch
    {
        public BrowserTab tab;
        public long before;
        public MainWindow owner;
        public string url;

        internal async Task Run()
        {
            // The watch waits 3000 ms after the navigation began.
            await Task.Delay(3000);
            // The watch gives up if another navigation started meanwhile (the counter changed),
            // the tab was closed, or it has no view.
            if (tab.NavigationStarts != before || !owner._tabs.Contains(tab) || tab.View == null) return;
            // The log entry carries the host, the tab's freeze report and the last resume from
            // sleep, or a note that none happened since the app opened.
            App.LogError(new TimeoutException($"Separador sem resposta; motor recriado: {UrlHelper.Host(url)}. {tab.FreezeReport()}. " +
                $"PC: último acordar da suspensão {(App.LastPowerResume is { } resume ? $"{resume:yyyy-MM-dd HH:mm}" : "não desde que a IXMEDEX abriu")}"));
            tab.Revive(owner.Pages, url);
            // Selecting the tab again when it is current makes the recreated view the one shown.
            if (tab == owner._current) owner.Select(tab);
        }
    }

    // Hovering another folder button while a folder menu is open switches to that folder's menu.
    private sealed class FolderMenuHover
    {
        public FrameworkElement target;
        public MainWindow owner;
        public ContextMenu menu;

        internal void OnClosed(object sender, RoutedEventArgs e)
        {
            // The button's menu highlight is removed when its menu closes.
            target.ClearValue(Control.BackgroundProperty);
            // Focus goes back to the page only if this menu is still the window's folder menu and
            // the last input was not from the keyboard.
            if (owner._folderMenu == menu && InputManager.Current.MostRecentInputDevice is not KeyboardDevice)
                owner._current?.View?.Focus();
        }

        internal void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Closed or replaced menus ignore mouse movement.
            if (owner._folderMenu != menu || !menu.IsOpen) return;
            FrameworkElement button = owner.FolderButtonAt(e);
            if (button == null || button == target) return;
            // The field is cleared before closing, so this menu's OnClosed does not hand focus to
            // the page while the next menu opens.
            owner._folderMenu = null;
            menu.IsOpen = false;
            // The overflow button shows the overflow list; every other folder button carries its
            // BookmarkFolder in Tag.
            if (button == owner.BookmarksMore)
            {
                owner.ShowMenu(owner.BookmarksMore, owner._bookmarkOverflow, null);
                return;
            }
            owner.ShowMenu(button, ((BookmarkFolder)button.Tag).Items, null);
        }
    }

    // A favicon image with a globe glyph standing in until the icon is known.
    private sealed class FaviconView
    {
        public Image img;
        public TextBlock globe;
        public string host;

        internal void Show(ImageSource src)
        {
            img.Source = src;
            // Hidden, rather than Collapsed, keeps the globe's space, so the layout does not shift
            // when the icon arrives.
            globe.Visibility = src == null ? Visibility.Visible : Visibility.Hidden;
        }

        internal DispatcherOperation OnFetched(Task<ImageSource> t) =>
            img.Dispatcher.BeginInvoke(new Action(() => Show(t.Result)));

        internal void OnAdded(string h, ImageSource src)
        {
            // Icons for other hosts are ignored.
            if (h == host)
                img.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // An icon already shown is not replaced by a later one.
                    if (img.Source == null) Show(src);
                }));
        }

        internal void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching on unload stops the static event from reaching images that are no longer
            // shown.
            Favicons.Added -= OnAdded;
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription when Loaded fires more than once.
            Favicons.Added -= OnAdded;
            Favicons.Added += OnAdded;
        }
    }

    // The context menu of a bookmark.
    private sealed class BookmarkMenu
    {
        public MainWindow owner;
        public ContextMenu menu;
        public Bookmark bm;

        internal void AddItem(string header, Action act)
        {
            MenuItem item = new() { Header = header };
            // A mouse press on the item runs the action right away: it records the open folder's
            // key, closes the menus, acts, then clears the key. Marking the press handled stops
            // the mouse from also producing a Click, so Click is left for other activation such as
            // the keyboard.
            item.PreviewMouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                owner._menuFolderKey = owner.OpenFolderKey();
                menu.IsOpen = false;
                owner.CloseBookmarkMenus();
                act();
                owner._menuFolderKey = null;
            };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }

        internal void Open() => owner.AddTab(bm.Url, select: false);

        internal void Delete()
        {
            // The key recorded before the menus closed is preferred, since after closing,
            // OpenFolderKey no longer finds that folder.
            string key = owner._menuFolderKey ?? owner.OpenFolderKey();
            Storage.Bookmarks.Remove(bm);
            Storage.SaveBookmarks();
            RefreshBookmarks();
            owner.UpdateBar();
            // The folder menu the user deleted from is opened again with the updated bookmarks.
            owner.ReopenFolderMenu(key);
        }
    }

    /// <summary>
    /// Drop zones relative to an item on the bookmarks bar.
    /// </summary>
    private enum BarDrop
    {
        Before = 0,
        After = 1,
        Into = 2,
    }

    /// <summary>
    /// Field order and types follow the Win32 MONITORINFO layout, so they must not be reordered;
    /// cbSize holds the structure's size.
    /// </summary>
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Edges in the Win32 RECT layout, in the same order as the native structure.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Drop zones relative to a bookmark tree row, as returned by TreeRowDrop's Zone.
    /// </summary>
    private enum TreeDrop
    {
        Before = 0,
        After = 1,
        Into = 2,
    }
}
