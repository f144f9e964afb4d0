using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace IXMEDEX;

/// <summary>
/// The red mark shown while something is recording: a dot, or a microphone
/// glyph when only audio is taken. Every animated mark shares one pulsing
/// brush; still marks use a frozen one.
/// </summary>
public static class RecordIcons
{
	static readonly Color Dark = Color.FromRgb(0x6E, 0x08, 0x08);
	static readonly Color Bright = Color.FromRgb(0xFF, 0x2D, 0x1F);

	/// <summary>
	/// Guards against restarting the animation, which would make the pulse jump back to its start.
	/// </summary>
	static bool _running;

	/// <summary>
	/// Left unfrozen, since a frozen brush cannot be animated; every animated mark shares this one.
	/// </summary>
	static readonly SolidColorBrush Pulse = new(Bright);
	static readonly SolidColorBrush Still = Frozen(Bright);

	static SolidColorBrush Frozen(Color c)
	{
		var b = new SolidColorBrush(c);
		b.Freeze();
		return b;
	}

	/// <summary>Animates every mark there is, all at once.</summary>
	public static void SetRunning(bool on)
	{
		if (on == _running) return;
		_running = on;
		if (!on)
		{
			// Clearing the animation puts the brush back to its base colour, Bright.
			Pulse.BeginAnimation(SolidColorBrush.ColorProperty, null);
			return;
		}
		// One second dark to bright, then reversed, so one full pulse lasts two seconds.
		Pulse.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(Dark, Bright, TimeSpan.FromSeconds(1))
		{
			AutoReverse = true,
			RepeatBehavior = RepeatBehavior.Forever,
			EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
		});
	}

	public static FrameworkElement Make(bool audioOnly, double size, bool animated = true)
	{
		var brush = animated ? Pulse : Still;
		if (!audioOnly)
			return new Ellipse { Width = size, Height = size, Fill = brush, VerticalAlignment = VerticalAlignment.Center };
		return new TextBlock
		{
			Text = "\uE995", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size + 2,
			Foreground = brush, VerticalAlignment = VerticalAlignment.Center
		};
	}
}
