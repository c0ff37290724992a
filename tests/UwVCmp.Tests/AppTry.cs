/*
 * Test plumbing for the app's dialogs: a shown main window over a temporary home folder and fresh
 * settings, menu clicks by title, waiting for what the UI does after an await, and the windows a
 * window opened. Dispose puts the environment and the test hooks back.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using UwDiff.App;

namespace UwVCmp.Tests;

internal sealed class AppTry : IDisposable
{
    readonly string? _home = Environment.GetEnvironmentVariable("HOME"), _profile = Environment.GetEnvironmentVariable("USERPROFILE");
    public TempDir Home { get; } = new();
    public MainWindow Window { get; }
    public static string SettingsFile => Path.Combine(Environment.GetEnvironmentVariable("UWDIFF_SETTINGS")!, "settings.json");

    public AppTry()
    {
        Environment.SetEnvironmentVariable("HOME", Home.Path);
        Environment.SetEnvironmentVariable("USERPROFILE", Home.Path);
        if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
        Loc.Load();
        Loc.Set(true);
        Window = new MainWindow([]);
        Window.Show();
    }

    /// <summary>Clicks the main window's menu item with this title.</summary>
    public void Menu(string title)
    {
        static IEnumerable<NativeMenuItem> All(NativeMenu m) => m.Items.OfType<NativeMenuItem>()
            .SelectMany(i => i.Menu is { } sub ? All(sub) : [i]);
        ((INativeMenuItemExporterEventsImplBridge)All(NativeMenu.GetMenu(Window)!).First(i => i.Header == title)).RaiseClicked();
    }

    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 1000 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Assert.True(done());
    }

    /// <summary>The window of this type that the owner opened, once it is there.</summary>
    public static async Task<T> Owned<T>(Window owner) where T : Window
    {
        await Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().First();
    }

    public void Dispose()
    {
        Window.Close();
        Loc.Set(true);
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("USERPROFILE", _profile);
        MessageBox.Override = null;
        Links.Override = null;
        SupportPrompt.Today = () => DateOnly.FromDateTime(DateTime.Now);
        Home.Dispose();
    }
}
