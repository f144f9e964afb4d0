/*
 * Manages the favorites in the main window. Every edit changes the flat Storage.Bookmarks list,
 * where each entry carries its folder path, and then calls BookmarksChanged.
 * RefreshBookmarkManager rebuilds the manager tree from that list through BookmarkTree and
 * AddChildren, keeping which folders were open and the scroll position. Each row is wired for
 * dragging and dropping: the dragged row's Tag travels as the drag data, and TreeRowDrop, Zone and
 * Slot turn a drop point into a destination folder and an anchor entry. ShowStarPopup adds or
 * edits the favorite for the current tab, and it applies the edits when its popup closes.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using IXMEDEX.Core;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using DragEventArgs = System.Windows.DragEventArgs;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace IXMEDEX;

public sealed partial class MainWindow
{
    /// <summary>
    /// Moves bm into folder, placed ahead of before when an anchor is given; like every mutator
    /// here, it edits the shared list first and calls BookmarksChanged afterwards.
    /// </summary>
    void MoveBookmark(Bookmark bm, string[] folder, Bookmark? before = null)
    {
        BookmarkEdits.Move(Storage.Bookmarks, bm, folder, before);
        BookmarksChanged();
    }

    void RenameFolder(string[] path, string name)
    {
        BookmarkEdits.RenameFolder(Storage.Bookmarks, path, name);
        BookmarksChanged();
    }

    void MoveFolder(string[] path, string[] into)
    {
        BookmarkEdits.MoveFolder(Storage.Bookmarks, path, into);
        BookmarksChanged();
    }

    void RemoveFolderPath(string[] path)
    {
        // The count for the prompt leaves out folder markers, but the removal below drops every
        // entry whose path starts with path, markers and subfolders included. For ["A"], entries
        // in A and in A/B both go.
        int n = Storage.Bookmarks.Count(b => BookmarkEdits.StartsWith(BookmarkEdits.PathOf(b), path) && !BookmarkEdits.IsFolderMarker(b));
        if (!Dialog.Confirm(L.T("Favoritos"), L.T("Remover a pasta {0} e os {1} favoritos lá dentro?", path[^1], n), L.T("Remover"))) return;
        Storage.Bookmarks.RemoveAll(b => BookmarkEdits.StartsWith(BookmarkEdits.PathOf(b), path));
        BookmarksChanged();
    }

    void NewFolder(string[] parent)
    {
        // Ask returns null on cancel or on a blank name, so nothing is added then.
        var name = Ask(L.T("Nova pasta"), L.T("Nome da pasta:"), "");
        if (name == null) return;
        // A folder exists only as a path on entries, so a new, empty folder is kept by an entry
        // with an empty url and title at parent plus the name.
        Storage.Bookmarks.Add(new Bookmark("", "", [.. parent, name]));
        BookmarksChanged();
    }

    MenuItem NewFolderItem(string[] parent)
    {
        var item = new MenuItem { Header = L.T("Nova pasta…"), Icon = NoMargin(FolderIcon()) };
        item.Click += (_, _) => NewFolder(parent);
        return item;
    }

    void RemoveBookmark(Bookmark bm)
    {
        Storage.Bookmarks.Remove(bm);
        BookmarksChanged();
    }

    /// <summary>
    /// Shows a modal prompt and returns the trimmed text only when OK was pressed and the text is
    /// not blank; otherwise it returns null. Enter triggers OK through IsDefault, and Escape closes
    /// through IsCancel with no result.
    /// </summary>
    string? Ask(string title, string label, string value)
    {
        var box = new TextBox { Text = value, Margin = new Thickness(0, 6, 0, 12), MinWidth = 300 };
        var ok = new Button { Content = L.T("OK"), IsDefault = true, Padding = new Thickness(Gap, 3, Gap, 3), Margin = new Thickness(0, 0, 6, 0) };
        var cancel = new Button { Content = L.T("Cancelar"), IsCancel = true, Padding = new Thickness(12, 3, 12, 3) };
        var dlg = new Window
        {
            Title = title, Owner = this, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            Content = new StackPanel
            {
                Margin = new Thickness(Gap),
                Children = { new TextBlock { Text = label }, box, new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Children = { ok, cancel } } },
            },
        };
        dlg.SetResourceReference(BackgroundProperty, "BarBg");
        // Setting DialogResult also closes the dialog, so ShowDialog returns true.
        ok.Click += (_, _) => dlg.DialogResult = true;
        // Focusing and selecting on Loaded lets typing replace the given value at once.
        dlg.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return dlg.ShowDialog() == true && box.Text.Trim() is { Length: > 0 } t ? t : null;
    }

    MenuItem MoveMenu(Action<string[]> move, string[]? exclude = null)
    {
        var menu = new MenuItem { Header = L.T("Mover para") };
        // Leaving out exclude and its subfolders keeps a folder from being offered as a
        // destination inside itself.
        foreach (var f in BookmarkEdits.AllFolders(Storage.Bookmarks).Where(f => exclude == null || !BookmarkEdits.StartsWith(f, exclude)))
        {
            var item = new MenuItem { Header = Label(f), Icon = NoMargin(FolderIcon()) };
            item.Click += (_, _) => move(f);
            menu.Items.Add(item);
        }
        var newFolder = new MenuItem { Header = L.T("Nova pasta…") };
        // A folder made from this menu is a new top-level folder: the path passed is only [p].
        newFolder.Click += (_, _) => { var p = Ask(L.T("Nova pasta"), L.T("Nome da pasta:"), ""); if (p != null) move([p]); };
        menu.Items.Add(new Separator());
        menu.Items.Add(newFolder);
        return menu;
    }

    void RefreshBookmarkManager()
    {
        // Open folders and the scroll offset are read before the items are cleared, because the
        // rebuild creates new rows.
        var open = new HashSet<string>();
        SaveExpanded(FavoritesTree, open);
        var scroll = FindChild<ScrollViewer>(FavoritesTree);
        double offset = scroll?.VerticalOffset ?? 0;

        FavoritesTree.Items.Clear();
        // The root's Tag is an empty path, so SaveExpanded skips it; the root is always built
        // expanded, and drops on it land at the top level.
        var root = new TreeViewItem { Header = Row(FolderIcon(), BarName), Tag = Array.Empty<string>(), IsExpanded = true };
        root.ContextMenu = new ContextMenu { Items = { NewFolderItem([]) } };
        AddChildren(root, BookmarkTree(), [], open);
        WireDrop(root);
        FavoritesTree.Items.Add(root);

        // The offset is restored at Loaded priority, after the new rows are laid out, and clamped
        // because the rebuilt tree may be shorter.
        if (scroll is not null)
            Dispatcher.BeginInvoke(() => scroll.ScrollToVerticalOffset(Math.Min(offset, scroll.ScrollableHeight)),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // The open folders of the tree, by their path joined with "/", as AddChildren looks them up.
    static void SaveExpanded(ItemsControl items, HashSet<string> open)
    {
        foreach (var tvi in items.Items.OfType<TreeViewItem>())
        {
            // Root and bookmark rows are skipped: only folder rows carry a non-empty path as their
            // Tag.
            if (tvi.IsExpanded && tvi.Tag is string[] { Length: > 0 } path) open.Add(string.Join("/", path));
            SaveExpanded(tvi, open);
        }
    }

    // The first element of type T under parent, searching the visual tree depth first.
    static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            // Only when this child holds no match does the search go on to the next sibling.
            if (FindChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>
    /// Builds the rows recursively from a BookmarkFolder. Bookmark rows are tagged with the
    /// Bookmark and folder rows with their full path; the drag and drop code tells the two kinds
    /// apart by the type of that Tag.
    /// </summary>
    void AddChildren(TreeViewItem parent, BookmarkFolder folder, string[] path, HashSet<string> expanded)
    {
        foreach (var item in folder.Items)
        {
            if (item is Bookmark bm)
            {
                var tvi = new TreeViewItem { Header = Row(SiteIcon(bm.Url, true), bm.Title), Tag = bm, ToolTip = bm.Url };
                // Reacts only when the event comes from this row itself.
                tvi.MouseDoubleClick += (_, e) => { if (e.Source == tvi) { Go(bm.Url); e.Handled = true; } };
                var rename = new MenuItem { Header = L.T("Renomear…") };
                rename.Click += (_, _) =>
                {
                    var t = Ask(L.T("Renomear favorito"), L.T("Nome:"), bm.Title);
                    if (t == null) return;
                    // Bookmark is a record, so the renamed copy replaces the entry by index; if
                    // the entry is no longer in the list, the rename is dropped.
                    int i = Storage.Bookmarks.IndexOf(bm);
                    if (i >= 0) { Storage.Bookmarks[i] = bm with { Title = t }; BookmarksChanged(); }
                };
                var open = new MenuItem { Header = L.T("Abrir em novo separador") };
                open.Click += (_, _) => AddTab(bm.Url);
                var remove = new MenuItem { Header = L.T("Remover") };
                remove.Click += (_, _) => RemoveBookmark(bm);
                tvi.ContextMenu = new ContextMenu
                {
                    Items = { open, rename, MoveMenu(f => MoveBookmark(bm, f)), new Separator(), remove },
                };
                WireDrag(tvi);
                WireDrop(tvi);
                parent.Items.Add(tvi);
            }
            else if (item is BookmarkFolder sub)
            {
                string[] subPath = [.. path, sub.Name];
                // The lookup key is the path joined with "/", the same form SaveExpanded stores,
                // so a folder stays open across rebuilds.
                var tvi = new TreeViewItem { Header = Row(FolderIcon(), sub.Name), Tag = subPath, IsExpanded = expanded.Contains(string.Join("/", subPath)) };
                var rename = new MenuItem { Header = L.T("Renomear…") };
                rename.Click += (_, _) => { var t = Ask(L.T("Renomear pasta"), L.T("Nome:"), sub.Name); if (t != null) RenameFolder(subPath, t); };
                var remove = new MenuItem { Header = L.T("Remover pasta") };
                remove.Click += (_, _) => RemoveFolderPath(subPath);
                tvi.ContextMenu = new ContextMenu
                {
                    Items = { NewFolderItem(subPath),
                              rename, MoveMenu(f => MoveFolder(subPath, f), subPath), new Separator(), remove },
                };
                AddChildren(tvi, sub, subPath, expanded);
                WireDrag(tvi);
                WireDrop(tvi);
                parent.Items.Add(tvi);
            }
        }
    }

    /// <summary>
    /// The transparent 2-pixel top and bottom borders reserve room for a drop hint to be drawn
    /// without shifting the row; ClearHint restores exactly these values.
    /// </summary>
    static Border Row(FrameworkElement icon, string text) => new()
    {
        BorderThickness = new Thickness(0, 2, 0, 2),
        BorderBrush = System.Windows.Media.Brushes.Transparent,
        Background = System.Windows.Media.Brushes.Transparent,
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { icon, new TextBlock { Text = Short(text) } },
        },
    };

    // ---- drag & drop: always across the whole tree (VS-Code style) ---
    void WireDrag(TreeViewItem tvi)
    {
        // The header is assumed to be the Border built by Row.
        var header = (FrameworkElement)tvi.Header;
        tvi.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Preview events tunnel through every enclosing row, but only the row whose own header
            // is under the pointer passes this check, so _bmPress ends on the innermost row.
            if (!header.IsMouseOver) return;
            _bmPress = tvi;
            _bmDragStart = e.GetPosition(this);
            _bmGrab = e.GetPosition(header);
        };
        tvi.MouseMove += (_, e) =>
        {
            if (_bmPress is not { } pressed) return;
            // If the button was released without a drag, the press is forgotten.
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) { _bmPress = null; return; }
            if (!DragGhost.Moved(_bmDragStart, e.GetPosition(this))) return;
            e.Handled = true;   // keep TreeView's own drag/expand logic out
            _bmPress = null;
            // The row's Tag, either a Bookmark or a folder path, is the drag payload read back by
            // TryGetDragged.
            DragGhost.Drag((FrameworkElement)pressed.Header, new DataObject(DragFormat, pressed.Tag), _bmGrab, true);
        };
    }

    void WireDrop(TreeViewItem target)
    {
        // Each row gets its own TreeRowDrop, which keeps the row and its Border header for hit
        // testing and the hint.
        var drop = new TreeRowDrop { owner = this, target = target, row = (Border)target.Header };
        target.AllowDrop = true;
        target.DragOver += drop.OnDragOver;
        target.DragLeave += drop.OnDragLeave;
        target.Drop += drop.OnDrop;
    }

    // The row a drop handler serves, and what it reads from the drag.
    private sealed partial class TreeRowDrop
    {
        /// <summary>
        /// All three fields are set once, in WireDrop.
        /// </summary>
        public MainWindow owner;
        public TreeViewItem target;
        public Border row;

        // Back to the row's plain look (Row).
        void ClearHint()
        {
            row.Background = System.Windows.Media.Brushes.Transparent;
            row.BorderBrush = System.Windows.Media.Brushes.Transparent;
            row.BorderThickness = new Thickness(0, 2, 0, 2);
        }

        // The dragged bookmark or folder path. Dropping an entry onto itself, or a folder into
        // itself or one of its own subfolders, is refused.
        bool TryGetDragged(DragEventArgs e, out object dragged)
        {
            dragged = e.Data.GetData(DragFormat);
            // For example, dragging folder ["A"] onto row ["A","B"] is refused, since that row's
            // path starts with ["A"].
            return dragged != null && dragged != target.Tag
                && !(dragged is string[] folder && target.Tag is string[] path && BookmarkEdits.StartsWith(path, folder));
        }

        // A folder row has three zones: the top 28% is before it, the bottom 28% after it, and the
        // middle is into it. A bookmark row is split at half height. The height is clamped to 1 so
        // the fractions hold before layout has given the row a height.
        TreeDrop Zone(DragEventArgs e)
        {
            // For h = 40 on a folder row: y below 11.2 is Before, above 28.8 is After, and
            // anything between is Into.
            double y = e.GetPosition(row).Y, h = Math.Max(row.ActualHeight, 1);
            if (target.Tag is string[])
                return y < h * 0.28 ? TreeDrop.Before : y > h * 0.72 ? TreeDrop.After : TreeDrop.Into;
            return y < h / 2 ? TreeDrop.Before : TreeDrop.After;
        }
    }

    /// <summary>
    /// Turns a drop next to target into a destination folder and an anchor entry to insert before.
    /// A bookmark target gives its own folder and index. A folder target gives its parent, with the
    /// first and last index of any entry under that folder, so After means past the whole subtree.
    /// Any other target, such as the root, gives the top level with no anchor.
    /// </summary>
    static (string[] folder, Bookmark? before) Slot(object? target, bool after, object moving)
    {
        var list = Storage.Bookmarks;
        string[] folder; int at, last;
        switch (target)
        {
            case Bookmark b: (folder, at, last) = (BookmarkEdits.PathOf(b), list.IndexOf(b), list.IndexOf(b)); break;
            case string[] { Length: > 0 } f: (folder, at, last) = (f[..^1], list.FindIndex(x => BookmarkEdits.StartsWith(BookmarkEdits.PathOf(x), f)),
                                                                   list.FindLastIndex(x => BookmarkEdits.StartsWith(BookmarkEdits.PathOf(x), f))); break;
            default: (folder, at, last) = (Array.Empty<string>(), -1, -1); break;
        }
        int start = after ? last + 1 : at;
        // The dragged item, and all a dragged folder holds, is skipped so it is never asked to go
        // before itself. A start of -1, when no stored entry matches, yields no anchor.
        var before = start < 0 ? null : list.Skip(start).FirstOrDefault(new MovingFilter { moving = moving }.Stays);
        // An anchor outside the destination folder is discarded. For [x in A, y in A, z in B],
        // dropping after y yields start 2 and anchor z, which is in B, so the result is folder A
        // with no anchor.
        return (folder, before is not null && BookmarkEdits.StartsWith(BookmarkEdits.PathOf(before), folder) ? before : null);
    }

    // Folder moved next to an item: join the item's folder when that is where
    // the gesture pointed; otherwise stay put and only reorder inside the parent.
    void PlaceFolder(string[] path, string[] parent, Bookmark? before)
    {
        // A folder cannot be moved under itself.
        if (BookmarkEdits.StartsWith(parent, path)) return;   // dropped inside itself
        var list = Storage.Bookmarks;
        // With the same parent and an anchor, the folder is only reordered among its siblings.
        if (parent.SequenceEqual(path[..^1]) && before is not null)
        {
            BookmarkEdits.MoveFolderBefore(list, path, before);
        }
        else
        {
            BookmarkEdits.MoveFolder(list, path, parent);
            // After the move the folder's path is parent plus its last name, and that new path is
            // what the reorder must use.
            string[] named = [.. parent, path[^1]];
            if (before is not null) BookmarkEdits.MoveFolderBefore(list, named, before);
        }
        BookmarksChanged();
    }

    void ShowStarPopup()
    {
        var url = _current?.Url;
        // New tab pages are never bookmarked.
        if (url == null || UrlHelper.IsNewTab(url)) return;
        url = UrlHelper.Clean(url);

        // Urls are compared only after UrlHelper.Clean, so the stored form and the tab's form can
        // differ and still match.
        var bm = Storage.Bookmarks.FirstOrDefault(b => UrlHelper.Clean(b.Url) == url);
        var caption = bm == null ? L.T("Favorito adicionado") : L.T("Editar favorito");
        // A missing favorite is added at once, at the top level with the tab's title, so even
        // closing the popup by clicking away keeps it.
        if (bm == null)
        {
            bm = new Bookmark(url, _current!.TitleText, []);
            Storage.Bookmarks.Add(bm);
            BookmarksChanged();
        }

        var folders = BookmarkEdits.AllFolders(Storage.Bookmarks);
        var name = new TextBox { Text = bm.Title, Margin = new Thickness(0, 4, 0, 10) };
        // When the favorite's folder is not in the list, FindIndex gives -1 and the first folder
        // is selected instead.
        var folder = new ComboBox { ItemsSource = folders.Select(Label).ToList(), SelectedIndex = Math.Max(0, folders.FindIndex(f => f.SequenceEqual(BookmarkEdits.PathOf(bm)))), Margin = new Thickness(0, 4, 0, 14) };
        var done = new Button { Content = L.T("Concluído"), IsDefault = true, Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(0, 0, 6, 0) };
        var remove = new Button { Content = L.T("Remover"), Padding = new Thickness(12, 3, 12, 3) };
        var card = new Border
        {
            Width = 320, Padding = new Thickness(Gap, 12, Gap, 12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 8, 8),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.18 },
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = caption, FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) },
                    new TextBlock { Text = L.T("Nome") }, name,
                    new TextBlock { Text = L.T("Pasta") }, folder,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Children = { done, remove } },
                },
            },
        };
        card.SetResourceReference(Border.BackgroundProperty, "BarBg");
        card.SetResourceReference(Border.BorderBrushProperty, "InputBorder");
        var popup = new System.Windows.Controls.Primitives.Popup { Child = card, PlacementTarget = StarButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        bool removed = false;
        remove.Click += (_, _) => { removed = true; popup.IsOpen = false; };
        done.Click += (_, _) => popup.IsOpen = false;
        // Edits apply when the popup closes, whether that happens through Done, Enter, Remove, or
        // a click outside, because StaysOpen is false.
        popup.Closed += (_, _) =>
        {
            if (removed) { RemoveBookmark(bm); return; }
            int i = Storage.Bookmarks.IndexOf(bm);
            // If the entry left the list while the popup was open, the edits are dropped.
            if (i < 0) return;
            string title = name.Text.Trim() is { Length: > 0 } t ? t : bm.Title;
            // folders was captured when the popup opened, so its indexes match the ComboBox items.
            string[] dest = folders[Math.Max(0, folder.SelectedIndex)];
            // bm is reassigned so the move below gets the renamed record now in the list.
            if (title != bm.Title) { bm = bm with { Title = title }; Storage.Bookmarks[i] = bm; }
            if (!dest.SequenceEqual(BookmarkEdits.PathOf(bm))) MoveBookmark(bm, dest);
            else BookmarksChanged();
        };
        name.KeyDown += (_, e) => { if (e.Key == Key.Enter) popup.IsOpen = false; };
        popup.Opened += (_, _) => { name.Focus(); name.SelectAll(); };
        popup.IsOpen = true;
    }

    /// <summary>The favorites as a tree.</summary>
    static BookmarkFolder BookmarkTree()
    {
        // Folders are created the first time their path appears while walking the list, so folder
        // order follows the first entry found in each, and items keep list order. A null Folder
        // counts as the top level.
        var root = new BookmarkFolder("");
        foreach (var bm in Storage.Bookmarks)
        {
            var folder = root;
            foreach (var part in bm.Folder ?? [])
            {
                var sub = folder.Items.OfType<BookmarkFolder>().FirstOrDefault(f => f.Name == part);
                if (sub == null) { sub = new BookmarkFolder(part); folder.Items.Add(sub); }
                folder = sub;
            }
            // a marker only exists to keep its folder visible in this view
            if (!BookmarkEdits.IsFolderMarker(bm)) folder.Items.Add(bm);
        }
        return root;
    }
}
