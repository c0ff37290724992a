/*
 * Which entries of a folder tree a folder comparison looks at. Include patterns pick files by their
 * path from the top folder: * and ? stay within a folder, ** spans any depth, [abc] is one of the
 * characters, {a,b} is a or b, and no pattern takes every file. Exclude patterns follow .gitignore:
 * a pattern without / matches a name at any depth, a trailing / matches folders only, a / at the
 * start or in the middle anchors it at the top folder, ! takes an entry back, and the last pattern
 * that matches decides. A list on the command line is split at commas, or at spaces when it has no
 * comma (commas inside {} don't split); an ignore file holds one pattern a line, with # comments.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace UwDiff.Core.Folders;

public sealed class FolderFilter
{
    sealed record Rule(Regex Match, bool Negate, bool FolderOnly, bool Anchored);

    readonly List<Regex> _include = [];
    readonly List<Rule> _exclude = [];

    /// <summary>Names differ by case only where the file system does (Windows and macOS don't).</summary>
    static readonly RegexOptions Options = RegexOptions.CultureInvariant
        | (OperatingSystem.IsLinux() ? RegexOptions.None : RegexOptions.IgnoreCase);

    /// <param name="include">-include lists as given.</param>
    /// <param name="exclude">-exclude lists as given.</param>
    /// <param name="ignoreLines">Lines of an ignore file; they come before the -exclude lists.</param>
    public static FolderFilter Parse(IEnumerable<string> include, IEnumerable<string> exclude, IEnumerable<string> ignoreLines)
    {
        var f = new FolderFilter();
        foreach (string p in include.SelectMany(Split))
            f._include.Add(new Regex("^" + Glob(p.TrimStart('/')) + "$", Options));
        var lines = ignoreLines.Select(l => l.TrimEnd()).Where(l => !l.StartsWith('#'));
        foreach (string p in lines.Concat(exclude.SelectMany(Split)))
            if (ExcludeRule(p) is { } rule) f._exclude.Add(rule);
        return f;
    }

    /// <summary>
    /// The entry at path ('/' between names, from the top folder) takes part: it isn't excluded,
    /// and a file is also included.
    /// </summary>
    public bool Takes(string path, bool folder)
    {
        bool excluded = false;
        string name = path[(path.LastIndexOf('/') + 1)..];
        foreach (var r in _exclude)
            if (!(r.FolderOnly && !folder) && r.Match.IsMatch(r.Anchored ? path : name))
                excluded = !r.Negate;
        return !excluded && (folder || _include.Count == 0 || _include.Any(g => g.IsMatch(path)));
    }

    static Rule? ExcludeRule(string p)
    {
        bool negate = p.StartsWith('!');
        if (negate) p = p[1..];
        bool folderOnly = p.EndsWith('/');
        p = p.TrimEnd('/');
        bool anchored = p.Contains('/');
        p = p.TrimStart('/');
        return p.Length == 0 ? null : new Rule(new Regex("^" + Glob(p) + "$", Options), negate, folderOnly, anchored);
    }

    /// <summary>Splits a list at commas outside {}, or at white space when it has no such comma.</summary>
    static IEnumerable<string> Split(string list)
    {
        var parts = Top(list, c => c == ',');
        if (parts.Count == 1) parts = Top(list, char.IsWhiteSpace);
        return parts.Select(p => p.Trim()).Where(p => p.Length > 0);
    }

    static List<string> Top(string s, Func<char, bool> separator)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '{') depth++;
            else if (s[i] == '}' && depth > 0) depth--;
            else if (depth == 0 && separator(s[i])) { parts.Add(s[start..i]); start = i + 1; }
        }
        parts.Add(s[start..]);
        return parts;
    }

    /// <summary>The regular expression of a glob over a path with '/' between names.</summary>
    static string Glob(string g)
    {
        var sb = new StringBuilder();
        int depth = 0;
        for (int i = 0; i < g.Length; i++)
        {
            char c = g[i];
            if (c == '*' && i + 1 < g.Length && g[i + 1] == '*')
            {
                // **/ is any number of folders (none too); ** elsewhere is anything at all.
                i++;
                if (i + 1 < g.Length && g[i + 1] == '/') { i++; sb.Append("(?:.*/)?"); }
                else sb.Append(".*");
            }
            else if (c == '*') sb.Append("[^/]*");
            else if (c == '?') sb.Append("[^/]");
            else if (c == '\\' && i + 1 < g.Length) sb.Append(Regex.Escape(g[++i].ToString()));
            else if (c == '[' && ClassEnd(g, i) is > 0 and var end)
            {
                bool not = g[i + 1] is '!' or '^';
                string body = g[(i + (not ? 2 : 1))..end].Replace("\\", @"\\").Replace("[", @"\[").Replace("]", @"\]");
                sb.Append(not ? "[^/" : "[").Append(body).Append(']');
                i = end;
            }
            else if (c == '{' && Closes(g, i)) { sb.Append("(?:"); depth++; }
            else if (c == ',' && depth > 0) sb.Append('|');
            else if (c == '}' && depth > 0) { sb.Append(')'); depth--; }
            else sb.Append(Regex.Escape(c.ToString()));
        }
        return sb.ToString();
    }

    /// <summary>Where the class that opens at g[open] ends (a ] right after [ or [! belongs to it), or -1.</summary>
    static int ClassEnd(string g, int open)
    {
        int i = open + 1;
        if (i < g.Length && g[i] is '!' or '^') i++;
        if (i < g.Length && g[i] == ']') i++;
        return i < g.Length ? g.IndexOf(']', i) : -1;
    }

    /// <summary>The { at g[open] has its }.</summary>
    static bool Closes(string g, int open)
    {
        int depth = 0;
        for (int i = open; i < g.Length; i++)
        {
            if (g[i] == '{') depth++;
            else if (g[i] == '}' && --depth == 0) return true;
        }
        return false;
    }
}
