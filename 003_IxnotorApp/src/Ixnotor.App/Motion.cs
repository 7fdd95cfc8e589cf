using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace Ixnotor.App;

/// The app mirrors the system motion setting rather than keeping its own
/// preference, so there is no separate setting to drift out of sync.
/// Reduced motion disables this; it never adds motion.

public static class Motion {
	private static readonly UISettings Settings = new();
	public static bool AnimationsEnabled {
		// Read from the system setting on every access, so a change applies to the next animation.
		get { return Settings.AnimationsEnabled; }
	}

	/// Fade-and-rise once on first display. `index` staggers container contents;
	/// at reduced motion the element renders in its final state and transform.
	public static T Entrance<T>(this T element, int index = 0) where T : UIElement {
		if (!AnimationsEnabled) {
			return element;
		}
		element.Opacity = 0;
		TranslateTransform translate = new();
		translate.Y = 6;
		element.RenderTransform = translate;
		// Each index adds 30 ms, capped at index 10 (300 ms), so long lists don't wait.
		TimeSpan delay = TimeSpan.FromMilliseconds(Math.Min(index, 10) * 30);
		CubicEase ease = new();
		ease.EasingMode = EasingMode.EaseOut;
		Storyboard story = new();
		DoubleAnimation opacity = new();
		opacity.To = 1;
		opacity.BeginTime = delay;
		opacity.Duration = TimeSpan.FromSeconds(0.32);
		opacity.EasingFunction = ease;
		Storyboard.SetTarget(opacity, element);
		Storyboard.SetTargetProperty(opacity, "Opacity");
		DoubleAnimation rise = new();
		rise.To = 0;
		rise.BeginTime = delay;
		rise.Duration = TimeSpan.FromSeconds(0.32);
		rise.EasingFunction = ease;
		Storyboard.SetTarget(rise, translate);
		Storyboard.SetTargetProperty(rise, "Y");
		story.Children.Add(opacity);
		story.Children.Add(rise);
		// An element not yet in the tree waits for its first Loaded; the handler removes itself so
		// the entrance plays only once.
		if (element is FrameworkElement framework && !framework.IsLoaded) {
			RoutedEventHandler? begin = null;
			begin = (_, _) => {
				framework.Loaded -= begin;
				story.Begin();
			};
			framework.Loaded += begin;
		} else {
			story.Begin();
		}
		return element;
	}

	/// Hover feedback uses the theme's own token at half alpha rather than
	/// ControlElevationBorderBrush, which is near-white even in the dark theme.
	public static Brush HoverFill(FrameworkElement scope) {
		// A brush that is not solid is returned unchanged, since only a solid colour can have its
		// alpha halved.
		if (Theme.Brush(scope, "IxnotorControlFill") is not SolidColorBrush control) {
			return Theme.Brush(scope, "IxnotorControlFill");
		}
		// Alpha is halved with integer division; alpha 255 becomes 127.
		return new SolidColorBrush(Color.FromArgb((byte)(control.Color.A / 2), control.Color.R, control.Color.G, control.Color.B));
	}

	public static TextBlock TabularDigits(this TextBlock text) {
		// Tabular numerals give every digit the same advance, so changing counters don't shift the
		// text beside them.
		Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular);
		return text;
	}
}
