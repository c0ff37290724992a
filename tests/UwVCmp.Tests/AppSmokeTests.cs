namespace UwVCmp.Tests;

public sealed class AppSmokeTests
{
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task MainWindowComparesTwoFiles()
    {
        using var t = new TempDir();
        var a = t.Write("a.txt", "one\ntwo\n");
        var b = t.Write("b.txt", "one\nTWO\n");
        UwDiff.App.UvcRunner.Environment = new UwVCmp.Core.UvcEnvironment { NoDisplay = true };
        var w = new UwDiff.App.MainWindow([]);
        w.Show();
        await w.CompareAsync(a, b);
        Assert.Single(w._tabs.Items);
        w.Close();
    }
}
