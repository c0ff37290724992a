/*
 * Test plumbing for the app: Avalonia runs headless with the app's own App class, so windows are
 * built and driven as the program builds them, without a screen.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(UwVCmp.Tests.TestApp))]

namespace UwVCmp.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<UwDiff.App.App>().WithInterFont().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
