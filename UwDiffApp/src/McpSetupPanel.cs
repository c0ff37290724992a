/*
 * Builds a settings panel that lists every AI tool in a two-column grid of check boxes, each with
 * a status note, and runs set-up or removal for the checked tools through the shared AiToolSetup.
 * It also edits the allowed-folder list that AiToolSetup stores. Long work runs on Task.Run, while
 * the one _running flag set by SetBusy greys out buttons through UpdateEnabled, so a status check
 * and a run never overlap. Status is read when the panel joins the visual tree and again after
 * every run. Output goes to a read-only log through Append, failures open a small modal window,
 * and McpManualWindow shows config text to copy by hand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;

namespace UwDiff.App;

/// <summary>
/// The MCP setup panel: sets up (or removes) the MCP server and the skill in each checked
/// AI tool, and keeps the list of folders the server may read.
/// </summary>
public sealed class McpSetupPanel : UserControl
{
    /// <summary>
    /// Does the actual status checks, writes and folder storage; the panel only calls it and shows
    /// the results.
    /// </summary>
    private readonly AiToolSetup _setup;
    /// <summary>
    /// Takes a Japanese text first and its English form second, and returns the one to show; every
    /// visible string passes through it, and RunAsync also tests its result to set the language for
    /// AiToolSetup.
    /// </summary>
    private readonly Func<string, string, string> T;
    /// <summary>
    /// Appended after the folder tooltip text, separated by one space.
    /// </summary>
    private readonly string _noFolderNote;
    /// <summary>
    /// Filled once in the constructor for every tool in AiToolSetup.AllTools. RefreshAsync and
    /// RunAsync index these dictionaries by tool, so a tool missing here would throw
    /// KeyNotFoundException.
    /// </summary>
    internal readonly Dictionary<AiTool, CheckBox> _checks = new();
    internal readonly Dictionary<AiTool, TextBlock> _states = new();
    /// <summary>
    /// Multiple selection lets the folder Remove button drop several folders at once; the items are
    /// the path strings from LoadAllowed.
    /// </summary>
    internal readonly ListBox _folders = new()
    {
        SelectionMode = SelectionMode.Multiple,
        MinHeight = 76,
        MaxHeight = 110,
    };
    /// <summary>
    /// Apart from _manual, these buttons get their enabled state only from UpdateEnabled; _drop is
    /// also updated when the selection changes.
    /// </summary>
    internal readonly Button _install = new(), _remove = new(), _refresh = new(), _add = new(), _drop = new(), _manual = new();
    /// <summary>
    /// Collects every line written by Append; RunAsync clears it at the start of each run that has
    /// targets.
    /// </summary>
    internal readonly TextBox _log = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 70,
        MaxHeight = 140,
        FontFamily = Mono,
        FontSize = 12,
    };
    /// <summary>
    /// Shows the progress text next to the action buttons; SetBusy sets it and clears it to an
    /// empty string when work ends.
    /// </summary>
    private readonly TextBlock _busy = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Opacity = 0.7,
    };
    /// <summary>
    /// Its text is set in the constructor, and it sits between the tool grid and the buttons.
    /// </summary>
    internal readonly TextBlock _desktopNote = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Opacity = 0.75,
    };
    /// <summary>
    /// True between SetBusy(true) and SetBusy(false). RefreshAsync returns early while it is set.
    /// RunAsync clears it in finally before its closing refresh, so that refresh is not skipped.
    /// </summary>
    private bool _running;

    /// <summary>
    /// appName — how the user knows the app (the title, which may carry its version)
    /// noFolderNote — added to the allowed-folder tip
    /// </summary>
    public McpSetupPanel(
        AiToolSetup setup,
        Func<string, string, string> t,
        string appName,
        string noFolderNote)
    {
        _setup = setup;
        T = t;
        _noFolderNote = noFolderNote;
        // The command name appears in the intro, its tooltip and the folder tooltip.
        var cmd = setup.CommandName;

        FontSize = 14;
        if (TextBrush is { } textColor) Foreground = textColor;
        // These styles apply to every button, list item and check box inside this control, so all
        // of them get the same padding and size.
        Styles.Add(UniformStyles());

        var intro = Body(T(
            $"AI ツールに {appName} の MCP サーバー（{cmd}）とスキルを設定します。",
            $"Set up {appName}'s MCP server ({cmd}) and skill in your AI tools."));
        ToolTip.SetTip(intro, T(
            $"「{cmd} を使う」スキルも入ります。どのフォルダで AI ツールを開いても使えるようになります（AI ツールを起動し直すと効きます）。",
            $"A skill telling the AI to use {cmd} is added too. It works in any folder you open in the AI tool (restart the AI tool to apply)."));

        // The tools in two columns, with a gap row between the rows.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*"),
            RowDefinitions = new RowDefinitions("Auto,6,Auto,6,Auto"),
        };
        // Counts the tools so far. Tool number n goes to column n % 2 * 2, which is 0 or 2 and
        // skips the 12-pixel gap column. Its grid row is n / 2 * 2. For example, the fourth tool
        // (n = 3) goes to column 2, grid row 2. The grid defines three content rows (0, 2 and 4).
        var row = 0;
        foreach (var tool in AiToolSetup.AllTools)
        {
            var check = new CheckBox { Content = Label(tool) };
            // The negative top margin pulls the status note up under the check box, and the left
            // margin of 28 indents it.
            var note = new TextBlock { FontSize = 12, Opacity = 0.75, Margin = new(28, -4, 0, 0) };
            // Any tick or untick recomputes whether Set up and Remove can be pressed.
            check.IsCheckedChanged += OnCheckChanged;
            // The switch arms are tried in order. VsCode and Claude get their own tips. Any other
            // tool without a skill gets the desktop-chat tip, and the rest get the generic one.
            ToolTip.SetTip(check, tool switch
            {
                AiTool.VsCode => T(
                    AiToolSetup.DisplayName(tool) + " に設定する・解除する（チェックしたものに［設定］［解除］が効く）。"
                    + "mcp.json にコメントがあると、書き換えたときに消えて書式も整え直されます（元の物は控え mcp.json.bak-… に残ります）",
                    "Set up or remove for " + AiToolSetup.DisplayName(tool)
                    + " (Set up / Remove act on the checked tools). Comments in mcp.json are lost"
                    + " and the file is reformatted when it is rewritten (the original is kept as mcp.json.bak-…)"),
                AiTool.Claude => T(
                    "Claude Code と、Claude デスクトップアプリの Code タブに設定する・解除する"
                    + "（どちらも ~/.claude.json を読む）。claude コマンドがあればプラグイン（MCP ＋スキル）で入れ、"
                    + "無ければ ~/.claude.json に MCP を直接書いてスキルを ~/.claude/skills に置きます"
                    + "（元の物は控え .claude.json.bak-… に残ります）",
                    "Set up or remove for Claude Code and the Code tab of the Claude desktop app"
                    + " (both read ~/.claude.json). With the claude command it installs the plugin"
                    + " (MCP + skill); without it, it writes the MCP server into ~/.claude.json and puts"
                    + " the skill in ~/.claude/skills (the original is kept as .claude.json.bak-…)"),
                _ when !AiToolSetup.HasSkill(tool) => T(
                    "Claude デスクトップアプリのチャット用の設定ファイル claude_desktop_config.json に MCP サーバーを書く・外す"
                    + "（スキルは入りません。Code タブはこちらではなく「Claude Code」の方で設定します。アプリを終了して起動し直すと効きます）",
                    "Add or remove the MCP server in the Claude desktop app's chat config"
                    + " claude_desktop_config.json (no skill is added; the Code tab is set up with"
                    + " \"Claude Code\" instead; quit and restart the app to apply)"),
                _ => T(
                    AiToolSetup.DisplayName(tool) + " に設定する・解除する（チェックしたものに［設定］［解除］が効く）",
                    "Set up or remove for " + AiToolSetup.DisplayName(tool)
                    + " (Set up / Remove act on the checked tools)"),
            });
            var cell = new StackPanel { Children = { check, note } };
            Grid.SetColumn(cell, row % 2 * 2);
            Grid.SetRow(cell, row / 2 * 2); // 0, 2, 4 — the gap row in between
            grid.Children.Add(cell);
            // Both dictionaries are keyed by the same tool, so RefreshAsync can pair each note
            // with its check box.
            _checks[tool] = check;
            _states[tool] = note;
            row++;
        }

        _install.Content = T("設定", "Set up");
        _remove.Content = T("解除", "Remove");
        _refresh.Content = T("状態を確かめる", "Check status");
        ToolTip.SetTip(_install, T(
            "チェックした AI ツールに MCP サーバーとスキルを設定する（AI ツールを起動し直すと効きます）",
            "Set up the MCP server and skill in the checked AI tools (restart them to apply)"));
        ToolTip.SetTip(_remove, T(
            "チェックした AI ツールから外す（AI ツールを起動し直すと外れます）",
            "Remove from the checked AI tools (restart them to finish)"));
        ToolTip.SetTip(_refresh, T(
            "各 AI ツールに設定してあるかを確かめ直す",
            "Check again whether each AI tool is set up"));
        // The same RunAsync does both jobs: true installs and false removes.
        _install.Click += async (_, _) => await RunAsync(true);
        _remove.Click += async (_, _) => await RunAsync(false);
        _refresh.Click += async (_, _) => await RefreshAsync();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _install, _remove, _refresh, _busy },
        };

        _desktopNote.Text = T(
            "Claude デスクトップの Code タブは「Claude Code」、チャットは「Claude Desktop（チャット）」で設定します（チャットにはスキルは入りません）。"
            + "先に許可フォルダを足してください。どの AI ツールも、起動し直すと効きます。",
            "The Code tab of the Claude desktop app is set up with \"Claude Code\"; its chat with"
            + " \"Claude Desktop (Chat)\" (no skill for the chat). Add allowed folders first."
            + " Restart each AI tool to apply.");

        _add.Content = T("追加…", "Add…");
        _drop.Content = T("外す", "Remove");
        // One tooltip text is shared by the list and its header.
        var folderTip = T(
            $"{cmd} が読んでよいフォルダ（全ツール共通・複数可）。この外のファイルは扱いません。",
            $"Folders {cmd} may read (shared by all tools; several allowed). Files outside them are not used.")
            + " " + _noFolderNote;
        ToolTip.SetTip(_add, T(
            "読んでよいフォルダを足す（AI ツールで MCP を起動し直すと効きます）",
            "Add folders it may read (restart MCP in the AI tool to apply)"));
        ToolTip.SetTip(_drop, T(
            "一覧で選んだフォルダを外す",
            "Remove the selected folders"));
        ToolTip.SetTip(_folders, folderTip);
        _add.Click += async (_, _) => await AddFoldersAsync();
        _drop.Click += (_, _) => DropFolders();
        // A null SelectedItems makes the comparison false, so the button turns off.
        _folders.SelectionChanged += (_, _) => _drop.IsEnabled = _folders.SelectedItems?.Count > 0;

        // Add / Remove (column) stand to the right of the list they edit.
        var folderButtons = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            Children = { _add, _drop },
        };
        // DockPanel fills the remaining space with its last child. The docked buttons are added
        // first, so the list takes the rest of the width.
        var folders = new DockPanel();
        folderButtons.Margin = new(8, 0, 0, 0);
        DockPanel.SetDock(folderButtons, Dock.Right);
        folders.Children.Add(folderButtons);
        folders.Children.Add(_folders);

        var foldersHeader = Header(T("許可フォルダ", "Allowed folders"));
        ToolTip.SetTip(foldersHeader, folderTip);

        _manual.Content = T("手で設定する（設定を写す）…", "Set Up by Hand (Copy Config)…");
        ToolTip.SetTip(_manual, T(
            "上に無い AI ツール（Cursor など）では、設定ファイルに貼る文をここで作って写せます（スキルは入りません）。",
            "For AI tools not listed above (such as Cursor), make the text to paste into the" +
            " tool's config file here (no skill is added)."));
        // The app name is captured here for the title text of the manual window.
        _manual.Click += (_, _) => OpenManual(appName);

        var panel = new StackPanel
        {
            Margin = new(4, 8, 10, 4),
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                intro,
                Header(T("設定先", "AI tools")),
                grid,
                _desktopNote,
                buttons,
                foldersHeader,
                folders,
                _manual,
            },
        };
        var outputHeader = Header(T("結果", "Output"));
        // The tooltip shows where AiToolSetup puts its files and the path of the allowed-folder
        // file.
        ToolTip.SetTip(outputHeader, T(
            $"入れる物は {_setup.DataDir} に置き、許可フォルダは {_setup.AllowFile} に書きます。",
            $"Files go to {_setup.DataDir}; allowed folders are saved in {_setup.AllowFile}."));
        panel.Children.Add(outputHeader);
        panel.Children.Add(_log);
        // With horizontal scrolling disabled, wrapped text wraps to the panel width and does not
        // widen it.
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = panel,
        };

        // The folder list and button states are ready before the panel is shown. The status check
        // waits until the panel is attached and runs again on every later attach.
        LoadFolders();
        UpdateEnabled();
        AttachedToVisualTree += async (_, _) => await RefreshAsync();
    }

    // Buttons, list items and check boxes get the same padding and size wherever these styles apply.
    internal static Styles UniformStyles()
    {
        // Also added to the modal window in ShowErrorAsync, so its buttons match the panel's
        // buttons.
        var s = new Styles();
        s.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5)),
                new Setter(Layoutable.MinHeightProperty, 32.0),
                new Setter(Layoutable.MinWidthProperty, 64.0),
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
        s.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)),
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
            },
        });
        s.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters = { new Setter(TemplatedControl.FontSizeProperty, 14.0) },
        });
        return s;
    }

    // ---- UI text builders ---------------------------------------------------

    private static readonly FontFamily HeaderFont = AppFonts.Ja;
    private static TextBlock Header(string text) => new()
    {
        Text = text,
        FontWeight = FontWeight.Bold,
        FontSize = 14,
        FontFamily = HeaderFont,
        Margin = new(0, 6, 0, 0),
    };

    private static TextBlock Body(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 14,
    };

    // ---- state --------------------------------------------------------------

    internal string Label(AiTool tool) => tool switch
    {
        AiTool.Claude => T("Claude Code（Code タブも）", "Claude Code (incl. Code tab)"),
        AiTool.ClaudeDesktop => T("Claude Desktop（チャット）", "Claude Desktop (Chat)"),
        _ => AiToolSetup.DisplayName(tool),
    };

    /// <summary>
    /// Maps each state to the short note under a check box; any other value gives empty text.
    /// </summary>
    private string StateText(AiToolState s) => s switch
    {
        AiToolState.Installed => T("設定済み", "Set up"),
        AiToolState.HandRegistered => T("手で登録した物があります（書き換えません）", "Registered by hand (left as is)"),
        AiToolState.Unreadable => T("設定ファイルが読めません（書き換えません）", "Config file cannot be read (left as is)"),
        AiToolState.Available => T("未設定", "Not set up"),
        AiToolState.Missing => T("この PC に見つかりません", "Not found on this PC"),
        _ => "",
    };

    private void UpdateEnabled()
    {
        // Set up and Remove need platform support, no work in progress, and at least one box that
        // is both ticked and enabled. A Missing tool's box is disabled, so it never counts. The
        // folder buttons ignore platform support, because editing the list does not touch any AI
        // tool.
        var supported = AiToolSetup.IsSupported && !_running;
        var anyChecked = _checks.Values.Any(c => c.IsChecked == true && c.IsEnabled);
        _install.IsEnabled = supported && anyChecked;
        _remove.IsEnabled = supported && anyChecked;
        _refresh.IsEnabled = supported;
        _add.IsEnabled = !_running;
        _drop.IsEnabled = !_running && _folders.SelectedItems?.Count > 0;
    }

    private void OnCheckChanged(object? sender, RoutedEventArgs e) => UpdateEnabled();

    private async Task RefreshAsync()
    {
        // Skipping while _running stops a status check from starting during an install, a removal
        // or another check.
        if (!AiToolSetup.IsSupported || _running) return;
        SetBusy(true, T("確かめています…", "Checking…"));
        try
        {
            // Reading the config files can wait on the disk; keep the dialog responsive.
            var states = await Task.Run(() => _setup.StatusAsync());
            foreach (var (tool, state) in states)
            {
                _states[tool].Text = StateText(state);
                // An AI tool that is not there cannot be set up; one that is found is ticked the first time.
                var check = _checks[tool];
                // A Missing tool is disabled and unticked. A found tool is ticked only on the
                // first refresh that sees it, and Tag marks that this happened. Later refreshes
                // keep whatever the user chose.
                check.IsEnabled = state != AiToolState.Missing;
                if (state == AiToolState.Missing) check.IsChecked = false;
                else if (check.Tag is null) { check.IsChecked = true; check.Tag = "init"; }
            }
        }
        catch (Exception ex)
        {
            // A failed check leaves the earlier notes and ticks as they were.
            Append(T("状態を確かめられませんでした: ", "Could not check status: ") + ex.Message);
        }
        finally { SetBusy(false, ""); }
    }

    private async Task RunAsync(bool install)
    {
        // Targets keep the AllTools order and include only ticked, enabled boxes.
        var targets = AiToolSetup.AllTools
            .Where(t => _checks[t].IsChecked == true && _checks[t].IsEnabled)
            .ToList();
        // Returns before clearing the log, so with nothing ticked the previous output stays.
        if (targets.Count == 0) return;
        _log.Text = "";

        // Installing needs an allowed-folder list. When it is missing, nothing is written to any
        // tool. The list is brought into view either way, and the folder picker opens only if the
        // user chose the action button. This path returns before SetBusy, so no status refresh
        // follows.
        if (install && _setup.AllowedMissing())
        {
            var message = T(_setup.AllowedMissingMessage,
                "An allowed-folder list is required. Add MCP allowed folders first (no folder in "
                + _setup.AllowFile + "). Nothing was written to any AI tool.");
            Append(T("設定できません: ", "Not set up: ") + message);
            var wantsFolders = await ShowErrorAsync(
                T("設定できません", "Cannot Set Up"), message, T("許可フォルダを足す…", "Add Folders…"));
            GoToFolders();
            if (wantsFolders) await AddFoldersAsync();
            return;
        }

        SetBusy(true, install ? T("設定しています…", "Setting up…") : T("解除しています…", "Removing…"));
        var failed = new List<string>();
        try
        {
            // Tools run one after another, each awaited, so their output lines appear in the same
            // order as the targets.
            foreach (var tool in targets)
            {
                // Set before each call, from the language T is showing.
                _setup.English = T("ja", "en") == "en";
                // Task.Run keeps both the start and the file work of InstallAsync or RemoveAsync
                // off the UI thread.
                var (ok, output) = await Task.Run(() =>
                    install ? _setup.InstallAsync(tool) : _setup.RemoveAsync(tool));
                Append($"[{Label(tool)}] " + (ok ? "OK" : T("失敗", "Failed")));
                if (output.Length > 0) Append(output);
                // The failure summary keeps only the first line of output that is not blank. For
                // output "\n  \nAccess denied\nmore" it adds "・Label: Access denied", and with no
                // such line it adds "Failed".
                if (!ok)
                    failed.Add("・" + Label(tool) + ": " + (output.Split('\n')
                        .FirstOrDefault(l => l.Trim().Length > 0) ?? T("失敗", "Failed")));
            }
            // Only reached when no call threw an exception. The restart hint is added even if some
            // tools reported failure.
            Append(install
                ? T("AI ツールを起動し直すと効きます。", "Restart the AI tool to apply.")
                : T("AI ツールを起動し直すと外れます。", "Restart the AI tool to finish removing."));
            // On Windows the Claude desktop app keeps running after its window is closed.
            if (OperatingSystem.IsWindows() && targets.Any(t => t is AiTool.Claude or AiTool.ClaudeDesktop))
                Append(T("Claude デスクトップは、窓を閉じても通知領域（画面右下）に残って動き続けます。"
                        + "通知領域の Claude のアイコンを右クリックして［終了］を選び、スタートから起動し直してください。"
                        + "Code タブは新しいセッションを始めると読みます。",
                        "The Claude desktop app keeps running in the notification area after you close"
                        + " its window. Right-click the Claude icon in the notification area, choose"
                        + " Quit, and start it again. In the Code tab, start a new session."));
        }
        catch (Exception ex)
        {
            // An exception ends the loop, so tools after the failing one are not tried. Its
            // message is also added to the failure list.
            Append(T("失敗しました: ", "Failed: ") + ex.Message);
            failed.Add("・" + ex.Message);
        }
        finally { SetBusy(false, ""); }

        // The failure window has no action button, so it shows only OK.
        if (failed.Count > 0)
            await ShowErrorAsync(
                install ? T("設定できませんでした", "Could Not Set Up") : T("解除できませんでした", "Could Not Remove"),
                (install
                    ? T("次の AI ツールに設定できませんでした。", "These AI tools could not be set up.")
                    : T("次の AI ツールから解除できませんでした。", "These AI tools could not be removed from.")) + "\n\n"
                + string.Join("\n", failed) + "\n\n"
                + T("詳しくは「結果」の欄を見てください。", "See Output for details."),
                null);
        // Check again whatever the outcome, so the states show what is there now.
        await RefreshAsync();
    }

    /// <summary>Shows the allowed-folder list, so the user sees what to fill in rather than reading about it.</summary>
    private void GoToFolders()
    {
        // Scrolls the outer ScrollViewer to the list and moves focus there, so the user lands on
        // the place to add folders.
        _folders.BringIntoView();
        _folders.Focus();
    }

    /// <summary>One message window: the title, the message, OK, and (when there is an action) the
    /// action next to it, which is the default button. Returns whether the action was chosen.</summary>
    private async Task<bool> ShowErrorAsync(string title, string message, string? action)
    {
        // Returns false without showing anything when the panel is not hosted in a Window.
        if (TopLevel.GetTopLevel(this) is not Window owner) return false;
        var acted = false;
        var win = new Window
        {
            Title = title, Width = 460,
            SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // IsCancel lets Escape close the window through OK. OK is the default button only when
        // there is no action.
        var ok = new Button
        {
            Content = "OK", IsCancel = true, IsDefault = action is null, MinWidth = 80,
        };
        ok.Click += (_, _) => win.Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        if (action is not null)
        {
            var act = new Button { Content = action, IsDefault = true };
            // acted is set before Close, so the awaited ShowDialog returns true for the action.
            act.Click += (_, _) => { acted = true; win.Close(); };
            buttons.Children.Add(act);
        }
        // OK is added last, so it sits to the right of the action button.
        buttons.Children.Add(ok);
        var text = new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14 };
        if (TextBrush is { } textColor) text.Foreground = textColor;
        win.Content = new StackPanel
        {
            Margin = new(18),
            Spacing = 16,
            Children = { text, buttons },
        };
        win.Styles.Add(UniformStyles());
        // Waits until the modal window closes.
        await win.ShowDialog(owner);
        return acted;
    }

    private void SetBusy(bool busy, string text)
    {
        // Every busy change re-evaluates all button states, so buttons grey out at the start of
        // work and return at the end.
        _running = busy;
        _busy.Text = text;
        UpdateEnabled();
    }

    /// <summary>
    /// Posting queues the change on the UI thread, so it is safe to call from any thread, and lines
    /// stay in posting order. The first line into an empty log gets no leading newline.
    /// </summary>
    private void Append(string line) => Dispatcher.UIThread.Post(() =>
        _log.Text = string.IsNullOrEmpty(_log.Text) ? line : _log.Text + "\n" + line);

    // ---- allowed folders -----------------------------------------------------

    private void LoadFolders()
    {
        // Replaces the list with a freshly read one. If the read throws, the error is logged and
        // the old items stay.
        try { _folders.ItemsSource = _setup.LoadAllowed(); }
        catch (Exception ex) { Append(T("許可フォルダを読めませんでした: ", "Could not read allowed folders: ") + ex.Message); }
    }

    private async Task AddFoldersAsync()
    {
        // Without a TopLevel there is no storage provider, so nothing happens.
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        var picked = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = true,
            Title = T("読んでよいフォルダを選ぶ", "Choose folders it may read"),
        });
        // Folders are kept without a trailing separator, so the list and later comparisons use one form.
        var more = picked.Select(p => p.TryGetLocalPath())
            .OfType<string>().Select(p => p.TrimEnd('/', '\\')).Where(p => p.Length > 0).ToList();
        if (more.Count == 0) return;
        // Appends the new folders to the list as stored now, not to the ListBox items; no
        // duplicate check happens in this panel.
        if (!SaveFolders(now => now.Concat(more))) return;
        Append(T("許可フォルダを足しました（AI ツールで MCP を起動し直すと効きます）: ",
                 "Added allowed folders (restart MCP in the AI tool to apply): ")
            + string.Join(", ", more));
    }

    private void DropFolders()
    {
        // The chosen paths go into a set, so duplicates in the selection count once.
        var drop = (_folders.SelectedItems?.OfType<string>() ?? Enumerable.Empty<string>()).ToHashSet();
        if (drop.Count == 0) return;
        // Filters a fresh read of the stored list, so every stored copy of a chosen path is
        // removed.
        if (!SaveFolders(now => now.Where(f => !drop.Contains(f)))) return;
        Append(T("許可フォルダを外しました: ", "Removed allowed folders: ") + string.Join(", ", drop));
    }

    private bool SaveFolders(Func<List<string>, IEnumerable<string>> change)
    {
        // The stored list is read and changed inside the try, and after a save the list is
        // reloaded, so it shows what is stored. If the read or the save throws, the error is
        // logged, the list keeps its old items and false is returned.
        try { _setup.SaveAllowed(change(_setup.LoadAllowed())); LoadFolders(); return true; }
        catch (Exception ex) { Append(T("許可フォルダを書けませんでした: ", "Could not save allowed folders: ") + ex.Message); return false; }
    }

    // ---- manual setup (Setup by hand) ----------------------------------------

    private void OpenManual(string appName)
    {
        List<string> folders;
        // An unreadable folder list opens the manual window with no folders instead of failing.
        try { folders = _setup.LoadAllowed(); } catch { folders = []; }
        var win = new McpManualWindow(_setup.CommandName, appName, folders, T);
        // Opens as a modal window when the panel has a Window owner, otherwise as a free window.
        // ShowDialog is not awaited, so this method returns at once.
        if (TopLevel.GetTopLevel(this) is Window owner) win.ShowDialog(owner);
        else win.Show();
    }

    // ---- shared helpers -------------------------------------------------------

    internal static FontFamily Mono => AppFonts.Mono;

    internal static IBrush? TextBrush => null;

    internal static void Warn(TextBlock t) => Tint.Text(t, "Uvc_Amber");
}
