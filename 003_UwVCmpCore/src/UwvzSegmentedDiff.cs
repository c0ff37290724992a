/*
 * The block-skipping text comparison of two .uwvz archives (placeholder until issue 5).
 */
using UwDiff.Core.Text;

namespace UwVCmp.Core;

/// <summary>One side of a block-skipping comparison: an open .uwvz.</summary>
internal sealed class Side : IDisposable
{
    public static Side Open(string uwvzPath) => throw new NotImplementedException("issue 5");

    public void Dispose()
    {
    }
}

/// <summary>What a block-skipping comparison did.</summary>
internal sealed class Stats
{
    public long BlocksTotal, BlocksSkipped, BlocksDecompressed, Segments;
    public double SkipRatio, PlanSec, DiffSec, SkipSec;
}

internal sealed class SegmentedDiff(Side old, Side @new, int context, bool flag, int minRun, Stats stats)
{
    public TextDiffResult Run(Stream? output) => throw new NotImplementedException("issue 5");
}
