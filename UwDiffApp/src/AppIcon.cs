/*
 * Loads the window icon and a header bitmap from embedded assets, each lazily on first access.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace UwDiff.App;

/// <summary>アプリの図柄（アセット Icon.ico）</summary>
internal static class AppIcon
{
    public static WindowIcon? Value => _value.Value;

    /// <summary>ヘッダー左端に置くアプリアイコン。</summary>
    public static Avalonia.Media.Imaging.Bitmap? Picture => _picture.Value;

    /// <summary>
    /// Lazy runs the loader once; a missing or unreadable asset yields null, and that null is
    /// returned on every later access without retrying.
    /// </summary>
    private static readonly System.Lazy<WindowIcon?> _value = new(() =>
    {
        try
        {
            // The stream is disposed on leaving the block, after the icon has been built from it.
            using var s = AssetLoader.Open(new System.Uri("avares://UwVCmp/Assets/Icon.ico"));
            return new WindowIcon(s);
        }
        catch { return null; }   // ウィンドウアイコンが無くても起動できる
    });

    /// <summary>ヘッダー左端に出すアプリアイコン。<see cref="_value"/> の WindowIcon は Image.Source には渡せないので、
    ///  Icon128.png を Bitmap にして返す。見つからなければ null。</summary>
    private static readonly System.Lazy<Avalonia.Media.Imaging.Bitmap?> _picture = new(() =>
    {
        try
        {
            using var s = AssetLoader.Open(new System.Uri("avares://UwVCmp/Assets/Icon128.png"));
            return new Avalonia.Media.Imaging.Bitmap(s);
        }
        catch { return null; }
    });
}
