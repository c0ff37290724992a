/*
 * uvc license as the uvc program runs it, with UVC_LICENSE_DIR on a fresh folder per test: the
 * status, the trial guide, refused keys, validate and deactivate, records that must unlock nothing
 * (a damaged file, a wrong seal, a correctly sealed record or trial start that nothing in this
 * build could have made), the home check of the built uvc, and the background re-check.
 */
using System.Diagnostics;
using UwView.Pro.Core;
using UwVCmp.Core;

namespace UwVCmp.Tests;

/// <summary>
/// The constructor points the folder named by UvcLicense.LicenseDirEnv at this test's TempDir, and
/// Dispose puts the earlier value back. Every licence file these tests write therefore stays in
/// that folder.
/// </summary>
public sealed class LicenseTests : IDisposable
{
    readonly TempDir _dir = new();
    /// <summary>
    /// _saved is read when the field is initialised, before the constructor overwrites the
    /// variable.
    /// </summary>
    readonly string? _saved = Environment.GetEnvironmentVariable(UvcLicense.LicenseDirEnv);

    public LicenseTests() => Environment.SetEnvironmentVariable(UvcLicense.LicenseDirEnv, _dir.Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(UvcLicense.LicenseDirEnv, _saved);
        _dir.Dispose();
    }

    /// <summary>
    /// This part of the status line says only plain file-to-file and folder-to-folder comparisons
    /// can be used. The tests look for it wherever nothing is unlocked.
    /// </summary>
    const string PlainOnly = "使えるのは平文のファイルどうし・フォルダどうしの比較";

    /// <summary>A Pro record for key checked just now, sealed as sealedStatus but claiming granted.</summary>
    string WriteRecord(string key, string sealedStatus)
    {
        // The seal is signed over key, tier, sealedStatus, an expiry of 0 and now, but the JSON
        // always says LastStatus "granted". A sealedStatus other than "granted" therefore leaves a
        // seal that does not match the record. The key is stored in the form LicenseSeal.Protect
        // gives it.
        long now = DateTime.UtcNow.Ticks;
        string seal = LicenseSeal.Sign(key, LicenseTier.Pro, sealedStatus, 0, now);
        return _dir.Write("licenses.json", $$"""
            [{"Key":"{{LicenseSeal.Protect(key)}}","ActivationId":"act-1","Tier":2,"LastStatus":"granted",
              "ExpiresUtcTicks":0,"LastValidatedUtcTicks":{{now}},"Seal":"{{seal}}"}]
            """);
    }

    [Fact]
    public void StatusShowsNoLicenceTheUvctLineAndTheRedirect()
    {
        // A bare "license" must give the same code, output and error as "license status".
        var bare = Uvc.Run("license");
        var status = Uvc.Run("license", "status");
        Assert.Equal((0, ""), (status.Code, status.Err));
        Assert.Equal(bare, status);
        string[] lines = status.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("UwVCmp のライセンス: ライセンスなし（UVC_LICENSE_DIR", lines[0]);
        Assert.Contains(PlainOnly, lines[0]);
        Assert.Contains("ビルド番号が読めないため、試験用の試用キー UVCT は効きません", lines[1]);
        Assert.Contains($"置き場所は UVC_LICENSE_DIR の {_dir.Path}", lines[2]);
    }

    [Fact]
    public void TrialPrintsTheGuideOnStderr()
    {
        // "trial" exits 2, prints nothing on standard output, and sends its guide to standard
        // error.
        var (code, output, err) = Uvc.Run("license", "trial");
        Assert.Equal((2, ""), (code, output));
        Assert.StartsWith("uvc: 試用はアプリの中では始めません。", err);
        Assert.Contains("uvc license activate <キー>", err);
    }

