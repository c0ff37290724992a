/*
 * Applies a table diff to the old table (placeholder until issue 3).
 */
namespace Uvd.Cli;

internal static class ApplyCommand
{
    public static int Run(string[] args) => throw new NotImplementedException("issue 3");
}
