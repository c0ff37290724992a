/*
 * Drives the desktop app headlessly through its menus and settings window, and calls the AI tool
 * set-up class directly. UI tests open an AppTry, click menu items by their label, wait for the
 * owned window with AppTry.Owned, then poll changing state with AppTry.Until because installs,
 * activation and status checks finish asynchronously. Outside effects are observed or steered
 * through static hooks (MessageBox.Override, Links.Override, SupportPrompt.Today), through a
 * redirected HOME variable, and through a fake folder picker bound into Avalonia's locator by
 * reflection.
 */
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using UwDiff.App;

namespace UwVCmp.Tests;

/// <summary>Issue 10: settings, MCP set-up, command-line set-up, About and the support banner.</summary>
public sealed class SettingsTests
{
    [AvaloniaFact]
    public async Task SettingsOpensOnGeneralAndSwitchesTheLanguage()
    {
        using var app = new AppTry();
        app.Menu("設定…");
        var s = await AppTry.Owned<SettingsWindow>(app.Window);
        Assert.Same(s._general, s._tabs.SelectedItem);
        s._lang.SelectedIndex = 1;
        Assert.Equal("Compare", app.Window._compare.Content);
        Assert.Contains("\"Language\":\"en\"", File.ReadAllText(AppTry.SettingsFile));
        s.Close();
        app.Menu("MCP Setup…");
        s = await AppTry.Owned<SettingsWindow>(app.Window);
        Assert.Same(s._mcp, s._tabs.SelectedItem);
    }

    [AvaloniaFact]
    public async Task LicenseTabShowsTheStatusAndTheRefusal()
    {
        using var app = new AppTry();
        app.Menu("ライセンス…");
        var s = await AppTry.Owned<SettingsWindow>(app.Window);
        var p = Assert.IsType<LicensePanel>(s._license.Content);
        Assert.Equal(UwVCmp.Core.UvcLicense.StatusLabel(true, false), p._state.Text);
        // Activation runs asynchronously, so the test waits for the message to appear before
        // checking that the refusal text equals PendingProductIds.
        p._key.Text = "UVC-ABCDE-12345";
        AppTry.Click(p._activate);
        await AppTry.Until(() => p._message.IsVisible);
        Assert.Equal(UwVCmp.Core.UvcLicense.PendingProductIds, p._message.Text);
    }

    [AvaloniaFact]
    public async Task McpTabKeepsFoldersAndSetsUpAndRemovesTools()
    {
        using var app = new AppTry();
        // The Gemini settings carry a foreign "theme" key, and the Codex config holds another
        // server; they check that install merges into existing files and that remove restores the
        // TOML exactly.
        var gemini = app.Home.Write(".gemini/settings.json", "{ \"theme\": \"Dark\" }");
        const string toml = "model = \"o3\"\n\n[mcp_servers.other]\ncommand = \"x\"\n";
        var codex = app.Home.Write(".codex/config.toml", toml);
        app.Menu("MCP の設定…");
        var s = await AppTry.Owned<SettingsWindow>(app.Window);
        var p = Assert.IsType<McpSetupPanel>(s._mcp.Content);
        // The status rows fill in asynchronously; waiting for both the Gemini state and the
        // install button to be enabled avoids clicking before the panel is ready.
        await AppTry.Until(() => p._states[AiTool.Gemini].Text == "未設定" && p._install.IsEnabled);
        Assert.Equal("この PC に見つかりません", p._states[AiTool.Claude].Text);

        // No allowed folder: refused with the message, nothing written.
        AppTry.Click(p._install);
        // With no allowed folder set, install opens a refusal window, and the Gemini folder still
        // holds only settings.json, so neither a write nor a backup happened.
        var refusal = await AppTry.Owned<Window>(s);
        Assert.Contains(new AiToolSetup().AllowedMissingMessage, refusal.GetVisualDescendants().OfType<SelectableTextBlock>().First().Text);
        refusal.Close();
        Assert.Single(Directory.GetFiles(app.Home[".gemini"]));

        using var folder = new TempDir();
        // Picking makes the add button's folder picker answer with the temp folder; the allow file
        // is written asynchronously, so the test waits for it.
        await Picking(folder.Path, () => AppTry.Click(p._add));
        var setup = new AiToolSetup();
        await AppTry.Until(() => File.Exists(setup.AllowFile));
        Assert.Equal([folder.Path], setup.LoadAllowed());

        AppTry.Click(p._install);
        await AppTry.Until(() => p._states[AiTool.Codex].Text == "設定済み" && p._states[AiTool.Gemini].Text == "設定済み");
        var entry = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(gemini))!;
        Assert.Equal("Dark", (string?)entry["theme"]);
        // args[2] of the written uvc entry must be the allow file's path, and the original text
        // survives in a settings.json.bak-* backup.
        Assert.Equal(setup.AllowFile, (string?)entry["mcpServers"]!["uvc"]!["args"]![2]);
        Assert.EndsWith("uvc", (string?)entry["mcpServers"]!["uvc"]!["command"]);
        Assert.Equal("{ \"theme\": \"Dark\" }", File.ReadAllText(Directory.GetFiles(app.Home[".gemini"], "settings.json.bak-*").Single()));
        Assert.Contains("[mcp_servers.uvc]", File.ReadAllText(codex));
        Assert.True(File.Exists(app.Home[".gemini/skills/uvc/SKILL.md"]));

