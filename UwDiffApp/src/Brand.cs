/*
 * Central place for the product name, version and localized strings, rewriting the older product
 * and command names in looked-up text.
 */
using System;
using System.Text.RegularExpressions;
using Uvd.Cli;
using UwVCmp.Core;

namespace UwDiff.App;

/// <summary>製品・文言の入り口。文言に「UwDiff」が残っていても製品名は UwVCmp・コマンド名は uvc で出す。</summary>
internal static class Brand
{
    public const string Name = "UwVCmp";
    public const string Cli = "uvc";

    public static string Version => UvcCli.Version;
    /// <summary>ビルド番号（CLI と同じもの）</summary>
    public static string Build => Uvd.Cli.Program.BuildNumber;

    private static readonly Regex s_uvd = new(@"\buvd\b", RegexOptions.Compiled);

    /// <summary>文言を引き、UwDiff を製品名に、単独の uvd をコマンド名に置き換える。</summary>
    public static string T(string key) => Fix(Loc.T(key));
    /// <summary>
    /// Formats with the invariant culture, so numbers look the same in every UI language.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(System.Globalization.CultureInfo.InvariantCulture, T(key), args);
    /// <summary>
    /// Order matters: UwDiff is replaced first, then uvd only as a whole word, so "UwDiff runs uvd"
    /// becomes "UwVCmp runs uvc" while "uvdx" is left alone.
    /// </summary>
    private static string Fix(string s) => s_uvd.Replace(s.Replace("UwDiff", Name), Cli);

    public static string HowToUrl => "https://docs.example/uwvcmp/";
    public static string NewsUrl => "https://docs.example/";
    public static string SupportUrl => Links.Support;
    public static string ProfileUrl => Links.Profile;
}
