/*
 * Declares the edit kinds and a sink whose calls carry cursors into both texts plus run lengths.
 */
namespace UwDiff.Core.Text;

public enum EditKind : byte
{
    Equal,
    Delete,
    Insert,
}

public interface ITextDiffSink
{
    void Equal(TextDiffCursor a, TextDiffCursor b, int count);
    /// <summary>
    /// One change pairs del items removed from a with ins items inserted from b.
    /// </summary>
    void Change(TextDiffCursor a, int del, TextDiffCursor b, int ins);
    void End(TextDiffCursor a, TextDiffCursor b);
}
