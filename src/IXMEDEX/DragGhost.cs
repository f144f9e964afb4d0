using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace IXMEDEX;

/// <summary>
/// Draws a transparent, always-on-top copy of a dragged element that follows the cursor during a WPF drag.
/// The ghost is click-through, so it never steals hit-testing from the window underneath it.
/// </summary>
public static class DragGhost
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;   // mouse events pass through to whatever's underneath
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;    // no taskbar entry, no alt-tab
    private const int WS_EX_NOACTIVATE = 0x08000000;    // doesn't take focus

    /// <summary>
    /// Start a drag from a UI element: show a ghost copy that follows the cursor while the drag runs. Also dims the
    /// source so there's one visible body, not two — pass <c>dimSource: false</c> to leave the source untouched.
    /// </summary>
    public static DragDropEffects Drag(FrameworkElement source, object data, Point grab, bool dimSource = true)
    {
        // Disposed when DoDragDrop returns, including on exception, so the ghost closes and the
        // source opacity is restored on every exit path.
        using var ghost = new Follower(source, grab, dimSource);
        // GiveFeedback fires repeatedly on the source during the modal drag loop, which makes it
        // the hook for moving the ghost while DoDragDrop blocks.
        void OnFeedback(object? sender, GiveFeedbackEventArgs e) => ghost.Move();
        source.GiveFeedback += OnFeedback;
        try { return DragDrop.DoDragDrop(source, data, DragDropEffects.Move); }
        finally { source.GiveFeedback -= OnFeedback; }
    }

    /// <summary>
    /// A drag that uses no ghost window at all. <paramref name="onMove"/> runs while the drag is in progress — pass a
    /// callback that moves whatever visual you already have, so the element itself is the drag image.
    /// </summary>
    public static DragDropEffects DragWith(FrameworkElement source, object data, Action onMove)
    {
        // Called on each GiveFeedback, so onMove runs many times per drag and must be cheap.
        void OnFeedback(object? sender, GiveFeedbackEventArgs e) => onMove();
        source.GiveFeedback += OnFeedback;
        try { return DragDrop.DoDragDrop(source, data, DragDropEffects.Move); }
        finally { source.GiveFeedback -= OnFeedback; }
    }

    /// <summary>The cursor's current screen position, in device pixels. Inside a drag that's the one thing to trust.</summary>
    public static Point CursorScreen()
    {
        // Reads the OS cursor rather than WPF mouse position, which is not updated reliably inside
        // the drag loop.
        Native.GetCursorPos(out var p);
        return new Point(p.X, p.Y);
    }

    // Renders the source into a bitmap and wraps it in a transparent, click-through window.
    private static Window Build(FrameworkElement source, ImageSource? preview = null)
    {
        // The bitmap is sized in device pixels so the copy stays sharp; for example, 100×40 DIPs
        // at 150% scaling gives 150×60 pixels. Max(1, …) keeps a zero-size element from producing
        // an invalid 0×0 bitmap.
        var dpi = VisualTreeHelper.GetDpi(source);
        var bitmap = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(source.ActualWidth * dpi.DpiScaleX)),
            Math.Max(1, (int)Math.Ceiling(source.ActualHeight * dpi.DpiScaleY)),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        // Drawing through a VisualBrush at origin 0,0 ignores the source's offset within its
        // parent, which rendering the element directly would carry over.
        using (var dc = visual.RenderOpen()) dc.DrawRectangle(new VisualBrush(source), null, new Rect(0, 0, source.ActualWidth, source.ActualHeight));
        bitmap.Render(visual);

        var chip = new Rectangle { Width = source.ActualWidth, Height = source.ActualHeight, Opacity = 0.85, Fill = new ImageBrush(bitmap),
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.25 } };
        FrameworkElement content = chip;

        if (preview is not null)
        {
            var card = new Border
            {
                Width = 320,
                Height = 320 * preview.Height / Math.Max(1, preview.Width),
                Background = new ImageBrush(preview) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Top },
                BorderBrush = new SolidColorBrush(Color.FromArgb(85, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(0, 6, 6, 6),
                Opacity = 0.92,
            };
            chip.Opacity = 1; chip.Effect = null;       // the shadow now goes on the whole panel instead
            content = new StackPanel
            {
                Margin = new Thickness(0, 0, 12, 12),
                Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.3 },
                Children = { chip, card },
            };
        }

        var window = new Window
        {
            Content = content,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            IsHitTestVisible = false,
        };
        // The handle exists only after SourceInitialized, so the extended styles are applied here,
        // before the window is first shown.
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // The new flags are OR-ed into the current style so the layered transparency WPF
            // already set stays intact.
            Native.SetWindowLong(hwnd, GWL_EXSTYLE, Native.GetWindowLong(hwnd, GWL_EXSTYLE)
                | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        };
        return window;
    }

    /// <summary>
    /// Has this press become a drag yet? True once the pointer has cleared the system's drag threshold on either axis.
    /// </summary>
    public static bool Moved(Point start, Point now) =>
        Math.Abs(now.X - start.X) >= SystemParameters.MinimumHorizontalDragDistance
     || Math.Abs(now.Y - start.Y) >= SystemParameters.MinimumVerticalDragDistance;

    /// <summary>
    /// Shows a ghost copy of <paramref name="source"/> under the cursor so a drag *looks* like it's moving across —
    /// and, if a <paramref name="preview"/> is given, a card with that picture appears below it.
    /// Position it where the drag starts, <see cref="Move"/> it with the cursor, dispose when done.
    /// </summary>
    public sealed class Follower : IDisposable
    {
        private readonly Window _window;
        private readonly FrameworkElement _source;
        private readonly Point _grab;               // where on the element the user grabbed it (logical px)
        private readonly Matrix _fromDevice;         // cursor is absolute; windows are laid out in DIPs
        private readonly double _opacity;

        public Follower(FrameworkElement source, Point grab, bool dimSource = true, ImageSource? preview = null)
        {
            _source = source;
            _grab = grab;
            _opacity = source.Opacity;
            _window = Build(source, preview);
            // With no presentation source, the identity transform assumes 96 DPI, so the ghost
            // would be offset on scaled displays.
            _fromDevice = PresentationSource.FromVisual(source)?.CompositionTarget.TransformFromDevice ?? Matrix.Identity;
            if (dimSource) source.Opacity = 0.4;    // one visible body during the drag, not two
            // Positioned before Show so the window never flashes at its default location.
            Move();
            _window.Show();
        }

        public void Move()
        {
            Native.GetCursorPos(out var p);
            var d = _fromDevice.Transform(new Point(p.X, p.Y));
            // Subtracting the grab point keeps the same spot of the element under the cursor.
            _window.Left = d.X - _grab.X;
            _window.Top = d.Y - _grab.Y;
        }

        public void Dispose()
        {
            _window.Close();
            // Restores the opacity captured at construction, not a fixed value, so any earlier
            // dimming is preserved.
            _source.Opacity = _opacity;
        }
    }
}
