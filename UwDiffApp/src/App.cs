/*
 * Builds the application menu and global styles, then creates the main window and starts
 * background work once the framework is ready. Initialize creates the menu items and hooks their
 * clicks either to the current main window or to the platform hide and quit actions. It sets their
 * headers through AppMenuTexts, which runs again on every language change.
 * OnFrameworkInitializationCompleted creates MainWindow from StartArgs, routes files opened by the
 * OS to it, starts the licence recheck on a worker thread and attaches the crash log to UI errors.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using UwVCmp.Core;
using UwView.Pro.Core;
using Uvd.Cli;

namespace UwDiff.App;

public sealed class App : Avalonia.Application
{
    private NativeMenuItem? _about;
    private NativeMenuItem? _settings;
    private NativeMenuItem? _hide, _hideOthers, _showAll, _quit;

    /// <summary>
    /// Passed to the MainWindow constructor, so it must be set before the framework calls
    /// OnFrameworkInitializationCompleted; it defaults to an empty array, never null.
    /// </summary>
    public static string[] StartArgs { get; set; } = System.Array.Empty<string>();

    public override void Initialize()
    {
        _about = new NativeMenuItem();
        // The click resolves the window through Main when it fires, so it does nothing while no
        // MainWindow exists.
        _about.Click += (_, _) => { if (Main is { } w) AboutWindow.ShowAsync(w); };
        _settings = new NativeMenuItem
        {
            Gesture = new KeyGesture(Key.OemComma, KeyModifiers.Meta),
        };
        _settings.Click += (_, _) => Main?.OpenSettings();
        var appMenu = new NativeMenu();
        appMenu.Items.Add(_about);
        appMenu.Items.Add(new NativeMenuItemSeparator());
        appMenu.Items.Add(_settings);

        _hide = new NativeMenuItem { Gesture = new KeyGesture(Key.H, KeyModifiers.Meta) };
        _hide.Click += (_, _) => MacAppMenu.Hide();
        _hideOthers = new NativeMenuItem { Gesture = new KeyGesture(Key.H, KeyModifiers.Meta | KeyModifiers.Alt) };
        _hideOthers.Click += (_, _) => MacAppMenu.HideOthers();
        _showAll = new NativeMenuItem();
        _showAll.Click += (_, _) => MacAppMenu.ShowAll();
        _quit = new NativeMenuItem { Gesture = new KeyGesture(Key.Q, KeyModifiers.Meta) };
        _quit.Click += (_, _) => (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.TryShutdown();
        appMenu.Items.Add(new NativeMenuItemSeparator());
        appMenu.Items.Add(_hide);
        appMenu.Items.Add(_hideOthers);
        appMenu.Items.Add(_showAll);
        appMenu.Items.Add(new NativeMenuItemSeparator());
        appMenu.Items.Add(_quit);
        NativeMenu.SetMenu(this, appMenu);
        AppMenuTexts();
        // Subscribed after the first call so headers follow later language switches; the licence
        // text flag below is kept in step the same way.
        Loc.Changed += AppMenuTexts;
        // ライセンスの文言を UI 言語に合わせる。
        LicenseText.English = !Loc.Ja;
        Loc.Changed += () => LicenseText.English = !Loc.Ja;
        Name = Brand.Name;
        RequestedThemeVariant = ThemeVariant.Default;
        Styles.Add(new FluentTheme());
        Resources["ContentControlThemeFontFamily"] = AppFonts.Ja;
        Tint.Install(this);
        // 一覧の行：リストの余白を残さない。
        Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
            },
        });
    }

    /// <summary>アプリメニューの文言を UI 言語に合わせる</summary>
    private void AppMenuTexts()
    {
        if (_about is not null) _about.Header = Brand.T("AppAbout");
        if (_settings is not null) _settings.Header = Loc.T("AppSettings");
        if (_hide is not null) _hide.Header = L.T("UwVCmp を隠す", "Hide UwVCmp");
        if (_hideOthers is not null) _hideOthers.Header = L.T("ほかを隠す", "Hide Others");
        if (_showAll is not null) _showAll.Header = L.T("すべてを表示", "Show All");
        if (_quit is not null) _quit.Header = L.T("UwVCmp を終了", "Quit UwVCmp");
    }

    /// <summary>起動時のライセンスの確かめ直しで困ったときだけ、記録に残す（通知は出さない）。</summary>
    internal static void LogRevalidateProblem(string message) => CrashLog.Write("起動時のライセンスの確かめ直し", new LicenseRevalidateException(message));
    /// <summary>
    /// Returns null when the lifetime is not classic desktop or when the main window is not a
    /// MainWindow.
    /// </summary>
    private static MainWindow? Main => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The window must exist before file activation is hooked, because the callback reaches
            // it through Main.
            desktop.MainWindow = new MainWindow(StartArgs);
            StartCheck.HookFileActivation(this, files => Main?.OpenFromOs(files));
            // ライセンスの確かめ直しは画面をふさがないよう、裏で動かす。
            System.Threading.Tasks.Task.Run(() => UvcLicense.RevalidateIfDue(System.TimeSpan.FromSeconds(20), LogRevalidateProblem));
            // Hooked last, after the main window exists, so exceptions on the UI thread from here
            // on are written to the crash log.
            CrashLog.WatchUi(desktop);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
