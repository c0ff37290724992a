/*
 * Chooses a Japanese UI font from those installed, falling back to a bundled face, and caches the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;

namespace UwDiff.App;

/// <summary>本文の日本語に使う字。いまの OS にある字から選ぶ</summary>
internal static class AppFonts
{
    private static FontFamily? s_ja;
    /// <summary>行番号などを揃えるキャンバスの等幅。</summary>
    public static FontFamily Mono => Palette.Mono;
    public const string BundledMono = "avares://UwVCmp/Assets/Fonts#Noto Sans Mono CJK JP";
    /// <summary>
    /// Computed once: the first listed name that is installed is put ahead of the fallback,
    /// otherwise only the fallback is used; either way the cached value is never null.
    /// </summary>
    public static FontFamily Ja => s_ja ??= Pick(JaNames) is { } ja ? new FontFamily(ja + ", fonts:Inter#Inter") : new FontFamily("fonts:Inter#Inter");
    private static readonly string[] JaNames = { "Hiragino Sans", "Yu Gothic UI", "Meiryo UI", "Noto Sans CJK JP", "Noto Sans JP" };

    /// <summary>候補のうち、この機で見つかるもの</summary>
    private static string? Pick(string[] names)
    {
        try
        {
            // The match ignores case; if font enumeration throws, Pick returns null.
            var have = new HashSet<string>(FontManager.Current.SystemFonts.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var n in names) if (have.Contains(n)) return n;
        }
        catch (Exception) { }
        return null;
    }
}