        // Remove undoes each part of the install: the uvc entry, the Codex section (the file
        // returns byte for byte) and the skill folder.
        AppTry.Click(p._remove);
        await AppTry.Until(() => p._states[AiTool.Codex].Text == "未設定" && p._states[AiTool.Gemini].Text == "未設定");
        Assert.Null(System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(gemini))!["mcpServers"]!["uvc"]);
        Assert.Equal(toml, File.ReadAllText(codex));
        Assert.False(Directory.Exists(app.Home[".gemini/skills/uvc"]));

        AppTry.Click(p._manual);
        var manual = await AppTry.Owned<McpManualWindow>(s);
        Assert.Contains(AiToolSetup.CommandPath("uvc"), manual._text.Text);
        Assert.Contains("\"--allow\",\n", manual._text.Text);
        Assert.Contains(folder.Path, manual._text.Text);
    }

    [Fact]
    public async Task AiToolSetupLeavesWhatItDidNotWrite()
    {
        using var home = new TempDir();
        var saved = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home.Path);
        try
        {
            var hand = home.Write(".gemini/settings.json", "{\"mcpServers\":{\"uvc\":{\"command\":\"uvc\",\"args\":[\"mcp\",\"--allow\",\"/d\"]}}}");
            var codex = home.Write(".codex/config.toml", "[mcp_servers.uvc]\ncommand = \"mine\"\n");
            var bad = home.Write(".config/Code/User/mcp.json", "{ \"servers\": [ }");
            var setup = new AiToolSetup();
            var states = await setup.StatusAsync();
            Assert.Equal(AiToolState.HandRegistered, states[AiTool.Gemini]);
            Assert.Equal(AiToolState.HandRegistered, states[AiTool.Codex]);
            Assert.Equal(AiToolState.Unreadable, states[AiTool.VsCode]);
            Assert.Equal(AiToolState.Missing, states[AiTool.Claude]);
            foreach (var tool in new[] { AiTool.Gemini, AiTool.Codex, AiTool.VsCode, AiTool.Claude })
                Assert.False((await setup.InstallAsync(tool)).Ok);
            foreach (var tool in new[] { AiTool.Gemini, AiTool.Codex }) await setup.RemoveAsync(tool);
            Assert.Contains("--allow\",\"/d", File.ReadAllText(hand));
            Assert.Equal("[mcp_servers.uvc]\ncommand = \"mine\"\n", File.ReadAllText(codex));
            Assert.Equal("{ \"servers\": [ }", File.ReadAllText(bad));
            Assert.Equal(3, Directory.GetFiles(home.Path, "*", SearchOption.AllDirectories).Length);
        }
        finally { Environment.SetEnvironmentVariable("HOME", saved); }
    }

    [AvaloniaFact]
    public void CommandLineSetupLinksAndRemovesUvc()
    {
        using var app = new AppTry();
        var texts = new List<string>();
        // The queue answers the message boxes in order: confirm the link, dismiss the success
        // note, choose the second button on the re-register prompt (which removes the link), then
        // dismiss the removal note.
        var picks = new Queue<int>([0, 0, 1, 0]);
        MessageBox.Override = (text, _) => { texts.Add(text); return picks.Dequeue(); };
        string link = app.Home[".local/bin/uvc"];
        app.Menu("コマンドライン設定…");
        Assert.Contains(link, texts[0]);
        Assert.Contains("uvc を使えるようにしました（" + link, texts[1]);
        Assert.Equal(AiToolSetup.CommandPath("uvc"), new FileInfo(link).LinkTarget);
        app.Menu("コマンドライン設定…");
        Assert.Contains("登録し直す", texts[2]);
        Assert.Equal("uvc の登録を解除しました。", texts[3]);
        // Both the plain file check and the link target are tested, so neither a regular file nor
        // a symbolic link remains.
        Assert.False(File.Exists(link) || new FileInfo(link).LinkTarget is not null);
    }

    [AvaloniaFact]
    public async Task AboutShowsTheVersionAndHelpLinksOpenTheirAddresses()
    {
        using var app = new AppTry();
        var opened = new List<string>();
        // Links.Override collects addresses instead of opening them, so the expected list is the
        // About links in order followed by the two help menu items.
        Links.Override = opened.Add;
        app.Menu("UwVCmp について");
        var about = await AppTry.Owned<AboutWindow>(app.Window);
        Assert.Contains(UwVCmp.Core.UvcCli.Version, about._version.Text);
        about._links.ForEach(AppTry.Click);
        app.Menu("使い方");
        app.Menu("最新情報");
        Assert.Equal([Links.LicenseFile, "https://docs.example/", "https://docs.example/uwvcmp/", "https://docs.example/uwvcmp/", "https://docs.example/"], opened);
    }

    [AvaloniaFact]
    public async Task SupportBannerComesAfterUseAndStops()
    {
        var day = new DateOnly(2025, 3, 1);
        // Today returns the captured local day, so reassigning day moves the banner's clock
        // without waiting.
        SupportPrompt.Today = () => day;
        using var app = new AppTry();
        var banner = app.Window.GetVisualDescendants().OfType<SupportBanner>().Single();
        // Nine checks four days apart leave the banner hidden before each one; it shows after the
        // ninth.
        for (int i = 0; i < 9; i++) { Assert.False(banner.IsVisible); day = day.AddDays(4); banner.Check(); }
        Assert.True(banner.IsVisible);
        AppTry.Click(banner._later);
        // "Later" hides it: a day on it stays hidden, and after ninety more days it returns.
        day = day.AddDays(1); banner.Check();
        Assert.False(banner.IsVisible);
        day = day.AddDays(90); banner.Check();
        Assert.True(banner.IsVisible);
        AppTry.Click(banner._never);
        Assert.False(banner.IsVisible);

        app.Menu("設定…");
        var s = await AppTry.Owned<SettingsWindow>(app.Window);
        // "Never" is reflected in the settings checkbox; unchecking it lets the banner show on a
        // later check, and checking it hides the banner at once and keeps it hidden a year on,
        // with "Disabled":true saved.
        Assert.True(s._noSupport.IsChecked);
        s._noSupport.IsChecked = false;
        day = new DateOnly(2025, 12, 20); banner.Check();
        Assert.True(banner.IsVisible);
        s._noSupport.IsChecked = true;
        Assert.False(banner.IsVisible);
        day = day.AddYears(1); banner.Check();
        Assert.False(banner.IsVisible);
        Assert.Contains("\"Disabled\":true", File.ReadAllText(AppTry.SettingsFile));
    }

    /// <summary>Runs the action while folder pickers answer with this folder.</summary>
    static async Task Picking(string folder, Action act)
    {
        // The fake folder answers only the Path getter (the method named get_Path) with the folder
        // as a Uri; every other member returns null.
        var picked = Fake.Of<IStorageFolder>((m, _) => m.Name == "get_Path" ? new Uri(folder) : null);
        // The provider answers OpenFolderPickerAsync with a one-item list holding the fake folder.
        var provider = Fake.Of<IStorageProvider>((m, _) => m.Name == nameof(IStorageProvider.OpenFolderPickerAsync)
            ? Task.FromResult<IReadOnlyList<IStorageFolder>>([picked]) : null);
        // The headless platform has no pickers; Avalonia asks its service locator (not public in 12) for a factory.
        static void Use(object? provider)
        {
            // Reflection reaches CurrentMutable and calls
            // Bind<IStorageProviderFactory>().ToConstant with a fake factory that returns the
            // given provider for every call; ToConstant is made generic only when it is declared
            // that way.
            var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            var locator = typeof(Avalonia.AvaloniaLocator).GetProperty("CurrentMutable", flags)!.GetValue(null)!;
            var bound = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
            var toConstant = bound.GetType().GetMethod("ToConstant")!;
            if (toConstant.IsGenericMethodDefinition) toConstant = toConstant.MakeGenericMethod(typeof(IStorageProviderFactory));
            toConstant.Invoke(bound, [Fake.Of<IStorageProviderFactory>((_, _) => provider)]);
        }
        Use(provider);
        // The one Until pass lets the posted picker work run before the binding is reset; finally
        // rebinds a factory returning null, so later tests get no fake picker.
        try { act(); await AppTry.Until(() => true); }
        finally { Use(null); }
    }

    /// <summary>
    /// DispatchProxy sends every call on the interface T to Invoke, which hands the method and
    /// arguments to the answer function; Create requires T to be an interface.
    /// </summary>
    class Fake : System.Reflection.DispatchProxy
    {
        Func<System.Reflection.MethodInfo, object?[]?, object?> _answer = (_, _) => null;
        public static T Of<T>(Func<System.Reflection.MethodInfo, object?[]?, object?> answer)
        {
            var t = Create<T, Fake>();
            ((Fake)(object)t!)._answer = answer;
            return t;
        }
        protected override object? Invoke(System.Reflection.MethodInfo? m, object?[]? a) => _answer(m!, a);
    }
}
