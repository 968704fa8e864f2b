using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace SelviLio.Services;

/// <summary>The look of the advanced view: the detail pages' header over the soft backdrop, and a
/// gradient of a title's own colours where a picture is missing.</summary>
public static class Glass
{
    /// <summary>
    /// Styles a detail page: a scrim over the backdrop that keeps the text readable (the title's
    /// gradient when there is no cover to show), the play button as the accent, the other buttons
    /// translucent and the title in light text.
    /// </summary>
    public static void StyleDetail(Button play, Button[] others, TextBlock title, string? cover, Image backdrop, Border scrim)
    {
        scrim.Background = string.IsNullOrEmpty(cover)
            ? TitleGradient(title.Text, 0.6)
            : new SolidColorBrush(ColorHelper.FromArgb(0xCC, 0x0B, 0x12, 0x20));
        play.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        foreach (var b in others) b.Background = new SolidColorBrush(ColorHelper.FromArgb(0x33, 255, 255, 255));
        title.Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"];
    }

    /// <summary>A diagonal two-colour gradient picked by the title's text, so the same title always
    /// gets the same colours.</summary>
    public static Brush TitleGradient(string title, double opacity)
    {
        uint h = 17;
        foreach (char c in title) h = h * 31 + c;   // not string.GetHashCode, which changes per run
        double hue = h % 360;
        return new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
            Opacity = opacity,
            GradientStops =
            {
                new GradientStop { Color = FromHue(hue), Offset = 0 },
                new GradientStop { Color = FromHue((hue + 60) % 360), Offset = 1 },
            },
        };
    }

    // A deep colour of the given hue (saturation 0.6, value 0.55), dark enough for light text.
    private static Color FromHue(double hue)
    {
        const double v = 0.55, s = 0.6;
        double c = v * s, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = v - c;
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x),
            3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x),
        };
        return ColorHelper.FromArgb(255, (byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }
}
