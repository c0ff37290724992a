/*
 * Writes a unified diff ("--- old", "+++ new", then "@@ -a,b +c,d @@" hunks of ' ', '-' and '+'
 * lines) from the calls a text comparison makes. It reads both inputs itself, in step with the
 * line numbers it is given, and keeps only the last few equal lines for the leading context of the
 * next hunk. A hunk's lines are gathered in memory, or in a scratch file once they grow large,
 * because its header counts are known only when it ends. Lines are written in the compared
 * encoding: UTF-8 when the sides were transcoded, otherwise their own.
 */
using System.Text;

namespace UwDiff.Core.Text;

public sealed class UnifiedDiffWriter : ITextDiffSink, IDisposable
{
    const int SpillBytes = 8 << 20;

    readonly Stream _out;
    readonly int _context;
    readonly Func<string> _tempPath;
    readonly Stream _oldStream, _newStream;
    readonly LineReader _old, _new;
    long _oldNo = 1, _newNo = 1;
    /// <summary>The last equal lines (old side) before the next change, at most context of them.</summary>
    readonly Queue<Line> _before = new();
    /// <summary>Equal lines after the last change of the open hunk.</summary>
    readonly List<Line> _gap = [];
    bool _open, _headerDone;
    long _hunkOld, _hunkNew, _oldCount, _newCount;
    Stream _body = new MemoryStream();

    readonly record struct Line(byte[] Text, bool Newline);

    public UnifiedDiffWriter(Stream output, TextInput old, TextInput @new, int context, Func<string> tempPath)
    {
        _out = output;
        _context = Math.Max(0, context);
        _tempPath = tempPath;
        bool transcode = TextInput.NeedsTranscode(old, @new);
        _oldStream = old.OpenCompared(transcode);
        _newStream = @new.OpenCompared(transcode);
        _old = new LineReader(_oldStream);
        _new = new LineReader(_newStream);
        var encoding = transcode ? new UTF8Encoding(false) : TextEncodings.Get(old.Encoding);
        _header = encoding.GetBytes($"--- {old.Name}\n+++ {@new.Name}\n");
    }

    readonly byte[] _header;

    /// <summary>Lines before the inputs' first line, for inputs that start partway into their text; added to the hunk headers.</summary>
    public long LineOffset { get; init; }

    /// <summary>Hunks written so far.</summary>
    public long Hunks { get; private set; }

    static Line Read(LineReader r)
    {
        if (!r.Read(out var text, out bool newline))
            throw new InvalidDataException("比べている間に入力が短くなりました");
        return new(text.ToArray(), newline);
    }

    static Line Skip(LineReader r)
    {
        if (!r.Read(out _, out _))
            throw new InvalidDataException("比べている間に入力が短くなりました");
        return default;
    }

    /// <summary>Reads up to the given line numbers, treating what is passed over as equal lines.</summary>
    void Sync(TextDiffCursor a, TextDiffCursor b)
    {
        long behind = Math.Min(a.LineNo - _oldNo, b.LineNo - _newNo);
        if (behind > 0) EqualLines(behind);
    }

    public void Equal(TextDiffCursor a, TextDiffCursor b, int count)
    {
        Sync(a, b);
        EqualLines(count);
    }

    void EqualLines(long count)
    {
        for (long i = 0; i < count; i++)
        {
            var line = _open || _context > 0 ? Read(_old) : Skip(_old);
            Skip(_new);
            _oldNo++;
            _newNo++;
            if (_open)
            {
                _gap.Add(line);
                // Far enough from the last change: the hunk ends with context lines of the gap, and
                // the rest of the gap becomes leading context for the next one.
                if (_gap.Count > 2 * _context)
                {
                    Close();
                    continue;
                }
            }
            else if (_context > 0)
            {
                _before.Enqueue(line);
                if (_before.Count > _context) _before.Dequeue();
            }
        }
    }

    public void Change(TextDiffCursor a, int del, TextDiffCursor b, int ins)
    {
        Sync(a, b);
        if (!_open)
        {
            _open = true;
            _hunkOld = _oldNo - _before.Count;
            _hunkNew = _newNo - _before.Count;
            _oldCount = _newCount = 0;
            foreach (var line in _before) Put(' ', line);
            _oldCount += _before.Count;
            _newCount += _before.Count;
            _before.Clear();
        }
        foreach (var line in _gap) Put(' ', line);
        _oldCount += _gap.Count;
        _newCount += _gap.Count;
        _gap.Clear();
        for (int i = 0; i < del; i++) Put('-', Read(_old));
        for (int i = 0; i < ins; i++) Put('+', Read(_new));
        _oldNo += del;
        _newNo += ins;
        _oldCount += del;
        _newCount += ins;
    }

    public void End(TextDiffCursor a, TextDiffCursor b)
    {
        if (_open) Close();
        _out.Flush();
    }

    /// <summary>Writes the open hunk with up to context lines of the gap after it.</summary>
    void Close()
    {
        int trailing = Math.Min(_context, _gap.Count);
        for (int i = 0; i < trailing; i++) Put(' ', _gap[i]);
        _oldCount += trailing;
        _newCount += trailing;
        if (!_headerDone)
        {
            _out.Write(_header);
            _headerDone = true;
        }
        // A side with no lines in the hunk is numbered by the line before it, as diff does.
        long os = (_oldCount == 0 ? _hunkOld - 1 : _hunkOld) + LineOffset, ns = (_newCount == 0 ? _hunkNew - 1 : _hunkNew) + LineOffset;
        _out.Write(Encoding.ASCII.GetBytes($"@@ -{os},{_oldCount} +{ns},{_newCount} @@\n"));
        _body.Position = 0;
        _body.CopyTo(_out);
        _body.Dispose();
        _body = new MemoryStream();
        Hunks++;
        _open = false;
        _before.Clear();
        foreach (var line in _gap.Skip(trailing).TakeLast(_context)) _before.Enqueue(line);
        _gap.Clear();
    }

    void Put(char marker, Line line)
    {
        _body.WriteByte((byte)marker);
        _body.Write(line.Text);
        _body.WriteByte((byte)'\n');
        if (!line.Newline) _body.Write("\\ No newline at end of file\n"u8);
        if (_body is MemoryStream { Length: > SpillBytes } memory)
        {
            // A very large hunk goes on in a scratch file that deletes itself.
            var file = new FileStream(_tempPath(), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 16, FileOptions.DeleteOnClose);
            memory.Position = 0;
            memory.CopyTo(file);
            _body = file;
        }
    }

    public void Dispose()
    {
        _body.Dispose();
        _oldStream.Dispose();
        _newStream.Dispose();
    }
}
