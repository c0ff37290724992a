/*
 * One row of the side-by-side text view: its kind, the line numbers and texts of either side, or
 * the number of equal lines a fold row stands for.
 */
namespace UwDiff.App.Views;

public sealed class TextRow
{
    public RowKind Kind { get; set; }
    public long FoldCount { get; set; }
    public long? OldNo { get; set; }
    public long? NewNo { get; set; }
    public string? OldText { get; set; }
    public string? NewText { get; set; }
}
