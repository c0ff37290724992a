/*
 * Main window of the comparison tool: it collects an old and a new path plus options, turns them
 * into an argument list, and runs UvcRunner, which writes its result into a fresh folder under the
 * per-process TempDir. That folder is loaded as a ResultPackage and shown in a closable tab whose
 * view depends on the package mode. Paths arrive from the text boxes, the pickers, drag and drop,
 * startup arguments and OpenFromOs, and all of them end in the same _old/_new boxes. Texts reruns
 * on every Loc.Changed to relabel controls and retitle menus that are built once. Closing the
 * window releases every result view and deletes TempDir.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using UwDiff.Core;
using System.Text.Json;
using UwDiff.App.Views;

namespace UwDiff.App;

/// <summary>共通ウィンドウ。uwv_cmp と同じ枠。本体は uwvcmp（走らせるのは利用者の PC）。</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// The path boxes are the single source for CompareAsync, OpenCommandLine and FolderMode, and
    /// OpenResult fills them from a loaded result when _old is empty.
    /// </summary>
    internal readonly TextBox _old = PathBox(), _new = PathBox(), _key = new() { Width = 300 }, _entry = new() { Width = 200 };
    /// <summary>
    /// Options turns these into -b, -w, -i and -unordered when checked, and OpenResult sets them
    /// back from a loaded package.
    /// </summary>
    internal readonly CheckBox _b = new(), _w = new(), _i = new(), _unordered = new();
    internal readonly Button _compare = new() { Classes = { "accent" }, Padding = new(18, 5) };
    internal readonly TabControl _tabs = new();
    internal readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(8, 4) };
    readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 1, Height = 4, IsVisible = false };
    readonly NativeMenuBar _menuBar = new();
    internal readonly ComboBox _lang = new() { ItemsSource = new[] { "日本語", "English" }, Width = 120 };
    /// <summary>
    /// Kept so Texts can relabel each path row's label and buttons after a language change.
    /// </summary>
    readonly List<(TextBlock label, Button pick, Button pickFolder, bool isOld)> _pathRows = new();
    internal readonly TextBox _include = new() { Width = 240, Margin = new(6, 2) };
    internal readonly TextBox _exclude = new() { Width = 240, Margin = new(6, 2) };
    readonly TextBlock _includeLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };
    readonly TextBlock _excludeLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };

    // 起動のときに渡されたファイル。OS からも同じものが渡されるときがある。
    StartCheck.StartupFiles? _startupFiles;
    /// <summary>
    /// True only while the status line shows the settings-save error; Status clears it, so
    /// ShowSettingsSaveState sets it after calling Status.
    /// </summary>
    bool _statusIsSaveFailure;

    /// <summary>旧も新も フォルダのとき。uwv_cmp と同じで、比べ方・対象の指定が増える。</summary>
    internal bool FolderMode => IsDir(_old.Text) && IsDir(_new.Text);
    static bool IsDir(string p) => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p.Trim());

    static TextBox PathBox() => new() { Margin = new(6, 2) };

    /// <summary>
    /// Shortcut modifier: Meta on macOS, Control elsewhere.
    /// </summary>
    static KeyModifiers Cmd => OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>
    /// Each menu item paired with a function giving its current title, so BuildMenus can retitle
    /// items instead of rebuilding them.
    /// </summary>
    readonly List<(NativeMenuItem item, Func<string> text)> _menuTexts = new();

    public MainWindow(string[] args)
    {
        Icon = AppIcon.Value;
        Width = 1280; Height = 820;
        // TempDir is set by its property initializer before the constructor body runs, so it can
        // be created here; the Closed handler deletes it.
        Directory.CreateDirectory(TempDir);

        var grid = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto,Auto,Auto,Auto"),
            RowDefinitions = new("Auto,Auto"),
            Margin = new(8, 8, 8, 0),
        };
        AddPathRow(grid, 0, _old, true);
        AddPathRow(grid, 1, _new, false);
        // Include and exclude share the two path rows, in columns 4 and 5, to the right of the
        // picker buttons.
        foreach (var (c, row, col) in new[] {
            ((Control)_includeLabel, 0, 4), (_include, 0, 5), (_excludeLabel, 1, 4), (_exclude, 1, 5)})
        {
            Grid.SetRow(c, row); Grid.SetColumn(c, col);
            grid.Children.Add(c);
        }
        // Shown even when disabled, so the folder-only hint set by UpdateFolderMode stays
        // readable.
        ToolTip.SetShowOnDisabled(_include, true);
        ToolTip.SetShowOnDisabled(_exclude, true);
        _old.TextChanged += (_, _) => UpdateFolderMode();
        _new.TextChanged += (_, _) => UpdateFolderMode();
        ToolTip.SetShowOnDisabled(_entry, true);

        var options = new WrapPanel { Margin = new(8, 4), Orientation = Orientation.Horizontal };
        _lang.SelectedIndex = Loc.Ja ? 0 : 1;
        // The index guard skips the -1 that can occur during selection changes; Loc.Set raises
        // Loc.Changed, and Texts sets the index back only when it differs, so no loop forms.
        _lang.SelectionChanged += (_, _) => { if (_lang.SelectedIndex >= 0) Loc.Set(_lang.SelectedIndex == 0); };
        foreach (var c in new Control[] { _key, _entry, _b, _w, _i, _unordered, _compare, _lang })
        {
            c.Margin = new(6, 2);
            c.VerticalAlignment = VerticalAlignment.Center;
            options.Children.Add(c);
        }
        // Passes no extra arguments, so CompareAsync builds them from the current Options.
        _compare.Click += async (_, _) => await CompareAsync(_old.Text, _new.Text);

        var top = new StackPanel();
        top.Children.Add(_menuBar);
        top.Children.Add(new SupportBanner());
        top.Children.Add(Tint.BandOf(grid, "Uvc_Band", new(0, 0, 0, 1)));
        top.Children.Add(Tint.BandOf(new StackPanel { Children = { options, _progress } }, "Uvc_Soft", new(0, 0, 0, 1)));

        var status = Tint.BandOf(_status, "Uvc_Soft", new(0, 1, 0, 0));
        Content = Tint.Ground(new DockPanel
        {
            Children =
            {
                top,
                status,
                _tabs
            }
        }, "Uvc_Soft");
        // The dock is set after the children are added; _tabs, added last, fills the remaining
        // space.
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);

        DragDrop.SetAllowDrop(this, true);
        // Offers Copy only when the drag carries files, so other drops are refused.
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // Items without a local path are dropped by OfType<string>.
            var paths = e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
            if (paths is not { Count: > 0 }) return;
            // Two or more files fill both sides from the first two and ignore the rest; a single
            // file fills Old when it is empty and otherwise replaces New.
            if (paths.Count >= 2) { _old.Text = paths[0]; _new.Text = paths[1]; return; }
            if (string.IsNullOrEmpty(_old.Text)) _old.Text = paths[0];
            else _new.Text = paths[0];
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        void Bind(Key k, KeyModifiers m, Action a) =>
            KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(k, m), Command = new Relay(a) });

        // These key bindings exist only off macOS; on macOS the shortcuts come only from the menu
        // item gestures set in BuildMenus.
        if (!OperatingSystem.IsMacOS())
        {
            Bind(Key.O, Cmd, () => PickInto(_old, true));
            // Relay takes an Action, so the task returned by CompareAsync is not awaited here.
            Bind(Key.Enter, Cmd, () => CompareAsync(_old.Text, _new.Text));
            Bind(Key.K, Cmd | KeyModifiers.Shift, OpenCommandLine);
            Bind(Key.W, Cmd, CloseTab);
            Bind(Key.OemComma, Cmd, OpenSettings);
            Bind(Key.Q, KeyModifiers.Control, Quit);
        }
        // Texts also calls UpdateFolderMode and, on first use, BuildMenus, so the menus exist from
        // here on.
        Texts();
        UpdateFolderMode();
        Loc.Changed += Texts;
        Loc.SaveStateChanged += OnSettingsSaveStateChanged;
        // Unsubscribing from Loc's events keeps them from calling into a closed window.
        Closed += (_, _) =>
        {
            Loc.Changed -= Texts;
            Loc.SaveStateChanged -= OnSettingsSaveStateChanged;
            foreach (var tab in _tabs.Items.OfType<TabItem>().ToList())
                (tab.Content as IResultView)?.Release();
            // Failure to delete the temp folder is ignored so closing always completes.
            try { Directory.Delete(TempDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
        // Startup arguments are handled only after the window is shown, so a comparison started by
        // them can report into a visible window.
        Opened += async (_, _) => await StartAsync(args);
    }

    /// <summary>結果ファイルの置き場。</summary>
    internal string TempDir { get; } = Path.Combine(Path.GetTempPath(), $"uwvcmp-{Environment.ProcessId}");

    /// <summary>
    /// Places label, box, file button and folder button in columns 0 to 3 of the given row and
    /// records the row for relabelling.
    /// </summary>
    void AddPathRow(Grid g, int row, TextBox box, bool isOld)
    {
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
        var file = new Button { Margin = new(2) };
        var folder = new Button { Margin = new(2) };
        file.Click += async (_, _) => await PickInto(box, isOld);
        folder.Click += async (_, _) =>
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Loc.T(isOld ? "Old" : "New"), AllowMultiple = false,
            });
            // A cancelled picker or a folder without a local path leaves the box unchanged.
            if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } p) box.Text = p;
        };
        foreach (var (c, col) in new[] { ((Control)label, 0), (box, 1), (file, 2), (folder, 3) })
        {
            Grid.SetRow(c, row); Grid.SetColumn(c, col);
            g.Children.Add(c);
        }
        _pathRows.Add((label, file, folder, isOld));
    }

    async Task PickInto(TextBox box, bool isOld)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T(isOld ? "OpenOld" : "OpenNew"), AllowMultiple = false,
        });
        // Only a chosen file with a local path is written into the box.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } p) box.Text = p;
    }

    void Texts()
    {
        // Re-renders a save failure already on screen in the new language before anything else is
        // relabelled.
        if (_statusIsSaveFailure) ShowSettingsSaveState();
        Title = $"UwVCmp {Brand.Version} (build {Brand.Build})";
        foreach (var row in _pathRows)
        {
            row.label.Text = Loc.T(row.isOld ? "Old" : "New");
            row.pick.Content = Loc.T("PickFile");
            row.pickFolder.Content = Loc.T("PickFolder");
            ToolTip.SetTip(row.pick, Loc.T("TipPickFile"));
            ToolTip.SetTip(row.pickFolder, Loc.T("TipPickFolder"));
        }
        _old.PlaceholderText = Loc.T("OldPlaceholder");
        _new.PlaceholderText = Loc.T("NewPlaceholder");
        _key.PlaceholderText = Loc.T("KeyPlaceholder");
        _b.Content = Loc.T("IgnoreSpaceChange");
        _w.Content = Loc.T("IgnoreAllSpace");
        _i.Content = Loc.T("IgnoreCase");
        _unordered.Content = Loc.T("Unordered");
        _compare.Content = Loc.T("Compare");
        ToolTip.SetTip(_old, Loc.T("TipOld"));
        ToolTip.SetTip(_new, Loc.T("TipNew"));
        ToolTip.SetTip(_key, Loc.T("TipKey"));
        ToolTip.SetTip(_b, Loc.T("TipIgnoreSpaceChange"));
        ToolTip.SetTip(_w, Loc.T("TipIgnoreAllSpace"));
        ToolTip.SetTip(_i, Loc.T("TipIgnoreCase"));
        ToolTip.SetTip(_unordered, Loc.T("TipUnordered"));
        ToolTip.SetTip(_compare, Loc.T("TipCompare"));
        ToolTip.SetTip(_lang, Loc.T("TipLangBox"));
        _includeLabel.Text = Loc.T("Include"); _excludeLabel.Text = Loc.T("Exclude");
        _include.PlaceholderText = Loc.T("IncludePlaceholder");
        _exclude.PlaceholderText = Loc.T("ExcludePlaceholder");
        _entry.PlaceholderText = L.T("収録ファイル（.uwvz）", "File in .uwvz");
        UpdateFolderMode();
        var want = Loc.Ja ? 0 : 1;
        // Syncs the combo box with Loc.Ja; the comparison stops the SelectionChanged handler from
        // firing again needlessly.
        if (_lang.SelectedIndex != want) _lang.SelectedIndex = want;
        // Matches only headers shaped as OpenResult builds them, a two-child panel whose second
        // child is the close button.
        foreach (var tab in _tabs.Items.OfType<TabItem>())
            if (tab.Header is StackPanel hp && hp.Children is { Count: 2 } &&
                hp.Children[1] is Button cb) ToolTip.SetTip(cb, Loc.T("TipCloseTab"));

        BuildMenus();
    }

    /// <summary>
    /// Wraps the key in a function so the title can be looked up again on each language change.
    /// </summary>
    NativeMenuItem Item(string key, Action click, Key? shortcut = null, KeyModifiers mods = KeyModifiers.None)
        => Item(() => Brand.T(key), click, shortcut, mods);
    NativeMenuItem Item(Func<string> text, Action click, Key? shortcut = null, KeyModifiers mods = KeyModifiers.None)
    {
        var m = new NativeMenuItem(text()); m.Click += (_, _) => click();
        if (shortcut is { } k) m.Gesture = new KeyGesture(k, mods);
        // Registered so BuildMenus can later retitle this item.
        _menuTexts.Add((m, text));
        return m;
    }
    NativeMenuItem Sub(string key, params NativeMenuItemBase[] items)
    {
        var menu = new NativeMenu(); foreach (var i in items) menu.Items.Add(i);
        var m = new NativeMenuItem(Loc.T(key)) { Menu = menu };
        _menuTexts.Add((m, () => Loc.T(key)));
        return m;
    }

    /// <summary>メニューの項目は作り直さない。</summary>
    void BuildMenus()
    {
        // After the first build the menu objects are kept; only their titles are recomputed, and
        // the bar is then refreshed through MacAppMenu.
        if (_menuTexts.Count > 0)
        {
            foreach (var (item, text) in _menuTexts) item.Header = text();
            MacAppMenu.RefreshMenuBar(NativeMenu.GetMenu(this));
            return;
        }

        var mac = OperatingSystem.IsMacOS();
        var file = new List<NativeMenuItemBase>
        {
            Item("OpenOld", () => PickInto(_old, true), Key.O, Cmd),
            Item("OpenNew", () => PickInto(_new, false)),
            Item("CompareMenu", () => CompareAsync(_old.Text, _new.Text), Key.Enter, Cmd),
            Item("OpenResult", () => OpenResultFolderAsync()),
            new NativeMenuItemSeparator(),
            Item("CloseTab", CloseTab, Key.W, Cmd),
            Item("CloseAll", CloseAll),
            new NativeMenuItemSeparator(),
            Item("CmdMenu", OpenCommandLine, Key.K, Cmd | KeyModifiers.Shift),
            new NativeMenuItemSeparator(),
        };
        // On macOS, Settings, Quit and About are left out of these menus.
        if (!mac) file.Add(Item("AppSettings", OpenSettings, Key.OemComma, Cmd));
        file.Add(Item(() => LicensePanel.MenuText, OpenLicense));
        if (!mac)
        {
            file.Add(new NativeMenuItemSeparator());
            file.Add(Item("Quit", Quit, Key.Q, KeyModifiers.Control));
        }
        var help = new List<NativeMenuItemBase>
        {
            Item("HelpHowTo", () => Links.Open(Brand.HowToUrl)),
            Item("HelpNews", () => Links.Open(Brand.NewsUrl)),
            Item("HelpSupport", () => Links.Open(Brand.SupportUrl)),
            new NativeMenuItemSeparator(),
            Item(() => "GitHub: brilevel", () => Links.Open(Brand.ProfileUrl)),
            new NativeMenuItemSeparator(),
            Item("CliCommandMenu", () => CliCommandDialog.RunAsync(this)),
            Item(() => SettingsWindow.McpMenuText, OpenMcp),
        };
        if (!mac)
        {
            help.Add(new NativeMenuItemSeparator());
            help.Add(Item("AppAbout", () => AboutWindow.ShowAsync(this)));
        }

        // The finished menu has two top-level entries, File and Help, each made through Sub so
        // their titles are retitled too.
        var menu = new NativeMenu();
        menu.Items.Add(Sub("FileMenu", file.ToArray()));
        menu.Items.Add(Sub("HelpMenu", help.ToArray()));
        NativeMenu.SetMenu(this, menu);
    }

    /// <summary>
    /// The settings dialog task is started and not awaited; the tab argument picks the page, 0 by
    /// default, 1 from OpenLicense, 2 from OpenMcp.
    /// </summary>
    internal void OpenSettings() => OpenSettingsAsync();
    internal void Quit()
    {
        // With a classic desktop lifetime the whole application is asked to shut down with code 0;
        // otherwise only this window closes.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
            d.TryShutdown(0); else Close();
    }
    async Task OpenSettingsAsync(int tab = 0) => await new SettingsWindow(tab).ShowDialog(this);
    internal void OpenLicense() => OpenSettingsAsync(1);
    internal void OpenMcp() => OpenSettingsAsync(2);

    internal void OpenCommandLine()
    {
        // Wraps a word in double quotes when it contains a space or is empty, for example C:\My
        // Files\a.txt becomes "C:\My Files\a.txt".
        static string Q(string s) => s.Contains(' ') || s.Length == 0 ? "\"" + s + "\"" : s;
        var words = new List<string>();
        if (!string.IsNullOrWhiteSpace(_old.Text)) words.Add(Q(_old.Text.Trim()));
        if (!string.IsNullOrWhiteSpace(_new.Text)) words.Add(Q(_new.Text.Trim()));
        // Builds the same options a comparison from the Compare button would use, after the
        // trimmed paths.
        words.AddRange(Options().Select(Q));
        // The dialog is opened without awaiting it.
        new CommandLineWindow(this, string.Join(" ", words)).ShowDialog(this);
    }

    async Task OpenResultFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("OpenResultTitle"), AllowMultiple = false,
        });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } p) OpenResult(p);
    }

    // ⌘W で結果を閉じる（標準的な「タブを閉じる」操作）
    void CloseTab()
    {
        if (_tabs.SelectedItem is TabItem t) Remove(t);
    }
    void CloseAll()
    {
        foreach (var tab in _tabs.Items.OfType<TabItem>().ToList()) Remove(tab);
    }
    void Remove(TabItem t)
    {
        (t.Content as IResultView)?.Release();
        _tabs.Items.Remove(t);
    }

    /// <summary>エクスプローラ・Finder から渡されたファイル。</summary>
    public void OpenFromOs(IReadOnlyList<string> files)
    {
        // When startup files were recorded, StartCheck filters the incoming list against them
        // using the current time; an empty result does nothing.
        if (_startupFiles is { } started) files = started.Without(files, DateTime.UtcNow);
        if (files.Count == 0) return;
        (_old.Text, _new.Text, bool go) = StartCheck.Place(files, _old.Text, _new.Text);
        // StartCheck.Place decides whether the newly placed pair is compared at once; that
        // comparison is not awaited.
        if (go) _ = CompareAsync(_old.Text, _new.Text);
    }

    internal async Task StartAsync(string[] args)
    {
        // "--result <folder>" opens an existing result and stops there.
        if (args.Length >= 2 && args[0] == "--result") { OpenResult(args[1]); return; }   // 既存の結果を開く
        // With two or more arguments the first two are the paths and the rest go through unchanged
        // as options, e.g. a.csv b.csv -key id gives extra -key id; with exactly two, extra is
        // empty, so the on-screen options are not used.
        if (args.Length >= 2)
        {
            // Records the two startup paths with the time so a later OpenFromOs carrying the same
            // files can be filtered out.
            _startupFiles = new StartCheck.StartupFiles(args[..2], DateTime.UtcNow);
            _old.Text = args[0];
            _new.Text = args[1];
            await CompareAsync(args[0], args[1], args[2..]);
        }
    }

    /// <summary>
    /// The save-state event is posted onto the UI thread before the status line is touched.
    /// </summary>
    void OnSettingsSaveStateChanged() => Dispatcher.UIThread.Post(ShowSettingsSaveState);

    /// <summary>
    /// A save error takes priority over a corrupt-settings notice; with neither, an old
    /// save-failure message is cleared and any other status text is left alone.
    /// </summary>
    internal void ShowSettingsSaveState()
    {
        if (Loc.LastSaveError is not null)
        {
            Status(Loc.SaveFailedText, error: true);
            // Set after Status, which resets the flag.
            _statusIsSaveFailure = true;
            return;
        }
        var corruptMessage = Loc.TakeCorruptNotice();
        if (corruptMessage is not null)
        {
            Status(corruptMessage);
            _statusIsSaveFailure = false;
            return;
        }
        if (_statusIsSaveFailure)
            Status("");
    }

    void Status(string text, bool error = false)
    {
        _statusIsSaveFailure = false;
        _status.Text = text;
        // Clearing the brush returns the text to its normal colour.
        if (error) _status.Foreground = Brushes.IndianRed; else _status.ClearValue(TextBlock.ForegroundProperty);
    }

    /// <summary>
    /// Runs on every edit of either path box and after each relabel.
    /// </summary>
    void UpdateFolderMode()
    {
        var on = FolderMode;
        _include.IsEnabled = _exclude.IsEnabled = on;
        // Disabled filter labels are dimmed to 45 percent opacity.
        _includeLabel.Opacity = _excludeLabel.Opacity = on ? 1 : 0.45;
        ToolTip.SetTip(_include, Loc.T(on ? "TipInclude" : "TipFolderOnly"));
        ToolTip.SetTip(_exclude, Loc.T(on ? "TipExclude" : "TipFolderOnly"));
        // 表エントリ（.uwvz の名前・--file）。旧か新が .uwvz のとき。
        var tabled = IsUwvz(_old.Text) || IsUwvz(_new.Text);
        // The entry box is usable when either side ends in .uwvz, checked after trimming and
        // ignoring case.
        _entry.IsEnabled = tabled;
        ToolTip.SetTip(_entry, tabled
            ? L.T(".uwvz に複数のファイルが入っているとき、比べる 1 本の名前（旧・新の両方に使う。--file と同じ）",
                  "When a .uwvz holds several files: the one to compare (used for both sides; same as --file)")
            : L.T("旧か新が .uwvz のときだけ使えます", "Only when Old or New is a .uwvz"));
    }
    static bool IsUwvz(string p) => !string.IsNullOrWhiteSpace(p) && p.Trim().EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase);

    /// <summary>選択を uwvcmp の引数に戻す。
    /// フォルダ比べのときだけ、含める・除くが付く。</summary>
    List<string> Options()
    {
        // Order is fixed. For example, key " id " with -b and -i checked, in folder mode with
        // include *.txt, gives -key id -b -i -include *.txt.
        var a = new List<string>();
        if (!string.IsNullOrWhiteSpace(_key.Text)) { a.Add("-key"); a.Add(_key.Text.Trim()); }
        if (_b.IsChecked == true) a.Add("-b");
        if (_w.IsChecked == true) a.Add("-w");
        if (_i.IsChecked == true) a.Add("-i");
        if (_unordered.IsChecked == true) a.Add("-unordered");
        // Text left in a disabled entry box is never sent.
        if (_entry.IsEnabled && !string.IsNullOrWhiteSpace(_entry.Text)) { a.Add("--file"); a.Add(_entry.Text.Trim()); }
        if (FolderMode)
        {
            if (!string.IsNullOrWhiteSpace(_include.Text)) { a.Add("-include"); a.Add(_include.Text.Trim()); }
            if (!string.IsNullOrWhiteSpace(_exclude.Text)) { a.Add("-exclude"); a.Add(_exclude.Text.Trim()); }
        }
        return a;
    }

    // 比較。
    internal async Task CompareAsync(string oldPath, string newPath, string[]? extra = null)
    {
        // Both paths are required; blank input only shows an error.
        if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
        { Status(Loc.T("NeedBoth"), true); return; }

        string dir = ResultPackage.NewFolder(TempDir);
        // Argument layout: old, new, -result with the new result folder, -tmp with TempDir, and
        // then the options.
        var args = new List<string> { oldPath.Trim(), newPath.Trim(), "-result", dir, "-tmp", TempDir };
        // Null extra means the current on-screen options; an empty array means none.
        args.AddRange(extra ?? Options().ToArray());

        // The button stays disabled until finally runs, even if the run throws; the menu and
        // shortcut can still start a run.
        _compare.IsEnabled = false;
        _progress.IsVisible = true;
        _progress.IsIndeterminate = true;
        Status(Loc.T("Comparing"));

        try
        {
            // Progress reports are posted to the UI thread; the first one switches the bar from
            // indeterminate to a value within its 0 to 1 range.
            var r = await UvcRunner.RunAsync(args.ToArray(), p => Dispatcher.UIThread.Post(() =>
            { _progress.IsIndeterminate = false; _progress.Value = p; }));
            // Exit code 2 or a missing result.json counts as failure, and the message shows stderr
            // when it is non-empty, otherwise stdout; any other exit code with result.json is
            // opened.
            if (r.ExitCode == 2 || !File.Exists(Path.Combine(dir, "result.json")))
            { Status(Loc.F("CannotCompare", r.Error.Length > 0 ? r.Error : r.Output), true); return; }
            OpenResult(dir);
        }
        finally
        {
            _compare.IsEnabled = true;
            _progress.IsVisible = false;
        }
    }

    // 結果を開く。
    internal void OpenResult(string dir)
    {
        // Only IO, invalid-data and JSON errors are reported in the status line; other exceptions
        // propagate.
        ResultPackage pkg;
        try { pkg = ResultPackage.Load(dir); }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException)
        {
            Status(Loc.F("CannotLoadResult", e.Message), true);
            return;
        }

        // Mode "text" gets TextDiffView and "folder" gets FolderDiffView; every other mode,
        // including "unordered", gets TableDiffView. The folder view's pair comparisons forward
        // only the key column, not the checkbox options.
        var view = pkg.Mode switch
        {
            "text" => (Control)new TextDiffView(pkg, TempDir),
            "folder" => new FolderDiffView(pkg, (o, n) => CompareAsync(o, n,
                string.IsNullOrWhiteSpace(_key.Text)
                    ? Array.Empty<string>()
                    : new[] { "-key", _key.Text.Trim() })),
            _ => new TableDiffView(pkg, (s, err) => Status(s, err))
        };
        // Trailing separators are trimmed for folders so the title is the folder name; "/data/v1/"
        // gives "v1" instead of an empty string.
        string title = pkg.Mode == "folder" ? Path.GetFileName(pkg.Old.TrimEnd('/', '\\')) : Path.GetFileName(pkg.Old);

        var close = new Button { Content = "×", Padding = new Avalonia.Thickness(4, 0), Margin = new(6, 0, 0, 0), Background = Brushes.Transparent };
        ToolTip.SetTip(close, Loc.T("TipCloseTab"));
        var tab = new TabItem
        {
            Header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center }, close }
            },
            Content = view
        };
        ToolTip.SetTip(tab, pkg.Mode == "folder" ? pkg.Old + " ⇔ " + pkg.New : pkg.Old + "\n" + pkg.New);
        // Closing goes through Remove so the view is released before the tab goes away.
        close.Click += (_, _) => Remove(tab);
        _tabs.Items.Add(tab);
        _tabs.SelectedItem = tab;

        // 入力が空なら result 側を反映する
        if (string.IsNullOrEmpty(_old.Text))
        {
            // Runs only when Old was empty, for example when a result is opened by --result or
            // from the menu; keys are joined with commas.
            _old.Text = pkg.Old; _new.Text = pkg.New;
            if (pkg.Keys.Count > 0) _key.Text = string.Join(",", pkg.Keys);
            _b.IsChecked = pkg.IgnoreSpaceChange; _w.IsChecked = pkg.IgnoreAllSpace;
            _i.IsChecked = pkg.IgnoreCase; _unordered.IsChecked = pkg.Mode == "unordered";
        }
        // In Japanese the status shows up to the first four summary lines; in English it shows the
        // formatted message with the tab title.
        Status(Loc.Ja
            ? string.Join("\n", pkg.Summary.Take(4))
            : Loc.F("ResultOpened", title));
    }

    /// <summary>
    /// Command that can always run; CanExecuteChanged has empty accessors because that state never
    /// changes.
    /// </summary>
    sealed class Relay(Action a) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => a();
    }
}
