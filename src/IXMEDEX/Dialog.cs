using System.Windows;
using System.Windows.Controls;

namespace IXMEDEX;

/// <summary>Styled replacement for MessageBox, so dialogs match the app's theme. Returns the index of the
/// button that was pressed (0 = the first).</summary>
static class Dialog
{
    public static int Show(string title, string text, params string[] buttons)
    {
        // The owner is set only once the main window is loaded, since an unshown window cannot own
        // a dialog.
        var owner = Application.Current?.MainWindow is { IsLoaded: true } w ? w : null;
        int result = -1;

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var dlg = new Window
        {
            Title = title, Owner = owner, Width = 420,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = owner is null,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) },
                    row,
                },
            },
        };
        // A dynamic reference means a theme switch also recolours an open dialog.
        dlg.SetResourceReference(Control.BackgroundProperty, "BarBg");

        if (buttons.Length == 0) buttons = ["OK"];
        for (int i = 0; i < buttons.Length; i++)
        {
            // The loop variable is copied so each handler records its own index.
            int index = i;
            var button = new Button
            {
                Content = buttons[i], MinWidth = 80, Padding = new Thickness(12, 4, 12, 4),
                IsDefault = i == 0, Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 0),
            };
            button.Click += (_, _) => { result = index; dlg.Close(); };
            row.Children.Add(button);
        }
        // a single button is a notice: Escape closes it. In confirmations Escape does nothing.
        if (buttons.Length == 1) ((Button)row.Children[0]).IsCancel = true;
        // focus the first button so the keyboard works as soon as the dialog opens
        dlg.Loaded += (_, _) => ((Button)row.Children[0]).Focus();
        dlg.ShowDialog();
        // Closing with the title bar button leaves the result at -1, except in one-button notices,
        // which always report 0.
        return buttons.Length == 1 ? 0 : result;
    }

    public static bool Confirm(string title, string text, string yes) =>
        Show(title, text, yes, L.T("Cancelar")) == 0;
}
