/*
 * Tells whether a window could be shown here: on Linux, only when DISPLAY is set.
 */
namespace Uvd.Cli;

public static class DisplayCheck
{
    public static bool Missing() => OperatingSystem.IsLinux() && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
}
