/*
 * Finds and starts the desktop viewer. Find checks the UVC_GUI variable first and uses only that
 * when it is set; otherwise it tries the application base folder, the running executable's folder
 * and, on macOS, a fixed application-bundle folder, in that order. Launch starts the first match,
 * passing the result folder, and reports on standard error when none is found.
 */
using System.Diagnostics;

namespace UwVCmp.Core;

/// <summary>
/// UwVCmp（画面）のことと、uvc からの起動。
/// 置き場は uvc と同じフォルダ。環境変数 UVC_GUI で実行ファイルを指定できる。
/// </summary>
public static class UvcGui
{
    /// <summary>画面の名。</summary>
    public const string Name = "UwVCmp";

    /// <summary>
    /// 起動する実行ファイルのパス（見つからなければ null）。
    /// 探す所は ①環境変数 ②uvc と同じフォルダ ③macOS の .app（ターミナルから uvc -open を打ったとき）。
    /// PATH からは探さない。
    /// </summary>
    public static string? Find()
    {
        if (Environment.GetEnvironmentVariable("UVC_GUI") is { Length: > 0 } spec)
        {
            // A set UVC_GUI that points at a missing file returns null, with no fallback to the
            // other folders.
            return File.Exists(spec) ? spec : null;
        }

        var folders = new List<string> { AppContext.BaseDirectory };
        if (Environment.ProcessPath is { } path
            && Path.GetDirectoryName(path) is { } processFolder)
        {
            folders.Add(processFolder);
        }

        if (OperatingSystem.IsMacOS())
        {
            folders.Add("/Applications/UwVCmp.app/Contents/MacOS"); // ターミナルから uvc -open を打ったとき
        }

        foreach (string folder in folders)
        {
            // In each folder the ".exe" name is tried before the name without an extension.
            foreach (string file in new[] { "UwVCmp.exe", Name })
            {
                string candidate = Path.Combine(folder, file);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// 画面を起動する（結果フォルダを --result で渡す）。
    /// 戻り値 false は見つからない。
    /// </summary>
    public static bool Launch(string? resultDir)
    {
        string? found = Find();
        if (found == null)
        {
            Console.Error.WriteLine(
                $"uvc: 画面（{Name}）が見つかりません。uvc と同じフォルダに {Name} を置くか、環境変数 UVC_GUI に実行ファイルを指定してください"
                + (resultDir != null ? "。結果は " + resultDir + " にあります" : ""));
            return false;
        }

        // ArgumentList passes "--result" and the folder as separate arguments, so a folder with
        // spaces needs no quoting.
        var psi = new ProcessStartInfo(found) { UseShellExecute = false };
        if (resultDir != null)
        {
            psi.ArgumentList.Add("--result");
            psi.ArgumentList.Add(resultDir);
        }

        // Does not wait for the viewer. True means only that it was started.
        Process.Start(psi);
        return true;
    }
}
