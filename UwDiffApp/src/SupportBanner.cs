/*
 * The support banner at the top of the main window, the caller that SupportPrompt documents. When
 * the window opens and whenever it is activated, Check records the day's use, asks Decide, and
 * shows the texts for that kind (recording MarkShown). Support opens the sponsors page and marks
 * the user as a supporter; Later only hides it (Decide spaces the next one); Don't show again and
 * the settings box (TurnOff) stop it for good. The state is Loc.Support, saved with the settings.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace UwDiff.App;

internal sealed class SupportBanner : Border
{
    /// <summary>Raised when the settings box turns the banner off.</summary>
    static event Action? Off;

    SupportPromptKind _kind;
    readonly TextBlock _title = new() { FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _body = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _help = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    internal readonly Button _report = new(), _donate = new() { Classes = { "accent" } }, _later = new(), _never = new();

    public SupportBanner()
    {
        IsVisible = false;
        Padding = new(12, 8);
        BorderThickness = new(0, 0, 0, 1);
        BorderBrush = new SolidColorBrush(Color.Parse("#40808080"));
        Tint.Ground(this, "Uvc_Strip");

        _donate.Click += (_, _) => { Links.Open(SupportPrompt.SponsorsUrl); SupportPrompt.MarkSupported(Loc.Support); Done(); };
        _later.Click += (_, _) => IsVisible = false;
        _never.Click += (_, _) => { SupportPrompt.MarkNeverShow(Loc.Support); Done(); };
        _report.Click += (_, _) => Links.Open(SupportPrompt.IssuesUrl);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
            Margin = new(12, 0, 0, 0), Children = { _donate, _later, _never },
        };
        DockPanel.SetDock(buttons, Dock.Right);
        Child = new DockPanel
        {
            Children =
            {
                buttons,
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        _title, _body,
                        new WrapPanel { Children = { _help, _report } },
                    },
                },
            },
        };

        void Activated(object? s, EventArgs e) => Check();
        void Hide() => IsVisible = false;
        Window? window = null;
        AttachedToVisualTree += (_, _) =>
        {
            Loc.Changed += Texts;
            Off += Hide;
            window = TopLevel.GetTopLevel(this) as Window;
            if (window is not null) window.Activated += Activated;
            Check();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            Loc.Changed -= Texts;
            Off -= Hide;
            if (window is not null) window.Activated -= Activated;
        };
    }

    /// <summary>Records today's use and shows the banner when Decide says so.</summary>
    internal void Check()
    {
        var s = Loc.Support;
        var today = SupportPrompt.Today();
        bool changed = SupportPrompt.RecordUse(s, today);
        var kind = IsVisible ? SupportPromptKind.None : SupportPrompt.Decide(s, today);
        if (kind != SupportPromptKind.None)
        {
            _kind = kind;
            Texts();
            IsVisible = true;
            SupportPrompt.MarkShown(s, kind, today);
            changed = true;
        }
        if (changed) Loc.SaveSettings();
    }

    /// <summary>The settings box: off stops the banner for good, on lets Decide show it again.</summary>
    internal static void TurnOff(bool off)
    {
        Loc.Support.Disabled = off;
        Loc.SaveSettings();
        if (off) Off?.Invoke();
    }

    void Done()
    {
        IsVisible = false;
        Loc.SaveSettings();
    }

    void Texts()
    {
        bool season = _kind == SupportPromptKind.Season;
        _title.Text = Brand.T(season ? "SupportSeasonTitle" : "SupportTitle");
        _body.Text = season ? Brand.T("SupportSeasonBody1") : Brand.T("SupportBody1") + " " + Brand.T("SupportBody2");
        _help.Text = Brand.T("SupportBody3") + " ";
        _report.Content = Brand.T("SupportReport");
        _donate.Content = Brand.T("SupportDonate");
        _later.Content = Brand.T("SupportLater");
        ToolTip.SetTip(_later, Brand.T("TipSupportLater"));
        _never.Content = Brand.T("SupportNever");
    }
}
