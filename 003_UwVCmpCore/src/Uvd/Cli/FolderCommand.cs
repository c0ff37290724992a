/*
 * Compares two folder trees (placeholder until issue 4).
 */
namespace Uvd.Cli;

internal static class FolderCommand
{
    public static int Run(CliArgs a) => throw new NotImplementedException("issue 4");
}
