using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IXMEDEX.Core;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Path = System.Windows.Shapes.Path;

namespace IXMEDEX
{
    // The browser window: each tab is its own WebView2 web view.
    public sealed partial class MainWindow
    {
        // A site's own icon — the little globe while it loads or when it has none.
        private static FrameworkElement SiteIcon(string url, bool download = true)
        {
            var globe = new TextBlock { Text = "\uE774", FontFamily = new("Segoe MDL2 Assets"), FontSize = 13, Opacity = 0.55,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            globe.SetResourceReference(TextBlock.ForegroundProperty, "Fg");
            var img = new Image { Width = 16, Height = 16 };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            var box = new Grid
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Children = { globe, img },
            };
            void ApplyIcon(ImageSource? icon)
            {
                // A null icon leaves the globe showing.
                if (icon is null) return;
                img.Source = icon;
                globe.Visibility = Visibility.Collapsed;
            }
            var task = Favicons.GetAsync(url, download);
            // An icon that is already at hand is applied at once. Otherwise the continuation
            // returns to the UI thread. A faulted or cancelled lookup never runs it, so the globe
            // stays.
            if (task.IsCompletedSuccessfully) { ApplyIcon(task.Result); }
            else task.ContinueWith(
                t => img.Dispatcher.InvokeAsync(() => { try { ApplyIcon(t.Result); } catch (Exception ex) { App.LogError(ex); } }),
                TaskContinuationOptions.OnlyOnRanToCompletion);
            // The host is lowercased so that watch and unwatch use the same key.
            var host = UrlHelper.Host(url)?.ToLowerInvariant();
            if (host is not null)
            {
                // Watching follows the icon's time in the visual tree: it stops when the icon is
                // unloaded and starts again when it is loaded.
                var view = new FaviconView { img = img, globe = globe, host = host };
                box.Unloaded += view.OnUnloaded;
                box.Loaded += view.OnLoaded;
            }
            return box;
        }

        private static Geometry FrozenGeometry(string d)
        {
            var g = Geometry.Parse(d);
            g.Freeze();
            return g;
        }

