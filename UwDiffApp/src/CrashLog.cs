/*
 * Appends unhandled exceptions from the runtime, the task scheduler and the UI thread to crash.log
 * in a folder chosen at Install, and tracks whether the app is shutting down. Install sets the
 * folder and hooks process-wide handlers, WatchUi hooks the UI thread and the shutdown events, and
 * Run wraps the startup body. All of them report through Write, which does nothing until Install
 * has run. Once shutdown has begun, UI and exit exceptions are logged but swallowed.
 */
using System;
using System.Text;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace UwDiff.App;

/// <summary>落ちた理由の記録。扱われなかった例外をファイル（crash.log）に残す。</summary>
public static class CrashLog
{
    /// <summary>試験用：終了の処理で例外を投げさせる環境変数とその文言。</summary>
    public const string TestThrowOnExitEnv = "UW_TEST_THROW_ON_EXIT";
    public const string TestThrowMessage = "試験用: 終了の処理で投げた例外（UW_TEST_THROW_ON_EXIT=1）";

    private static string? _folder;
    /// <summary>
    /// Volatile because lifetime events and the main path set it, while exception handlers on other
    /// threads read it.
    /// </summary>
    private static volatile bool _shuttingDown;
    private static bool _installed;

    public static bool ShuttingDown => _shuttingDown;

    /// <summary>記録のファイル。置き場が決まる前は null。</summary>
    public static string? FilePath => _folder is not null ? System.IO.Path.Combine(_folder, "crash.log") : null;

    private static readonly object Gate = new();
    private static string _app = "", _version = "";

    /// <summary>記録の置き場（folder/crash.log）と印。起動の最初のほうで 1 回。</summary>
    public static void Install(string folder, string app, string version)
    {
        // Later calls still update the folder and tags, but the handlers are added only on the
        // first call, so they never fire twice.
        lock (Gate) { _folder = folder; _app = app; _version = version; if (_installed) return; _installed = true; }
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(e.IsTerminating ? "AppDomain.UnhandledException（このあと落ちる）" : "AppDomain.UnhandledException",
                  e.ExceptionObject as System.Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("TaskScheduler.UnobservedTaskException", e.Exception);
            e.SetObserved();                   // 画面を落とさない（処理に失敗した理由は記録に残す）
        };
    }

    /// <summary>画面まわり。終了の処理で起きた例外は記録に残して画面に出さない。</summary>
    public static void WatchUi(IClassicDesktopStyleApplicationLifetime desktop)
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Write(_shuttingDown ? "画面のスレッド（終了の処理）" : "画面のスレッド", e.Exception);
            if (_shuttingDown) e.Handled = true;     // シャットダウンの最中の失敗は表に出さない
        };
        // A cancelled shutdown request leaves the flag unset, so errors keep surfacing normally.
        desktop.ShutdownRequested += (_, e) => { if (!e.Cancel) _shuttingDown = true; };
        desktop.Exit += (_, _) => _shuttingDown = true;
    }

    /// <summary>起動の本体を走らせる。終了の処理に入ったあとの例外は記録に残して 0 で終える。
    ///  起動・実行中の例外は記録に残してから投げ直す。XOpenDisplay を含む例外はそのまま通す。</summary>
    public static int Run(System.Func<int> start)
    {
        try
        {
            var code = start();
            // Set as soon as start returns, so any exception from here on is treated as part of
            // exit.
            _shuttingDown = true;
            if (Environment.GetEnvironmentVariable(TestThrowOnExitEnv) == "1")
                throw new InvalidOperationException(TestThrowMessage);
            return code;
        }
        catch (System.Exception e) when (!e.Message.Contains("XOpenDisplay", System.StringComparison.Ordinal))
        {
            Write(_shuttingDown ? "終了の処理" : "画面の起動・実行中", e);
            if (_shuttingDown) return 0;
            throw;
        }
    }

    /// <summary>失敗しても落とさず、記録だけ残す。</summary>
    public static void Guard(string where, System.Action action)
    {
        try { action(); }
        catch (System.Exception e) { Write(where, e); }
    }

    internal static void ResetForTest() => _shuttingDown = false;

    /// <summary>記録を 1 件足す。Install 前（置き場が無いとき）は何もしない。
    ///  日時・アプリ・版・OS/CPU と、場所・例外の中身を並べて残す。</summary>
    public static void Write(string where, System.Exception? ex)
    {
        try
        {
            var path = FilePath;
            if (path is null) return;
            var sb = new StringBuilder();
            sb.Append("=== ").Append(System.DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"))
              .Append(' ').Append(_app).Append(' ').Append(_version)
              .Append(" (").Append(System.Runtime.InteropServices.RuntimeInformation.OSDescription)
              .Append(' ').Append(System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture).Append(")\n");
            sb.Append("場所: ").Append(where).Append('\n');
            sb.Append(ex?.ToString() ?? "(例外の中身なし)").Append("\n\n");
            lock (Gate)
            {
                // All file work happens under Gate, so writers on different threads do not
                // interleave or race the rotation.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                var info = new System.IO.FileInfo(path);
                // Past 1,000,000 bytes the current file becomes crash.log.1, replacing the
                // previous one, and a fresh file is started.
                if (info.Exists && info.Length > 1_000_000)
                    System.IO.File.Move(path, path + ".1", overwrite: true);   // ローテ：前世代 1 つだけ残す
                System.IO.File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
        }
        catch { /* 記録の失敗では騒がない */ }
    }
}
