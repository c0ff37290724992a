/*
 * The desktop app's jobs, driven headless through its own windows: the start, the text tab, the
 * Compare button, result folders and uvc -open, tabs, drops and files from the system, the
 * language box, the command-line window and the crash log.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using UwDiff.App;
using UwDiff.App.Views;
using UwVCmp.Core;
using AvaloniaFact = Avalonia.Headless.XUnit.AvaloniaFactAttribute;

namespace UwVCmp.Tests;

/// <summary>
/// The [AvaloniaFact] tests run on the headless UI thread that TestApp configures. The one plain
/// [Fact] drives only the runners and opens no window.
/// </summary>
public sealed class AppTests
{
    /// <summary>
    /// Polls every 20 ms for at most 1000 tries (about 20 seconds), then asserts the condition once
    /// more. A condition that never turns true fails the test instead of hanging it.
    /// </summary>
    static async Task Until(Func<bool> ok)
    {
        for (int i = 0; i < 1000 && !ok(); i++) await Task.Delay(20);
        Assert.True(ok());
    }

    static MainWindow Open()
    {
        // Each window test sets the runner environment to NoDisplay before building the window.
        // The window gets no start arguments, so it starts with no tabs until StartAsync or a
        // compare adds one.
        UvcRunner.Environment = new UvcEnvironment { NoDisplay = true };
        var w = new MainWindow([]);
        w.Show();
        return w;
    }

    static async Task<TextDiffView> TextTab(MainWindow w)
    {
        // Reads the selected tab's content as a text view, then waits until its list has items.
        // The list is filled only after the tab appears.
        var v = (TextDiffView)((TabItem)w._tabs.SelectedItem!).Content!;
        await Until(() => v._list.ItemsSource != null);
        return v;
    }

    /// <summary>
    /// Copies the list's current items, so a later fold change needs a fresh call.
    /// </summary>
    static List<TextRow> Rows(TextDiffView v) => ((System.Collections.IList)v._list.ItemsSource!).Cast<TextRow>().ToList();

    /// <summary>Two files of n lines; the new one has the given lines (1-based) changed.</summary>
    static (string A, string B) Files(TempDir t, int n, params int[] changed)
    {
        var lines = Enumerable.Range(1, n).Select(i => $"line {i}").ToArray();
        var a = t.Write("a.txt", string.Join("\n", lines) + "\n");
        foreach (int c in changed) lines[c - 1] = "line ten";
        return (a, t.Write("b.txt", string.Join("\n", lines) + "\n"));
    }

    static void Menu(Window w, string key)
    {
        // Flattens the native menu tree, descending into submenus and keeping only leaf items.
        // Single then requires exactly one leaf whose header equals the localized text for key,
        // and RaiseClicked fires it as a menu click would.
        static IEnumerable<NativeMenuItem> All(NativeMenu m)
            => m.Items.OfType<NativeMenuItem>().SelectMany(i => i.Menu is { } sub ? All(sub) : [i]);
        ((INativeMenuItemExporterEventsImplBridge)All(NativeMenu.GetMenu(w)!).Single(i => i.Header == Loc.T(key))).RaiseClicked();
    }

    [AvaloniaFact]
    public void StartsOnlyWithADisplay()
    {
        // Saves DISPLAY and the error writer so the finally block restores both even when the
        // entry point throws.
        var (display, err) = (Environment.GetEnvironmentVariable("DISPLAY"), Console.Error);
        var text = new StringWriter();
        Console.SetError(text);
        Environment.SetEnvironmentVariable("DISPLAY", null);
        // Calls the app's entry point with no arguments while DISPLAY is unset. It must return 1
        // and write only the no-display message to standard error.
        try { Assert.Equal(1, typeof(App).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()])); }
        finally { Environment.SetEnvironmentVariable("DISPLAY", display); Console.SetError(err); }
        Assert.Equal(StartCheck.NoDisplay(Brand.Name, Brand.Cli, Loc.Ja), text.ToString().Trim());

        var w = Open();
        Assert.StartsWith("UwVCmp ", w.Title);
        Assert.Empty(w._tabs.Items);
        w.Close();
    }

    [AvaloniaFact]
    public async Task StartArgsOpenATextTabWithFoldsOverlayAndJumps()
    {
        using var t = new TempDir();
        var (a, b) = Files(t, 200, 10, 190);
        var w = Open();
        await w.StartAsync([a, b]);
        var v = await TextTab(w);
        Assert.Equal(Loc.F("TextSummary", 2, 2, 2, 200, 200), v._summary.Text);
        string Shape() => string.Join(" ", Rows(v).Select(r => r.Kind switch
        {
            RowKind.Fold => $"~{r.FoldCount}", RowKind.Same => $"{r.OldNo}", _ => $"*{r.OldNo}/{r.NewNo}",
        }));
        // Worked trace with folding on: each change keeps three context lines on each side. So 1–6
        // fold to ~6, 7–9 and 11–13 surround *10/10, and 14–186 fold to ~173. Then 187–189 and
        // 191–193 surround *190/190, and 194–200 fold to ~7.
        Assert.Equal("~6 7 8 9 *10/10 11 12 13 ~173 187 188 189 *190/190 191 192 193 ~7", Shape());

        // The changed row is tinted and only the changed characters are marked.
        w.UpdateLayout();
        // In the folded list, index 4 is the *10/10 row, after ~6, 7, 8 and 9.
        var row = v._list.ContainerFromIndex(4)!.GetVisualDescendants().OfType<TextRowView>().Single();
        Assert.Contains(row.Children.OfType<Border>(), x => x.Background == Palette.Deleted);
        string Marked(int side) => string.Concat(((TextBlock)row.Children[side]).Inlines!.OfType<Run>().Where(r => r.Background != null).Select(r => r.Text));
        Assert.Equal(("10", "ten"), (Marked(3), Marked(5)));

        // Unchecking the fold box shows all 200 lines. The list creates containers only for
        // visible rows, so row 189 has none until the list scrolls to it.
        v._foldBox.IsChecked = false;
        Assert.Equal(200, Rows(v).Count);
        w.UpdateLayout();
        Assert.Null(v._list.ContainerFromIndex(189));
        var first = v._list.ContainerFromIndex(0)!;
        // Clicking inside the first row selects it, so F7 starts from the top.
        var at = first.TranslatePoint(new Point(20, 5), w)!.Value;
        w.MouseDown(at, MouseButton.Left, RawInputModifiers.None);
        w.MouseUp(at, MouseButton.Left, RawInputModifiers.None);
        var seen = new List<int>();
        // F7 moves to the next change and Shift+F7 to the previous one. From row 0 the changes are
        // rows 9 and 189. Shift from 9 gives 189, so moving backwards wraps around to the last
        // change.
        foreach (var mods in new[] { RawInputModifiers.None, RawInputModifiers.None, RawInputModifiers.Shift, RawInputModifiers.Shift })
        {
            w.KeyPress(Key.F7, mods, PhysicalKey.F7, null);
            seen.Add(v._list.SelectedIndex);
        }
        Assert.Equal([9, 189, 9, 189], seen);
        w.UpdateLayout();
        // The jump scrolled the list, so row 189 now has a container.
        Assert.NotNull(v._list.ContainerFromIndex(189));
        w.Close();
    }

    [AvaloniaFact]
    public async Task CompareButtonNeedsBothPathsAndShowsUvcErrors()
    {
        using var t = new TempDir();
        var (a, b) = Files(t, 3, 2);
        var w = Open();
        // Raises the Click routed event directly on the Compare button, without pointer input.
        void Click() => w._compare.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        w._old.Text = a;
        Click();
        Assert.Equal(Loc.T("NeedBoth"), w._status.Text);
        w._new.Text = t["missing.txt"];
        Click();
        // The button is disabled while the run is in progress. Once it is enabled again, the run
        // has ended and its error is in the status line in IndianRed.
        await Until(() => w._compare.IsEnabled);
        Assert.Equal(Loc.F("CannotCompare", "uvc: ファイルが見つかりません: " + t["missing.txt"]), w._status.Text);
        Assert.Equal(Avalonia.Media.Brushes.IndianRed, w._status.Foreground);
        w._new.Text = b;
        Click();
        await Until(() => w._tabs.Items.Count == 1);
        Assert.Equal(Loc.F("TextSummary", 1, 1, 1, 3, 3), (await TextTab(w))._summary.Text);
        Assert.NotNull(w._status.Foreground);
        w.Close();
    }

    /// <summary>The app's two runners swap the process console, so a run through one waits for a run through the other.</summary>
    [Fact]
    public async Task RunnersTakeTurnsWithTheConsole()
    {
        using var t = new TempDir();
        var (a, b) = Files(t, 2000, 10);
        var (c, d) = (t.Write("c.txt", "x\n"), t.Write("d.txt", "y\n"));
        var console = Console.Out;
        for (int i = 0; i < 20; i++)
        {
            // Each round starts a uvc run and a uvd run together. Afterwards Console.Out must be
            // the original writer again. The 2000-line result must not contain the one-line run's
            // text. Twenty rounds give the runs many chances to overlap.
            var uvc = UvcRunner.RunAsync([a, b]);
            var uvd = UvdRunner.RunAsync([c, d], _ => { });
            var (byUvc, byUvd) = (await uvc, await uvd);
            Assert.Same(console, Console.Out);
            Assert.StartsWith("旧 2,000 行", byUvc.Output);
            Assert.DoesNotContain("旧 1 行", byUvc.Output);
            Assert.StartsWith("旧 1 行", byUvd.Output);
        }
    }

    [AvaloniaFact]
    public async Task TwoFoldersOpenAFolderTabWhoseDifferentRowsOpenTheirPair()
    {
        using var t = new TempDir();
        // Paths are relative to the temp folder. The two trees share one equal file and one
        // differing file under sub, and each has one file the other lacks, so every summary count
        // is 1.
        foreach (var (name, text) in new[] { ("o/same.txt", "s"), ("n/same.txt", "s"), ("o/sub/d.txt", "a\nb\n"), ("n/sub/d.txt", "a\nB\n"), ("o/old.txt", "x"), ("n/new.txt", "y") })
            t.Write(name, text);
        var w = Open();
        await w.StartAsync([t["o"], t["n"]]);
        var f = (FolderDiffView)((TabItem)w._tabs.SelectedItem!).Content!;
        await Until(() => f._list.ItemsSource != null);
        Assert.Equal(Loc.F("FolderSummary", 1, 1, 1, 1), f._summary.Text);
        string Kinds() => string.Join(",", ((System.Collections.IList)f._list.ItemsSource!).Cast<FolderRow>().Select(r => r.Cells[0]));
        // The default filter lists the three rows that are not equal. Combo index 5 shows only the
        // equal row, and index 2 leaves the differing sub/d.txt pair at row 0.
        Assert.Equal("新だけ,旧だけ,違う", Kinds());
        f.GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex = 5;
        Assert.Equal("同じ", Kinds());
        f.GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex = 2;
        w.UpdateLayout();
        var at = f._list.ContainerFromIndex(0)!.TranslatePoint(new Point(200, 5), w)!.Value;
        // Two clicks at the same point make a double-click, which opens the pair in a new text
        // tab.
        for (int i = 0; i < 2; i++)
        {
            w.MouseDown(at, MouseButton.Left, RawInputModifiers.None);
            w.MouseUp(at, MouseButton.Left, RawInputModifiers.None);
        }
        await Until(() => w._tabs.Items.Count == 2);
        Assert.Equal(Loc.F("TextSummary", 1, 1, 1, 2, 2), (await TextTab(w))._summary.Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task UvcOpenWritesAResultThatTheAppOpens()
    {
        using var t = new TempDir();
        var (a, b) = Files(t, 5, 3);
        var opened = new List<string?>();
        var env = new UvcEnvironment { OpenGui = d => { opened.Add(d); return true; } };
        // Exit code 1 means the files differ. With -tmp the result is written under the temp
        // folder, and its path is handed to OpenGui.
        Assert.Equal(1, Uvc.Run(env, a, b, "-open", "-tmp", t.Path).Code);
        // -open alone exits 0 and passes null, which becomes the second recorded entry.
        Assert.Equal(0, Uvc.Run(env, "-open").Code);
        // With NoDisplay, -open fails with code 2 before calling OpenGui, so the count stays at
        // two.
        var (code, _, err) = Uvc.Run(new UvcEnvironment { NoDisplay = true, OpenGui = d => { opened.Add(d); return true; } }, a, b, "-open");
        Assert.Equal((2, "uvc: 画面を出す先（DISPLAY）がありません。-open は画面のある所で使ってください"), (code, err.Trim()));
        Assert.Equal(2, opened.Count);
        Assert.Null(opened[1]);

        var w = Open();
        // --result loads the saved result into a text tab and puts both compared paths back into
        // the boxes.
        await w.StartAsync(["--result", opened[0]!]);
        Assert.Equal(Loc.F("TextSummary", 1, 1, 1, 5, 5), (await TextTab(w))._summary.Text);
        Assert.Equal((a, b), (w._old.Text, w._new.Text));
        // The temp folder itself has no result.json, so loading fails with a status message and
        // adds no tab.
        w.OpenResult(t.Path);
        Assert.StartsWith(Loc.F("CannotLoadResult", "result.json"), w._status.Text);
        Assert.Single(w._tabs.Items);
        w.Close();
    }

    [AvaloniaFact]
    public async Task TabsCloseAndFilesArriveByDropOrFromTheSystem()
    {
        using var t = new TempDir();
        var (a, b) = Files(t, 3, 1);
        var w = Open();
        var drop = new DataTransfer();
        // Files are added b then a. The drop fills the old and new boxes in that order but starts
        // no compare.
        foreach (var f in new[] { b, a }) drop.Add(DataTransferItem.CreateFile((await Avalonia.Platform.Storage.StorageProviderExtensions.TryGetFileFromPathAsync(w.StorageProvider, f))!));
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
            w.DragDrop(new Point(600, 500), step, drop, DragDropEffects.Copy, RawInputModifiers.None);
        Assert.Equal((b, a), (w._old.Text, w._new.Text));
        Assert.Empty(w._tabs.Items);

        // Files from the system fill the boxes in the given order and start a compare, which opens
        // a tab.
        w.OpenFromOs([a, b]);
        await Until(() => w._tabs.Items.Count == 1);
        Assert.Equal((a, b), (w._old.Text, w._new.Text));
        await w.CompareAsync(b, a);
        await w.CompareAsync(a, a);
        // Two more compares make three tabs, and Ctrl+W closes only the current one.
        w.KeyPress(Key.W, RawInputModifiers.Control, PhysicalKey.W, "w");
        Assert.Equal(2, w._tabs.Items.Count);
        Menu(w, "CloseAll");
        Assert.Empty(w._tabs.Items);
        // CloseAll empties the tabs but keeps the window's temp folder. Ctrl+Q then hides the
        // window and deletes that folder.
        Assert.True(Directory.Exists(w.TempDir));
        w.KeyPress(Key.Q, RawInputModifiers.Control, PhysicalKey.Q, "q");
        Assert.False(w.IsVisible);
        Assert.False(Directory.Exists(w.TempDir));
    }

    [AvaloniaFact]
    public async Task LanguageBoxRelabelsEverythingAndIsKept()
    {
        using var t = new TempDir();
        var (a, b) = Files(t, 3, 1);
        var w = Open();
        await w.StartAsync([a, b]);
        var v = await TextTab(w);
        // Index 1 switches to English and index 0 back to Japanese. Each switch relabels the
        // button, the open tab and the native menu at once.
        foreach (var (index, compare, fold, file) in new[] { (1, "Compare", "Changes only", "File"), (0, "比べる", "変更の所だけ", "ファイル") })
        {
            w._lang.SelectedIndex = index;
            Assert.Equal((compare, fold, file), (w._compare.Content, v._foldBox.Content, NativeMenu.GetMenu(w)!.Items.OfType<NativeMenuItem>().First().Header));
            Assert.Equal(Loc.F("TextSummary", 1, 1, 1, 3, 3), v._summary.Text);
            // The choice is written to settings.json right away, and Loc.Load must read the same
            // language back.
            Assert.Contains($"\"Language\":\"{(index == 0 ? "ja" : "en")}\"", File.ReadAllText(Path.Combine(Loc.SettingsFolder, "settings.json")));
            Loc.Load();
            Assert.Equal(index == 0, Loc.Ja);
        }
        w.Close();
    }

    [AvaloniaFact]
    public async Task CommandLineWindowRunsUvcAndOpensItsResult()
    {
        using var t = new TempDir();
        var (a, b) = Files(t, 3, 1);
        var w = Open();
        // The argument text starts with the tool name and quotes one path.
        var c = new CommandLineWindow(w, $"uvc {a} \"{b}\"");
        c.Show();
        string Output() => c.GetVisualDescendants().OfType<SelectableTextBlock>().Single().Text!;
        await c.RunAsync();
        // The run's output ends with its exit code, and its result opens as a tab in the main
        // window.
        Assert.Contains("削除 1 行／追加 1 行", Output());
        Assert.EndsWith(Loc.Ja ? "（exit 1）" : "(exit 1)", Output());
        Assert.Single(w._tabs.Items);
        // Neither -h nor uvc mcp opens another tab, so the main window keeps its single tab.
        c._args.Text = "-h";
        await c.RunAsync();
        Assert.StartsWith(UvcCli.Usage.Trim(), Output());
        c._args.Text = "uvc mcp";
        await c.RunAsync();
        Assert.StartsWith(L.T("uvc mcp は", "uvc mcp is"), Output());
        Assert.Single(w._tabs.Items);
        c.Close();
        w.Close();
    }

    [AvaloniaFact]
    public void UiThreadErrorsAreWrittenToTheCrashLogFirst()
    {
        // Install points the log at the settings folder. The old file is deleted so the check sees
        // only this run's text.
        CrashLog.Install(Loc.SettingsFolder, Brand.Name, Brand.Version);
        Directory.CreateDirectory(Loc.SettingsFolder);
        File.Delete(CrashLog.FilePath!);
        // After WatchUi, the posted exception still escapes RunJobs, but only once it is in the
        // log file.
        CrashLog.WatchUi(new ClassicDesktopStyleApplicationLifetime());
        Dispatcher.UIThread.Post(() => throw new InvalidOperationException("boom on the UI thread"));
        Assert.Throws<InvalidOperationException>(() => Dispatcher.UIThread.RunJobs());
        Assert.Contains("boom on the UI thread", File.ReadAllText(CrashLog.FilePath!));
    }
}
