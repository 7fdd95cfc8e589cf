namespace Ixnotor.App;

/// The app mirrors the system motion setting rather than keeping its own
/// preference, so there is no separate setting to drift out of sync.
/// Reduced motion disables this; it never adds motion.

public static class Motion {
	private static readonly Windows.UI.ViewManagement.UISettings Settings = new ();
	public static bool AnimationsEnabled {
		get { return Settings.AnimationsEnabled; }
	}

	/// Fade-and-rise once on first display. `index` staggers container contents;
	/// at reduced motion the element renders in its final state and transform.
	public static T Entrance<T>(this T element, int index = 0) where T : Microsoft.UI.Xaml.UIElement {
		if (AnimationsEnabled == false) {
			return element;
		}
		element.Opacity = 0;
		Microsoft.UI.Xaml.Media.TranslateTransform translate = new ();
		translate.Y = 6;
		element.RenderTransform = translate;
		System.TimeSpan delay = System.TimeSpan.FromMilliseconds(System.Math.Min(index, 10) * 30);
		Microsoft.UI.Xaml.Media.Animation.CubicEase ease = new ();
		ease.EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut;
		Microsoft.UI.Xaml.Media.Animation.Storyboard story = new ();
		Microsoft.UI.Xaml.Media.Animation.DoubleAnimation opacity = new ();
		opacity.To = 1;
		opacity.BeginTime = delay;
		opacity.Duration = System.TimeSpan.FromSeconds(0.32);
		opacity.EasingFunction = ease;
		Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(opacity, element);
		Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(opacity, "Opacity");
		Microsoft.UI.Xaml.Media.Animation.DoubleAnimation rise = new ();
		rise.To = 0;
		rise.BeginTime = delay;
		rise.Duration = System.TimeSpan.FromSeconds(0.32);
		rise.EasingFunction = ease;
		Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(rise, translate);
		Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(rise, "Y");
		story.Children.Add(opacity);
		story.Children.Add(rise);
		if (element is Microsoft.UI.Xaml.FrameworkElement framework && framework.IsLoaded == false) {
			Microsoft.UI.Xaml.RoutedEventHandler? begin = null;
			begin = (object _, Microsoft.UI.Xaml.RoutedEventArgs _) => {
				framework.Loaded -= begin;
				story.Begin();
			}
			;
			framework.Loaded += begin;
		} else {
			story.Begin();
		}
		return element;
	}

	/// Hover feedback uses the theme's own token at half alpha rather than
	/// ControlElevationBorderBrush, which is near-white even in the dark theme.
	public static Microsoft.UI.Xaml.Media.Brush HoverFill(Microsoft.UI.Xaml.FrameworkElement scope) {
		if (Theme.Brush(scope, "IxnotorControlFill") is not Microsoft.UI.Xaml.Media.SolidColorBrush control) {
			return Theme.Brush(scope, "IxnotorControlFill");
		}
		return new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb((byte)(control.Color.A / 2), control.Color.R, control.Color.G, control.Color.B));
	}

	public static Microsoft.UI.Xaml.Controls.TextBlock TabularDigits(this Microsoft.UI.Xaml.Controls.TextBlock text) {
		Microsoft.UI.Xaml.Documents.Typography.SetNumeralAlignment(text, Microsoft.UI.Xaml.FontNumeralAlignment.Tabular);
		return text;
	}
}
