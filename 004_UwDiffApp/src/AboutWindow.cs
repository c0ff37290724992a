/*
 * The About window (placeholder until issue 10).
 */
using Avalonia.Controls;

namespace UwDiff.App;

public static class AboutWindow
{
    public static Task ShowAsync(Window owner) => throw new NotImplementedException("issue 10");
}
