/*
 * Shows a borderless, transparent window with a blue glow fading in from all four edges and a ring
 * pointer drawn on a canvas over the same area. The constructor builds the visuals. Once the
 * native handle exists, it adds extended styles so input passes through the window and it never
 * activates. Place stores the target rectangle in device pixels and moves or hides the window.
 * ShowPointer reads that stored rectangle to turn fractional coordinates into canvas units, so
 * Place should run first.
 */
using System;
using System.Linq;
using System.Windows;using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;using System.Windows.Shapes;using System.Windows.Threading;
namespace IXMEDEX;
// Assist-view glow: a four-edge blue inward glow overlay, click-through, touch-transparent,
// and excluded from every capture (WDA_EXCLUDEFROMCAPTURE) so it never ends up in a recording or screenshot.
sealed class GlowOverlay : Window
{
    readonly Canvas _canvas = new();
    readonly Ellipse _ring;
    readonly DispatcherTimer _hideRing;
    /// <summary>
    /// This is the last rectangle given to Place, in screen pixels. Until Place runs it holds its
    /// default, and ShowPointer puts the ring at the canvas origin.
    /// </summary>
    Native.RECT _ext;
    public GlowOverlay(Window owner)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;
        Focusable = false;

        // Four edge gradients, blue at the edge fading to transparent toward the content.
        Color blue = ((SolidColorBrush)Application.Current.Resources["AssistViewGlow"]).Color;
        // Stop 0 sits at (x1,y1) in relative brush space and is the opaque side at alpha 176. So
        // Edge(0,0,0,1) is strongest at the top and fades downward.
        Brush Edge(double x1, double y1, double x2, double y2) => new LinearGradientBrush(
            new GradientStopCollection {
                new GradientStop(Color.FromArgb(176, blue.R, blue.G, blue.B), 0),
                new GradientStop(Color.FromArgb(0, blue.R, blue.G, blue.B), 1) },
            new Point(x1, y1), new Point(x2, y2));
        var grid = new Grid();
        // Each 14-unit strip stretches along the other axis. The canvas is added last, so the ring
        // draws above the strips.
        grid.Children.Add(new Rectangle { VerticalAlignment = VerticalAlignment.Top, Height = 14, Fill = Edge(0,0,0,1) });
        grid.Children.Add(new Rectangle { VerticalAlignment = VerticalAlignment.Bottom, Height = 14, Fill = Edge(0,1,0,0) });
        grid.Children.Add(new Rectangle { HorizontalAlignment = HorizontalAlignment.Left, Width = 14, Fill = Edge(0,0,1,0) });
        grid.Children.Add(new Rectangle { HorizontalAlignment = HorizontalAlignment.Right, Width = 14, Fill = Edge(1,0,0,0) });
        _ring = new Ellipse { Width = 40, Height = 40, Stroke = (Brush)Application.Current.Resources["AssistPointer"], StrokeThickness = 4, Visibility = Visibility.Hidden };
        _canvas.Children.Add(_ring);
        grid.Children.Add(_canvas);
        Content = grid;

        _hideRing = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _hideRing.Tick += (_, _) => HidePointer();
        // SourceInitialized is the first point where the HWND exists, and it comes before the
        // window is first shown.
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            const int GWL_EXSTYLE = -20;
            const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000, WS_EX_LAYERED = 0x00080000;
            Native.SetWindowLong(h, GWL_EXSTYLE,
                Native.GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            Native.SetWindowDisplayAffinity(h, Native.WDA_EXCLUDEFROMCAPTURE);
        };
    }
    public void Place(Native.RECT ext, bool hide)
    {
        _ext = ext;
        var hwnd = new WindowInteropHelper(this).Handle;
        // When there is no handle yet, the rectangle is still kept for ShowPointer, but the window
        // is not moved.
        if (hwnd == IntPtr.Zero)
            return;
        // SetWindowPos sizes and shows the window in one call. Its width and height come from
        // Right minus Left and Bottom minus Top.
        if (hide)
            Native.ShowWindow(hwnd, Native.SW_HIDE);
        else
            Native.SetWindowPos(hwnd, IntPtr.Zero, ext.Left, ext.Top, ext.Right - ext.Left, ext.Bottom - ext.Top, Native.SWP_NOACTIVATE | Native.SWP_NOZORDER | Native.SWP_SHOWWINDOW);
    }
    public void ShowPointer(double x, double y, bool click)
    {
        Dispatcher.BeginInvoke(() =>
        {
            var src = PresentationSource.FromVisual(this);
            var scaleX = src?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            var scaleY = src?.CompositionTarget?.TransformToDevice.M22 ?? 1;
            // For example, x of 0.5 across 1920 pixels at a 1.5 scale gives 1920 × 0.5 / 1.5,
            // which is 640 units.
            double px = x * (_ext.Right - _ext.Left) / scaleX, py = y * (_ext.Bottom - _ext.Top) / scaleY;
            double size = click ? 56 : 40;
            _ring.Width = _ring.Height = size;
            _ring.StrokeThickness = click ? 6 : 4;
            // Subtracting half the size centres the ring on the point. A click ring of 56 is
            // offset by 28.
            Canvas.SetLeft(_ring, px - size / 2);
            Canvas.SetTop(_ring, py - size / 2);
            _ring.Visibility = Visibility.Visible;
            // Restarting the timer gives the ring a fresh four seconds on every call.
            _hideRing.Stop();
            _hideRing.Start();
            if (click)
            {
                // Each click gets its own one-shot timer. After 250 ms it shrinks the ring back to
                // 40 around the px and py captured here.
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                t.Tick += (_, _) => { t.Stop();  _ring.Width = _ring.Height = 40; _ring.StrokeThickness = 4; Canvas.SetLeft(_ring, px-20); Canvas.SetTop(_ring, py-20); };
                t.Start();
            }
        });
    }
    /// <summary>
    /// Each edge brush is rebuilt in its old direction, with a starting alpha of 192. Unlike the
    /// pointer methods, this runs on the caller's thread without going through the Dispatcher.
    /// </summary>
    public void SetColor(Color c)
    {
        foreach (var r in ((Grid)Content).Children.OfType<Rectangle>())
            if (r.Fill is LinearGradientBrush b)
                r.Fill = new LinearGradientBrush(new GradientStopCollection {
                    new GradientStop(Color.FromArgb(192, c.R, c.G, c.B), 0),
                    new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1) }, b.StartPoint, b.EndPoint);
    }
    /// <summary>
    /// This is called both by the timer tick and from outside. Stopping the timer here keeps it
    /// from firing again.
    /// </summary>
    public void HidePointer() => Dispatcher.BeginInvoke(() => { _ring.Visibility = Visibility.Hidden; _hideRing.Stop(); });
}
