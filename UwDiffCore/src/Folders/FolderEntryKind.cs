/*
 * Classes a compared folder entry by which side holds it and how its contents compare.
 */
namespace UwDiff.Core.Folders;

public enum FolderEntryKind
{
    OnlyOld,
    OnlyNew,
    Same,
    Different,
    NotComparable,
}
