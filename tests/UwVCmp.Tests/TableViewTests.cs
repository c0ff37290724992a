/*
 * The app's table tab, driven headless through MainWindow: a key comparison lists its rows with
 * their counts, the kind box and the search narrow them, taken rows are applied through uvc apply
 * into a file picked in the (replaced) save dialog, and order-independent or Excel results can't
 * be applied.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using UwDiff.App;
using UwDiff.App.Views;

namespace UwVCmp.Tests;

/// <summary>
/// Each test opens a real MainWindow under the headless Avalonia runner, compares Old with New, and
/// drives the table tab's controls and tasks directly.
/// </summary>
public sealed class TableViewTests
{
    /// <summary>
    /// Against New, ids 1–3 change price, 4 is deleted and 5 is added. Every summary below is built
    /// from those counts.
    /// </summary>
    const string Old = "id,name,price\n1,apple,100\n2,banana,200\n3,cherry,300\n4,date,400\n";
    const string New = "id,name,price\n1,apple,150\n2,banana,250\n3,cherry,350\n5,elder,500\n";

    /// <summary>Compares old and new in a shown main window (with -key id unless unordered) and returns the window and its table view, loaded.</summary>
    static async Task<(MainWindow, TableDiffView)> Open(TempDir t, bool unordered = false, string oldText = Old, string oldName = "old.csv")
    {
        // This is set before the window is created, so the comparisons it starts run under this
        // environment.
        UvcRunner.Environment = new UwVCmp.Core.UvcEnvironment { NoDisplay = true };
        var w = new MainWindow([]);
        w.Show();
        // An order-independent comparison takes no key, so only one of the two is set.
        if (unordered) w._unordered.IsChecked = true;
        else w._key.Text = "id";
        await w.CompareAsync(t.Write(oldName, oldText), t.Write("new.csv", New));
        // The comparison's result must open as a table view in the first tab.
        var view = Assert.IsType<TableDiffView>(((TabItem)w._tabs.Items[0]!).Content);
        await view._loading;
        // The loading task is awaited first. Queued UI-thread jobs are then run so the list and
        // summary are updated before anything is asserted.
        Dispatcher.UIThread.RunJobs();
        return (w, view);
    }

    /// <summary>
    /// The first two cells are the kind and the key (or line number), which is enough to tell each
    /// row apart here.
    /// </summary>
    static string[] Keys(TableDiffView v) => v._list.ItemsSource!.Cast<DiffRow>().Select(r => r.Cells[0] + r.Cells[1]).ToArray();

    /// <summary>
    /// The three fixed numbers match Old/New's one added, one deleted and three changed rows. Only
    /// the shown and taken counts vary.
    /// </summary>
    static string Summary(TableDiffView v, int shown, int taken) => Loc.F("TableSummary", 1, 1, 3, shown, taken);

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task KeyComparisonListsItsRowsWithTheirCounts()
    {
        using var t = new TempDir();
        var (w, v) = await Open(t);
        // Changed rows come first, then deleted, then added, which is the same order as the CSV
        // from the key comparison.
        Assert.Equal(["変更1", "変更2", "変更3", "削除4", "追加5"], Keys(v));
        Assert.Equal(Summary(v, 5, 0), v._summary.Text);
        // A row's cells are the kind, the key, the column, the old value and the new value.
        Assert.Equal(["変更", "1", "price", "100", "150"], v._list.ItemsSource!.Cast<DiffRow>().First().Cells);
        Assert.True(v._apply.IsEnabled);
        w.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task KindAndSearchNarrowTheRows()
    {
        using var t = new TempDir();
        var (w, v) = await Open(t);
        v._kind.SelectedIndex = 3; // 変更
        await v._filtered;
        Assert.Equal(["変更1", "変更2", "変更3"], Keys(v));
        v._search.Text = "250";
        // The search is applied on Enter in the focused box, not on typing. "250" is only row 2's
        // new price.
        v._search.Focus();
        w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await v._filtered;
        Assert.Equal(["変更2"], Keys(v));
        Assert.Equal(Summary(v, 1, 0), v._summary.Text);
        // The column name is neither a key nor a value.
        v._search.Text = "price";
        w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await v._filtered;
        Assert.Empty(Keys(v));
        // Index 0 and an empty search bring back all five rows.
        v._kind.SelectedIndex = 0;
        v._search.Text = "";
        w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await v._filtered;
        Assert.Equal(5, Keys(v).Length);
        w.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task TakenRowsAreAppliedToANewFileAndTakeNoneWritesTheOldTable()
    {
        using var t = new TempDir();
        var (w, v) = await Open(t);
        string? suggested = null;
        // Override stands in for the save dialog: it records the suggested path and returns the
        // file to write.
        TableDiffView.Override = p => { suggested = p; return t["out.csv"]; };
        try
        {
            // Only containers already realized are searched. Each check box whose row is the
            // change for key 1 or 3 is ticked.
            foreach (var box in v._list.GetRealizedContainers().SelectMany(c => c.GetVisualDescendants().OfType<CheckBox>())
                .Where(b => b.FindAncestorOfType<ListBoxItem>()!.DataContext is DiffRow { Cells: ["変更", "1" or "3", ..] }))
                box.IsChecked = true;
            Assert.Equal(Summary(v, 5, 2), v._summary.Text);
            await v.ApplyAsync();
            // The suggested name is the old file's name with AppliedSuffix before its extension,
            // in the old file's folder.
            Assert.Equal(Path.Combine(t.Path, "old" + Loc.T("AppliedSuffix") + ".csv"), suggested);
            // Only the two taken changes reach the output. Row 2's change, the deletion of 4 and
            // the addition of 5 are left out.
            Assert.Equal(Old.Replace("1,apple,100", "1,apple,150").Replace("3,cherry,300", "3,cherry,350"), File.ReadAllText(t["out.csv"]));
            Assert.Equal(Loc.F("Applied", t["out.csv"]), w._status.Text);
            Assert.Equal(Old, File.ReadAllText(t["old.csv"]));

            // With nothing taken, apply still writes a file, a copy of the old table.
            v._takeNone.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(Summary(v, 5, 0), v._summary.Text);
            await v.ApplyAsync();
            Assert.Equal(Old, File.ReadAllText(t["out.csv"]));
        }
        finally { TableDiffView.Override = null; }
        w.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task ApplyReportsWhatItCouldNotApplyAndRefusesToWriteOverTheOld()
    {
        using var t = new TempDir();
        var (w, v) = await Open(t);
        string target = t["out.csv"];
        TableDiffView.Override = _ => target;
        try
        {
            v._takeAll.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The old file is edited after the comparison, so row 2's recorded old value of 200 no
            // longer matches.
            File.WriteAllText(t["old.csv"], Old.Replace("2,banana,200", "2,banana,222"));
            await v.ApplyAsync();
            Assert.Equal(Loc.F("AppliedPartly", target, "反映しなかった: 変更 id=2・列 price（旧の値が「200」ではなく「222」です）"), w._status.Text);
            // All the other rows are applied: 1 and 3 take new prices, 4 goes, 5 comes, and 2
            // keeps 222.
            Assert.Equal("id,name,price\n1,apple,150\n2,banana,222\n3,cherry,350\n5,elder,500\n", File.ReadAllText(target));

            // A target equal to the old file fails, and the old file stays as it was.
            target = t["old.csv"];
            await v.ApplyAsync();
            Assert.StartsWith(Loc.F("ApplyFailed", ""), w._status.Text);
            Assert.Equal(Old.Replace("2,banana,200", "2,banana,222"), File.ReadAllText(t["old.csv"]));
        }
        finally { TableDiffView.Override = null; }
        w.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task OrderIndependentResultsAndExcelSheetsCantBeApplied()
    {
        using var t = new TempDir();
        var (w, v) = await Open(t, unordered: true);
        Assert.Equal(["削除2", "削除3", "削除4", "削除5", "追加2", "追加3", "追加4", "追加5"], Keys(v));
        // An added line has no column or old value, and its whole text is in the new cell.
        Assert.Equal(["追加", "2", "", "", "1,apple,150"], v._list.ItemsSource!.Cast<DiffRow>().ElementAt(4).Cells);
        Assert.False(v._apply.IsEnabled);
        Assert.Equal(Loc.T("TipApplyDisabled"), ToolTip.GetTip(v._apply));
        w.Close();

        // An Excel sheet as the old table: the result is a table, but it can't be written back.
        string dir = ResultPackage(t, "book.xlsx");
        w = new MainWindow([]);
        w.Show();
        // The saved result folder is opened directly, without a new comparison.
        w.OpenResult(dir);
        v = Assert.IsType<TableDiffView>(((TabItem)w._tabs.Items[0]!).Content);
        await v._loading;
        Assert.Single(Keys(v));
        Assert.False(v._apply.IsEnabled);
        w.Close();
    }

    /// <summary>
    /// Writes a one-row diff CSV and a table result package keyed on id. The old path only names
    /// the file and is never written.
    /// </summary>
    static string ResultPackage(TempDir t, string old)
    {
        string dir = Directory.CreateDirectory(t["result"]).FullName;
        File.WriteAllText(Path.Combine(dir, "diff.csv"), "種別,id,列,旧,新\n変更,1,price,100,150\n");
        new UwDiff.Core.ResultPackage { Mode = "table", Old = t[old], New = t["new.csv"], Keys = ["id"], ResultFile = Path.Combine(dir, "diff.csv") }.Save(dir);
        return dir;
    }
}
