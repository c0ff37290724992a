/*
 * Builds a side-by-side text diff view. Both files are prepared in parallel in the background,
 * then the recorded hunks are loaded. Rebuild turns the hunks into segments of unchanged, folded
 * and changed lines, and records where each segment begins, so the virtual list can create each
 * row on demand through MakeRow. Jump moves the selection between change rows. Texts relabels the
 * controls and reruns Rebuild when the language changes. Release unsubscribes from language
 * changes and deletes any temporary prepared copies.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using UwDiff.Core;
using UwDiff.Core.Text;

namespace UwDiff.App.Views;

/// <summary>
/// A text diff rendered as a virtual scroll of aligned rows — unchanged regions folded,
/// change-to-change navigation with F7 / Shift+F7, and a changes-only toggle.
/// </summary>
public sealed class TextDiffView : DockPanel, IResultView
{
    /// <summary>
    /// Number of unchanged lines kept visible on each side of a change when folding. For example, a
    /// 20-line unchanged gap between two hunks shows 3 lines, one fold row for 14 lines, then 3
    /// lines.
    /// </summary>
    private const int Context = 3;

    private readonly ResultPackage _pkg;
    private readonly string _tempDir;
    internal readonly ListBox _list = new();
    internal readonly TextBlock _summary = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
    internal readonly CheckBox _foldBox = new() { IsChecked = true, Margin = new Thickness(12, 0, 0, 0) };
    private readonly Button _prev = new(), _next = new() { Margin = new Thickness(6, 0, 0, 0) };
    private readonly TextBlock _oldHead = new() { TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock _newHead = new() { TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeight.SemiBold };
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 1, Height = 4, IsVisible = false };
    private string? _error;

    /// <summary>
    /// These stay null until LoadAsync has prepared both files, and Rebuild does nothing until they
    /// are set.
    /// </summary>
    private LineCache? _old, _new;
    private DisplayFile? _oldFile, _newFile;
    private List<Hunk> _hunks = new();
    private Seg[] _segs = Array.Empty<Seg>();
    /// <summary>
    /// _rowStart[i] is the first view row of segment i, and the extra last entry holds the total
    /// row count.
    /// </summary>
    private long[] _rowStart = Array.Empty<long>();
    /// <summary>
    /// Holds the first view row of every change segment, in ascending order; Jump searches this
    /// list.
    /// </summary>
    internal List<int> _changeRows = new();

    public TextDiffView(ResultPackage pkg, string tempDir)
    {
        _pkg = pkg;
        _tempDir = tempDir;

        _prev.Click += (_, _) => Jump(-1);
        _next.Click += (_, _) => Jump(1);
        _foldBox.IsCheckedChanged += (_, _) => Rebuild();

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6) };
        bar.Children.Add(_prev);
        bar.Children.Add(_next);
        bar.Children.Add(_foldBox);
        bar.Children.Add(_summary);
        DockPanel.SetDock(bar, Dock.Top);
        Children.Add(bar);

        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("92,*,92,*"),
            Margin = new Thickness(8, 0, 8, 4),
        };
        head.Children.Add(Cell(_oldHead, 0, 2));
        head.Children.Add(Cell(_newHead, 2, 2));
        ToolTip.SetTip(_oldHead, pkg.Old);
        ToolTip.SetTip(_newHead, pkg.New);
        DockPanel.SetDock(head, Dock.Top);
        Children.Add(head);

        DockPanel.SetDock(_progress, Dock.Top);
        Children.Add(_progress);

        _list.ItemTemplate = new FuncDataTemplate<TextRow>((_, _) => new TextRowView(), true);
        _list.FontFamily = Palette.Mono;
        _list.FontSize = 12;
        Children.Add(_list);

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F7)
                Jump((e.KeyModifiers & KeyModifiers.Shift) != 0 ? -1 : 1);
        };

        // Texts runs before loading starts so the summary reads Indexing; the Loc.Changed
        // subscription is removed again in Release.
        Texts();
        Loc.Changed += Texts;
        // Not awaited; LoadAsync catches its own exceptions and reports them in the summary.
        _ = LoadAsync();
    }

    private void Texts()
    {
        _prev.Content = Loc.T("PrevChange");
        _next.Content = Loc.T("NextChange");
        _foldBox.Content = Loc.T("ChangesOnly");
        ToolTip.SetTip(_prev, Loc.T("TipPrevChange"));
        ToolTip.SetTip(_next, Loc.T("TipNextChange"));
        ToolTip.SetTip(_foldBox, Loc.T("TipChangesOnly"));
        _oldHead.Text = Loc.T("Old") + ": " + _pkg.Old;
        _newHead.Text = Loc.T("New") + ": " + _pkg.New;
        if (_error != null)
            _summary.Text = Loc.F("CannotRead", _error);
        else if (_old != null)
            Rebuild();
        else
            _summary.Text = Loc.T("Indexing");
    }

    private static Control Cell(Control c, int col, int span = 1)
    {
        Grid.SetColumn(c, col);
        Grid.SetColumnSpan(c, span);
        return c;
    }

    private async Task LoadAsync()
    {
        _progress.IsVisible = true;
        _summary.Text = Loc.T("Indexing");
        try
        {
            FileEncoding? eo = _pkg.OldEncoding is { } o ? TextEncodings.Parse(o) : null;
            FileEncoding? en = _pkg.NewEncoding is { } n ? TextEncodings.Parse(n) : null;
            // Both sides at once — separate cores, separate reads.
            double po = 0, pn = 0;
            // Progress is the average of the two sides' fractions, posted to the UI thread because
            // the callbacks run on pool threads.
            void Tick()
            {
                Dispatcher.UIThread.Post(() => _progress.Value = (po + pn) / 2);
            }

            var oldTask = Task.Run(() => DisplayFile.Prepare(_pkg.Old, eo, false, _tempDir,
                (d, t) => { po = (double)d / Math.Max(1, t); Tick(); }, default, _pkg.OldIndex));
            var newTask = Task.Run(() => DisplayFile.Prepare(_pkg.New, en, false, _tempDir,
                (d, t) => { pn = (double)d / Math.Max(1, t); Tick(); }, default, _pkg.NewIndex));

            // Both tasks have already started, so awaiting them one after the other still lets the
            // two reads overlap. The new side is kept even when the old one fails, so Release
            // deletes its temporary copy.
            try { _oldFile = await oldTask; }
            finally { _newFile = await newTask; }
            // Without a result file there are no hunks, and the whole file becomes one unchanged
            // stretch.
            _hunks = _pkg.ResultFile != null
                ? await Task.Run(() => HunkRecorder.Load(_pkg.ResultFile))
                : new List<Hunk>();
            _old = new LineCache(_oldFile);
            _new = new LineCache(_newFile);
            Rebuild();
        }
        catch (Exception e)
        {
            // The message is kept so that Texts can show the error again in a newly chosen
            // language.
            _error = e.Message;
            _summary.Text = Loc.F("CannotRead", e.Message);
        }
        finally
        {
            _progress.IsVisible = false;
        }
    }

    private void Rebuild()
    {
        if (_old == null || _new == null)
            return;
        bool fold = _foldBox.IsChecked == true;
        var segs = new List<Seg>();
        // o and n are the 1-based next old and new line numbers not yet covered by a segment.
        long o = 1, n = 1;
        void Add(long os, long ns, long count, bool atStart, bool atEnd)
        {
            if (count <= 0)
                return;
            // No context is kept before the first segment or after the end of the file, because
            // there is no change there to anchor it. For example, a 50-line leading gap shows one
            // fold row for 47 lines, then 3 lines.
            long keepBefore = atStart ? 0 : Context, keepAfter = atEnd ? 0 : Context;
            // When folding would hide at most one line, the run is shown whole; for example, a
            // 7-line gap between two hunks stays as 7 rows.
            if (!fold || count <= keepBefore + keepAfter + 1)
            {
                segs.Add(new Seg(RowKind.Same, os, ns, count, count));
                return;
            }

            if (keepBefore > 0)
                segs.Add(new Seg(RowKind.Same, os, ns, keepBefore, keepBefore));
            segs.Add(new Seg(RowKind.Fold, os + keepBefore, ns + keepBefore,
                count - keepBefore - keepAfter, count - keepBefore - keepAfter));
            if (keepAfter > 0)
                segs.Add(new Seg(RowKind.Same, os + count - keepAfter, ns + count - keepAfter, keepAfter, keepAfter));
        }

        foreach (var h in _hunks)
        {
            // Covers the unchanged gap from o up to the hunk's start. atStart is true only while
            // no segment has been added yet.
            Add(o, n, h.OldLine - o, segs.Count == 0, false);
            // A hunk with no old lines is an addition, one with no new lines is a removal, and
            // anything else is a modification.
            var kind = h.OldCount == 0 ? RowKind.Added : h.NewCount == 0 ? RowKind.Removed : RowKind.Modified;
            segs.Add(new Seg(kind, h.OldLine, h.NewLine, h.OldCount, h.NewCount));
            o = h.OldLine + h.OldCount;
            n = h.NewLine + h.NewCount;
        }

        // Covers the trailing unchanged lines o through _old.Lines, which is _old.Lines - o + 1
        // lines.
        Add(o, n, _old.Lines - o + 1, segs.Count == 0, true);

        _segs = segs.ToArray();
        _rowStart = new long[_segs.Length + 1];
        _changeRows = new();
        for (int i = 0; i < _segs.Length; i++)
        {
            if (_segs[i].Kind is RowKind.Modified or RowKind.Removed or RowKind.Added)
                _changeRows.Add((int)Math.Min(int.MaxValue, _rowStart[i]));
            _rowStart[i + 1] = _rowStart[i] + _segs[i].Rows;
        }

        long total = _rowStart[^1];
        if (total > int.MaxValue)
            total = int.MaxValue; // VirtualList indexes by int
        _list.ItemsSource = new VirtualList<TextRow>((int)total, MakeRow);

        // Removed and added counts are the summed old and new line counts of all hunks.
        long removed = _hunks.Sum(h => h.OldCount), added = _hunks.Sum(h => h.NewCount);
        _summary.Text = _hunks.Count == 0
            ? Loc.F("TextSame", _old.Lines)
            : Loc.F("TextSummary", _hunks.Count, removed, added, _old.Lines, _new.Lines);
    }

    private TextRow MakeRow(int row)
    {
        // Segments are few; binary-search the one containing this row.
        int lo = 0, hi = _segs.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (_rowStart[mid] <= row)
                lo = mid;
            else
                hi = mid - 1;
        }

        var s = _segs[lo];
        long it = row - _rowStart[lo];
        var r = new TextRow { Kind = s.Kind };
        switch (s.Kind)
        {
            case RowKind.Fold:
                r.FoldCount = s.OldCount;
                break;
            case RowKind.Same:
            {
                r.OldNo = s.OldStart + it;
                r.NewNo = s.NewStart + it;
                r.OldText = _old!.Get(r.OldNo.Value);
                // When both sides are equal, the old string is reused for the new side.
                r.NewText = r.OldText == _new!.Get(r.NewNo.Value) ? r.OldText : _new.Get(r.NewNo.Value);
                break;
            }
            default:
            {
                // A change segment spans max(OldCount, NewCount) rows, and the shorter side leaves
                // blank cells. Each row's kind is therefore decided per row: with 2 old and 4 new
                // lines, rows 0 and 1 are Modified and rows 2 and 3 are Added.
                if (it < s.OldCount)
                {
                    r.OldNo = s.OldStart + it;
                    r.OldText = _old!.Get(r.OldNo.Value);
                }

                if (it < s.NewCount)
                {
                    r.NewNo = s.NewStart + it;
                    r.NewText = _new!.Get(r.NewNo.Value);
                }

                r.Kind = r.OldNo != null && r.NewNo != null ? RowKind.Modified
                       : r.OldNo != null ? RowKind.Removed : RowKind.Added;
                break;
            }
        }

        return r;
    }

    internal void Jump(int dir)
    {
        if (_changeRows.Count == 0)
            return;
        int cur = _list.SelectedIndex;
        int target = -1;
        // Looks for the first change row strictly after the selection. With no selection,
        // SelectedIndex is -1, so the first change is chosen.
        if (dir > 0)
            target = _changeRows.FirstOrDefault(x => x > cur, -1);
        else
            for (int i = _changeRows.Count - 1; i >= 0; i--)
                if (_changeRows[i] < cur)
                {
                    target = _changeRows[i];
                    break;
                }
        // When no change row lies beyond the selection, navigation wraps to the first change going
        // forward or the last change going back.
        if (target < 0)
            target = dir > 0 ? _changeRows[0] : _changeRows[^1];
        _list.SelectedIndex = target;
        _list.ScrollIntoView(target);
        // Focus follows the selection: the row that had it may be recycled by a long scroll, and
        // F7 would then reach nothing.
        _list.ContainerFromIndex(target)?.Focus();
    }

    /// <summary>
    /// Should be called when the view is discarded; otherwise the Loc.Changed handler keeps the
    /// view alive and temporary copies remain on disk.
    /// </summary>
    public void Release()
    {
        Loc.Changed -= Texts;
        foreach (var f in new[] { _oldFile, _newFile })
            if (f is { Temporary: true })
                try { File.Delete(f.Path); } catch (IOException) { }
    }

    /// <summary>
    /// One run of view rows. Fold collapses to a single row, Same takes one row per line, and a
    /// change segment takes as many rows as its longer side.
    /// </summary>
    private readonly record struct Seg(RowKind Kind, long OldStart, long NewStart, long OldCount, long NewCount)
    {
        // Rows this segment expands to in the view.
        public long Rows => Kind == RowKind.Fold ? 1 : Kind == RowKind.Same ? OldCount : Math.Max(OldCount, NewCount);
    }
}
