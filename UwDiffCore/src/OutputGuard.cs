/*
 * Keeps outputs from harming inputs or leaving half-written files. Check refuses an output path
 * that names one of the inputs, before anything is written. SafeFile writes into a temporary file
 * beside the target and moves it into place only on Commit; disposed without Commit, it deletes
 * the temporary file and leaves the target as it was.
 */
using System.Text;

namespace UwDiff.Core;

public static class OutputGuard
{
    /// <summary>Throws ArgumentException when outPath is one of inputs (null or "-" checks nothing).</summary>
    public static void Check(string? outPath, string label, IEnumerable<string?> inputs)
    {
        if (outPath is null or "-") return;
        string target = Full(outPath);
        foreach (var input in inputs)
        {
            if (input is null or "-") continue;
            if (string.Equals(Full(input), target, Comparison) || SameFile(input, outPath))
                throw new ArgumentException($"{label}の書き出し先が、比べる入力と同じです（入力を書き換えないよう止めました）: {outPath}");
        }
    }

    static StringComparison Comparison => OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    static string Full(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>Both paths exist and one is a link that leads to the other.</summary>
    static bool SameFile(string a, string b)
    {
        if (!File.Exists(a) || !File.Exists(b)) return false;
        string Real(string p) => new FileInfo(p).ResolveLinkTarget(true)?.FullName ?? Full(p);
        return string.Equals(Real(a), Real(b), Comparison);
    }

    /// <summary>Writes a whole text file (UTF-8) that appears only once it is complete.</summary>
    public static void WriteAllText(string path, string text)
    {
        using var file = SafeFile.Create(path, 1 << 16);
        file.Write(new UTF8Encoding(false).GetBytes(text));
        file.Commit();
    }

    /// <summary>An output file that replaces the target only on Commit (失敗したら出力を残さない).</summary>
    public sealed class SafeFile : Stream
    {
        readonly string _path, _temp;
        readonly FileStream _stream;
        bool _committed;

        SafeFile(string path, int bufferSize)
        {
            _path = Path.GetFullPath(path);
            _temp = Path.Combine(Path.GetDirectoryName(_path)!, $".{Path.GetFileName(_path)}.{Guid.NewGuid():N}.tmp");
            _stream = new FileStream(_temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize);
        }

        public static SafeFile Create(string path, int bufferSize) => new(path, bufferSize);

        /// <summary>Finishes the file and moves it over the target.</summary>
        public void Commit()
        {
            if (_committed) return;
            _stream.Flush();
            _stream.Dispose();
            File.Move(_temp, _path, overwrite: true);
            _committed = true;
        }

        public override void Write(byte[] buffer, int offset, int count) => _stream.Write(buffer, offset, count);
        public override void Write(ReadOnlySpan<byte> buffer) => _stream.Write(buffer);
        public override void WriteByte(byte value) => _stream.WriteByte(value);
        public override void Flush() => _stream.Flush();
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => !_committed;
        public override long Length => _stream.Length;

        public override long Position
        {
            get => _stream.Position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_committed)
            {
                _stream.Dispose();
                try { File.Delete(_temp); } catch (IOException) { }
            }
            base.Dispose(disposing);
        }
    }
}
