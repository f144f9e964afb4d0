/*
 * Builds the profile dialogs in code: a picker of profile cards, an editor for a profile's name,
 * color and picture, and a manager that lists profiles with open, edit and delete actions. Each
 * dialog is a modal window from NewWindow whose content a local Redraw closure rebuilds from
 * scratch whenever state changes. Event handlers and Redraw share captured locals such as the
 * chosen profile, color, avatar key and photo. Choose and Manage open Edit for new or existing
 * profiles, pass the returned ProfileEdit to Profiles.Add or Profiles.Update, and then redraw from
 * Profiles.Data.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IXMEDEX {
internal static class ProfileWindows {
    // Dialogues modais minimalistas com as cores do tema da aplicação (fundo e cor do texto)
    private static Window NewWindow(string title, Window? owner, UIElement content) {
        // A window without an owner is centered on screen and gets a taskbar entry, since nothing
        // else would show that it is open.
        var window = new Window {
            Title = title, Owner = owner,
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = owner is null,
            Content = content
        };
        // A resource reference rather than a fixed brush, so the window follows the theme if the
        // "BarBg" and "Fg" resources are replaced while it is open.
        window.SetResourceReference(Control.BackgroundProperty, "BarBg");
        window.SetResourceReference(Control.ForegroundProperty, "Fg");
        return window;
    }

    /// <summary>
    /// Returns the profile whose card was clicked, or null when the picker is closed with Escape or
    /// the close button without a pick.
    /// </summary>
    public static Profile? Choose() {
        Profile? chosen = null;
        // Declared before Redraw so its closures can capture them; both are assigned before the
        // first Redraw call.
        Window? window = null;
        WrapPanel? cards = null;

        // Rebuilds every card from Profiles.Data.Profiles and puts the add card last.
        void Redraw() {
            cards!.Children.Clear();
            foreach (var p in Profiles.Data.Profiles)
                cards.Children.Add(Card(ProfileAvatarView.Avatar(p, 64), p.Display, () => { chosen = p; window!.Close(); }));
            cards.Children.Add(Card(new TextBlock {
                Text = "＋", FontSize = 34, Width = 64, Height = 64, TextAlignment = TextAlignment.Center
            }, L.T("Adicionar"), () => {
                // Adding a profile only redraws the cards: chosen stays null and the picker stays
                // open until a card is clicked.
                var edit = EditNew(window!);
                if (edit is not null) { Profiles.Add(edit); Redraw(); }
            }));
        }

        cards = new WrapPanel { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Center };
        var panel = new StackPanel { Margin = new(28, 24, 28, 24) };
        panel.Children.Add(new TextBlock { Text = L.T("Quem está a usar a IXMEDEX?"), FontSize = 20,
            FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(0, 0, 0, 18) });
        panel.Children.Add(cards);
        window = NewWindow("IXMEDEX", null, panel);
        // Escape closes without setting chosen, so Choose returns null.
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
        Redraw();
        window.ShowDialog();
        return chosen;
    }

    // Cartão clicável (nome por baixo do avatar)
    private static Border Card(FrameworkElement icon, string name, Action click) {
        // The transparent background, not a null one, lets the whole card area take hover and
        // click events, not just its text and icon.
        var b = new Border {
            Width = 120, Margin = new(6), Padding = new(8, 12, 8, 10), Cursor = Cursors.Hand,
            CornerRadius = new(8), Background = Brushes.Transparent,
            Child = new StackPanel {
                Children =
                {
                    icon,
                    new TextBlock { Text = name, Margin = new(0, 8, 0, 0), TextAlignment = TextAlignment.Center,
                                  TextTrimming = TextTrimming.CharacterEllipsis }
                }
            }
        };
        b.MouseEnter += (_, _) => b.SetResourceReference(Border.BackgroundProperty, "Hover");
        // Resets to transparent instead of clearing, so the card can still be hit and hovered
        // again.
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        b.MouseLeftButtonUp += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Picks colors in turn by profile count and wraps around; with five colors, a sixth profile
    /// (count 5) gets index 0 again.
    /// </summary>
    private static string NextColor() => Profiles.Colors[Profiles.Data.Profiles.Count % Profiles.Colors.Length];

    public static ProfileEdit? EditNew(Window owner) => Edit(owner, L.T("Novo perfil"), null);

    /// <summary>
    /// Returns the trimmed name, color, avatar key and new photo bytes when OK is pressed with a
    /// non-blank name, or null on Cancel or close.
    /// </summary>
    public static ProfileEdit? Edit(Window owner, string title, Profile? existing) {
        var box = new TextBox { Text = existing?.Display ?? "", MinWidth = 300,
                                Margin = new(0, 6, 0, 14), Padding = new(4, 3, 4, 3) };
        string color = existing?.Color ?? NextColor();
        string avatar = existing?.Avatar ?? "";
        byte[]? newPhoto = null;
        // A stored photo is loaded only when the existing profile uses the photo avatar.
        var photo = existing is not null && existing.Avatar == ProfileAvatars.Photo ? ProfileAvatars.Load(existing) : null;
        // If that photo can't be loaded, the default picture is selected instead, so no choice
        // points at a missing image.
        if (avatar == ProfileAvatars.Photo && photo is null) avatar = "";
        // Placeholders so Redraw and the handlers can capture these before they are built; Redraw
        // must not run until they are assigned below.
        StackPanel swatches = null!;
        WrapPanel pictures = null!;
        Button choose = null!;
        Window dlg = null!;
        void Redraw() {
            swatches.Children.Clear();
            foreach (var c in Profiles.Colors) {
                var dot = new System.Windows.Shapes.Ellipse { Fill = ProfileAvatarView.BrushOf(c) };
                // Choosing a color redraws all tiles, because the pictures are drawn in the chosen
                // color.
                swatches.Children.Add(Selectable(22, dot, c == color, c, () => { color = c; Redraw(); }));
            }
            pictures.Children.Clear();
            string name = box.Text.Trim();
            // The empty key comes first and stands for the default picture drawn from the name;
            // the figures follow it.
            foreach (var f in new[] { "" }.Concat(ProfileAvatarView.Figures)) {
                var grid = new Grid { Width = 36, Height = 36 };
                ProfileAvatarView.Draw(grid, f, color, name, 36);
                pictures.Children.Add(Selectable(36, grid, avatar == f, ProfileAvatarView.FigureName(f), () => {
                    avatar = f; Redraw();
                }));
            }
            // A photo tile appears only once a photo is loaded or picked.
            if (photo is not null) {
                var grid = new Grid { Width = 36, Height = 36 };
                grid.Children.Add(ProfileAvatarView.PhotoCircle(photo));
                pictures.Children.Add(Selectable(36, grid, avatar == ProfileAvatars.Photo, L.T("Foto"), () => { avatar = ProfileAvatars.Photo; Redraw(); }));
            }
            // The same button is added again on each pass; Clear has already detached it, so it
            // can be re-parented.
            pictures.Children.Add(choose);
        }

        swatches = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 16) };
        pictures = new WrapPanel { Margin = new(0, 6, 0, 18), MaxWidth = 330 };
        choose = new Button {
            Content = L.T("Foto…"), ToolTip = L.T("Escolher uma foto do computador"),
            Padding = new(10, 3, 10, 3), Margin = new(2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        // Every keystroke redraws, since the default picture, always offered, is drawn from the
        // typed name.
        box.TextChanged += (_, _) => Redraw();
        // The box text was set before TextChanged was attached, so this is the first fill and it
        // runs after all panels exist.
        Redraw();
        choose.Click += (_, _) => {
            var dialog = new OpenFileDialog { Filter = L.T("Imagens") + "|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic" };
            // dlg is set by the time this runs, because the button can only be clicked once the
            // dialog is shown.
            if (dialog.ShowDialog(dlg) != true) return;
            try {
                // MakePhoto and FromBytes may throw on an unreadable file; the earlier photo, bytes
                // and choice are kept, because newPhoto is set only once the bytes decode.
                var made = ProfileAvatars.MakePhoto(dialog.FileName);
                photo = ProfileAvatars.FromBytes(made);
                newPhoto = made;
                avatar = ProfileAvatars.Photo;
                Redraw();
            } catch (Exception ex) {
                // After an error the dialog stays open and the earlier selection is kept.
                Dialog.Show(L.T("Imagem"), L.T("Não foi possível usar esta imagem: {0}", ex.Message));
            }
        };

        var panel = new StackPanel { Margin = new(20) };
        panel.Children.Add(new TextBlock { Text = L.T("Nome") });
        panel.Children.Add(box);
        panel.Children.Add(new TextBlock { Text = L.T("Cor") });
        panel.Children.Add(swatches);
        panel.Children.Add(new TextBlock { Text = L.T("Imagem") });
        panel.Children.Add(pictures);
        // Tells OK apart from Cancel or closing the window.
        bool done = false;
        var ok = new Button { Content = L.T("OK"), IsDefault = true, MinWidth = 80,
                              Padding = new(12, 4, 12, 4), Margin = new(0, 0, 6, 0) };
        var cancel = new Button { Content = L.T("Cancelar"), IsCancel = true, MinWidth = 80,
                                  Padding = new(12, 4, 12, 4) };
        panel.Children.Add(new StackPanel {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { ok, cancel }
        });
        dlg = NewWindow(title, owner, panel);
        ok.Click += (_, _) => {
            // A blank name leaves the dialog open with no message; IsDefault makes Enter take this
            // path too.
            if (box.Text.Trim().Length > 0) { done = true; dlg.Close(); }
        };
        // Selecting the whole name lets typing replace an existing name at once.
        dlg.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        dlg.ShowDialog();
        // Bytes are sent only when the photo is the final choice: picking a photo and then a
        // figure yields null. An existing photo left unchanged also yields null, with the avatar
        // still set to Photo.
        return done ? new ProfileEdit(box.Text.Trim(), color, avatar, avatar == ProfileAvatars.Photo ? newPhoto : null) : null;
    }

    /// <summary>
    /// Calls changed after each add, edit or delete so the caller can refresh, and returns when the
    /// window closes.
    /// </summary>
    public static void Manage(Window owner, Action changed) {
        var list = new StackPanel { MinWidth = 440 };
        Window? dlg = null;

        void Redraw() {
            // Reloads on every pass so edits and open state from other windows appear.
            Profiles.Reload();
            list.Children.Clear();
            foreach (var p in Profiles.Data.Profiles) {
                bool current = p.Id == Profiles.Current.Id;
                // The current profile always counts as open.
                bool open = current || Profiles.IsOpen(p);
                var row = new DockPanel { Margin = new(0, 4, 0, 4) };
                var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                DockPanel.SetDock(buttons, Dock.Right);
                if (!current) Btn(L.T("Abrir"), L.T("Abrir este perfil noutra janela"), () => Profiles.Open(p));
                Btn(L.T("Editar"), L.T("Mudar o nome, a cor e a imagem"), () => {
                    var edit = Edit(dlg!, L.T("Editar perfil"), p);
                    if (edit is not null) { Profiles.Update(p, edit); Redraw(); changed(); }
                });
                var del = Btn(L.T("Apagar"), L.T("Apagar o perfil e os dados dele"), () => {
                    // Checked again at click time, since the profile may have been opened after
                    // the row was drawn.
                    if (Profiles.IsOpen(p)) { Dialog.Show(L.T("Apagar perfil"), L.T("Feche primeiro a IXMEDEX do perfil \"{0}\".", p.Display)); return; }
                    if (!Dialog.Confirm(L.T("Apagar perfil"), L.T("Apagar o perfil \"{0}\"? Os favoritos, o histórico, as palavras-passe, os cookies e as extensões dele são apagados e não podem ser recuperados.", p.Display), L.T("Apagar"))) return;
                    Profiles.Delete(p); Redraw(); changed();
                });
                // The "principal" profile and the current one can't be deleted; the tooltips below
                // give the reason.
                del.IsEnabled = p.Id != "principal" && !current;
                if (p.Id == "principal") del.ToolTip = L.T("O perfil principal não se pode apagar");
                else if (current) del.ToolTip = L.T("Para apagar este perfil, abra outro e apague-o a partir de lá");
                // The buttons are added first and docked right, so the name row, added last, fills
                // the rest of the row.
                row.Children.Add(buttons);
                var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
                nameRow.Children.Add(ProfileAvatarView.Avatar(p, 28));
                nameRow.Children.Add(new TextBlock { Text = p.Display, Margin = new(10, 0, 0, 0),
                                                VerticalAlignment = VerticalAlignment.Center,
                                                FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal });
                if (current || open)
                    nameRow.Children.Add(new TextBlock {
                        Text = current ? L.T("(este)") : L.T("(aberto)"), Opacity = 0.6,
                        Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                    });
                row.Children.Add(nameRow);
                list.Children.Add(row);

                // A local function can be called before its declaration; it captures this
                // iteration's buttons panel, so each row gets its own buttons.
                Button Btn(string text, string tip, Action act) {
                    var button = new Button { Content = text, ToolTip = tip, Padding = new(10, 3, 10, 3), Margin = new(6, 0, 0, 0) };
                    button.Click += (_, _) => act();
                    buttons.Children.Add(button);
                    return button;
                }
            }
        }

        var add = new Button { Content = L.T("＋ Adicionar perfil"), HorizontalAlignment = HorizontalAlignment.Left,
                               Padding = new(12, 4, 12, 4), Margin = new(0, 14, 0, 0) };
        add.Click += (_, _) => {
            var edit = EditNew(dlg!);
            if (edit is null) return;
            // The new profile is added, the list and caller refreshed, and then the profile is
            // opened straight away.
            var p = Profiles.Add(edit);
            Redraw(); changed();
            Profiles.Open(p);
        };
        var panel = new StackPanel { Margin = new(20) };
        panel.Children.Add(list);
        panel.Children.Add(add);
        dlg = NewWindow(L.T("Gerir perfis"), owner, panel);
        Redraw();
        dlg.ShowDialog();
    }

    // Elemento redondo selecionável (avatar ou cor) com moldura
    internal static Border Selectable(double size, UIElement content, bool on, string tip, Action click) {
        // Half the outer size as corner radius makes a circle; size 22 gives a 30×30 border with
        // radius 15. Only the selected item gets a 2-pixel ring.
        var b = new Border {
            Width = size + 8, Height = size + 8, CornerRadius = new((size + 8) / 2), Padding = new(2),
            BorderThickness = new(on ? 2 : 0), Margin = new(0, 0, 6, 6),
            Cursor = Cursors.Hand, ToolTip = tip, Background = Brushes.Transparent, Child = content
        };
        b.SetResourceReference(Border.BorderBrushProperty, "Fg");
        // Screen readers read the tooltip text as the item's name.
        System.Windows.Automation.AutomationProperties.SetName(b, tip);
        b.MouseLeftButtonUp += (_, _) => click();
        return b;
    }
}
}