        private static SolidColorBrush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        // Folder icons are IXMEDEX's: fixed colours, never the foreground one.
        // Mono styles stroke the folder geometry in the current foreground colour instead.
        private static FrameworkElement FolderIcon()
        {
            var folder = new Canvas
            {
                Width = 16, Height = 16, Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (Storage.Settings.MonoFolders)
            {
                var back = new Path { Data = FolderBack, StrokeThickness = 0.9, StrokeLineJoin = PenLineJoin.Round };
                back.SetResourceReference(Shape.StrokeProperty, "Fg");
                var front = new Path { Data = FolderLine, StrokeThickness = 0.9 };
                front.SetResourceReference(Shape.StrokeProperty, "Fg");
                folder.Children.Add(back);
                folder.Children.Add(front);
            }
            else
            {
                folder.Children.Add(new Path { Data = FolderBack, Fill = FolderDark });
                folder.Children.Add(new Path { Data = FolderFront, Fill = FolderLight });
            }
            return folder;
        }

        internal void BookmarksBar_Click(object sender, RoutedEventArgs e) => ToggleBookmarksBar();

        // The bar's toggle — shows or hides the bar at once, and syncs the
        // switch in Settings; no relaunch.
        private void ToggleBookmarksBar()
        {
            S.ShowBookmarksBar = !S.ShowBookmarksBar;
            Storage.SaveSettings();
            RefreshBookmarks();
            ForAll(w => w.UpdateSettingsPage());
        }

        // Colours or monochrome folders — one setting, shared by the bookmarks
        // bar and the Favorites side panel. No relaunch.
        internal void FolderStyle_Click(object sender, RoutedEventArgs e)
        {
            // Only the Tag "mono" selects monochrome; any other Tag, or none, means colours.
            var mono = (string?)((FrameworkElement)sender).Tag == "mono";
            // Choosing the style already in use saves and redraws nothing.
            if (S.MonoFolders == mono) return;
            S.MonoFolders = mono;
            Storage.SaveSettings();
            UpdateFolderMenu();
            RefreshBookmarks();
            // The side panel is rebuilt only while it is open on that page.
            if (SidePanel.Visibility == Visibility.Visible && SidePanel.SelectedIndex == 4)
                RefreshBookmarkManager();
        }

        private void UpdateFolderMenu()
        {
            SettingsPage.FoldersColor.IsChecked = !S.MonoFolders;
            SettingsPage.FoldersMono.IsChecked = S.MonoFolders;
        }

        private static FrameworkElement NoMargin(FrameworkElement e)
        {
            e.Margin = new Thickness(0);
            return e;
        }

        // A name cut to 60 characters; a blank one gets a placeholder.
        private static string Short(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return L.T("(sem nome)");
            // Longer names keep their first 60 characters plus an ellipsis; a 75-character name
            // becomes 61 characters.
            return text.Length <= 60 ? text : text.Substring(0, 60) + "…";
        }

        // A bookmark, right-clicked.
        private ContextMenu BookmarkContextMenu(Bookmark bm)
        {
            var m = new BookmarkMenu { owner = this, menu = new ContextMenu(), bm = bm };
            m.AddItem(L.T("Abrir em novo separador"), m.Open);
            m.AddItem(L.T("Remover"), m.Delete);
            return m.menu;
        }

        // Every window's bar, after the bookmarks or their look changed.
        private static void RefreshBookmarks() => ForAll(w => w.RefreshBookmarksBar());

        // The bar: the top-level bookmarks and folders as buttons, in their stored order;
        // those that do not fit go to the "»" menu.
        private void RefreshBookmarksBar()
        {
            CloseBookmarkMenus();
            BookmarksBar.Children.Clear();
            _bookmarkOverflow.Clear();
            var style = (Style)FindResource("NavButton");
            var shown = new List<(Button button, object item)>();
            foreach (var item in BookmarkTree().Items)
            {
                var button = new Button { Style = style, Padding = new Thickness(8, 3, 8, 3) };
                if (item is Bookmark bm)
                {
                    button.Content = Row(SiteIcon(bm.Url), bm.Title);
                    button.ToolTip = bm.Url;
                    button.ContextMenu = BookmarkContextMenu(bm);
                    button.Click += (_, _) => Go(bm.Url);
                }
                else
                {
                    var folder = (BookmarkFolder)item;
                    button.Content = Row(FolderIcon(), folder.Name);
                    // The folder in the tag is what marks a folder button (FolderButtonAt).
                    button.Tag = folder;
                    button.ContextMenu = new ContextMenu();
                    AddMenuItem(button.ContextMenu, L.T("Remover pasta"), () => RemoveFolderPath([folder.Name]));
                    button.Click += (_, _) => ShowMenu(button, folder.Items, null);
                }
                BookmarksBar.Children.Add(button);
                button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                shown.Add((button, item));
            }
            // The room is the bar's width with "»" hidden. When the buttons need more, "»" takes its
            // share, and the buttons from the first one that no longer fits go to its menu. Before
            // the bar is laid out (width 0) all stay; its first SizeChanged splits them.
            double full = BookmarksBar.ActualWidth + BookmarksMore.ActualWidth, used = 0;
            BookmarksMore.Visibility = Visibility.Visible;
            BookmarksMore.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (full > 0 && shown.Sum(s => s.button.DesiredSize.Width) > full)
                foreach (var (button, item) in shown)
                    if (_bookmarkOverflow.Count > 0 || (used += button.DesiredSize.Width) > full - BookmarksMore.DesiredSize.Width)
                    {
                        BookmarksBar.Children.Remove(button);
                        _bookmarkOverflow.Add(item);
                    }
            UpdateBookmarksBarVisibility();
        }

        // The bar shows when the setting is on, except in full screen; "»" only with buttons in its menu.
        private void UpdateBookmarksBarVisibility()
        {
            bool show = S.ShowBookmarksBar && !_fullScreen;
            BookmarksBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            BookmarksMore.Visibility = show && _bookmarkOverflow.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Only a new width changes what fits.
        private void BookmarksBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged) RefreshBookmarksBar();
        }

