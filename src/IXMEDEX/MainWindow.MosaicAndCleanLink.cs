/*
 * Shows a full-page mosaic of tab cards over the page area, with a filter box, keyboard navigation
 * and closing of tabs from the cards. It also copies addresses run through UrlHelper.Clean to the
 * clipboard, and it builds the command palette's list of commands. BuildMosaic creates the
 * controls and calls FillMosaic, which rebuilds _mosaicItems and _mosaicThumbs from _tabs.
 * FitMosaic resizes those cards, MosaicSelect moves the highlighted position in _mosaicIndex, and
 * MosaicKey drives both from the filter box. CloseMosaic removes the overlay, nulls the mosaic
 * fields (FillMosaic then does nothing) and selects a tab.
 */
using System.Windows.Documents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace IXMEDEX;

public sealed partial class MainWindow : Window
{
    private void BuildMosaic()
    {
        _mosaic = new Grid();
        // Resource references rather than fixed brushes, so the colours follow a later change of
        // the "WindowBg" resource.
        _mosaic.SetResourceReference(Control.BackgroundProperty, "WindowBg");
        Grid.SetColumn(_mosaic, 1);

        DockPanel content = new() { Margin = new Thickness(24, 16, 8, 0) };

        _mosaicFilter = new TextBox { Width = 320, Padding = new Thickness(8, 5, 8, 5) };
        AutomationProperties.SetName(_mosaicFilter, L.T("Procurar nos separadores"));
        // The hint shares the filter's Grid cell and lies on top of it; with hit testing off,
        // clicks still reach the TextBox underneath.
        TextBlock hint = new()
        {
            Text = L.T("Procurar nos separadores"),
            Margin = new Thickness(11, 6, 0, 0),
            IsHitTestVisible = false
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        // Every keystroke rebuilds the whole card set, and the hint shows only while the filter is
        // empty.
        _mosaicFilter.TextChanged += (_, _) =>
        {
            hint.Visibility = _mosaicFilter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            FillMosaic();
        };
        // Preview handler on the filter box: arrow, Enter, Escape and Delete steer the cards while
        // keyboard focus stays in the text.
        _mosaicFilter.PreviewKeyDown += MosaicKey;

        Grid filterBox = new() { HorizontalAlignment = HorizontalAlignment.Left };
        filterBox.Children.Add(_mosaicFilter);
        filterBox.Children.Add(hint);

        Button close = new()
        {
            Content = "✕",
            ToolTip = L.T("Fechar o mosaico (Esc)"),
            Style = (Style)FindResource("NavButton"),
            Margin = new Thickness(0, 0, 16, 0)
        };
        close.Click += (_, _) => CloseMosaic(null);

        DockPanel header = new() { Margin = new Thickness(0, 0, 0, 14) };
        // The close button is added before filterBox because a DockPanel's last child fills the
        // remaining space.
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(filterBox);
        DockPanel.SetDock(header, Dock.Top);
        content.Children.Add(header);

        _mosaicCards = new WrapPanel();
        _mosaicScroll = new ScrollViewer
        {
            Content = _mosaicCards,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false
        };
        // At build time the scroll viewer has no ActualWidth yet, so FitMosaic returns early; this
        // handler does the real sizing once layout runs and again on every resize.
        _mosaicScroll.SizeChanged += (_, _) => FitMosaic();
        content.Children.Add(_mosaicScroll);

        _mosaic.Children.Add(content);
        PageArea.Children.Add(_mosaic);

        // Hides the current tab and whatever Partner returns for it, so that only the mosaic is
        // visible in the page area.
        _current?.SetVisible(false);
        Partner(_current)?.SetVisible(false);
        LayoutSplit();
        ErrorOverlay.Visibility = Visibility.Collapsed;
        FillMosaic();
        _mosaicFilter.Focus();
    }

    /// <summary>
    /// Rebuilds all cards. _mosaicIndex goes back to 0 so it never points past the new list. A tab
    /// is kept if the trimmed filter appears case-insensitively in its title or in its URL (null
    /// URL treated as empty).
    /// </summary>
    private void FillMosaic()
    {
        if (_mosaicCards == null) return;
        _mosaicCards.Children.Clear();
        _mosaicItems.Clear();
        _mosaicThumbs.Clear();
        _mosaicIndex = 0;

        string filter = _mosaicFilter?.Text.Trim() ?? "";
        foreach (BrowserTab tab in _tabs)
        {
            if (filter.Length > 0
                && !tab.TitleText.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !(tab.Url ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase))
                continue;
            Border card = MosaicCard(tab);
            _mosaicItems.Add((tab, card));
            _mosaicCards.Children.Add(card);
        }

        // With no match the panel holds only a message, and _mosaicItems stays empty, so
        // MosaicSelect and the Enter and Delete keys do nothing.
        if (_mosaicItems.Count == 0)
        {
            TextBlock empty = new()
            {
                Text = L.T("Nenhum separador com «{0}».", filter),
                Margin = new Thickness(4)
            };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            _mosaicCards.Children.Add(empty);
            return;
        }

        FitMosaic();
        // With a filter the first match is highlighted; without one, the current tab's card. If
        // the current tab has no card, index 0 is used.
        int currentIndex = _mosaicItems.FindIndex(i => i.Tab == _current);
        MosaicSelect(filter.Length > 0 || currentIndex < 0 ? 0 : currentIndex);
    }

    private Border MosaicCard(BrowserTab tab)
    {
        // Height comes from the card width in use now; FitMosaic later finds this Border through
        // _mosaicThumbs and resizes it.
        Border thumb = new()
        {
            Height = _cardW * ThumbRatio,
            ClipToBounds = true,
            Tag = "thumb"
        };

        if (tab.Thumbnail is { } shot)
        {
            // UniformToFill anchored top-left crops the screenshot at the bottom and right, so the
            // top of the page stays visible.
            thumb.Child = new Image
            {
                Source = shot,
                Stretch = Stretch.UniformToFill,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left
            };
        }
        else
        {
            // With no screenshot the card shows the favicon at 32 px and, for a private tab, a
            // label on a "TabPrivate" background.
            thumb.SetResourceReference(Border.BackgroundProperty, tab.Private ? "TabPrivate" : "BarBg");
            StackPanel placeholder = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            if (tab.IconSource is { } icon)
            {
                Image bigIcon = new() { Source = icon, Width = 32, Height = 32 };
                RenderOptions.SetBitmapScalingMode(bigIcon, BitmapScalingMode.HighQuality);
                placeholder.Children.Add(bigIcon);
            }
            if (tab.Private)
            {
                TextBlock privateLabel = new()
                {
                    Text = L.T("Separador privado"),
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                privateLabel.SetResourceReference(TextBlock.ForegroundProperty, "TabPrivateFg");
                placeholder.Children.Add(privateLabel);
            }
            thumb.Child = placeholder;
        }

        // Falls back to the URL when the title is empty, then to an empty string when the URL is
        // null.
        TextBlock title = new()
        {
            Text = tab.TitleText.Length > 0 ? tab.TitleText : tab.Url ?? "",
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Image favicon = new()
        {
            Source = tab.IconSource,
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Button close = new()
        {
            Content = "✕",
            ToolTip = L.T("Fechar"),
            Style = (Style)FindResource("NavButton"),
            Padding = new Thickness(4, 0, 4, 0)
        };
        // Marks the Click as handled so it stops bubbling, then closes only this tab.
        close.Click += (_, e) =>
        {
            e.Handled = true;
            MosaicCloseTab(tab);
        };

        DockPanel bar = new() { Margin = new Thickness(10, 4, 4, 4) };
        DockPanel.SetDock(favicon, Dock.Left);
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(favicon);
        bar.Children.Add(close);
        bar.Children.Add(title);

        // Add order matters: the optional group stripe docks on top and the title bar at the
        // bottom, and the thumbnail, added last, fills the rest.
        DockPanel layout = new();
        if (tab.Group is { } group)
        {
            Border stripe = new() { Height = 4, Background = group };
            DockPanel.SetDock(stripe, Dock.Top);
            layout.Children.Add(stripe);
        }
        DockPanel.SetDock(bar, Dock.Bottom);
        layout.Children.Add(bar);
        layout.Children.Add(thumb);

        // The inner clip radius 6 is the corner radius 8 minus the border thickness 2, so the
        // content's corners follow the inside of the rounded border.
        Border card = new()
        {
            Width = _cardW,
            Margin = new Thickness(0, 0, Gap, Gap),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(2),
            Child = RoundClip(layout, 6),
            Cursor = Cursors.Hand,
            ToolTip = tab.Private ? null : tab.Url
        };
        card.SetResourceReference(Border.BackgroundProperty, "BarBg");
        card.SetResourceReference(Border.BorderBrushProperty, "ChromeEdge");
        card.SetResourceReference(TextElement.ForegroundProperty, "Fg");
        // A left click picks this tab and closes the mosaic; a middle click (below) closes the tab
        // and leaves the mosaic open.
        card.MouseLeftButtonUp += (_, _) => CloseMosaic(tab);
        card.MouseUp += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                e.Handled = true;
                MosaicCloseTab(tab);
            }
        };
        // Hover recolours only unselected cards, so the "Accent" border of the selected card is
        // not overwritten.
        card.MouseEnter += (_, _) =>
        {
            if (!IsSelectedCard(card)) card.SetResourceReference(Border.BorderBrushProperty, "Hover");
        };
        card.MouseLeave += (_, _) =>
        {
            if (!IsSelectedCard(card)) card.SetResourceReference(Border.BorderBrushProperty, "ChromeEdge");
        };

        _mosaicThumbs[card] = thumb;
        return card;
    }

    /// <summary>
    /// Tries every column count from 1 up to the number of cards and keeps the widest card that
    /// fits both the width and the height limit. Rows use ceiling division, e.g. 4 cards in 3
    /// columns give (4+2)/3 = 2 rows. The height limit takes away the title bar and 4 more from
    /// each row, then divides by ThumbRatio to turn a thumbnail height into a width.
    /// </summary>
    private void FitMosaic()
    {
        if (_mosaicScroll is not { ActualWidth: > 0 } scroll || _mosaicItems.Count == 0) return;

        double width = scroll.ActualWidth - 2;
        double height = scroll.ActualHeight - 2;
        int count = _mosaicItems.Count;
        double best = MinCardW;
        for (int cols = 1; cols <= count; cols++)
        {
            int rows = (count + cols - 1) / cols;
            double byWidth = (width - Gap * cols) / cols;
            double byHeight = ((height - Gap * rows) / rows - TitleH - 4) / ThumbRatio;
            best = Math.Max(best, Math.Min(byWidth, byHeight));
        }

        // The inner Max keeps the upper bound from falling below MinCardW in a narrow window,
        // since Math.Clamp throws when min exceeds max. Floor keeps card widths whole.
        double cardW = Math.Floor(Math.Clamp(best, MinCardW, Math.Min(MaxCardW, Math.Max(MinCardW, width - Gap))));
        _cardW = cardW;
        foreach ((BrowserTab _, Border card) in _mosaicItems)
        {
            card.Width = cardW;
            if (_mosaicThumbs.TryGetValue(card, out Border? thumb)) thumb.Height = cardW * ThumbRatio;
        }
    }

    /// <summary>
    /// The clip depends on the size, so it is rebuilt on each resize.
    /// </summary>
    private static Border RoundClip(UIElement content, double radius)
    {
        Border border = new() { Child = content };
        border.SizeChanged += (_, e) => border.Clip = new RectangleGeometry(new Rect(e.NewSize), radius, radius);
        return border;
    }

    private bool IsSelectedCard(Border card)
    {
        // The bounds check covers CloseMosaic, which clears _mosaicItems without resetting
        // _mosaicIndex.
        return _mosaicIndex < _mosaicItems.Count && _mosaicItems[_mosaicIndex].Card == card;
    }

    /// <summary>
    /// Out-of-range indexes clamp: with 5 cards, MosaicSelect(7) selects index 4 and
    /// MosaicSelect(-1) selects index 0. The previous card's border goes back to "ChromeEdge"
    /// before the new card gets "Accent", and BringIntoView scrolls it into sight.
    /// </summary>
    private void MosaicSelect(int i)
    {
        if (_mosaicItems.Count == 0) return;
        i = Math.Clamp(i, 0, _mosaicItems.Count - 1);
        if (_mosaicIndex < _mosaicItems.Count)
            _mosaicItems[_mosaicIndex].Card.SetResourceReference(Border.BorderBrushProperty, "ChromeEdge");
        _mosaicIndex = i;
        Border selected = _mosaicItems[i].Card;
        selected.SetResourceReference(Border.BorderBrushProperty, "Accent");
        selected.BringIntoView();
    }

    private void MosaicKey(object sender, KeyEventArgs e)
    {
        // Estimates cards per row from the panel width, since each card takes _cardW plus its Gap
        // right margin; at least 1, so Up and Down always move.
        int perRow = Math.Max(1, (int)(((_mosaicCards?.ActualWidth ?? _cardW) + 1) / (_cardW + Gap)));
        switch (e.Key)
        {
            case Key.Escape:
                CloseMosaic(null);
                break;
            case Key.Enter:
                if (_mosaicItems.Count == 0) return;
                CloseMosaic(_mosaicItems[_mosaicIndex].Tab);
                break;
            case Key.Right:
                // Right moves between cards only when the caret is at the end of the filter text;
                // otherwise it moves the caret as usual.
                if (_mosaicFilter?.CaretIndex != _mosaicFilter?.Text.Length) return;
                MosaicSelect(_mosaicIndex + 1);
                break;
            case Key.Left:
                // Left and Delete act on cards only when the filter is empty, so they still edit
                // any text that is typed.
                if (_mosaicFilter?.Text.Length != 0) return;
                MosaicSelect(_mosaicIndex - 1);
                break;
            case Key.Down:
                MosaicSelect(_mosaicIndex + perRow);
                break;
            case Key.Up:
                MosaicSelect(_mosaicIndex - perRow);
                break;
            case Key.Delete:
                if (_mosaicFilter?.Text.Length != 0 || _mosaicItems.Count == 0) return;
                MosaicCloseTab(_mosaicItems[_mosaicIndex].Tab);
                break;
            default:
                // Other keys are left unhandled so that typing reaches the filter box.
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// For the last remaining tab the mosaic is closed first, then the tab. Otherwise
    /// _mosaicClosing is set around CloseTab, and the finally block clears it even if CloseTab
    /// throws. The cards are then rebuilt and the same position is selected again: closing the
    /// fifth of 5 cards (index 4) leaves 4, and MosaicSelect(4) clamps to 3.
    /// </summary>
    private void MosaicCloseTab(BrowserTab tab)
    {
        if (_tabs.Count == 1)
        {
            CloseMosaic(null);
            CloseTab(tab);
            return;
        }

        int index = _mosaicIndex;
        _mosaicClosing = true;
        try
        {
            CloseTab(tab);
        }
        finally
        {
            _mosaicClosing = false;
        }
        FillMosaic();
        MosaicSelect(index);
        _mosaicFilter?.Focus();
    }

    /// <summary>
    /// Returns at once when no mosaic is open. A picked tab that has since been closed falls back
    /// to the current tab, then to the first tab.
    /// </summary>
    private void CloseMosaic(BrowserTab? pick)
    {
        if (_mosaic == null) return;
        PageArea.Children.Remove(_mosaic);
        _mosaic = null;
        _mosaicCards = null;
        _mosaicFilter = null;
        _mosaicItems.Clear();
        BrowserTab? target = pick == null || !_tabs.Contains(pick) ? _current ?? _tabs.FirstOrDefault() : pick;
        Select(target);
        _current?.View?.Focus();
    }

    private void Palette_Click(object sender, RoutedEventArgs e)
    {
        TogglePalette();
    }

    private void CopyCleanLink_Click(object sender, RoutedEventArgs e)
    {
        CopyCleanLink();
    }

    /// <summary>
    /// New-tab and settings pages are skipped. If Clipboard.SetText throws, no toast is shown. The
    /// toast says whether Clean changed the URL.
    /// </summary>
    private void CopyCleanLink()
    {
        string? url = _current?.Url;
        if (url == null || UrlHelper.IsNewTab(url) || UrlHelper.IsSettings(url)) return;
        string clean = UrlHelper.Clean(url);
        try
        {
            Clipboard.SetText(clean);
        }
        catch
        {
            return;
        }
        ShowToast(clean != url ? L.T("Link copiado sem os parâmetros de rastreio.") : L.T("Link copiado."));
    }

    /// <summary>
    /// Intercepts Copy and Cut in the address bar only when all of its text is selected, forms an
    /// absolute URI whose scheme starts with "http" (http or https), and changes when cleaned. In
    /// any other case the normal copy goes ahead.
    /// </summary>
    private void SetupCleanCopy()
    {
        CommandManager.AddPreviewExecutedHandler(AddressBar, (s, e) =>
        {
            if (e.Command != ApplicationCommands.Copy && e.Command != ApplicationCommands.Cut) return;
            string text = AddressBar.Text;
            if (AddressBar.SelectionLength != text.Length || text.Length == 0) return;
            if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out Uri? uri) || !uri.Scheme.StartsWith("http")) return;
            string clean = UrlHelper.Clean(text.Trim());
            if (clean == text.Trim()) return;
            try
            {
                Clipboard.SetText(clean);
            }
            catch
            {
                return;
            }
            // The default command is suppressed by Handled, so Cut must clear the address bar
            // itself.
            if (e.Command == ApplicationCommands.Cut) AddressBar.Clear();
            e.Handled = true;
        });
    }

    private List<PaletteItem> PaletteCommands()
    {
        // Each label passes through L.T in Cmd; "at: _tabs.Count" appends new tabs at the end of
        // the strip.
        return
        [
            Cmd("Novo separador", "Ctrl+T", () => AddTab(UrlHelper.NewTabUrl, at: _tabs.Count)),
            Cmd("Nova janela", "Ctrl+N", () => NewWindow(null, null)),
            Cmd("Novo separador privado", "Ctrl+Shift+N", () => AddTab(UrlHelper.NewTabUrl, true, at: _tabs.Count)),
            Cmd("Reabrir o separador fechado", "Ctrl+Shift+T", () => ReopenClosed(0)),
            Cmd("Silenciar o separador", "Ctrl+M", () => _current?.ToggleMute()),
            Cmd("Fechar o separador (passa para o da direita)", "Ctrl+W", () =>
            {
                if (_current != null) CloseTab(_current);
            }),
            Cmd("Fechar os outros", null, () =>
            {
                // ToList takes a snapshot because CloseTab changes _tabs during the loop; the
                // current tab and pinned tabs are kept.
                foreach (BrowserTab tab in _tabs.Where(t => t != _current && !t.Pinned).ToList())
                    CloseTab(tab);
            }),
            Cmd("Copiar link limpo", null, CopyCleanLink),
            Cmd("Ecrã dividido", "Ctrl+Shift+S", ToggleSplit),
            Cmd("Mosaico: todos os separadores", "Ctrl+Shift+A", ToggleMosaic),
            Cmd("Procurar na página", "Ctrl+F", ShowFind),
            Cmd("Modo de leitura", "F9", () => Core?.ExecuteScriptAsync(ReaderScript)),
            Cmd("Ecrã inteiro", "F11", () => SetFullScreen(!_fullScreen)),
            Cmd("Imprimir", "Ctrl+P", () => Core?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser)),
            Cmd("Guardar como PDF…", null, () => SavePdf_Click(this, new RoutedEventArgs())),
            Cmd("Gravar o separador (outra vez para parar)", "Ctrl+F12", () => ToggleRecording(false)),
            Cmd("Downloads", "Ctrl+J", () => TogglePanel(1)),
            Cmd("Histórico", "Ctrl+H", () => TogglePanel(2)),
            Cmd("Gerir favoritos", "Ctrl+Shift+O", () => TogglePanel(4)),
            Cmd("Notas", null, () => TogglePanel(0)),
            Cmd("Extensões", null, () => TogglePanel(3)),
            Cmd("Mostrar / esconder a barra de favoritos", "Ctrl+Shift+B", ToggleBookmarksBar),
            Cmd("Definições", null, OpenSettings),
            Cmd("Ferramentas de programador", "F12", ToggleDevTools),
            Cmd("Atalhos de teclado", "F1", ShowShortcuts)
        ];
    }

    /// <summary>
    /// Each entry shows the "⌘" glyph as its icon, with an optional shortcut text.
    /// </summary>
    private static PaletteItem Cmd(string pt, string? keys, Action run)
    {
        return new PaletteItem("⌘", L.T(pt), keys, run);
    }
}
