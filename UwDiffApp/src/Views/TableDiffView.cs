/*
 * Shows a table or order-independent result (diff.csv: 種別, the key columns, 列, 旧, 新) as a list
 * whose rows are made only when shown. The result file is indexed off the UI thread; the kind box
 * and the search box (Enter) narrow the rows, and each row has a Take box. Apply writes the taken
 * rows to a temporary diff CSV of the same form and runs uvc apply on the old and new files into a
 * file the user picks, so the inputs stay as they are; the status line tells what was applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using UwDiff.Core;
using UwDiff.Core.Diff;

namespace UwDiff.App.Views;

/// <summary>表の比べ（キー列・順番を問わない）の結果を出す一枚。区分と文字で絞り、採った変更だけを旧に当てた新しいファイルを書き出す</summary>
public sealed class TableDiffView : DockPanel, IResultView
{
    /// <summary>
    /// Stands in for the save dialog (tests): gets the suggested path and returns the chosen one,
    /// or null for a cancel.
    /// </summary>
    internal static Func<string, string?>? Override { get; set; }

    /// <summary>Kinds as the result data writes them ("" = all); KindKeys holds the localization keys at the same positions.</summary>
    private static readonly string[] KindValues = ["", "追加", "削除", "変更"];
    private static readonly string[] KindKeys = ["All", "Added", "Deleted", "Changed"];

    private readonly ResultPackage _pkg;
    private readonly Action<string, bool> _status;
    internal readonly ListBox _list = new();
    internal readonly ComboBox _kind = new() { Width = 110 };
    internal readonly TextBox _search = new() { Width = 240, Margin = new Thickness(12, 0, 0, 0) };
    internal readonly Button _takeAll = new() { Margin = new Thickness(12, 0, 0, 0) }, _takeNone = new() { Margin = new Thickness(6, 0, 0, 0) };
    internal readonly Button _apply = new() { Margin = new Thickness(12, 0, 0, 0) };
    private readonly TextBlock _kindLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    internal readonly TextBlock _summary = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
    private readonly Grid _head = new() { Margin = new Thickness(8, 0, 8, 2) };
    /// <summary>Null until the result file is indexed (and when it could not be read).</summary>
    private CsvRowIndex? _index;
    private string? _error;
    /// <summary>Taken flags of every row of the result, by row number.</summary>
    private bool[] _taken = [];
    private int _takenCount, _added, _deleted, _changed;
    /// <summary>The row numbers shown, in order.</summary>
    private int[] _visible = [];
    /// <summary>Counts filter runs, so a search that ends after a newer one is dropped.</summary>
    private int _filterRun;
    /// <summary>Finishes when the result file is indexed and listed.</summary>
    internal readonly Task _loading;
    /// <summary>The last filter run that the kind box or the search box started.</summary>
    internal Task _filtered = Task.CompletedTask;

    public TableDiffView(ResultPackage pkg, Action<string, bool> status)
    {
        _pkg = pkg;
        _status = status;
        _kind.SelectionChanged += (_, _) => { _filtered = Filter(); };
        _search.KeyDown += (_, e) => { if (e.Key == Key.Enter) _filtered = Filter(); };
        _takeAll.Click += (_, _) => TakeShown(true);
        _takeNone.Click += (_, _) => TakeShown(false);
        _apply.Click += async (_, _) => await ApplyAsync();
        // Apply can't write an Excel sheet, and an order-independent result has no keys to apply by.
        _apply.IsEnabled = pkg.Mode != "unordered" && !IsSheet(pkg.Old) && !IsSheet(pkg.New);
        ToolTip.SetShowOnDisabled(_apply, true);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6) };
        foreach (var c in new Control[] { _kindLabel, _kind, _search, _takeAll, _takeNone, _apply, _summary }) bar.Children.Add(c);
        DockPanel.SetDock(bar, Dock.Top);
        Children.Add(bar);
        DockPanel.SetDock(_head, Dock.Top);
        Children.Add(_head);
        _list.ItemTemplate = new FuncDataTemplate<DiffRow>((_, _) => new DiffRowView(this), true);
        _list.FontSize = 12;
        Children.Add(_list);
        Texts();
        Loc.Changed += Texts;
        _loading = LoadAsync();
    }

    private static bool IsSheet(string path) => path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase);

    private void Texts()
    {
        // Replacing the list clears the choice, and choosing again filters, which makes the rows
        // anew in the new language.
        int at = Math.Max(0, _kind.SelectedIndex);
        _kind.ItemsSource = KindKeys.Select(Loc.T).ToArray();
        _kind.SelectedIndex = at;
        _kindLabel.Text = Loc.T("Kind");
        _search.PlaceholderText = Loc.T("SearchPlaceholder");
        _takeAll.Content = Loc.T("TakeAll");
        _takeNone.Content = Loc.T("TakeNone");
        _apply.Content = Loc.T("Apply");
        foreach (var (c, tip) in new (Control, string)[] { (_kind, "TipKind"), (_search, "TipSearch"), (_takeAll, "TipTakeAll"),
            (_takeNone, "TipTakeNone"), (_apply, _apply.IsEnabled ? "TipApply" : "TipApplyDisabled") })
            ToolTip.SetTip(c, Loc.T(tip));
        if (_index is null) Summary();
        else Heads();
    }

    public void Release() => Loc.Changed -= Texts;

    /// <summary>
    /// Lays g out for the result's columns: column 0 is left for the Take box, then one TextBlock
    /// per column of the result in its order.
    /// </summary>
    private void Fill(Grid g)
    {
        int keys = _index!.Header.Length - 4;
        g.ColumnDefinitions = new ColumnDefinitions("44,70," + string.Concat(Enumerable.Repeat(_pkg.Mode == "unordered" ? "60," : "110,", keys)) + "110,*,*");
        g.MinHeight = 24;
        for (int c = 0; c < _index.Header.Length; c++)
        {
            var tb = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0) };
            Grid.SetColumn(tb, c + 1);
            g.Children.Add(tb);
        }
    }

    /// <summary>The column titles: the key columns as the result names them, the others in the UI language.</summary>
    private void Heads()
    {
        var h = _index!.Header;
        for (int c = 0; c < h.Length; c++)
            ((TextBlock)_head.Children[c]).Text = c == 0 ? Loc.T("Kind") : c == h.Length - 3 ? L.T("列", "Column")
                : c == h.Length - 2 ? Loc.T("Old") : c == h.Length - 1 ? Loc.T("New") : _pkg.Mode == "unordered" ? L.T("行", "Line") : h[c];
        ((TextBlock)_head.Children[h.Length]).Text = Loc.T("Take");
    }

    private async Task LoadAsync()
    {
        if (_pkg.ResultFile is not { } file) return;
        try { _index = await Task.Run(() => CsvRowIndex.Build(file)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _error = e.Message;
            Summary();
            return;
        }
        _taken = new bool[_index.Count];
        _added = _index.Kinds.Count(k => k == "追加");
        _deleted = _index.Kinds.Count(k => k == "削除");
        _changed = _index.Kinds.Count(k => k == "変更");
        Fill(_head);
        var take = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0) };
        _head.Children.Add(take);
        foreach (var tb in _head.Children.OfType<TextBlock>()) tb.FontWeight = FontWeight.SemiBold;
        Heads();
        await (_filtered = Filter());
    }

    /// <summary>
    /// Lists the rows of the chosen kind that hold the search text in a key or a value. The kind
    /// alone is read from the index; a search reads the rows off the UI thread.
    /// </summary>
    private async Task Filter()
    {
        if (_index is not { } index) return;
        string want = KindValues[Math.Clamp(_kind.SelectedIndex, 0, KindValues.Length - 1)];
        string find = _search.Text ?? "";
        int run = ++_filterRun, column = index.Header.Length - 3;
        int[] visible = Enumerable.Range(0, index.Count).Where(r => want == "" || index.Kinds[r] == want).ToArray();
        if (find.Length > 0)
        {
            _summary.Text = Loc.T("Reading");
            var kept = visible;
            visible = await Task.Run(() => kept.Zip(index.Rows(kept))
                .Where(x => x.Second.Where((cell, c) => c > 0 && c != column).Any(cell => cell.Contains(find, StringComparison.OrdinalIgnoreCase)))
                .Select(x => x.First).ToArray());
            if (run != _filterRun) return;
        }
        _visible = visible;
        Show();
    }

    private void Show()
    {
        var index = _index!;
        int[] visible = _visible;
        _list.ItemsSource = new VirtualList<DiffRow>(visible.Length, j => new DiffRow { Index = visible[j], Taken = _taken[visible[j]], Cells = index.Row(visible[j]) });
        Summary();
    }

    private void Summary()
    {
        _summary.Text = _error is not null ? Loc.F("CannotRead", _error)
            : _index is null ? Loc.T("Reading")
            : Loc.F("TableSummary", _added, _deleted, _changed, _visible.Length, _takenCount);
    }

    private void Take(DiffRow row, bool on)
    {
        row.Taken = on;
        if (_taken[row.Index] == on) return;
        _taken[row.Index] = on;
        _takenCount += on ? 1 : -1;
        Summary();
    }

    /// <summary>Takes or leaves every row shown; the list is made again so the boxes show it.</summary>
    private void TakeShown(bool on)
    {
        if (_index is null) return;
        foreach (int r in _visible)
            if (_taken[r] != on) { _taken[r] = on; _takenCount += on ? 1 : -1; }
        Show();
    }

    /// <summary>
    /// Asks where to write, writes the taken rows (all of them, shown or not) as a diff CSV to a
    /// temporary file and applies it with uvc apply. Nothing taken applies a diff with no rows, so
    /// the file written is the old table unchanged.
    /// </summary>
    internal async Task ApplyAsync()
    {
        if (_index is not { } index || !_apply.IsEnabled) return;
        string old = _pkg.Old;
        string suggested = Path.Combine(Path.GetDirectoryName(old) ?? "", Path.GetFileNameWithoutExtension(old) + Loc.T("AppliedSuffix") + Path.GetExtension(old));
        string? to = Override is not null ? Override(suggested) : await PickAsync(suggested);
        if (to is null) return;
        string diff = Path.Combine(Path.GetTempPath(), $"uwvcmp-apply-{Guid.NewGuid():N}.csv");
        try
        {
            int[] taken = Enumerable.Range(0, index.Count).Where(r => _taken[r]).ToArray();
            await Task.Run(() =>
            {
                using var w = new StreamWriter(diff, false, new System.Text.UTF8Encoding(false));
                foreach (var cells in index.Rows(taken).Prepend(index.Header))
                    w.Write(string.Join(',', cells.Select(c => CsvTable.Field(c, ',', false))) + "\n");
            });
            var r = await UvcRunner.RunAsync(["apply", old, _pkg.New, diff, "-o", to]);
            string skipped = string.Join("\n", r.Output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("反映しなかった: ")));
            if (r.ExitCode == 0) _status(Loc.F("Applied", to), false);
            else if (r.ExitCode == 1) _status(Loc.F("AppliedPartly", to, skipped), true);
            else _status(Loc.F("ApplyFailed", r.Error.Length > 0 ? r.Error : r.Output), true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _status(Loc.F("ApplyFailed", e.Message), true);
        }
        finally { File.Delete(diff); }
    }

    private async Task<string?> PickAsync(string suggested)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } sp) return null;
        var file = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("SaveApplied"),
            SuggestedFileName = Path.GetFileName(suggested),
            SuggestedStartLocation = await sp.TryGetFolderFromPathAsync(Path.GetDirectoryName(suggested) ?? ""),
            DefaultExtension = Path.GetExtension(suggested).TrimStart('.'),
            ShowOverwritePrompt = true,
        });
        // A cancelled dialog or a file with no local path writes nothing.
        return file?.TryGetLocalPath();
    }

    /// <summary>One row: the Take box, then the result's cells, the kind tinted and in the UI language.</summary>
    private sealed class DiffRowView : Grid
    {
        private readonly CheckBox _take = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MinHeight = 0, Padding = new Thickness(0) };
        private DiffRow? _row;

        public DiffRowView(TableDiffView owner)
        {
            owner.Fill(this);
            Children.Add(_take);
            _take.IsCheckedChanged += (_, _) => { if (_row is { } r) owner.Take(r, _take.IsChecked == true); };
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Cleared first, so setting the box to the new row's flag is not taken as a click.
            _row = null;
            if (DataContext is not DiffRow row) return;
            for (int c = 0; c < Children.Count - 1; c++)
            {
                var tb = (TextBlock)Children[c];
                string text = c < row.Cells.Length ? row.Cells[c] : "";
                tb.Text = c == 0 ? Loc.Kind(text) : text;
                if (c == 0) tb.Background = Palette.OfKind(text);
            }
            ToolTip.SetTip(this, string.Join(" / ", row.Cells.Skip(1).Where(x => x.Length > 0)));
            ToolTip.SetTip(_take, Loc.T("TipTakeRow"));
            _take.IsChecked = row.Taken;
            _row = row;
        }
    }
}
