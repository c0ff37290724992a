/*
 * Holds the web addresses the app opens and picks the Japanese or English page from Loc.Ja each
 * time a property is read, so a language switch takes effect at once. Open hands a URL to the
 * platform's own opener. In tests it hands the URL to Override, and nothing is opened.
 */
using System;
using System.Diagnostics;

namespace UwDiff.App;

/// <summary>リンクを開く。テストでは Override を差し込んで、実際には開かない。</summary>
public static class Links
{
    /// <summary>
    /// A const, so the value is built into every caller. RepoHome and the Japanese side reuse it.
    /// </summary>
    public const string Repo = "https://code.example/dev/UwDiff";
    /// <summary>サイトの入口。</summary>
    public const string Site = "https://site.example";
    /// <summary>使い方（操作マニュアル）。表示言語に合わせた版を開く。</summary>
    public static string HowTo => Loc.Ja ? "https://site.example/uwdiff-manual/" : "https://site.example/en/uwdiff-manual-en/";
    /// <summary>新しい版の案内。表示言語に合わせた版を開く。</summary>
    public static string News => Loc.Ja ? "https://site.example/uwdiff-download/" : "https://site.example/en/uwdiff-download-en/";
    /// <summary>支援の説明。表示言語に合わせた版を開く。</summary>
    public static string Support => Loc.Ja ? "https://site.example/support/" : "https://site.example/en/support-en/";
    /// <summary>ソフトの置き場。表示言語に合わせた版を開く。</summary>
    public static string RepoHome => Loc.Ja ? Repo : "https://code.example/dev/UwDiff/blob/main/README.en.md";
    /// <summary>作者の紹介。表示言語に合わせた版を開く。</summary>
    public static string Profile => Loc.Ja ? "https://code.example/dev" : "https://code.example/dev/dev/blob/main/README.en.md";
    /// <summary>
    /// Picks the licence text in the current language, like the other properties.
    /// </summary>
    public static string LicenseFile => Loc.Ja
        ? "https://code.example/dev/UwDiff/blob/main/LICENSEjp.txt"
        : "https://code.example/dev/UwDiff/blob/main/LICENSE";

    /// <summary>
    /// While set, Open calls this with the URL and starts no process. Internal, so only this
    /// assembly and assemblies given internal access can set it.
    /// </summary>
    internal static Action<string>? Override { get; set; }

    public static void Open(string url)
    {
        // The early return makes sure a test never launches the browser.
        if (Override is not null) { Override(url); return; }
        try
        {
            // macOS uses open, Windows hands the URL to the shell, and any other OS uses xdg-open.
            if (OperatingSystem.IsMacOS()) Process.Start("open", url);
            else if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else Process.Start("xdg-open", url);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // 開けなくても落とさない（壊れたブラウザの関連付けなど）
        }
    }
}
