/*
 * Renders one comparison row from a TextRow set as DataContext: line numbers in two gutters,
 * background tints by row kind, and text shown either plain or split into highlighted runs. The
 * constructor builds the fixed children once. Each DataContext change rewrites their contents, so
 * every branch must reset whatever a previous row set. For changed rows, Myers.Chars supplies runs
 * that Fill turns into inlines for each side.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using UwDiff.Core.Text;

namespace UwDiff.App.Views;

/// <summary>One text row: [old № | old code | new № | new code]. The changed part of a changed row
/// is overlaid char‑by‑char so reviewers see exactly what moved, not "line rewrote".</summary>
public sealed class TextRowView : Grid
{
    private readonly TextBlock _oldNo, _newNo, _old, _new;
    private readonly Border _oldBg, _newBg;
    private readonly TextBlock _fold;

    private static TextBlock Num() => new()
    { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0), Foreground = Palette.Muted };
    private static TextBlock Text() => new()
    { TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };

    public TextRowView()
    {
        _oldNo = Num(); _newNo = Num();
        _old = Text(); _new = Text();
        _oldBg = new Border(); _newBg = new Border();
        _fold = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Foreground = Palette.Muted, FontStyle = FontStyle.Italic };
        // Two 92-pixel number gutters, with the two text columns sharing the remaining width
        // equally.
        ColumnDefinitions = new ColumnDefinitions("92,*,92,*");
        Height = 18;

        // Grid children later in the list draw over earlier ones, so the tints sit beneath the
        // text.
        Add(_oldBg, 1); Add(_newBg, 3);                 // backgrounds first…
        Add(_oldNo, 0); Add(_old, 1);
        Add(_newNo, 2); Add(_new, 3);
        Add(_fold, 0, 4);
    }

    private void Add(Control c, int col, int span = 1)
    {
        SetColumn(c, col); SetColumnSpan(c, span);
        Children.Add(c);
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other DataContext, including null, leaves the previous row's content in place.
        if (DataContext is not TextRow r) return;

        bool fold = r.Kind == RowKind.Fold;
        _fold.IsVisible = fold; _fold.Text = fold ? Loc.F("FoldRow", r.FoldCount) : "";
        // A side without a line shows a blank gutter; N0 adds group separators, so 12345 may show
        // as 12,345.
        _oldNo.Text = r.OldNo?.ToString("N0") ?? "";
        _newNo.Text = r.NewNo?.ToString("N0") ?? "";

        // Assigning null clears a tint left by a previously shown row.
        _oldBg.Background = r.Kind is RowKind.Changed or RowKind.Deleted ? Palette.Deleted : null;
        _newBg.Background = r.Kind is RowKind.Changed or RowKind.Inserted ? Palette.Inserted : null;

        // Char-overlay allocates inlines; only do it for a single changed row,
        // never for whole-block delete/insert (those are runs, not changes).
        if (r.Kind == RowKind.Changed && r.OldText is not null && r.NewText is not null
            && r.OldText.Length + r.NewText.Length < 4000)
        {
            var runs = Myers.Chars(r.OldText, r.NewText, 2000);
            Fill(_old, r.OldText, runs, EditKind.Delete, Palette.DeletedStrong);
            Fill(_new, r.NewText, runs, EditKind.Insert, Palette.InsertedStrong);
        }
        else { Plain(_old, r.OldText); Plain(_new, r.NewText); }
    }

    /// <summary>
    /// Clearing inlines removes an earlier overlay when the view is reused for a plain row.
    /// </summary>
    private static void Plain(TextBlock t, string? s) { t.Inlines?.Clear(); t.Text = s ?? ""; }

    private static void Fill(TextBlock t, string s, List<EditRun> runs, EditKind mine, IBrush strong)
    {
        t.Text = null;
        var c = new InlineCollection();
        int ptr = 0;
        foreach (var r in runs)
        {
            // Runs of the other side's kind are skipped, and the clamp keeps a run from reading
            // past the text. For example, old "abc" with runs Same 1, Delete 1, Insert 1, Same 1
            // yields "a", a highlighted "b", then "c".
            if (r.Kind != EditKind.Equal && r.Kind != mine) continue;
            int end = System.Math.Min(r.Count, s.Length - ptr);
            if (end <= 0) break;
            var run = new Run(s.Substring(ptr, end));
            if (r.Kind == mine) run.Background = strong;   // highlight just the edit
            c.Add(run);
            ptr += end;
        }
        if (ptr < s.Length) c.Add(new Run(s[ptr..]));       // any tail the runs did not cover
        t.Inlines = c;
    }
}
