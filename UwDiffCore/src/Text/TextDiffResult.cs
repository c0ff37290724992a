/*
 * What one text comparison found: the line counts of both sides, how many lines were equal,
 * deleted and inserted and in how many changes, how the text was read, and how long it took.
 */
namespace UwDiff.Core.Text;

/// <summary>A place in one side of a comparison: the 1-based line number (at the end, lines + 1).</summary>
public readonly record struct TextDiffCursor(long LineNo);

public sealed class TextDiffResult
{
    public bool Same => DeletedLines == 0 && InsertedLines == 0;
    public long OldLines { get; init; }
    public long NewLines { get; init; }
    public long EqualLines { get; init; }
    public long DeletedLines { get; init; }
    public long InsertedLines { get; init; }
    /// <summary>Number of changed places (each a run of deleted and inserted lines).</summary>
    public long Changes { get; init; }
    /// <summary>Changed places given as one whole replacement because no anchor line was found.</summary>
    public long Fallbacks { get; init; }
    /// <summary>The largest stretch of lines searched for anchors.</summary>
    public long PeakWindowLines { get; init; }
    /// <summary>Leading lines skipped as bytes before any line was cut.</summary>
    public long SkippedLines { get; init; }
    public long SkippedBytes { get; init; }
    public string OldEncoding { get; init; } = "";
    public string NewEncoding { get; init; } = "";
    /// <summary>Both sides were brought to UTF-8.</summary>
    public bool Transcoded { get; init; }
    /// <summary>The side's lines are its file's physical lines, so a line index of them fits the file.</summary>
    public bool OldRaw { get; init; }
    public bool NewRaw { get; init; }
    /// <summary>Start of every 1024th line (after the byte order mark), when RecordLineIndex was set.</summary>
    public long[]? OldLineStarts { get; init; }
    public long[]? NewLineStarts { get; init; }
    public TimeSpan Total { get; init; }
}
