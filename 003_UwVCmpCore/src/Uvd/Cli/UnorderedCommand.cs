/*
 * Compares two files as multisets of lines, regardless of order (placeholder until issue 3).
 */
namespace Uvd.Cli;

internal static class UnorderedCommand
{
    public static int Run(CliArgs a) => throw new NotImplementedException("issue 3");
}
