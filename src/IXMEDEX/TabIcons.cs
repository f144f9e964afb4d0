using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace IXMEDEX;

/// <summary>
/// Glyphs for tab headers and frames: stand-ins for a page without a favicon, the new
/// tab page's logo, and a few marks drawn in code so they stay crisp at any size.
/// </summary>
public static class TabIcons
{
	/// <summary>
	/// Null yields no icon. The new tab page shows the app logo, a URL whose path ends in .pdf gets
	/// the PDF sheet, and anything else, including a string that is not an absolute URI, gets the
	/// globe.
	/// </summary>
	public static ImageSource? Fallback(string url)
	{
		if (url is null) return null;
		if (UrlHelper.IsNewTab(url)) return Logo.Value;
		return Uri.TryCreate(url, UriKind.Absolute, out var u) && u.AbsolutePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
			? Pdf.Value : Globe.Value;
	}

	private static readonly Lazy<ImageSource> Logo = new(() =>
	{
		var bitmap = new BitmapImage();
		bitmap.BeginInit();
		bitmap.StreamSource = typeof(NewTabPage).Assembly.GetManifestResourceStream("IXMEDEX.logo.png");
		// Decoding at 32 pixels wide serves a 16-pixel slot at 200% scaling; the height follows
		// the image's aspect ratio.
		bitmap.DecodePixelWidth = 32; // Ok for HiDPI, small enough to decode instantly
		// OnLoad reads the whole stream during EndInit, so the bitmap holds no reference to the
		// resource stream afterwards.
		bitmap.CacheOption = BitmapCacheOption.OnLoad;
		bitmap.EndInit();
		// Frozen, one shared instance can be used from any thread and by every tab.
		bitmap.Freeze();
		return bitmap;
	});

	// The app mark, for anywhere a user expects a square tile to stand for a page - a
	// top site, the Start menu.
	public static ImageSource AppLogo => Logo.Value;

	/// <summary>
	/// The private-window mark: a hat above a pair of glasses. Two shapes, so it drops
	/// into any frame without carrying colours around; pass a theme-resource key for
	/// <paramref name="brush"/> to tint it.
	/// </summary>
	public static FrameworkElement Incognito(Thickness margin = default, string brushKey = "Fg")
	{
		// the hat: its crown and brim, filled
		var hat = new Path
		{
			Data = Geometry.Parse("M4.4,6.3 L5.2,2 C5.3,1.3 5.8,1 6.4,1 H9.6 C10.2,1 10.7,1.3 10.8,2 L11.6,6.3 Z M0.8,6.5 H15.2 C15.2,7.4 14.5,8 13.6,8 H2.4 C1.5,8 0.8,7.4 0.8,6.5 Z"),
		};
		// the glasses: two round lenses and the bridge, stroked
		var glasses = new Path
		{
			StrokeThickness = 1.5,
			Data = Geometry.Parse("M2,11.8 A2.4,2.4 0 1 0 6.8,11.8 A2.4,2.4 0 1 0 2,11.8 Z M9.2,11.8 A2.4,2.4 0 1 0 14,11.8 A2.4,2.4 0 1 0 9.2,11.8 Z M6.8,11.5 H9.2"),
		};
		// A resource reference rather than a fixed brush, so the mark follows a theme change while
		// it is on screen.
		hat.SetResourceReference(Shape.FillProperty, brushKey);
		glasses.SetResourceReference(Shape.StrokeProperty, brushKey);
		return new Grid
		{
			Width = 16, Height = 16, Margin = margin,
			VerticalAlignment = VerticalAlignment.Center,
			Children = { hat, glasses },
		};
	}

	public static ImageSource Settings() => Gear.Value;

	// Drawn rather than shipped as a glyph, so it stays crisp at the size a frame uses:
	// eight rounded teeth around a disc, with the hub cut out.
	private static readonly Lazy<ImageSource> Gear = new(() =>
	{
		const double cx = 8, r = 5.4, tooth = 2.8;
		var teeth = new GeometryGroup { FillRule = FillRule.Nonzero };
		// Eight teeth, 45 degrees apart, each a 2.8-wide bar from y 0.6 to 4.0, rotated about the
		// centre (8,8).
		for (var i = 0; i < 8; i++)
			teeth.Children.Add(new RectangleGeometry(new Rect(cx - tooth / 2, 0.6, tooth, 3.4),
				0.6, 0.6, new RotateTransform(i * 45, cx, cx)));
		// The disc of radius 5.4 overlaps the inner ends of the teeth; Nonzero fills the overlap
		// once instead of cutting a hole there.
		teeth.Children.Add(new EllipseGeometry(new Point(cx, cx), r, r));
		// Cutting out a radius 2.2 hub leaves a ring with teeth, so the background shows through
		// the middle.
		var gear = Geometry.Combine(teeth, new EllipseGeometry(new Point(cx, cx), 2.2, 2.2), GeometryCombineMode.Exclude, null);
		DrawingImage drawing = new(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(110, 110, 110)), null, gear));
		drawing.Freeze();
		return drawing;
	});

	// A spoked sphere, the classic stand-in for any ordinary page
	private static readonly Lazy<ImageSource> Globe = new(() =>
	{
		// Alpha 176 of 255 keeps the globe muted beside real favicons.
		var line = new Pen(new SolidColorBrush(Color.FromArgb(176, 128, 128, 128)), 1.1);
		DrawingImage drawing = new(new GeometryDrawing(null, line, Geometry.Parse(
			"M8,1.5 A6.5,6.5 0 1 1 7.99,1.5 Z " +
			"M8,1.5 C5,4 5,12 8,14.5 M8,1.5 C11,4 11,12 8,14.5 " +
			"M1.8,6 H14.2 M1.8,10 H14.2")));
		drawing.Freeze();
		return drawing;
	});

	// A sheet with its corner turned and a red PDF medallion, for any page serving its own
	// document: the favicon is absent there and the world globe would call a report a site.
	private static readonly Lazy<ImageSource> Pdf = new(() =>
	{
		var red = new SolidColorBrush(Color.FromRgb(217, 48, 37));
		DrawingGroup group = new();
		group.Children.Add(new GeometryDrawing(Brushes.White,
			new Pen(new SolidColorBrush(Color.FromRgb(138, 138, 138)), 0.8),
			Geometry.Parse("M3,0.5 H10.5 L14,4 V15.5 H3 Z")));
		group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(200, 200, 200)), null,
			Geometry.Parse("M10.5,0.5 V4 H14 Z")));
		// The medallion runs from x 1 to 13, so its centre is at x 7 and y 10.5; the label is
		// centred on that point.
		group.Children.Add(new GeometryDrawing(red, null, new RectangleGeometry(new Rect(1, 7.5, 12, 6), 1, 1)));
		var label = new FormattedText("PDF", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
			new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Condensed), 5.2, Brushes.White, 1);
		group.Children.Add(new GeometryDrawing(Brushes.White, null,
			label.BuildGeometry(new Point(7 - label.Width / 2, 10.5 - label.Height / 2))));
		DrawingImage drawing = new(group);
		drawing.Freeze();
		return drawing;
	});
}
