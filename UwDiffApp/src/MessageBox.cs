/*
 * Shows a modal text dialog with a row of buttons and returns the zero-based index of the button
 * pressed, or -1 if the window is closed another way.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace UwDiff.App;

/// <summary>アプリの確認（Ok だけ・はい/いいえ/キャンセル・保存の確認など）を出すモーダル。押したボタンの番号を返し、閉じただけなら -1。
///  ハーネス試験では <see cref="Override"/> を使う。</summary>
public static class MessageBox
{
    internal static Func<string, string[], int>? Override { get; set; }

    public static async Task<int> ShowAsync(Window owner, string text, params string[] buttons)
    {
        // When set, the override skips the window entirely and its result is returned as is.
        if (Override is not null) return Override(text, buttons);
        if (buttons.Length == 0) buttons = new[] { Loc.T("Ok") };
        var chosen = -1;
        var win = new Window
        {
            Title = "UwVCmp", Icon = AppIcon.Value, SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 640, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        for (var i = 0; i < buttons.Length; i++)
        {
            // Copied on each pass so each handler records its own index; with Yes, No and Cancel,
            // pressing No returns 1.
            var index = i;
            var b = new Button { Content = buttons[i], MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
            if (i == 0) b.Classes.Add("accent");
            b.Click += (_, _) => { chosen = index; win.Close(); };
            buttonRow.Children.Add(b);
        }
        win.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 16,
            Children =
            {
                new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 600 },
                buttonRow,
            },
        };
        // Completes when the dialog closes; chosen is still -1 unless a button handler set it
        // first.
        await win.ShowDialog(owner);
        return chosen;
    }
}
