/*
 * Records where one row sits in a byte buffer, where its key sits, whether the key is quoted, and
 * its hash.
 */
using System.Buffers;

namespace UwDiff.Core.Diff;

internal struct RowRef
{
    // 行全体 (改行を除く) のバイト範囲
    public int Start;
    public int Length;
    // キー部分 (>= key_field_from の最初のフィールド) のバイト範囲
    public int KeyStart;
    public int KeyLength;
    // キーフィールド全体が `"..."` または `"""..."""` の形か
    public bool KeyQuoted;
    public ulong KeyHash;
}
