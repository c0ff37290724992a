/*
 * Stand-in for the program that makes .uwvz files: packs one or several plain files into the
 * layout that UwvzLayout reads (see Uwvz.cs). The files' bytes, one after another, are cut into
 * blocks, each compressed with zstd and recorded with its offset, XxHash3 checksum and newline
 * count. Only tests and tries use it; nothing in the programs does.
 */
using System.IO.Hashing;
using System.Text;
using ZstdSharp;

namespace UwView.Pro.Core;

public static class UwvzWriter
{
    /// <summary>Packs files (each recorded under its file name) into a new .uwvz at outputPath.</summary>
    public static void Write(string outputPath, IReadOnlyList<string> files, int blockSize = 1 << 20)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blockSize);
        var infos = files.Select(f => new FileInfo(f)).ToList();
        long length = infos.Sum(f => f.Length);
        int count = (int)((length + blockSize - 1) / blockSize);
        var offsets = new List<long>();
        var checksums = new List<ulong>();
        var newlines = new List<int>();

        using var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
        using var w = new BinaryWriter(output, Encoding.UTF8);
        // The header first, with the tables left zero; they are written again once the blocks are.
        void Header()
        {
            output.Position = 0;
            w.Write(UwvzLayout.Magic);
            w.Write(UwvzLayout.Version);
            w.Write(blockSize);
            w.Write(count);
            w.Write(length);
            w.Write(infos.Count == 0 ? 0L : infos.Max(f => f.LastWriteTimeUtc.Ticks));
            w.Write(infos.Count);
            long at = 0;
            foreach (var f in infos)
            {
                w.Write(f.Name);
                w.Write(at);
                w.Write(f.Length);
                w.Write(f.LastWriteTimeUtc.ToString("o"));
                at += f.Length;
            }
            for (int i = 0; i <= count; i++) w.Write(i < offsets.Count ? offsets[i] : 0L);
            for (int i = 0; i < count; i++) w.Write(i < checksums.Count ? checksums[i] : 0UL);
            for (int i = 0; i < count; i++) w.Write(i < newlines.Count ? newlines[i] : 0);
            w.Flush();
        }
        Header();
        offsets.Add(output.Position);

        using var zstd = new Compressor();
        var block = new byte[blockSize];
        int filled = 0;
        void Emit()
        {
            var packed = zstd.Wrap(block.AsSpan(0, filled));
            checksums.Add(XxHash3.HashToUInt64(packed));
            newlines.Add(block.AsSpan(0, filled).Count((byte)'\n'));
            output.Write(packed);
            offsets.Add(output.Position);
            filled = 0;
        }
        foreach (var f in infos)
        {
            using var input = f.OpenRead();
            int n;
            while ((n = input.Read(block, filled, blockSize - filled)) > 0)
            {
                filled += n;
                if (filled == blockSize) Emit();
            }
        }
        if (filled > 0) Emit();
        if (checksums.Count != count) throw new IOException("詰めている間にファイルの大きさが変わりました");
        Header();
    }
}
