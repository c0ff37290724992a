/*
 * Walks two folder trees side by side and classes every file by its path from the top folders:
 * only in the old tree, only in the new one, the same or different content (the size first, then
 * the bytes), or not comparable (a file on one side and a folder on the other, or a file or folder
 * that cannot be read). A folder on one side only is walked for its files. Names are visited in
 * order, folder by folder; links to files are followed, links to folders are not.
 */
namespace UwDiff.Core.Folders;

/// <summary>One compared path ('/' between names); sizes and times are null where the side lacks it.</summary>
public sealed record FolderEntry(FolderEntryKind Kind, string Path, long? OldSize, long? NewSize, DateTime? OldTime, DateTime? NewTime);

public sealed class FolderComparer
{
    readonly FolderFilter _filter;
    readonly List<FolderEntry> _entries = [];
    readonly byte[] _a = new byte[1 << 16], _b = new byte[1 << 16];

    static readonly StringComparer Names = OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    FolderComparer(FolderFilter filter) => _filter = filter;

    /// <summary>Every file that the filter takes, in walking order. A top folder that can't be read throws.</summary>
    public static List<FolderEntry> Compare(string oldRoot, string newRoot, FolderFilter filter)
    {
        var c = new FolderComparer(filter);
        c.Walk(new DirectoryInfo(oldRoot), new DirectoryInfo(newRoot), "");
        return c._entries;
    }

    /// <summary>An entry of a folder: a folder (not a link to one) or something read as a file.</summary>
    sealed record Item(FileSystemInfo Info, bool Folder, long? Size);

    void Walk(DirectoryInfo? oldDir, DirectoryInfo? newDir, string prefix)
    {
        Dictionary<string, Item> olds, news;
        try
        {
            olds = Children(oldDir, prefix);
            news = Children(newDir, prefix);
        }
        catch (Exception e) when (prefix.Length > 0 && e is IOException or UnauthorizedAccessException)
        {
            _entries.Add(new(FolderEntryKind.NotComparable, prefix.TrimEnd('/'), null, null, oldDir?.LastWriteTime, newDir?.LastWriteTime));
            return;
        }
        foreach (string name in olds.Keys.Union(news.Keys, Names).Order(StringComparer.Ordinal))
        {
            olds.TryGetValue(name, out var o);
            news.TryGetValue(name, out var n);
            string path = prefix + name;
            if (o is { Folder: true } || n is { Folder: true })
            {
                // A file facing a folder is listed as such; the folder's files are then one side's only.
                if (o is { Folder: false } || n is { Folder: false })
                    Add(FolderEntryKind.NotComparable, path, o, n);
                Walk(o?.Folder == true ? (DirectoryInfo)o.Info : null, n?.Folder == true ? (DirectoryInfo)n.Info : null, path + "/");
            }
            else if (o is null) Add(FolderEntryKind.OnlyNew, path, o, n);
            else if (n is null) Add(FolderEntryKind.OnlyOld, path, o, n);
            else Add(Contents(o, n), path, o, n);
        }
    }

    void Add(FolderEntryKind kind, string path, Item? o, Item? n)
        => _entries.Add(new(kind, path, o?.Size, n?.Size, o?.Info.LastWriteTime, n?.Info.LastWriteTime));

    Dictionary<string, Item> Children(DirectoryInfo? dir, string prefix)
    {
        var items = new Dictionary<string, Item>(Names);
        if (dir is null) return items;
        foreach (var info in dir.EnumerateFileSystemInfos())
        {
            bool folder = info is DirectoryInfo && info.LinkTarget is null;
            if (_filter.Takes(prefix + info.Name, folder))
                items[info.Name] = new(info, folder, Size(info));
        }
        return items;
    }

    /// <summary>The size of a file, through a link to one (a link's own size isn't its content's); null otherwise.</summary>
    static long? Size(FileSystemInfo info)
    {
        if (info.LinkTarget is not null) info = info.ResolveLinkTarget(true) ?? info;
        return info is FileInfo { Exists: true } f ? f.Length : null;
    }

    FolderEntryKind Contents(Item o, Item n)
    {
        if (o.Size is { } os && n.Size is { } ns && os != ns) return FolderEntryKind.Different;
        try
        {
            using var a = new FileStream(o.Info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.SequentialScan);
            using var b = new FileStream(n.Info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.SequentialScan);
            while (true)
            {
                int ra = a.ReadAtLeast(_a, _a.Length, false), rb = b.ReadAtLeast(_b, _b.Length, false);
                if (!_a.AsSpan(0, ra).SequenceEqual(_b.AsSpan(0, rb))) return FolderEntryKind.Different;
                if (ra < _a.Length) return FolderEntryKind.Same;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return FolderEntryKind.NotComparable;
        }
    }
}
