/*
 * Gathers the changed line ranges that a text diff reports through ITextDiffSink and stores them
 * in a compact binary file. Change merges each change into the previous hunk when they touch on
 * both sides, and End records the line totals. Save and Load convert a hunk list to and from fixed
 * 24-byte records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UwDiff.Core.Text;

// One stretch of differing text between the two inputs: the old lines
// OldLine..OldLine+OldCount-1 against the new lines NewLine..NewLine+NewCount-1.
public readonly record struct Hunk(long OldLine, int OldCount, long NewLine, int NewCount);

// Collects the hunks of a diff as it runs, without building any per-line structure.
public sealed class HunkRecorder : ITextDiffSink
{
    public List<Hunk> Hunks { get; } = new();
    public long OldLines { get; private set; }
    public long NewLines { get; private set; }

    public void Equal(TextDiffCursor a, TextDiffCursor b, int count) { }

    public void Change(TextDiffCursor a, int del, TextDiffCursor b, int ins)
    {
        if (Hunks.Count > 0)
        {
            Hunk last = Hunks[^1];
            // Merges only if the change starts exactly where the last hunk ends on both sides and
            // neither count would pass int.MaxValue: (10,2,12,1) followed by a change at old 12,
            // new 13 deleting 1 and inserting 3 becomes (10,3,12,4).
            if (last.OldLine + last.OldCount == a.LineNo && last.NewLine + last.NewCount == b.LineNo && (long)last.OldCount + del <= int.MaxValue && (long)last.NewCount + ins <= int.MaxValue)
            {
                Hunks[^1] = last with { OldCount = last.OldCount + del, NewCount = last.NewCount + ins };
                return;
            }
        }
        Hunks.Add(new(a.LineNo, del, b.LineNo, ins));
    }

    public void End(TextDiffCursor a, TextDiffCursor b)
    {
        OldLines = a.LineNo - 1;
        NewLines = b.LineNo - 1;
    }

    // Hunks are small and few, so they travel as plain 24-byte records.
    public static void Save(string path, IReadOnlyList<Hunk> hunks)
    {
        using var s = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        Span<byte> b = stackalloc byte[24];
        foreach (Hunk h in hunks)
        {
            // Layout: OldLine in bytes 0-7, OldCount 8-11, NewLine 12-19, NewCount 20-23, in the
            // machine's byte order.
            MemoryMarshal.Write(b, h.OldLine);
            MemoryMarshal.Write(b[8..], h.OldCount);
            MemoryMarshal.Write(b[12..], h.NewLine);
            MemoryMarshal.Write(b[20..], h.NewCount);
            s.Write(b);
        }
    }

    public static List<Hunk> Load(string path)
    {
        byte[] raw = File.ReadAllBytes(path);
        var hunks = new List<Hunk>(raw.Length / 24);
        // A trailing partial record is ignored, and an empty file gives an empty list.
        for (int i = 0; i + 24 <= raw.Length; i += 24)
        {
            var s = raw.AsSpan(i, 24);
            hunks.Add(new(MemoryMarshal.Read<long>(s), MemoryMarshal.Read<int>(s[8..]), MemoryMarshal.Read<long>(s[12..]), MemoryMarshal.Read<int>(s[20..])));
        }
        return hunks;
    }
}
