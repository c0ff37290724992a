/*
 * The line index of a file that a viewer shows: where the text starts (after a byte order mark),
 * how many lines it has, and the byte offset of every 1024th line, so any line is found by seeking
 * to the sample before it and reading at most 1023 lines. An index is built by scanning the file,
 * or from the line starts that the text engine records while comparing, and is saved beside a
 * result together with the file's size and time, so Load can tell when it no longer fits.
 */
namespace UwDiff.Core;

public sealed class LineIndex
{
    /// <summary>Lines between two samples, as CommonPrefix records them.</summary>
    public const int Stride = 1024;
    const long Magic = 0x3130584449445655; // "UVDIDX01"

    readonly long[] _samples;
    readonly long _fileLength, _fileTicks;

    LineIndex(long startOffset, long lines, long[] samples, long fileLength, long fileTicks)
    {
        StartOffset = startOffset;
        Lines = lines;
        _samples = samples;
        _fileLength = fileLength;
        _fileTicks = fileTicks;
    }

    /// <summary>Byte offset where the text (line 1) starts.</summary>
    public long StartOffset { get; }

    /// <summary>Number of lines; a last line without a newline counts.</summary>
    public long Lines { get; }

    /// <summary>
    /// The sampled line nearest at or before the 1-based lineNo: its byte offset, and its own
    /// 1-based number through sampleLine.
    /// </summary>
    public long Seek(long lineNo, out long sampleLine)
    {
        long k = _samples.Length == 0 ? 0 : Math.Clamp((lineNo - 1) / Stride, 0, _samples.Length - 1);
        sampleLine = k * Stride + 1;
        return _samples.Length == 0 ? StartOffset : _samples[k];
    }

    /// <summary>
    /// An index from line starts recorded by the engine, counted after a byte order mark of
    /// bomLength bytes: starts[k] is where line k*1024 (0-based) starts.
    /// </summary>
    public static LineIndex FromStarts(string path, long[] starts, long lines, int bomLength)
    {
        var info = new FileInfo(path);
        return new LineIndex(bomLength, lines, starts.Select(s => s + bomLength).ToArray(), info.Length, info.LastWriteTimeUtc.Ticks);
    }

    /// <summary>Scans the file from offset, reporting (bytes done, bytes total).</summary>
    public static LineIndex Build(string path, long offset, Action<long, long>? progress, CancellationToken ct)
    {
        var info = new FileInfo(path);
        var samples = new List<long> { offset };
        long lines = 0, pos = offset;
        bool open = false;
        var buffer = new byte[1 << 20];
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.SequentialScan);
        fs.Position = offset;
        int n;
        while ((n = fs.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            var span = buffer.AsSpan(0, n);
            int at = 0, i;
            while ((i = span[at..].IndexOf((byte)'\n')) >= 0)
            {
                at += i + 1;
                if (++lines % Stride == 0)
                    samples.Add(pos + at);
            }
            open = at < n;
            pos += n;
            progress?.Invoke(pos - offset, info.Length - offset);
        }
        if (open) lines++;
        // A sample at the very end of the file starts no line.
        if (samples.Count > 1 && samples[^1] >= pos) samples.RemoveAt(samples.Count - 1);
        return new LineIndex(offset, lines, samples.ToArray(), info.Length, info.LastWriteTimeUtc.Ticks);
    }

    public void Save(string file)
    {
        using var w = new BinaryWriter(File.Create(file));
        w.Write(Magic);
        w.Write(_fileLength);
        w.Write(_fileTicks);
        w.Write(StartOffset);
        w.Write(Lines);
        w.Write(_samples.Length);
        foreach (long s in _samples) w.Write(s);
    }

    /// <summary>The saved index, or null when it is missing, damaged or no longer fits the file at path.</summary>
    public static LineIndex? Load(string indexFile, string path)
    {
        try
        {
            var info = new FileInfo(path);
            using var r = new BinaryReader(File.OpenRead(indexFile));
            if (r.ReadInt64() != Magic) return null;
            long length = r.ReadInt64(), ticks = r.ReadInt64(), start = r.ReadInt64(), lines = r.ReadInt64();
            int count = r.ReadInt32();
            if (!info.Exists || length != info.Length || ticks != info.LastWriteTimeUtc.Ticks || count < 0 || count > lines / Stride + 1)
                return null;
            var samples = new long[count];
            for (int i = 0; i < count; i++) samples[i] = r.ReadInt64();
            return new LineIndex(start, lines, samples, length, ticks);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