    [Fact]
    public void ActivateRefusesEveryKeyAndWritesNothing()
    {
        // A key that is not a UVCT key gets the PendingProductIds message. A UVCT key fails on the
        // unreadable build number, and no key at all gives the usage text. After all three, the
        // licence folder is still empty.
        var polar = Uvc.Run("license", "activate", "SOMEKEY");
        Assert.Equal((2, "uvc: " + UvcLicense.PendingProductIds), (polar.Code, polar.Err.TrimEnd()));
        var trial = Uvc.Run("license", "activate", "uvct-1234-5678");
        Assert.Equal(2, trial.Code);
        Assert.Contains("ビルド番号が読めないため、試験用の試用キー UVCT は使えません", trial.Err);
        var bare = Uvc.Run("license", "activate");
        Assert.Equal(2, bare.Code);
        Assert.StartsWith("uvc: 使い方: uvc license [status|activate", bare.Err);
        Assert.Empty(Directory.GetFileSystemEntries(_dir.Path));
    }

    [Fact]
    public void ValidateAndDeactivateWithNoKeys()
    {
        // With no keys registered, validate and both forms of deactivate give the same exit 2 and
        // message.
        foreach (string[] args in new[] { ["license", "validate"], ["license", "deactivate"], new[] { "license", "deactivate", "abcd", "--local" } })
        {
            var (no, _, why) = Uvc.Run(args);
            Assert.Equal((2, "uvc: 登録されたキーはありません"), (no, why.TrimEnd()));
        }
        // " abc " has only 3 characters once its blanks are left out, which is fewer than the 4
        // end characters the message asks for.
        var (code, _, err) = Uvc.Run("license", "deactivate", " abc ");
        Assert.Equal((2, "uvc: 外すキーは末尾 4 文字以上で指定してください"), (code, err.TrimEnd()));
    }

    [Fact]
    public void DamagedFileAndWrongSealsUnlockNothing()
    {
        // The licences file holds broken JSON. It unlocks nothing, and status still reports no
        // licence.
        _dir.Write("licenses.json", "[{\"Key\": oops");
        Assert.False(UvcLicense.IsUnlocked());
        Assert.Contains("ライセンスなし", Uvc.Run("license", "status").Out);

        // The seal was made for a revoked record; the file claims it is granted.
        WriteRecord("UVC-AAAA-BBBB-CCCC", "revoked");
        // The seal was made for "revoked" but the file says "granted". Status says the licence
        // cannot be checked on this PC, and the entry's detail shows the key's last four
        // characters.
        Assert.False(UvcLicense.IsUnlocked());
        string status = Uvc.Run("license", "status").Out;
        Assert.Contains("この PC ではライセンスを確かめられません", status);
        Assert.Contains(PlainOnly, status);
        Assert.Contains("…CCCC（この PC で確かめ直しが要ります）", UvcLicense.EntryRows().Single().Detail);

        // A key protected on another machine (or not at all) reads as "" and unlocks nothing either.
        _dir.Write("licenses.json", """[{"Key":"VVZDLUFBQUE=","ActivationId":"act-1","Tier":2,"LastStatus":"granted","Seal":""}]""");
        Assert.False(UvcLicense.IsUnlocked());
        // The entry row for this record has an empty Select value.
        Assert.Equal("", UvcLicense.EntryRows().Single().Select);
    }

    [Fact]
    public void HandMadeSealedRecordAndTrialStartUnlockNothing()
    {
        // The folder as set directly, so the trial would be counted (UVC_LICENSE_DIR stops that).
        UvcLicense.SettingsFolderOverride = _dir.Path;
        // The finally clears SettingsFolderOverride even when an assertion fails.
        try
        {
            // This record is sealed correctly as "granted", yet status still calls the licence
            // invalid.
            string record = WriteRecord("UVC-AAAA-BBBB-CCCC", "granted");
            long started = DateTime.UtcNow.AddHours(-1).Ticks;
            // The trial-start marker holds a start time one hour ago and a SignText signature over
            // "trial" and that time.
            _dir.Write("marker/trial-start", $"{started}\n{LicenseSeal.SignText($"trial\n{started}")}\n");
            Assert.StartsWith("UwVCmp のライセンス: ライセンスは無効（", Uvc.Run("license", "status").Out);
            // With the record deleted, status shows no licence, "trial" still exits 2, and --keep
            // is refused with exit 2 because it needs a licence.
            File.Delete(record);
            Assert.StartsWith("UwVCmp のライセンス: ライセンスなし（試用は購入ページ", Uvc.Run("license", "status").Out);
            Assert.Equal(2, Uvc.Run("license", "trial").Code);
            var keep = Uvc.Run(_dir.Write("a.txt", "one\n"), _dir.Write("b.txt", "two\n"), "--keep");
            Assert.Equal(2, keep.Code);
            Assert.Contains("比較結果を保存する（--keep）には", keep.Err);
        }
        finally { UvcLicense.SettingsFolderOverride = null; }
    }