        // A folder of the bar, or the "»" overflow, opens as a menu under its button, with its
        // subfolders as submenus; reopen names the submenus to open again (see OpenFolderKey).
        private void ShowMenu(FrameworkElement target, List<object> items, string? reopen)
        {
            CloseBookmarkMenus();
            var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            FillFolderMenu(menu, items);
            // The button stays lit while its menu is open; FolderMenuHover clears it on close.
            target.SetResourceReference(Control.BackgroundProperty, "Hover");
            _folderMenu = menu;
            _folderMenuTarget = target;
            var hover = new FolderMenuHover { target = target, owner = this, menu = menu };
            menu.Closed += hover.OnClosed;
            menu.MouseMove += hover.OnMouseMove;
            menu.IsOpen = true;
            // A submenu asked to open before it is loaded opens once it is, so the path opens
            // level by level; a folder that is gone ends it.
            ItemsControl level = menu;
            foreach (var name in reopen?.Split('/') ?? [])
            {
                if (level.Items.OfType<MenuItem>().FirstOrDefault(m => m.Tag is BookmarkFolder f && f.Name == name) is not { } sub) break;
                sub.IsSubmenuOpen = true;
                level = sub;
            }
        }

        // A folder's items: a bookmark opens in this tab, a folder is a submenu.
        private void FillFolderMenu(ItemsControl menu, List<object> items)
        {
            foreach (var item in items)
            {
                if (item is BookmarkFolder folder)
                {
                    var sub = new MenuItem { Header = Short(folder.Name), Icon = NoMargin(FolderIcon()), Tag = folder };
                    FillFolderMenu(sub, folder.Items);
                    menu.Items.Add(sub);
                    continue;
                }
                var bm = (Bookmark)item;
                var open = new MenuItem { Header = Short(bm.Title), Icon = NoMargin(SiteIcon(bm.Url)), ToolTip = bm.Url };
                open.Click += (_, _) => Go(bm.Url);
                // Inside a menu a right click runs the item, so the bookmark's own menu is opened
                // here instead, over the folder menu, which stays open.
                open.PreviewMouseRightButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    var context = BookmarkContextMenu(bm);
                    context.PlacementTarget = open;
                    context.IsOpen = true;
                };
                menu.Items.Add(open);
            }
        }

        // The folder button (or "»") under the mouse, so hovering it switches the open menu.
        private FrameworkElement? FolderButtonAt(System.Windows.Input.MouseEventArgs e)
        {
            foreach (var button in BookmarksBar.Children.OfType<FrameworkElement>().Append(BookmarksMore))
            {
                if (!button.IsVisible || (button.Tag is not BookmarkFolder && button != BookmarksMore)) continue;
                var p = e.GetPosition(button);
                if (p.X >= 0 && p.Y >= 0 && p.X < button.ActualWidth && p.Y < button.ActualHeight) return button;
            }
            return null;
        }

        // Names the open folder menu so it can be found again once the bar is rebuilt: the
        // folder's name ("»" for the overflow), then those of its open submenus, joined by "/".
        private string? OpenFolderKey()
        {
            if (_folderMenu is not { IsOpen: true } menu || _folderMenuTarget is not { } target) return null;
            var key = target == BookmarksMore ? "»" : ((BookmarkFolder)target.Tag).Name;
            for (ItemsControl level = menu; level.Items.OfType<MenuItem>().FirstOrDefault(m => m.IsSubmenuOpen) is { } sub; level = sub)
                key += "/" + ((BookmarkFolder)sub.Tag).Name;
            return key;
        }

        // The open-menu field is cleared before closing, so FolderMenuHover.OnClosed leaves the focus alone.
        private void CloseBookmarkMenus()
        {
            if (_folderMenu is { } menu)
            {
                _folderMenu = null;
                menu.IsOpen = false;
            }
            _folderMenuTarget = null;
        }

