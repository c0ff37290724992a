/*
 * Stand-in for the maker's shared library (UwView.Core): where per-user application data lives,
 * and whether that home can be used at all.
 */
namespace UwView.Core;

public static class AppDataLocation
{
    /// <summary>Why the per-user data folder cannot be used, or null when it can.</summary>
    public static string? Problem()
    {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrEmpty(root))
            return "ホームフォルダ（設定の置き場所）が分かりません。環境変数 HOME を設定してください";
        if (!Path.IsPathFullyQualified(root))
            return "ホームフォルダ（設定の置き場所）が絶対パスではありません: " + root;
        // The folder may not exist yet; the nearest part of the path that does must be a folder.
        for (string? part = root; part != null && !Directory.Exists(part); part = Path.GetDirectoryName(part))
        {
            if (File.Exists(part))
                return "ホームフォルダ（設定の置き場所）がフォルダではありません: " + part;
        }
        return null;
    }

    /// <summary>The named folder under the given special folder (not created here, and it need not exist yet).</summary>
    public static string Folder(string name, Environment.SpecialFolder root)
        => Path.Combine(Environment.GetFolderPath(root, Environment.SpecialFolderOption.DoNotVerify), name);
}
