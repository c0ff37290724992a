/*
 * Lists the text encodings a compared file can be read as, each with a fixed number.
 */
namespace UwDiff.Core;

public enum FileEncoding
{
    Utf8 = 0,
    Cp932 = 1,
    EucJp = 2,
    Utf16Le = 3,
    Utf16Be = 4,
}
