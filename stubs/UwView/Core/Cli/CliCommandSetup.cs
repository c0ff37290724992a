/*
 * Stand-in for the maker's shared library (UwView.Core.Cli): makes the command that ships beside
 * the app callable by name from a terminal, or says why it cannot.
 */
namespace UwView.Core.Cli;

public enum CliCommandState
{
    Missing,
    NotInPlace,
    NotInstalled,
    Installed,
    OtherPresent,
}

public sealed record CliCommandStatus(CliCommandState State, string Location, string Launcher, string Existing);

public sealed record CliCommandResult(bool Ok, bool Cancelled, string Error, string? InstalledAt);

public static class CliCommandSetup
{
    public static CliCommandStatus Inspect(string name) => throw new NotImplementedException("issue 10");

    public static Task<CliCommandResult> InstallAsync(CliCommandStatus status) => throw new NotImplementedException("issue 10");

    public static Task<CliCommandResult> UninstallAsync(CliCommandStatus status) => throw new NotImplementedException("issue 10");
}
