/*
 * The theme-following colours of the window chrome: each Uvc_* key has a light and a dark brush in
 * the application's theme dictionaries, and controls bind to the key, so they change with the theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;

namespace UwDiff.App;

internal static class Tint
{
    /// <summary>Key, light value, dark value.</summary>
    static readonly (string Key, string Light, string Dark)[] Colors =
    [
        ("Uvc_Band", "#F2F4F7", "#2A2D32"),
        ("Uvc_Soft", "#FAFBFC", "#1E2125"),
        ("Uvc_Strip", "#E8F0FE", "#22304A"),
        ("Uvc_Row", "#F3F5F8", "#2B2F35"),
        ("Uvc_Amber", "#9A6700", "#E3B341"),
        ("Uvc_Good", "#1A7F37", "#3FB950"),
        ("Uvc_Bad", "#CF222E", "#F85149"),
    ];

    static readonly IBrush Line = new SolidColorBrush(Color.Parse("#40808080"));

    public static void Install(Application app)
    {
        var light = new ResourceDictionary();
        var dark = new ResourceDictionary();
        foreach (var (key, l, d) in Colors)
        {
            light[key] = new SolidColorBrush(Color.Parse(l));
            dark[key] = new SolidColorBrush(Color.Parse(d));
        }
        app.Resources.ThemeDictionaries[ThemeVariant.Light] = light;
        app.Resources.ThemeDictionaries[ThemeVariant.Dark] = dark;
    }

    /// <summary>The child on a band of the key's colour, with lines on the given sides.</summary>
    public static Control BandOf(Control child, string key, Thickness border)
        => Ground(new Border { Child = child, BorderThickness = border, BorderBrush = Line }, key);

    /// <summary>Gives the control the key's colour as its background.</summary>
    public static T Ground<T>(T c, string key) where T : Control
    {
        var brush = c.GetResourceObservable(key);
        switch (c)
        {
            case Border b: b.Bind(Border.BackgroundProperty, brush); break;
            case Panel p: p.Bind(Panel.BackgroundProperty, brush); break;
            case TemplatedControl t: t.Bind(TemplatedControl.BackgroundProperty, brush); break;
        }
        return c;
    }

    /// <summary>Gives the text the key's colour.</summary>
    public static void Text(TextBlock t, string key) => t.Bind(TextBlock.ForegroundProperty, t.GetResourceObservable(key));
}
