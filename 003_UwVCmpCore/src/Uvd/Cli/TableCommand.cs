/*
 * Compares two tables row by row through their key columns (placeholder until issue 3).
 */
namespace Uvd.Cli;

internal static class TableCommand
{
    public static int Run(CliArgs a) => throw new NotImplementedException("issue 3");
}