    [Fact]
    public void TheLicenceServerRefusesSoOnlyLocalRemovalWorks()
    {
        // The record is sealed as "granted-elsewhere". Online validation cannot reach the licence
        // server, so validate exits 2, and the message does not say the key can go on being used.
        string file = WriteRecord("UVC-AAAA-BBBB-CCCC", "granted-elsewhere");
        var validate = Uvc.Run("license", "validate");
        Assert.Equal(2, validate.Code);
        Assert.Contains("…CCCC をオンラインで確かめられませんでした（ライセンスの窓口につながりません）", validate.Err);
        Assert.DoesNotContain("そのまま使えます", validate.Err);

        // A key is picked by its end characters, with case ignored here. Removal through the
        // server exits 3 and keeps the record, while --local exits 0 and leaves the file as "[]".
        var remote = Uvc.Run("license", "deactivate", "bbbb-cccc");
        Assert.Equal(3, remote.Code);
        Assert.Single(UvcLicense.EntryRows());

        var local = Uvc.Run("license", "deactivate", "bbbb-cccc", "--local");
        Assert.Equal(0, local.Code);
        Assert.StartsWith("登録を外しました（1 件）。", local.Out);
        Assert.Equal("[]", File.ReadAllText(file));
    }

    [Fact]
    public void UvcStartsOnlyWithAUsableHomeAndComparesPlainFilesWithoutALicence()
    {
        string a = _dir.Write("a.txt", "one\n"), b = _dir.Write("b.txt", "two\n");
        string fileHome = _dir.Write("home-file", "");
        Directory.CreateDirectory(_dir["empty-home"]);
        (int, string, string) RunUvc(string home)
        {
            // The built uvc.dll runs in a child process through DOTNET_HOST_PATH, or through
            // "dotnet" when that is unset. HOME is set for the child, and XDG_CONFIG_HOME is
            // removed from the child's environment.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "uvc.dll"), a, b }) start.ArgumentList.Add(arg);
            start.Environment["HOME"] = home;
            start.Environment.Remove("XDG_CONFIG_HOME");
            using var p = Process.Start(start)!;
            // Standard error is read asynchronously while standard output is read to the end, so a
            // full error pipe cannot block the child while the test waits on standard output.
            Task<string> err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output, err.Result);
        }
        // A HOME that is a file ends the run with exit 2, an empty standard output and a message
        // naming the path. An empty folder as HOME lets the plain comparison run without a
        // licence: exit 1, one line deleted and one added.
        var (code, output, err) = RunUvc(fileHome);
        Assert.Equal((2, "", $"uvc: ホームフォルダ（設定の置き場所）がフォルダではありません: {fileHome}"), (code, output, err.TrimEnd()));
        (code, output, _) = RunUvc(_dir["empty-home"]);
        Assert.Equal(1, code);
        Assert.Contains("削除 1 行／追加 1 行", output);
    }

    [Fact]
    public void RevalidateIfDueReturnsAtOnceWithoutPolarKeys()
    {
        List<string> problems = [];
        // With no keys, RevalidateIfDue reports no problems and writes nothing into the licence
        // folder.
        UvcLicense.RevalidateIfDue(TimeSpan.FromSeconds(1), problems.Add);
        Assert.Empty(problems);
        Assert.Empty(Directory.GetFileSystemEntries(_dir.Path));
    }
}
