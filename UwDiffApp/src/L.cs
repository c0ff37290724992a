/*
 * Picks the Japanese or the English text by the current UI language at each call.
 */
namespace UwDiff.App;

internal static class L
{
    public static string T(string ja, string en) => Loc.Ja ? ja : en;
}
