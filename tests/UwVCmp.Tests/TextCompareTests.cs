/*
 * uvc's plain-text comparison, run as the uvc program runs it (UvcCli.Run).
 */
namespace UwVCmp.Tests;

public sealed class TextCompareTests
{
    [Fact]
    public void DifferentFilesPrintTheSummaryAndExitOne()
    {
        using var t = new TempDir();
        var a = t.Write("a.txt", "one\ntwo\nthree\n");
        var b = t.Write("b.txt", "one\n2\nthree\nfour\n");
        var (code, output, _) = Uvc.Run(a, b);
        Assert.Equal(1, code);
        Assert.Contains("旧 3 行（UTF-8）／新 4 行（UTF-8）", output);
        Assert.Contains("削除 1 行／追加 2 行／変更の箇所 2／同じ 2 行", output);
    }
}
