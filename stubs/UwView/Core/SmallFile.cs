/*
 * Stand-in for the maker's shared library (UwView.Core): reads and writes small settings and record
 * files with a size cap, remembers files that could not be loaded so the next JSON save moves them
 * aside instead of overwriting them, and words I/O failures for the user.
 */
using System.Collections.Concurrent;
using System.Text;

namespace UwView.Core;

public static class SmallFile
{
    static readonly ConcurrentDictionary<string, bool> Unloadable = new(StringComparer.Ordinal);

    /// <summary>Tells which language Reason words its text in (null = Japanese).</summary>
    public static Func<bool>? Japanese { get; set; }

    static bool Ja => Japanese?.Invoke() ?? true;

    /// <summary>The file exists and is at most max bytes long.</summary>
    public static bool CanRead(string path, long max)
    {
        var info = new FileInfo(path);
        return info.Exists && info.Length <= max;
    }

    /// <summary>The file's text (UTF-8, a leading BOM dropped); IOException past max bytes.</summary>
    public static string ReadText(string path, long max)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (fs.Length > max)
            throw new IOException($"{path} is larger than {max} bytes");
        using var reader = new StreamReader(fs, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>The file's text, or null when it does not exist.</summary>
    public static string? ReadForUpdate(string path, long max) => File.Exists(path) ? ReadText(path, max) : null;

    /// <summary>Writes the text through a temporary file beside the target, then replaces it.</summary>
    public static void WriteText(string path, string text, long max)
    {
        var bytes = new UTF8Encoding(false).GetBytes(text);
        if (bytes.Length > max)
            throw new IOException($"{path}: the text is larger than {max} bytes");
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Writes JSON text. When the file on disk was marked unloadable, it is first moved aside (unless
    /// discardUnloadable) and the place it went to is returned; otherwise null.
    /// </summary>
    public static string? WriteJson(string path, string json, long max, bool discardUnloadable)
    {
        string? moved = null;
        if (Unloadable.ContainsKey(path) && File.Exists(path) && !discardUnloadable)
        {
            moved = path + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Move(path, moved, overwrite: true);
        }
        WriteText(path, json, max);
        Unloadable.TryRemove(path, out _);
        return moved;
    }

    public static void MarkUnloadable(string path) => Unloadable[path] = true;

    public static void ClearUnloadable(string path) => Unloadable.TryRemove(path, out _);

    /// <summary>A short reason for an I/O failure, in the language Japanese picks.</summary>
    public static string Reason(Exception e) => e switch
    {
        UnauthorizedAccessException => Ja ? "書き込む権限がありません" : "access is denied",
        FileNotFoundException or DirectoryNotFoundException => Ja ? "見つかりません" : "not found",
        IOException when e.HResult is 32 or 33 or unchecked((int)0x80070020) => Ja ? "ほかのプログラムが使っています" : "in use by another program",
        _ => e.Message,
    };
}
