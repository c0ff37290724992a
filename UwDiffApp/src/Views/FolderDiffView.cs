/*
 * Shows a folder comparison result as a filterable six-column table with per-kind counts. The
 * constructor builds a toolbar, a header grid and a list, applies localized texts, then loads the
 * result file off the UI thread into a CsvRowIndex. Filter turns the chosen kind into a list of
 * row indices and a virtual list that builds each FolderRow only when it is displayed. The header
 * and the rows share one grid layout so the columns line up. A double-click on a differing row
 * hands the old and new paths to the caller's open action.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using UwDiff.Core;

namespace UwDiff.App.Views;

/// <summary>
/// Cells hold one result row in column order: kind, relative path, old size, new size, old time,
/// new time.
/// </summary>
public sealed class FolderRow { public string[] Cells = []; }

/// <summary>フォルダの比べの結果を出す一枚。Kind / Path / サイズ / 時刻の6列、区分で絞る。違うの行をダブルクリックで、そのファイルの中の比べへ降りる</summary>
public sealed class FolderDiffView : DockPanel, IResultView
{
    private readonly ResultPackage _pkg;
    private readonly Action<string, string> _openPair;
    internal readonly ListBox _list = new();
    /// <summary>index は KindValues の並びのまま</summary>
    private readonly ComboBox _kind = new() { Width = 130 };
    private readonly TextBlock _kindLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBlock _hint = new() { Foreground = Palette.Muted, VerticalAlignment = VerticalAlignment.Center };
    private readonly Grid _head;
    /// <summary>
    /// Set while Texts replaces the kind list, so the resulting SelectionChanged does not run
    /// Filter mid-relabel.
    /// </summary>
    private bool _relabeling;
    /// <summary>区分ごとの件数を出す</summary>
    internal readonly TextBlock _summary = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
    /// <summary>
    /// Null until LoadAsync finishes, and it stays null when the package has no result file; Filter
    /// and Texts skip their work while it is null.
    /// </summary>
    private CsvRowIndex _index;

    /// <summary>
    /// Kind names as they appear in the result data, matched against the index's kind column;
    /// KindKeys holds the localization keys at the same positions.
    /// </summary>
    private static readonly string[] KindValues = ["違いだけ", "すべて", "違う", "旧だけ", "新だけ", "同じ"];
    private static readonly string[] KindKeys = ["DiffsOnly", "All", "Different", "OnlyOld", "OnlyNew", "Same"];

    public FolderDiffView(ResultPackage pkg, Action<string, string> openPair)
    {
        _pkg = pkg;
        _openPair = openPair;
        _kind.SelectionChanged += (_, _) => { if (!_relabeling) Filter(); };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6) };
        bar.Children.Add(_kindLabel);
        bar.Children.Add(_kind);
        bar.Children.Add(_summary);
        bar.Children.Add(_hint);
        DockPanel.SetDock(bar, Dock.Top);
        Children.Add(bar);
        // 見出しは表の行と同じ Grid で作り、列の境をそろえる
        _head = RowGrid();
        foreach (var tb in _head.Children.OfType<TextBlock>()) tb.FontWeight = FontWeight.SemiBold;
        _head.Margin = new Thickness(8, 0, 8, 2);
        DockPanel.SetDock(_head, Dock.Top);
        Children.Add(_head);
        _list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FolderRow>((_, _) => new FolderRowView(), true);
        _list.FontSize = 12;
        _list.DoubleTapped += (_, _) =>
        {
            // Only rows whose kind is 違う open, joining the relative path in the second cell onto
            // both the old and the new root folder.
            if (_list.SelectedItem is FolderRow row && row.Cells.Length > 1 && row.Cells[0] == "違う")
                _openPair(Path.Combine(_pkg.Old, row.Cells[1]), Path.Combine(_pkg.New, row.Cells[1]));
        };
        Children.Add(_list);
        Texts();
        Loc.Changed += Texts;
        LoadAsync();
    }

    private void Texts()
    {
        // Remembers the selection, with −1 treated as 0, so the same kind stays selected after the
        // list is rebuilt in the new language.
        int at = Math.Max(0, _kind.SelectedIndex);
        _relabeling = true;
        _kind.ItemsSource = KindKeys.Select(Loc.T).ToArray();
        _kind.SelectedIndex = at;
        _relabeling = false;
        _kindLabel.Text = Loc.T("Kind");
        _hint.Text = Loc.T("FolderHint");
        ToolTip.SetTip(_kind, Loc.T("TipFolderKind"));
        string[] cols = ["Kind", "Path", "OldSize", "NewSize", "OldTime", "NewTime"];
        // Relies on Fill having added exactly six TextBlocks in column order.
        for (int i = 0; i < cols.Length; i++) ((TextBlock)_head.Children[i]).Text = Loc.T(cols[i]);
        if (_index is not null) Filter();
    }

    /// <summary>
    /// Unsubscribes from language changes; call it when the view is discarded so that Texts no
    /// longer runs against it.
    /// </summary>
    public void Release() => Loc.Changed -= Texts;

    /// <summary>はじめて要るときだけ、日本語と英語の区分名のいちばん長い幅から 据え置く幅を決める。言葉を変えても ここの幅だけは 変わらない</summary>
    private static double KindWidth => s_kindWidth ??= MeasureKindWidth();
    private static double? s_kindWidth;
    private static double MeasureKindWidth()
    {
        string[] words = ["区分", "Kind", "違う", "旧だけ", "新だけ", "同じ", "比べられない", "Different", "Only old", "Only new", "Same", "Not comparable"];
        double max = 60;
        try
        {
            foreach (string w in words)
            {
                var probe = new TextBlock { Text = w };
                probe.Measure(Avalonia.Size.Infinity);
                // Adds 8 for the TextBlock's 4-unit margins on each side plus 6 more; a word 70
                // wide gives 84, the widest word wins, and the result is never below 60.
                max = Math.Max(max, probe.DesiredSize.Width + 8 + 6);
            }
        }
        catch (Exception) { max = 120; } // 測れないとき (Avalonia が立ち上がっていないなど) の逃げ道
        return Math.Ceiling(max);
    }

    internal static Grid RowGrid() => Fill(new Grid());
    internal static Grid Fill(Grid g)
    {
        g.ColumnDefinitions = new ColumnDefinitions($"{KindWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)},*,100,100,140,140"); // 区分はいちばん長い区分の字まで
        g.Height = 22;
        for (int c = 0; c < 6; c++)
        {
            var tb = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0), TextAlignment = c is 2 or 3 ? TextAlignment.Right : TextAlignment.Left };
            Grid.SetColumn(tb, c);
            g.Children.Add(tb);
        }
        return g;
    }

    private async Task LoadAsync()
    {
        if (_pkg.ResultFile is null) return;
        try { _index = await Task.Run(() => CsvRowIndex.Build(_pkg.ResultFile)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _summary.Text = Loc.F("CannotRead", e.Message); return; }
        Filter();
    }

    /// <summary>選んだ区分で行を絞り、区分ごとの件数を出す</summary>
    private void Filter()
    {
        if (_index is null) return;
        // An out-of-range selection, including −1 when nothing is selected, clamps into the list,
        // so having no selection filters as 違いだけ.
        string want = KindValues[Math.Clamp(_kind.SelectedIndex, 0, KindValues.Length - 1)];
        var visible = new List<int>();
        for (int r = 0; r < _index.Count; r++)
        {
            string k = _index.Kinds[r];
            // 違いだけ keeps every row not marked 同じ, including rows marked 比べられない.
            if (want == "すべて" || k == want || (want == "違いだけ" && k != "同じ")) visible.Add(r);
        }
        _visible = visible.ToArray();
        _list.ItemsSource = new VirtualList<FolderRow>(_visible.Length, j => new FolderRow { Cells = _index.Row(_visible[j]) });
        // 件数は絞りに関わらず全行から数える
        int same = _index.Kinds.Count(x => x == "同じ"), diff = _index.Kinds.Count(x => x == "違う"), onlyOld = _index.Kinds.Count(x => x == "旧だけ"), onlyNew = _index.Kinds.Count(x => x == "新だけ"), notComparable = _index.Kinds.Count(x => x == "比べられない");
        // The argument order is only-old, only-new, different, same; the not-comparable count is
        // added only when such rows exist.
        string counts = Loc.F("FolderSummary", onlyOld, onlyNew, diff, same);
        _summary.Text = notComparable > 0 ? Loc.F("FolderSummaryNotComparable", counts, notComparable) : counts;
    }

    private int[] _visible = [];

    private sealed class FolderRowView : Grid
    {
        public FolderRowView() => Fill(this);
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (DataContext is not FolderRow row) return;
            for (int c = 0; c < Children.Count; c++)
                ((TextBlock)Children[c]).Text = c < row.Cells.Length ? c == 0 ? Loc.Kind(row.Cells[0]) : Fmt(c, row.Cells[c]) : "";
            // 省略されても Path はツールチップで見える
            ToolTip.SetTip(this, row.Cells.Length > 1 ? row.Cells[1] : null);
            Background = row.Cells.Length > 0 ? Palette.OfKind(row.Cells[0]) : null;
        }

        /// <summary>サイズの2列 (2・3列目) は数なら桁区切りで出す。ほかはそのまま</summary>
        private static string Fmt(int col, string v) => col is 2 or 3 && long.TryParse(v, out long n) ? n.ToString("N0") : v;
    }
}
