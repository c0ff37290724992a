/*
 * Test plumbing: runs uvc in-process with captured output, and gives each test its own folder.
 * Tests run one at a time, because uvc swaps the process-wide console and reads environment
 * variables; the folders that uvc and the app keep data in point at a temporary folder.
 */
using System.Runtime.CompilerServices;
using UwVCmp.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UwVCmp.Tests;

internal static class Setup
{
    [ModuleInitializer]
    internal static void Init()
    {
        string home = Path.Combine(Path.GetTempPath(), "uwvcmp-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("UVC_LICENSE_DIR", Path.Combine(home, "license"));
        Environment.SetEnvironmentVariable("UVC_DATA_DIR", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("UWDIFF_SETTINGS", Path.Combine(home, "settings"));
        // The app's language falls back to the system's; tests expect Japanese on any machine.
        Environment.SetEnvironmentVariable("LC_ALL", "ja_JP.UTF-8");
    }
}

/// <summary>A fresh folder for one test, deleted afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("uwvcmp-t-").FullName;

    public string this[string name] => System.IO.Path.Combine(Path, name);

    public string Write(string name, string text, System.Text.Encoding? encoding = null)
    {
        string file = this[name];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text, encoding ?? new System.Text.UTF8Encoding(false));
        return file;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

internal static class Uvc
{
    /// <summary>Runs uvc with the arguments, as the uvc program does, and returns its exit code and output.</summary>
    public static (int Code, string Out, string Err) Run(params string[] args) => Run(null, args);

    public static (int Code, string Out, string Err) Run(UvcEnvironment? env, params string[] args)
    {
        var (savedOut, savedErr) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        // The uvc program's licence texts are Japanese; app tests may have switched them.
        UwView.Pro.Core.LicenseText.English = false;
        try { return (UvcCli.Run(args, env ?? new UvcEnvironment { NoDisplay = true }), o.ToString(), e.ToString()); }
        finally
        {
            Console.SetOut(savedOut);
            Console.SetError(savedErr);
        }
    }

    /// <summary>An environment behind the licence check, as the issues ask tests to use.</summary>
    public static UvcEnvironment Licensed(string dataFolder) => new()
    {
        Licensed = () => true,
        RevalidateLicense = () => { },
        DataFolder = dataFolder,
        NoDisplay = true,
    };
}
