/*
 * The settings window, with three tabs: general (the display language and the box that turns the
 * support banner off), the licence (LicensePanel) and MCP (McpSetupPanel, over AiToolSetup). The
 * licence and MCP panels are built when their tab is first shown. A language change relabels the
 * window, the licence panel, and rebuilds the MCP panel, whose texts are set when it is built.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace UwDiff.App;

public sealed class SettingsWindow : Window
{
    internal readonly TabControl _tabs = new();
    internal readonly TabItem _general = new(), _license = new(), _mcp = new();
    internal readonly ComboBox _lang = new() { Width = 200 };
    readonly ComboBoxItem _ja = new(), _en = new();
    internal readonly CheckBox _noSupport = new();
    readonly TextBlock _langLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _supportNote = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Opacity = 0.75, Margin = new(28, 0, 0, 0) };
    readonly Button _close = new() { IsCancel = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(12) };

    /// <summary>tab: 0 general, 1 licence, 2 MCP.</summary>
    public SettingsWindow(int tab)
    {
        Icon = AppIcon.Value;
        Width = 780; Height = 660;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _lang.Items.Add(_ja);
        _lang.Items.Add(_en);
        _lang.SelectionChanged += (_, _) => { if (_lang.SelectedIndex >= 0) Loc.Set(_lang.SelectedIndex == 0); };
        _noSupport.IsChecked = Loc.Support.Disabled;
        _noSupport.IsCheckedChanged += (_, _) => SupportBanner.TurnOff(_noSupport.IsChecked == true);
        _general.Content = new StackPanel
        {
            Margin = new(12), Spacing = 10,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { _langLabel, _lang } },
                _noSupport, _supportNote,
            },
        };
        _tabs.Items.Add(_general);
        _tabs.Items.Add(_license);
        _tabs.Items.Add(_mcp);
        _tabs.SelectionChanged += (_, _) => Fill();
        _close.Click += (_, _) => Close();
        DockPanel.SetDock(_close, Dock.Bottom);
        Content = new DockPanel { Children = { _close, _tabs } };

        Texts();
        _tabs.SelectedIndex = tab;
        Loc.Changed += Texts;
        Closed += (_, _) => Loc.Changed -= Texts;
    }

    /// <summary>Builds the panel of the tab shown, the first time.</summary>
    void Fill()
    {
        if (_tabs.SelectedItem == _license && _license.Content is null) _license.Content = new LicensePanel();
        if (_tabs.SelectedItem == _mcp && _mcp.Content is null) _mcp.Content = NewMcpPanel();
    }

    static McpSetupPanel NewMcpPanel() => new(new AiToolSetup(), L.T, Brand.Name,
        L.T("一覧が空なら、uvc は何も読めません。", "With an empty list, uvc reads nothing."));

    void Texts()
    {
        Title = Loc.T("SettingsTitle");
        _general.Header = L.T("一般", "General");
        _license.Header = Loc.T("License");
        _mcp.Header = "MCP";
        // The tab strip keeps the old header widths unless its panel is measured again.
        _tabs.ItemsPanelRoot?.InvalidateMeasure();
        _langLabel.Text = Loc.T("Language");
        _ja.Content = Loc.T("LangJa");
        _en.Content = Loc.T("LangEn");
        ToolTip.SetTip(_lang, Loc.T("TipLanguage"));
        var want = Loc.Ja ? 0 : 1;
        if (_lang.SelectedIndex != want) _lang.SelectedIndex = want;
        _noSupport.Content = Brand.T("SupportSetting");
        _supportNote.Text = Brand.T("SupportSettingNote");
        _close.Content = Loc.T("Close");
        (_license.Content as LicensePanel)?.Texts();
        if (_mcp.Content is not null) _mcp.Content = NewMcpPanel();
    }

    public static string McpMenuText => L.T("MCP の設定…", "MCP Setup…");
}
