/*
 * The About window: the app's picture, name, version and build, the short description, and links
 * to the licence, the news (downloads) and the manual, each opened through Links.Open.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace UwDiff.App;

public sealed class AboutWindow : Window
{
    /// <summary>The licence, news and manual links, in that order.</summary>
    internal readonly List<Button> _links = new();
    internal readonly TextBlock _version = new() { Opacity = 0.8 };

    /// <summary>Opens the window over the owner; completes when it closes.</summary>
    public static Task ShowAsync(Window owner) => new AboutWindow().ShowDialog(owner);

    AboutWindow()
    {
        Title = Brand.T("AppAbout");
        Icon = AppIcon.Value;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _version.Text = $"Version {Brand.Version} (build {Brand.Build})";

        var links = new StackPanel { Spacing = 2 };
        foreach (var (key, url) in new (string, Func<string>)[]
            { ("License", () => Links.LicenseFile), ("AboutNews", () => Brand.NewsUrl), ("AboutHowTo", () => Brand.HowToUrl) })
        {
            var b = new Button
            {
                Content = new TextBlock { Text = Brand.T(key), TextDecorations = TextDecorations.Underline },
                Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0, 2),
                Foreground = Brushes.RoyalBlue, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            };
            // The address is read at the click, so it follows the language shown then.
            b.Click += (_, _) => Links.Open(url());
            ToolTip.SetTip(b, url());
            links.Children.Add(b);
            _links.Add(b);
        }
        var close = new Button
        {
            Content = Loc.T("Close"), IsCancel = true, IsDefault = true, MinWidth = 90,
            HorizontalAlignment = HorizontalAlignment.Right, HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        close.Click += (_, _) => Close();

        var text = new StackPanel
        {
            Spacing = 6, MaxWidth = 420,
            Children =
            {
                new TextBlock { Text = Brand.Name, FontSize = 22, FontWeight = FontWeight.Bold },
                _version,
                new TextBlock { Text = Brand.T("AboutText"), TextWrapping = TextWrapping.Wrap },
                links,
            },
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        if (AppIcon.Picture is { } pic) row.Children.Add(new Image { Source = pic, Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Top });
        row.Children.Add(text);
        Content = new StackPanel { Margin = new(20), Spacing = 16, Children = { row, close } };
    }
}
