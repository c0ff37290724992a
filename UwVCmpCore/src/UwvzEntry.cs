/*
 * Describes one archive entry as the byte range from Start up to End in the unpacked source;
 * Length is End minus Start.
 */
namespace UwVCmp.Core;

/// <summary>
/// .uwvz 内のエントリ 1 つ。元のバイト列のうち Start から End までの
/// 範囲を持つ。Modified は無いこともある（null）。
/// </summary>
public sealed record UwvzEntry(
    string Path,
    string Entry,
    string Name,
    long Start,
    long End,
    DateTime? Modified,
    bool Whole,
    IReadOnlyList<string>? Names)
{
    public long Length => End - Start;
}
