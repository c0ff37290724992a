/*
 * Builds the license panel: a header with the current status, one card per registered key, a key
 * entry row with activate, check-again and release buttons, a message line, a purchase strip and a
 * notice about purchased keys. The constructor only creates and lays out controls, then calls
 * Texts. Texts fills every string and then calls Refresh. Refresh rebuilds the key cards and sets
 * which buttons are enabled from _busy and the license state. RunAsync sets _busy and calls
 * Refresh before running a license command, then clears _busy and refreshes again, so no second
 * command can start while one is running.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Interactivity;
using UwVCmp.Core;

namespace UwDiff.App;

/// <summary>ライセンスの画面。登録済みキーの一覧つきで、登録・確かめ直し・解除・購入ページ（Polar）を扱う。</summary>
public sealed class LicensePanel : UserControl
{
    /// <summary>見出しと項目名の太字フォント。</summary>
    private static readonly FontFamily BoldFont = AppFonts.Ja;

    private readonly TextBlock _title;
    private readonly TextBlock _stateLabel;
    internal readonly TextBlock _state;
    internal readonly StackPanel _keyList;
    internal readonly TextBox _key;
    internal readonly Button _activate, _revalidate, _remove, _buy;
    internal readonly Border _strip;
    /// <summary>
    /// True only while RunAsync is waiting on a command; Refresh turns it into disabled buttons,
    /// including the per-key release buttons.
    /// </summary>
    private bool _busy;
    internal readonly TextBlock _message;
    private readonly TextBlock _keyLabel;
    internal readonly TextBlock _buyPrompt, _before;

    /// <summary>項目「ライセンス…」。</summary>
    public static string MenuText => L.T("ライセンス…", "License…");

    /// <summary>
    /// Every control must exist before Texts runs at the end, because Texts and Refresh write into
    /// all of them.
    /// </summary>
    public LicensePanel()
    {
        _title = new TextBlock { FontWeight = FontWeight.Bold, FontFamily = BoldFont, VerticalAlignment = VerticalAlignment.Center };
        _stateLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        _state = new TextBlock { FontWeight = FontWeight.Bold, FontFamily = BoldFont, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _keyList = new StackPanel { Spacing = 4 };
        _key = new TextBox { FontFamily = AppFonts.Mono, VerticalAlignment = VerticalAlignment.Center, PlaceholderText = "UVC-XXXXX-…" };
        _activate = new Button();
        _revalidate = new Button();
        _remove = new Button();
        _buy = new Button();
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _keyLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        _buyPrompt = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _before = new TextBlock { TextWrapping = TextWrapping.Wrap };

        _buy.Content = Icon("cart");
        _activate.Content = Icon("key");
        _revalidate.Content = Icon("sync");
        _remove.Content = Icon("unlink");

        // A null box text becomes an empty string and surrounding spaces are dropped, so the
        // command always gets a second argument.
        _activate.Click += async (_, _) => await RunAsync("activate", (_key.Text ?? "").Trim());
        _revalidate.Click += async (_, _) => await RunAsync("validate");
        _remove.Click += async (_, _) => await RunAsync("deactivate");
        _buy.Click += (_, _) => OpenCheckout();

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8, 0, 0, 0) };
        actions.Children.Add(_activate); actions.Children.Add(_revalidate); actions.Children.Add(_remove);

        var keyRow = new DockPanel();
        DockPanel.SetDock(_keyLabel, Dock.Left);
        DockPanel.SetDock(actions, Dock.Right);
        keyRow.Children.Add(_keyLabel);
        keyRow.Children.Add(actions);
        keyRow.Children.Add(_key);   // 最後に子。幅は残りを埋める（左：ラベル・右：操作・間：入力）

        var buyRow = new DockPanel();
        DockPanel.SetDock(_buy, Dock.Right);
        _buy.Margin = new Thickness(8, 0, 0, 0);
        _buy.VerticalAlignment = VerticalAlignment.Center;
        _buy.IsVisible = UvcPolarConfig.CheckoutUrl.Length > 0;   // 届け先が未設定のビルドでは置かない
        buyRow.Children.Add(_buy);
        buyRow.Children.Add(_buyPrompt);   // 残りを埋める
        _strip = Tint.Ground(new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8),
            Child = buyRow
        }, "Uvc_Strip");
        // The strip holds only the buy button and its prompt, so it is hidden whenever the button
        // is.
        _strip.IsVisible = _buy.IsVisible;   // 届け先が無い時は横縞も消える
        Tint.Text(_before, "Uvc_Amber");

        // 状態は見出しの横。
        var header = new DockPanel();
        DockPanel.SetDock(_title, Dock.Left);
        DockPanel.SetDock(_stateLabel, Dock.Left);
        // Title and label dock left and _state is added last, so it takes the remaining width and
        // wraps a long status. Top alignment keeps the first line of a wrapped status level with
        // the title.
        _title.VerticalAlignment = _stateLabel.VerticalAlignment = _state.VerticalAlignment = VerticalAlignment.Top;
        _stateLabel.Margin = new Thickness(16, 0, 8, 0);
        header.Children.Add(_title);
        header.Children.Add(_stateLabel);
        header.Children.Add(_state);

        // The order of these children is the on-screen order from top to bottom.
        Content = new StackPanel
        {
            Margin = new Thickness(6, 10, 16, 4),
            Spacing = 8,
            Children = { header, _keyList, keyRow, _message, _strip, _before }
        };
        Texts();
    }

    // テーマ（明・暗）に合わせたアイコン画像を読み、テーマが変わったら読み直す。
    private static Image Icon(string name)
    {
        // Load picks the dark or light folder from the application's current theme and replaces
        // the image source with a new bitmap.
        var img = new Image { Width = 22, Height = 22 };
        RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.HighQuality);
        void Load(object? sender, EventArgs e)
        {
            var dark = Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
            using var png = AssetLoader.Open(new Uri($"avares://UwVCmp/Assets/LicenseIcons/{(dark ? "dark" : "light")}/{name}.png"));
            img.Source = new Bitmap(png);
        }
        // Loaded once at once so the image has a source even before it is shown.
        Load(null, EventArgs.Empty);
        // Reloads on attach because the theme may have changed while the image was off screen,
        // then listens for further theme changes.
        img.AttachedToVisualTree += (_, _) =>
        {
            Load(null, EventArgs.Empty);
            if (Application.Current is { } app) app.ActualThemeVariantChanged += Load;
        };
        img.DetachedFromVisualTree += (_, _) =>
        {
            // Unsubscribing on detach stops the application's event from holding a reference to a
            // detached image; a later attach subscribes again.
            if (Application.Current is { } app) app.ActualThemeVariantChanged -= Load;
        };
        return img;
    }

    internal void Texts()
    {
        _title.Text = L.T("ライセンス", "License");
        _stateLabel.Text = L.T("状態:", "Status:");
        _keyLabel.Text = L.T("ライセンスキー", "License key");
        ToolTip.SetTip(_activate, L.T("登録（この PC で使えるようにする）", "Activate on this PC"));
        ToolTip.SetTip(_revalidate, L.T("確かめ直す", "Check again"));
        ToolTip.SetTip(_remove, L.T("解除（登録したキーをこの PC から外す。購入したキーは Polar の登録も外す）", "Release the keys from this PC (purchased keys are also released on Polar)"));
        ToolTip.SetTip(_buy, L.T("購入ページをブラウザで開く（Polar）", "Open the purchase page in your browser (Polar)"));
        AutomationProperties.SetName(_buy, L.T("購入", "Buy"));
        AutomationProperties.SetName(_activate, L.T("登録", "Activate"));
        AutomationProperties.SetName(_revalidate, L.T("確かめ直す", "Check again"));
        AutomationProperties.SetName(_remove, L.T("解除", "Release"));
        _buyPrompt.Text = L.T("UwVCmp のライセンスをお持ちでない場合は、こちらから購入できます。",
                              "Don't have a UwVCmp license? You can purchase one here.");
        // The notice shows only while AcceptsPolarKeys is false. Its text adds the test-key clause
        // only when TestKeyEnabled is true.
        _before.IsVisible = !UvcPolarConfig.AcceptsPolarKeys;
        _before.Text = UvcPolarConfig.AcceptsPolarKeys ? ""
            : L.T("UwVCmp の商品 ID の設定待ちのため、購入したキー（Polar）の登録はまだできません（いま登録できるのは、試験用の試用キー UVCT-…〔ビルドから 2 日〕"
                  + (UvcLicense.TestKeyEnabled ? "と、社内試験用ビルドの試験用キー" : "") + "だけです）。",
                  "Waiting for the UwVCmp product IDs: purchased (Polar) keys cannot be activated yet (only the test trial key UVCT-… [2 days from the build]"
                  + (UvcLicense.TestKeyEnabled ? " and the test key of internal test builds" : "") + ").");
        Refresh();
    }

    /// <summary>
    /// The key cards are rebuilt from scratch on every call. With no rows, the list is hidden and
    /// check-again is disabled. If rows exist but none is Removable, release stays disabled.
    /// </summary>
    private void Refresh()
    {
        var ok = UvcLicense.IsUnlocked();
        _state.Text = UvcLicense.StatusLabel(true, !Loc.Ja);
        // The colour is bound to a resource rather than copied, so it follows theme changes; each
        // call replaces the previous binding.
        _state.Bind(TextBlock.ForegroundProperty, _state.GetResourceObservable(ok ? "Uvc_Good" : "Uvc_Bad"));
        var rows = UvcLicense.EntryRows(null, !Loc.Ja);
        _keyList.Children.Clear();
        foreach (var r in rows) _keyList.Children.Add(Row(r));
        _keyList.IsVisible = rows.Count > 0;
        _activate.IsEnabled = !_busy;
        _revalidate.IsEnabled = !_busy && rows.Count > 0;
        _remove.IsEnabled = !_busy && rows.Any(r => r.Removable);
        _buy.IsEnabled = !_busy && UvcLicense.CanBuy();
        // キー一覧の行のボタンも、いまの状態に合わせる。
        foreach (var b in _keyList.Children.OfType<Control>().SelectMany(c => c.GetLogicalDescendants().OfType<Button>()))
            b.IsEnabled = !_busy;
    }

    /// <summary>
    /// A bold label with a detail line below, coloured as bad when the entry is not Ok; a release
    /// button is added only for Removable entries.
    /// </summary>
    private Control Row(UvcLicense.EntryRow r)
    {
        var detail = new TextBlock { Text = r.Detail, FontSize = 12 };
        if (!r.Ok) Tint.Text(detail, "Uvc_Bad");
        var inner = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = r.Label, FontWeight = FontWeight.Bold, FontFamily = BoldFont },
                detail
            }
        };
        var row = new DockPanel { LastChildFill = true };
        if (r.Removable)
        {
            var del = new Button
            {
                Padding = new Thickness(6, 2),
                Content = Icon("delete"),
            };
            ToolTip.SetTip(del, L.T("このキーをこの PC から外す", "Release this key from this PC"));
            // Sends a deactivate for this entry's Select value; a null Select is passed as an
            // empty string.
            del.Click += async (_, _) => await RunAsync("deactivate", r.Select ?? "");
            DockPanel.SetDock(del, Dock.Right);   // inner より先に足して右端へ
            row.Children.Add(del);
        }
        row.Children.Add(inner);   // 最後に子。幅は残りを埋める
        var border = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6),
            Child = row
        };
        return Tint.Ground(border, "Uvc_Row");
    }

    /// <summary>
    /// args[0] is the command name and is checked below to pick follow-up steps. A call made while
    /// another is running returns without doing anything.
    /// </summary>
    internal async Task RunAsync(params string[] args)
    {
        if (_busy) return;
        _busy = true;
        // Refreshing before the await disables every button for the duration of the command.
        Refresh();
        var o = new System.IO.StringWriter();
        var e = new System.IO.StringWriter();
        int code;
        string text;
        try
        {
            // Task.Run keeps the command off the UI thread; the code after the await continues on
            // the UI thread and updates controls.
            code = await Task.Run(() => UvcLicense.CommandAsync(args, o, e));
        }
        finally
        {
            // The finally clears _busy even when the command throws, so a failure does not leave
            // the panel stuck in its busy state.
            _busy = false;
        }
        // The exit code picks the output: standard output on 0, error output otherwise. For
        // example, error text "uvc: key invalid\ndetails" becomes "key invalid" after the first
        // line is taken and the prefix is cut.
        text = (code == 0 ? o : e).ToString().Trim();
        // 複数行なら 1 行目だけ。
        if (text.Contains('\n')) text = text[..text.IndexOf('\n')].Trim();
        if (text.StartsWith("uvc: ", StringComparison.Ordinal)) text = text[5..];
        _message.Text = text;
        _message.Bind(TextBlock.ForegroundProperty, _message.GetResourceObservable(code == 0 ? "Uvc_Good" : "Uvc_Bad"));
        // An empty result hides the message line instead of leaving a blank gap.
        _message.IsVisible = !string.IsNullOrEmpty(_message.Text);
        // The key box is cleared only after a successful activate; a failed attempt keeps the text
        // for correction.
        if (code == 0 && args.FirstOrDefault() == "activate") _key.Text = "";
        Refresh();
        // 解除を Polar に伝えられなかったとき：この PC の登録だけを外すか聞く（--local）。
        if (code == 3 && args.FirstOrDefault() == "deactivate"
            && TopLevel.GetTopLevel(this) is Window w
            && await MessageBox.ShowAsync(w,
                L.T("ライセンスの窓口（Polar）に外したことを伝えられませんでした。この PC の登録だけを外しますか？（Polar には、この PC の登録が残ります）",
                    "Could not tell Polar about the release. Remove the key from this PC only? (Polar keeps this PC's activation.)"),
                L.T("この PC だけ外す", "Remove here only"), Loc.T("Cancel")) == 0)
            await RunAsync([.. args, "--local"]);
    }

    private void OpenCheckout()
    {
        // Without a configured address nothing happens, matching the hidden button.
        if (UvcPolarConfig.CheckoutUrl.Length == 0) return;
        try
        {
            // The launch is not awaited; the browser opens in the background while the panel stays
            // responsive.
            var top = TopLevel.GetTopLevel(this);
            if (top != null)
                _ = top.Launcher.LaunchUriAsync(new Uri(UvcPolarConfig.CheckoutUrl));
        }
        catch (UriFormatException)
        {
            // 届け先の URL が正しくないときは何もしない。
        }
    }
}
