/*
 * The table, order-independent, folder and apply commands (placeholders until their issues land).
 */
namespace Uvd.Cli;

internal static class TableCommand
{
    public static int Run(CliArgs a) => throw new NotImplementedException("issue 3");
}

internal static class UnorderedCommand
{
    public static int Run(CliArgs a) => throw new NotImplementedException("issue 3");
}

internal static class ApplyCommand
{
    public static int Run(string[] args) => throw new NotImplementedException("issue 3");
}

internal static class FolderCommand
{
    public static int Run(CliArgs a) => throw new NotImplementedException("issue 4");
}
