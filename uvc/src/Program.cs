/*
 * Sets up the console, checks the home location through UvcLicense.HomeProblem, and only then
 * hands the arguments to UvcCli.Run, whose result becomes the exit code.
 */
using UwVCmp.Core;

// uvc — the command-line front-end; the work itself is done by UvcCli in UwVCmp.Core.

class Program
{
    static int Main(string[] args)
    {
        if (OperatingSystem.IsWindows())
            try
            {
                // UTF-8 stdout so non-ASCII output renders correctly on a Windows console.
                // Setting the console encoding is only done on Windows.
                System.Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            }
            catch (System.IO.IOException) { /* no console (redirected) — harmless */ }

        // Refuse to run when the installation's home location is not usable.
        string? why = UvcLicense.HomeProblem();
        // A non-null string is the reason to refuse; null lets the run continue.
        if (why != null)
        {
            System.Console.Error.WriteLine("uvc: " + why);
            return 2;
        }
        // UvcCli.Run's return value passes through unchanged as the exit code.
        return UvcCli.Run(args, null);
    }
}