        // Opens again, on the rebuilt bar, the menu OpenFolderKey named. It waits for the layout,
        // so the new button has its place; a folder that is gone opens nothing.
        private void ReopenFolderMenu(string? key)
        {
            if (key == null) return;
            var path = key.Split('/');
            var rest = path.Length > 1 ? string.Join("/", path[1..]) : null;
            Dispatcher.BeginInvoke(() =>
            {
                if (path[0] == "»")
                {
                    if (_bookmarkOverflow.Count > 0) ShowMenu(BookmarksMore, _bookmarkOverflow, rest);
                }
                else if (BookmarksBar.Children.OfType<Button>().FirstOrDefault(b => b.Tag is BookmarkFolder f && f.Name == path[0]) is { } button)
                    ShowMenu(button, ((BookmarkFolder)button.Tag).Items, rest);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // A bookmark folder is removable as a whole — and says how many bookmarks
        // are in it before it goes.
        private void RemoveFolder(BookmarkFolder folder)
        {
            var all = new List<Bookmark>();
            void Collect(BookmarkFolder f)
            {
                // Every item is either a bookmark or a folder, and the cast assumes it. The count
                // includes bookmarks in nested folders.
                foreach (var child in f.Items)
                    if (child is Bookmark bm) all.Add(bm); else Collect((BookmarkFolder)child);
            }
            Collect(folder);
            if (!Dialog.Confirm(L.T("Favoritos"), L.T("Remover a pasta {0} e os {1} favoritos lá dentro?", folder.Name, all.Count), L.T("Remover")))
                return;
            foreach (var bm in all) Storage.Bookmarks.Remove(bm);
            Storage.SaveBookmarks();
            RefreshBookmarks();
            UpdateBar();
        }

        // The size of the profile's cache folders, as WebView2 keeps them.
        private static long CacheSize()
        {
            long total = 0;
            var root = System.IO.Path.Combine(Storage.Root, "EBWebView", Profiles.EngineFolder(Profiles.Current));
            foreach (var name in CacheFolders)
            {
                var dir = System.IO.Path.Combine(root, name);
                if (!Directory.Exists(dir)) continue;
                try
                {
                    foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
                        total += f.Length;
                }
                catch { }
            }
            return total;
        }

        /// <summary>
        /// One MB here is 1,048,576 bytes, with no decimals; 5,242,880 bytes shows as "5 MB".
        /// </summary>
        private static string Mb(long bytes) => $"{bytes / 1_048_576.0:0} MB";

        // Once a day, checked in the background a minute into the session:
        // past the size limit, the cache goes.
        private async Task TrimCacheLater()
        {
            await Task.Delay(TimeSpan.FromMinutes(1));
            var marker = System.IO.Path.Combine(Storage.Dir, ".cache-verificada");
            // The check runs at most once per marker age of one day, measured against local time.
            if (File.Exists(marker) && File.GetLastWriteTime(marker) > DateTime.Now.AddDays(-1)) return;
            // The marker is touched before measuring, so a small cache or a failed clear still
            // waits a day before the next try.
            try { File.WriteAllText(marker, ""); } catch { }
            // Without a normal profile nothing is cleared, even when the cache is over the limit.
            if (await Task.Run(CacheSize) < CacheLimit || NormalProfile is not { } profile) return;
            try { await profile.ClearBrowsingDataAsync(CacheKinds); }
            catch (Exception ex) { App.LogError(ex); }
        }

        // Clears the normal profile's cache and says how much was freed; a short
        // wait lets the engine settle before measuring again.
        internal async void ClearCache_Click(object sender, RoutedEventArgs e)
        {
            if (NormalProfile is not { } profile) { ShowToast(L.T("Abra um separador normal primeiro.")); return; }
            if (!Dialog.Confirm(L.T("Cache"), L.T("Limpar a cache? As páginas voltam a ser descarregadas da próxima vez que as abrir."), L.T("Limpar"))) return;
            SettingsPage.ClearCacheButton.IsEnabled = false;
            try
            {
                var before = await Task.Run(CacheSize);
                await profile.ClearBrowsingDataAsync(CacheKinds);
                await Task.Delay(500);   // let the engine settle before measuring
                // The cache can grow between the two measurements, so the freed amount is clamped
                // at 0.
                var freed = Math.Max(0, before - await Task.Run(CacheSize));
                ShowToast(L.T("Cache limpa: {0} libertados.", Mb(freed)));
            }
            catch (Exception ex) { App.LogError(ex); ShowToast(L.T("Não foi possível limpar a cache: {0}", ex.Message)); }
            finally { SettingsPage.ClearCacheButton.IsEnabled = true; }
        }

        // Only the saved passwords.
        internal async void ClearPasswords_Click(object sender, RoutedEventArgs e)
        {
            if (NormalProfile is not { } profile) { ShowToast(L.T("Abra um separador normal primeiro.")); return; }
            if (!Dialog.Confirm(L.T("Palavras-passe"), L.T("Apagar todas as palavras-passe guardadas na IXMEDEX?"), L.T("Apagar"))) return;
            await profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.PasswordAutosave);
            ShowToast(L.T("Palavras-passe apagadas."));
        }

        // One site's cookies and data — Storage.clearDataForOrigin clears the
        // whole origin.
        private static async Task ClearSiteData(CoreWebView2 core, Uri site)
        {
            var origin = site.Scheme + "://" + site.Host + (site.IsDefaultPort ? "" : $":{site.Port}");
            try
            {
                // Cookies for the origin are deleted one by one before the DevTools call clears
                // its other storage. Any failure is only logged.
                foreach (var c in await core.CookieManager.GetCookiesAsync(origin))
                    core.CookieManager.DeleteCookie(c);
                await core.CallDevToolsProtocolMethodAsync("Storage.clearDataForOrigin",
                    System.Text.Json.JsonSerializer.Serialize(new { origin, storageTypes = "all" }));
            }
            catch (Exception ex) { App.LogError(ex); }
        }

        // Every site's cookies and data at once (Settings → Privacy) — signs out
        // of every account, but passwords, history and bookmarks stay.
        internal async void ClearAllSiteData_Click(object sender, RoutedEventArgs e)
        {
            if (NormalProfile is not { } profile) { ShowToast(L.T("Abra um separador normal primeiro.")); return; }
            if (!Dialog.Confirm(L.T("Cookies e dados dos sites"), L.T("Apagar os cookies e os dados de todos os sites? Vai sair de todas as contas (Gmail, Facebook…). As palavras-passe guardadas, o histórico e os favoritos ficam."), L.T("Apagar"))) return;
            try
            {
                await profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllSite);
                ShowToast(L.T("Cookies e dados dos sites apagados."));
            }
            catch (Exception ex) { App.LogError(ex); ShowToast(L.T("Não foi possível apagar: {0}", ex.Message)); }
        }

        // Offer-to-save, applied to every open tab.
        internal void OfferPasswords_Click(object sender, RoutedEventArgs e)
        {
            S.OfferPasswords = SettingsPage.OfferPasswordsBox.IsChecked == true;
            Storage.SaveSettings();
            foreach (var tab in All.SelectMany(w => w._tabs)) tab.ApplyPasswordSetting();
        }

        // The download settings — the chosen folder, or the Windows one when
        // none is set.
        private void UpdateDownloadSettings()
        {
            // A folder is shown only when it is set and still exists; otherwise the Windows
            // default is named.
            SettingsPage.DownloadFolderText.Text = S.DownloadFolder is { Length: > 0 } folder && Directory.Exists(folder)
                ? folder
                : L.T("Transferências do Windows");
            SettingsPage.AskWhereToSaveBox.IsChecked = S.AskWhereToSave;
            SettingsPage.RecordShowClicksBox.IsChecked = S.RecordShowClicks;
            // The reset button depends only on whether a folder is set, not on whether it exists.
            SettingsPage.ResetDownloadFolderButton.Visibility =
                string.IsNullOrEmpty(S.DownloadFolder) ? Visibility.Collapsed : Visibility.Visible;
        }

        internal void ChooseDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = L.T("Pasta das transferências") };
            if (dialog.ShowDialog(this) != true) return;
            S.DownloadFolder = dialog.FolderName;
            Storage.SaveSettings();
            UpdateDownloadSettings();
        }

        internal void ResetDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            S.DownloadFolder = "";
            Storage.SaveSettings();
            UpdateDownloadSettings();
        }

        internal void RecordShowClicks_Click(object sender, RoutedEventArgs e)
        {
            S.RecordShowClicks = SettingsPage.RecordShowClicksBox.IsChecked == true;
            Storage.SaveSettings();
        }

        internal void AskWhereToSave_Click(object sender, RoutedEventArgs e)
        {
            S.AskWhereToSave = SettingsPage.AskWhereToSaveBox.IsChecked == true;
            Storage.SaveSettings();
        }

        // Open the tab's DevTools and dock them into the pane, or close them
        // when they are open.
        private void ToggleDevTools()
        {
            if (_current is not { Core: { } core } tab) return;
            // A docked window that is still alive is closed instead. Its stale entry is dropped
            // later by the watch timer.
            if (_devTools.TryGetValue(tab, out var open) && IsWindow(open))
            {
                PostMessage(open, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            // The windows that already exist are snapshotted first, so only a window that appears
            // after the open call is taken as this tab's.
            var before = DevToolsWindows(core.BrowserProcessId);
            core.OpenDevToolsWindow();
            int tries = 0;
            var find = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            find.Tick += (_, _) =>
            {
                var h = DevToolsWindows(core.BrowserProcessId).Except(before).FirstOrDefault();
                // The timer polls every 50 ms for up to 60 ticks, about 3 seconds. If no new
                // window turns up, it stops without docking.
                if (h == IntPtr.Zero && ++tries < 60) return;
                find.Stop();
                if (h != IntPtr.Zero) DockDevTools(tab, h);
            };
            find.Start();
        }

        // DevTools windows of this process now: titled "DevTools …".
        private static List<IntPtr> DevToolsWindows(uint pid)
        {
            var found = new List<IntPtr>();
            Native.EnumWindows((h, _) =>
            {
                Native.GetWindowThreadProcessId(h, out var p);
                if (p != pid) return true;
                var text = new StringBuilder(64);
                GetWindowText(h, text, text.Capacity);
                // Windows are matched only by this process id and a title starting with
                // "DevTools".
                if (text.ToString().StartsWith("DevTools")) found.Add(h);
                return true;
            }, IntPtr.Zero);
            return found;
        }

        // Strip the caption and frame, make our window its owner: from then on
        // it lives inside the pane, which places it after each layout.
        private void DockDevTools(BrowserTab tab, IntPtr h)
        {
            _devTools[tab] = h;
            var style = GetWindowLongPtr(h, GWL_STYLE);
            SetWindowLongPtr(h, GWL_STYLE, (IntPtr)((long)style & ~(WS_CAPTION | WS_THICKFRAME | WS_SYSMENU | WS_MINIMIZEBOX | WS_MAXIMIZEBOX)));
            // The window is given an owner rather than a parent, so it stays above our window and
            // follows it when minimized, while staying a top-level window.
            SetWindowLongPtr(h, GWLP_HWNDPARENT, new System.Windows.Interop.WindowInteropHelper(this).Handle);
            ShowDevTools();
            // The watch is started only once; later docks reuse the same timer and handlers.
            _devToolsWatch ??= StartDevToolsWatch();
        }

        // The pane shows the active tab's window and hides the rest; the pane
        // is up while that tab's DevTools are open, and gone otherwise.
        private void ShowDevTools()
        {
            // Every other tab's DevTools window is hidden, so at most the active tab's can show.
            foreach (var (tab, h) in _devTools)
                if (tab != _current) Native.ShowWindow(h, SW_HIDE);
            var want = _current is not null && _devTools.TryGetValue(_current, out var h2) && IsWindow(h2);
            var vis = want ? Visibility.Visible : Visibility.Collapsed;
            // The column is resized and the layout forced only when visibility actually changes.
            // This lets PlaceDevTools read the host's new size right away.
            if (DevToolsPane.Visibility != vis)
            {
                DevToolsPane.Visibility = DevToolsSplitter.Visibility = vis;
                // The stored width is never used below 320.
                DevToolsColumn.Width = want ? new GridLength(Math.Max(320, S.DevToolsWidth)) : new GridLength(0);
                UpdateLayout();
            }
            PlaceDevTools();
        }

        // The active tab's DevTools pixel by pixel over the pane, or off it.
        private void PlaceDevTools()
        {
            if (_current is null || !_devTools.TryGetValue(_current, out var h) || !IsWindow(h)) return;
            // A minimized window, or a hidden or zero-width pane, hides the DevTools instead of
            // placing them over nothing.
            if (WindowState == WindowState.Minimized || DevToolsHost.ActualWidth < 1 || !DevToolsHost.IsVisible)
            { Native.ShowWindow(h, SW_HIDE); return; }
            // The window is moved up by its own title row's height and clipped
            // to the pane, so only the inspector's content shows.
            var dpi = VisualTreeHelper.GetDpi(this);
            var at = DevToolsHost.PointToScreen(new Point(0, 0));
            // Pane size goes from DIPs to device pixels; a 400-wide pane at 150% becomes 600.
            // Rounding up keeps a partial pixel row from leaving a gap.
            int w = (int)Math.Ceiling(DevToolsHost.ActualWidth * dpi.DpiScaleX), ht = (int)Math.Ceiling(DevToolsHost.ActualHeight * dpi.DpiScaleY);
            _devToolsCaption.TryGetValue(h, out var caption);
            // The window is raised by its own caption height and made that much taller, so its
            // content starts at the pane's top edge. On the first pass no caption is stored yet,
            // so the offset is 0.
            SetWindowPos(h, IntPtr.Zero, (int)at.X, (int)at.Y - caption, w, ht + caption,
                SWP_NOACTIVATE | SWP_NOZORDER | SWP_FRAMECHANGED);
            Native.ShowWindow(h, SW_SHOWNOACTIVATE);
            // On the first placement the content top is measured, stored and the window placed
            // again. The recursion ends because the key is now present. If nothing is found, or
            // the top is 0, nothing is stored and the measurement is tried again next time.
            if (!_devToolsCaption.ContainsKey(h))
                if (ContentTop(h) is { } top and > 0) { _devToolsCaption[h] = top; PlaceDevTools(); return; }
            // The region is in window coordinates and starts below the caption row, so only the
            // inspector shows. For example, with a caption of 30 and a pane of 800×600 px, the
            // window is 800×630 at y−30 and the region runs from (0,30) to (800,630).
            SetWindowRgn(h, CreateRectRgn(0, caption, w, ht + caption), true);
        }

        // The top edge of the page content inside the DevTools window.
        private static int? ContentTop(IntPtr h)
        {
            if (!Native.GetWindowRect(h, out var outer)) return null;
            int? top = null;
            Native.EnumChildWindows(h, (c, _) =>
            {
                var cls = new StringBuilder(64);
                GetClassName(c, cls, cls.Capacity);
                if (cls.ToString().StartsWith("Chrome_RenderWidgetHostHWND") && Native.GetWindowRect(c, out var r) && r.Bottom > r.Top)
                    top = Math.Min(top ?? int.MaxValue, r.Top - outer.Top);
                return true;
            }, IntPtr.Zero);
            return top;
        }

        // Move with the window, follow the tabs, forget the closed ones and
        // collapse the pane once empty.
        private System.Windows.Threading.DispatcherTimer StartDevToolsWatch()
        {
            LocationChanged += (_, _) => PlaceDevTools();
            StateChanged += (_, _) => PlaceDevTools();
            DevToolsHost.SizeChanged += (_, _) => PlaceDevTools();
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            timer.Tick += (_, _) =>
            {
                // The entries are copied first because removing from the dictionary while
                // iterating it would throw. Entries are dropped when the window is gone or the tab
                // is closed.
                foreach (var (tab, h) in _devTools.ToList())
                    if (!IsWindow(h) || !_tabs.Contains(tab)) _devTools.Remove(tab);
                ShowDevTools();
            };
            timer.Start();
            return timer;
        }

        private void DevToolsClose_Click(object sender, RoutedEventArgs e) => ToggleDevTools();
        private void DevToolsSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            S.DevToolsWidth = DevToolsColumn.ActualWidth;
            Storage.SaveSettings(); PlaceDevTools();
        }

        // An extension's action button: opens its side panel, or closes it again.
        private void ToggleExtensionPanel(string id, string name)
        {
            // Pressing the open panel's button closes it. Opening another extension first closes
            // the current one and disposes every per-tab panel.
            if (_extPanelId == id) { CloseExtensionPanel(); return; }
            CloseExtensionPanel();
            _extPanelId = id; _extPanelName = name;
            ExtensionPanelTitle.Text = name;
            ShowExtensionPanelColumn(true);
            ShowExtensionPanelFor(_current);
        }

        private void ExtensionPanelClose_Click(object sender, RoutedEventArgs e) => CloseExtensionPanel();

        private void CloseExtensionPanel()
        {
            _extPanelId = null;
            foreach (var panel in _extPanels.Values) { ExtensionPanelHost.Children.Remove(panel); panel.Dispose(); }
            _extPanels.Clear();
            ShowExtensionPanelColumn(false);
        }

        private void ShowExtensionPanelColumn(bool on)
        {
            ExtensionPanelColumn.Width = on ? new GridLength(Math.Max(300, S.ExtensionPanelWidth)) : new GridLength(0);
            ExtensionPanelPane.Visibility = ExtensionPanelSplitter.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ExtensionPanelSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            S.ExtensionPanelWidth = ExtensionPanelColumn.ActualWidth;
            Storage.SaveSettings();
        }

        // The extension's side panel of the active tab's page: one WebView2 per
        // tab, so a changed tab shows the panel of the page now behind it.
        private async Task ShowExtensionPanelFor(BrowserTab? tab)
        {
            // Panels of tabs closed since they were opened are released.
            foreach (var gone in _extPanels.Keys.Where(t => !_tabs.Contains(t)).ToList()) { ExtensionPanelHost.Children.Remove(_extPanels[gone]); _extPanels[gone].Dispose(); _extPanels.Remove(gone); }
            foreach (var shown in _extPanels.Values) shown.Visibility = Visibility.Collapsed;
            if (_extPanelId is not { } id) return;
            // Private tabs, the settings tab and tabs without a core get a note instead of a
            // panel.
            bool usable = tab is not null && !tab.Private && !tab.IsSettings && tab.Core is not null;
            ExtensionPanelNote.Text = tab is not null && tab.Private ? L.T("{0} não funciona em separadores privados.", _extPanelName)
                : !usable ? L.T("Abra uma página para usar {0}.", _extPanelName) : "";
            ExtensionPanelNote.Visibility = usable ? Visibility.Collapsed : Visibility.Visible;
            if (!usable) return;
            if (_extPanels.TryGetValue(tab!, out var panel)) { panel.Visibility = Visibility.Visible; return; }
            panel = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };
            // The panel is registered before any await, so a second call for the same tab reuses
            // it rather than creating another.
            _extPanels[tab!] = panel;
            ExtensionPanelHost.Children.Add(panel);
            try
            {
                var env = await BrowserTab.SharedEnvironment;
                await panel.EnsureCoreWebView2Async(env, BrowserTab.ControllerOptions(env, false));
                var page = ExtensionFiles.SidePanelPage(id) ?? "sidepanel.html";
                var tabId = await ExtensionTabId(panel.CoreWebView2, id, tab!.Core!);
                var sep = page.Contains('?') ? "&" : "?";
                // The tab id is appended with "?" or "&" depending on whether the page already has
                // a query. It is left off when no id was found.
                panel.CoreWebView2.Navigate($"chrome-extension://{id}/{page}{(tabId is not null ? $"{sep}tabId={tabId}" : "")}");
                // By now the user may have switched tabs or closed the panel, so it is shown only
                // if it still belongs to the current tab and extension.
                panel.Visibility = ReferenceEquals(tab, _current) && _extPanelId == id ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                App.LogError(ex);
                // On failure the panel is removed entirely, so the next show for this tab starts
                // over.
                _extPanels.Remove(tab!); ExtensionPanelHost.Children.Remove(panel); panel.Dispose();
                ExtensionPanelNote.Text = L.T("Não foi possível abrir {0}: {1}", _extPanelName, ex.Message);
                ExtensionPanelNote.Visibility = Visibility.Visible;
            }
        }
    }
}
