/*
 * Holds every screen text as a Japanese and English pair and picks one by the current language,
 * which comes from the saved settings or, when none is saved, from the operating system. Load must
 * run once at start: it reads settings.json into the shared settings object, sets Ja, and notes a
 * settings file that exists but could not be read. Set, Save and SaveSettings then write that same
 * object back, and the one write path records any failure in LastSaveError. Windows listening to
 * Changed and SaveStateChanged redraw their text or warnings, and they pull one-time messages from
 * TakeCorruptNotice and SaveFailedText.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using UwView.Core;

namespace UwDiff.App;

/// <summary>
/// 表示言語。
///
///  - 設定ファイルは Loc.SettingsFolder の settings.json で、手で書いても良い。
///    環境変数 UWDIFF_SETTINGS が立っていればそのフォルダを使う。
/// </summary>
public static class Loc
{
    /// <summary>
    /// Declared for all platforms but only called after OperatingSystem.IsWindows passes, so other
    /// systems never load kernel32.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern ushort GetUserDefaultUILanguage();

    /// <summary>設定ファイルを読み書きする大きさの上限（16 MB）。</summary>
    private const int MaxSettingsBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Each key maps to a (Ja, En) pair, and T picks one side of it. Texts holding {0}, {1} and so
    /// on must be shown through F with the matching number of arguments, or string.Format throws.
    /// </summary>
    private static readonly Dictionary<string, (string Ja, string En)> S = new()
    {
        // アプリ・メニュー
        ["AppAbout"] = ("UwDiff について", "About UwDiff"),
        ["AppSettings"] = ("設定…", "Settings…"),
        ["FileMenu"] = ("ファイル", "File"),
        ["OpenOld"] = ("旧を開く…", "Open Old…"),
        ["OpenNew"] = ("新を開く…", "Open New…"),
        ["CompareMenu"] = ("比べる", "Compare"),
        ["CmdMenu"] = ("コマンドライン…", "Command Line…"),
        ["OpenResult"] = ("結果を開く…", "Open Result…"),
        ["CloseTab"] = ("閉じる", "Close"),
        ["CloseAll"] = ("すべて閉じる", "Close All"),
        ["Quit"] = ("終了", "Quit"),
        ["HelpMenu"] = ("ヘルプ", "Help"),
        ["HelpHowTo"] = ("使い方", "How to Use"),
        ["HelpNews"] = ("最新情報", "What's New"),
        ["HelpSupport"] = ("お問い合わせ", "Contact"),
        ["CliCommandMenu"] = ("コマンドライン設定…", "Command Line Setup…"),
        // バー
        ["Old"] = ("旧", "Old"), ["New"] = ("新", "New"),
        ["OldPlaceholder"] = ("旧（ファイルかフォルダ。ここへ落としてもよい）", "Old (file or folder; you can drop it here)"),
        ["NewPlaceholder"] = ("新", "New"),
        ["PickFile"] = ("ファイル…", "File…"), ["PickFolder"] = ("フォルダ…", "Folder…"),
        ["KeyPlaceholder"] = ("キー列（表として比べるとき。例: 点名,種別）", "Key columns (to compare as tables, e.g. ID,Type)"),
        ["IgnoreSpaceChange"] = ("空白の量を無視", "Ignore whitespace amount"),
        ["IgnoreAllSpace"] = ("空白をすべて無視", "Ignore all whitespace"),
        ["IgnoreCase"] = ("大文字・小文字を無視", "Ignore case"),
        ["Unordered"] = ("順番を問わない", "Ignore order"),
        ["Include"] = ("含める", "Include"), ["Exclude"] = ("除く", "Exclude"),
        ["IncludePlaceholder"] = ("例: **/*.csv,**/*.log", "e.g. **/*.csv,**/*.log"),
        ["ExcludePlaceholder"] = ("例: .git,*.tmp", "e.g. .git,*.tmp"),
        ["TipInclude"] = (
            "比べるファイル（uvf のファイルの指定と同じ書き方。-include）\n"
          + "・区切りはカンマ（無ければ空白）\n"
          + "・* ? はフォルダをまたがない、** は何段でも、{a,b} は a か b\n"
          + "・*.csv は直下だけ、**/*.csv は下の階層も\n"
          + "・空ならすべて",
            "Files to compare (same syntax as uvf file specifications; -include)\n"
          + "- separate with commas (or spaces if there is no comma)\n"
          + "- * and ? do not cross folders, ** spans any depth, {a,b} means a or b\n"
          + "- *.csv = top folder only, **/*.csv = all subfolders too\n"
          + "- empty = all files"),
        ["TipExclude"] = (
            "除くファイル・フォルダ（uvf の除外と同じ .gitignore の書き方。-exclude）\n"
          + "・区切りはカンマ（無ければ空白）\n"
          + "・/ が無ければどの深さの名前にも当たる（.git・*.tmp）\n"
          + "・末尾の / はフォルダだけ、先頭の / は直下から、! で取り消し\n"
          + "・フォルダに当たれば、その下をすべて除く",
            "Files / folders to skip (same .gitignore syntax as uvf exclusions; -exclude)\n"
          + "- separate with commas (or spaces if there is no comma)\n"
          + "- a pattern without / matches a name at any depth (.git, *.tmp)\n"
          + "- trailing / = folders only, leading / = top folder, ! negates\n"
          + "- a matching folder is skipped entirely"),
        ["TipFolderOnly"] = ("旧と新にフォルダを指定したときだけ使える", "Available only when both old and new are folders"),
        ["Compare"] = ("比べる", "Compare"),
        ["TipOld"] = ("比べる元（旧）のファイルかフォルダ。窓へ 2 つ落とすと旧・新に入る", "The old file or folder. Drop two files on the window to fill both"),
        ["TipNew"] = ("比べる先（新）のファイルかフォルダ", "The new file or folder"),
        ["TipPickFile"] = ("ファイルを選ぶ（テキスト・CSV・TSV・圧縮・Word・Excel・PDF）", "Choose a file (text, CSV, TSV, compressed, Word, Excel, PDF)"),
        ["TipPickFolder"] = ("フォルダを選ぶ（フォルダどうしを比べる）", "Choose a folder (compare two folders)"),
        ["TipKey"] = ("入れると表（CSV・TSV・Excel）としてキー列で照合する。行の順番が違ってもよい。複数はカンマで。空ならテキストとして比べる", "Compare as tables (CSV, TSV, Excel) by these key columns; row order may differ. Separate several with commas. Leave empty to compare as text"),
        ["TipIgnoreSpaceChange"] = ("テキスト: 続いた空白を 1 つとみなし、行頭・行末の空白を無視する（-b）", "Text: treat runs of spaces as one and ignore leading/trailing spaces (-b)"),
        ["TipIgnoreAllSpace"] = ("テキスト: 空白・タブをすべて無視する（-w）", "Text: ignore all spaces and tabs (-w)"),
        ["TipIgnoreCase"] = ("テキスト: 英字の大文字・小文字を区別しない（-i）", "Text: ignore ASCII case (-i)"),
        ["TipUnordered"] = ("行の順番を見ずに、増えた行・減った行だけを比べる（同じ行の数まで。-unordered）", "Compare which lines were added or removed, regardless of order (-unordered)"),
        ["TipCompare"] = ("旧と新を比べて、結果を新しいタブで開く", "Compare old and new and open the result in a new tab"),
        ["TipCloseTab"] = ("このタブを閉じる", "Close this tab"),
        // テキストのタブ
        ["PrevChange"] = ("◀ 前の変更", "◀ Previous"), ["NextChange"] = ("次の変更 ▶", "Next ▶"),
        ["ChangesOnly"] = ("変更の所だけ", "Changes only"),
        ["TipPrevChange"] = ("前の変更の所へ（Shift+F7）", "Go to the previous change (Shift+F7)"),
        ["TipNextChange"] = ("次の変更の所へ（F7）", "Go to the next change (F7)"),
        ["TipChangesOnly"] = ("同じ行が続く所を、前後 3 行だけ残して畳む", "Fold unchanged runs, keeping 3 lines of context"),
        ["Indexing"] = ("行の位置を調べています…", "Indexing lines…"),
        ["CannotRead"] = ("読めません: {0}", "Cannot read: {0}"),
        ["TextSame"] = ("同じ（{0:N0} 行）", "Same ({0:N0} lines)"),
        ["TextSummary"] = ("変更 {0:N0} か所・削除 {1:N0} 行・追加 {2:N0} 行（旧 {3:N0} 行／新 {4:N0} 行）", "{0:N0} change(s), {1:N0} deleted, {2:N0} added (old {3:N0} lines / new {4:N0} lines)"),
        ["FoldRow"] = ("…… 同じ行 {0:N0} 行 ……", "…… {0:N0} unchanged lines ……"),
        ["LongLine"] = (" …（長い行の残りは省略）", " … (rest of the long line omitted)"),
        // 表のタブ
        ["Kind"] = ("区分", "Kind"), ["All"] = ("すべて", "All"),
        ["Added"] = ("追加", "Added"), ["Deleted"] = ("削除", "Deleted"), ["Changed"] = ("変更", "Changed"),
        ["SearchPlaceholder"] = ("キー・値で探す（Enter）", "Search keys / values (Enter)"),
        ["TakeAll"] = ("すべて採る", "Take All"), ["TakeNone"] = ("すべて外す", "Take None"),
        ["Apply"] = ("採った変更を反映…", "Apply Taken Changes…"),
        ["Take"] = ("採る", "Take"),
        ["TipKind"] = ("区分で絞り込む", "Filter by kind"),
        ["TipSearch"] = ("キーや値に、この文字を含む行だけを出す（Enter で探す）", "Show only rows whose keys or values contain this text (press Enter)"),
        ["TipTakeAll"] = ("表示している行をすべて採る", "Take all rows shown"),
        ["TipTakeNone"] = ("表示している行をすべて外す", "Untake all rows shown"),
        ["TipApply"] = ("採った変更だけを旧に当てた新しいファイルを書き出す（元のファイルは変えない。旧の文字コード・区切り・改行を保つ）", "Write a new file = old file with only the taken changes applied (originals are not modified; encoding, delimiter and line endings are kept)"),
        ["TipApplyDisabled"] = ("Excel のシート・順番を問わない比較は、差分の一覧まで（反映はできない）", "Excel sheets and order-independent results can be listed but not applied"),
        ["TipTakeRow"] = ("この変更を採る（反映する）", "Take (apply) this change"),
        ["Reading"] = ("読んでいます…", "Reading…"),
        ["TableSummary"] = ("追加 {0:N0}・削除 {1:N0}・変更 {2:N0} セル／表示 {3:N0}・採る {4:N0}", "{0:N0} added, {1:N0} deleted, {2:N0} changed cells / {3:N0} shown, {4:N0} taken"),
        ["SaveApplied"] = ("反映したファイルの保存先", "Save the applied file as"),
        ["AppliedSuffix"] = ("_反映", "_applied"),
        ["Applied"] = ("反映しました: {0}", "Applied: {0}"),
        ["AppliedPartly"] = ("反映しました（反映しなかったものがあります）: {0}\n{1}", "Applied (some changes were not applied): {0}\n{1}"),
        ["ApplyFailed"] = ("反映できません: {0}", "Could not apply: {0}"),
        // フォルダのタブ
        ["DiffsOnly"] = ("違いだけ", "Differences"), ["Different"] = ("違う", "Different"),
        ["OnlyOld"] = ("旧だけ", "Only old"), ["OnlyNew"] = ("新だけ", "Only new"), ["Same"] = ("同じ", "Same"),
        ["SettingsSaveFailed"] = (
            "設定を保存できませんでした（{0}：{1}）。変えた設定はこの起動の間だけ効きます。設定ファイルとフォルダを読み書きできるかを確かめてください。",
            "Could not save the settings ({0}): {1}. Your changes apply only until you quit. Check that the settings file and its folder can be read and written."),
        ["SettingsCorruptKept"] = (
            "設定ファイルが壊れていて読めなかったので、既定の設定で始めました（{0}）。元のファイルは {1} に残しました。",
            "The settings file could not be read because it was damaged, so default settings were used ({0}). The original file was kept as {1}."),
        ["Path"] = ("パス", "Path"),
        ["OldSize"] = ("旧の大きさ", "Old size"), ["NewSize"] = ("新の大きさ", "New size"),
        ["OldTime"] = ("旧の更新日時", "Old modified"), ["NewTime"] = ("新の更新日時", "New modified"),
        ["FolderHint"] = ("（「違う」の行をダブルクリックで差分を開く）", "(double-click a \"Different\" row to open its diff)"),
        ["FolderSummaryNotComparable"] = ("{0}・比べられない {1:N0}", "{0}, {1:N0} not comparable"),
        ["FolderSummary"] = ("旧だけ {0:N0}・新だけ {1:N0}・違う {2:N0}・同じ {3:N0}", "{0:N0} only old, {1:N0} only new, {2:N0} different, {3:N0} same"),
        ["TipFolderKind"] = ("区分で絞り込む（既定は違いだけ）", "Filter by kind (default: differences only)"),
        ["NeedBoth"] = ("旧と新を選んでください", "Choose both old and new"),
        ["Comparing"] = ("比べています…", "Comparing…"),
        ["CannotCompare"] = ("比べられません: {0}", "Cannot compare: {0}"),
        ["CannotLoadResult"] = ("結果を読めません: {0}", "Cannot read the result: {0}"),
        ["ResultOpened"] = ("{0} を開きました", "Opened {0}"),
        ["OpenResultTitle"] = ("結果の置き場所（uvd -result・-open が書いたフォルダ）", "Result folder (written by uvd -result / -open)"),
        ["Ok"] = ("OK", "OK"), ["Cancel"] = ("やめる", "Cancel"),
        ["Close"] = ("閉じる", "Close"),
        // 設定
        ["SettingsTitle"] = ("設定", "Settings"),
        ["Language"] = ("言語", "Language"),
        ["LangJa"] = ("日本語", "日本語 (Japanese)"), ["LangEn"] = ("English", "English"),
        ["TipLanguage"] = ("画面の言語を切り替える（CLI の出力は日本語のまま）", "Switch the display language (CLI output stays Japanese)"),
        ["AboutText"] = ("どんな形式・文字コード・OS でも、多数・巨大ファイルを高速に比べる無料の道具。", "A free tool that compares many and huge files fast — any format, any encoding, any OS."),
        ["License"] = ("ライセンス", "License"),
        ["AboutNews"] = ("最新情報（ダウンロード）", "What's new (downloads)"),
        ["AboutHowTo"] = ("使い方（操作マニュアル）", "How to use (user manual)"),
        ["TipLangBox"] = ("画面の言語（日本語・English）。設定… でも切り替えられる", "Display language (Japanese / English). Also in Settings…"),
        ["SupportTitle"] = ("UwDiff をお使いいただき、ありがとうございます", "Thanks for using UwDiff"),
        ["SupportBody1"] = ("UwDiff は、個人での利用と社内業務での利用なら今後も無料です。", "UwDiff stays free for personal use and internal business use."),
        ["SupportBody2"] = ("支援は、3 つの OS（Windows・macOS・Linux）での試験、試験に使う大きなデータ、配布の費用に使います。", "Support pays for testing on three OSes (Windows, macOS, Linux), the large test data, and distribution."),
        ["SupportBody3"] = ("お金でなくても、うまく比べられなかったファイルの報告や、手元の大きなファイルで測った結果が助かります →", "Not money? Reports of files it did not compare well, and measurements from your own large files, help too →"),
        ["SupportReport"] = ("報告する", "Report"),
        ["SupportSeasonTitle"] = ("今年もお使いいただき、ありがとうございました", "Thank you for using UwDiff this year"),
        ["SupportSeasonBody1"] = ("UwDiff は、個人での利用と社内業務での利用なら来年も無料です。今年直したことを uvp のブログにまとめています。", "UwDiff stays free for personal and internal business use next year too. We've summarized this year's changes on the uvp blog."),
        ["SupportDonate"] = ("支援する（GitHub Sponsors）", "Support (GitHub Sponsors)"),
        ["SupportLater"] = ("後で", "Later"),
        ["SupportNever"] = ("もう表示しない", "Don't show again"),
        ["TipSupportLater"] = ("90 日後にもう一度だけ表示します", "We'll show this once more in 90 days."),
        ["SupportSetting"] = ("支援の案内を表示しない", "Don't show support messages"),
        ["SupportSettingNote"] = ("1 か月ほどお使いいただいた後と年末に、画面の上に支援の案内を表示します（間は 90 日以上あけます）。使った日数はこのパソコンの中だけで数え、外部には送りません。", "After about a month of use, and at the end of the year, UwDiff shows a support message at the top of the window (at least 90 days apart). Days of use are counted only on this computer and are never sent anywhere."),
        ["CmdTitle"] = ("コマンドライン（uvd）", "Command Line (uvd)"),
        ["CmdHelp"] = ("uvd に渡す引数を入れて「実行」。比べた結果は新しいタブで開く（uvd -open と同じ）。例: 旧.csv 新.csv -key 点名／apply 旧.csv 新.csv 差分.csv -o 結果.csv", "Enter the arguments for uvd and click Run. Comparison results open in a new tab (same as uvd -open). e.g. old.csv new.csv -key ID / apply old.csv new.csv diff.csv -o out.csv"),
        ["Run"] = ("実行", "Run"), ["TipRun"] = ("uvd を実行する（Enter）", "Run uvd (Enter)"),
        ["TipCmdArgs"] = ("uvd の引数（先頭の uvd は無くてもよい）。空白を含むパスは \" で囲む", "Arguments for uvd (the leading \"uvd\" is optional). Quote paths with spaces"),
        ["CmdHelpButton"] = ("オプション一覧", "Options"),
        ["TipCmdHelpButton"] = ("uvd -h の出力を見る", "Show the output of uvd -h"),
        ["CliMissing"] = (
            "この版には uvd が入っていません。配布版（dmg / zip / tar.gz）のアプリで実行してください。",
            "This build does not include uvd. Run this from the released app (dmg / zip / tar.gz)."),
        ["CliNotInPlace"] = (
            "ディスクイメージ（dmg）から直接起動しています。\nアプリを「アプリケーション」フォルダへ移し、そこから起動してからもう一度実行してください。",
            "The app is running directly from the disk image (dmg).\nMove it to the Applications folder, launch it from there, and try again."),
        ["CliInstalled"] = (
            "uvd はコマンドラインで使えます。\n\n{0}\n\nアプリを入れ替えたあとなどは「登録し直す」を選んでください。\n使うのをやめるときは「解除する」を選んでください。",
            "uvd is available on the command line.\n\n{0}\n\nAfter replacing the app, choose \"Re-install\". To stop using it, choose \"Remove\"."),
        ["CliReinstall"] = ("登録し直す", "Re-install"), ["CliRemove"] = ("解除する", "Remove"),
        ["CliOther"] = (
            "uvd は既に別の場所で登録されています:\n  {0}\n\nこのアプリの uvd に置き換えますか？\n\n{1}",
            "uvd is already registered from another place:\n  {0}\n\nReplace it with this app's uvd?\n\n{1}"),
        ["CliReplace"] = ("置き換える", "Replace"),
        ["CliAsk"] = (
            "コンソールで uvd と打つだけで使えるようにします。\n\n{0}",
            "Make uvd available by name in a terminal.\n\n{0}"),
        ["CliDoInstall"] = ("使えるようにする", "Install"),
        ["CliPlanWin"] = (
            "ユーザーの環境変数 PATH に次のフォルダを追加します（管理者権限は要りません）:\n  {0}",
            "This adds the following folder to your user PATH (no administrator rights needed):\n  {0}"),
        ["CliPlanLink"] = (
            "次のリンクを作ります:\n  {0} → {1}\n\n管理者のパスワードを聞かれることがあります。",
            "This creates the link:\n  {0} → {1}\n\nYou may be asked for an administrator password."),
        ["CliFailed"] = ("できませんでした。\n{0}", "Failed.\n{0}"),
        ["CliRemoved"] = ("uvd の登録を解除しました。", "Removed uvd."),
        ["CliDone"] = (
            "uvd を使えるようにしました（{0}）。\n新しく開いたターミナルから使えます。\n\n"
          + "  uvd -open\n  uvd 旧 新 -open\n  uvd 旧.csv 新.csv -key 点名 -o 差分.csv",
            "uvd is installed ({0}).\nOpen a new terminal window to use it.\n\n"
          + "  uvd -open\n  uvd old new -open\n  uvd old.csv new.csv -key ID -o diff.csv"),
    };

    /// <summary>
    /// The single shared settings object: Load replaces it, and Set, Support and SaveSettings read
    /// or change it. Until Load runs it holds the defaults.
    /// </summary>
    private static Settings _settings = new();

    /// <summary>
    /// A missing key is returned unchanged, so a typo shows the key itself on screen instead of
    /// throwing; for example, T("Nope") gives "Nope".
    /// </summary>
    public static string T(string key) => S.TryGetValue(key, out var v) ? (Ja ? v.Ja : v.En) : key;
    /// <summary>
    /// Formats with the invariant culture, so number patterns do not follow the OS region; with
    /// "TextSame" and 1234567 the English result is "Same (1,234,567 lines)".
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, T(key), args);

    /// <summary>一覧に出す文字（区分）を切り替える。キー（形）は CLI と共通。</summary>
    public static string Kind(string kind) => Ja ? kind : kind switch
    {
        "追加" => "Added", "削除" => "Deleted", "変更" => "Changed",
        "旧だけ" => "Only old", "新だけ" => "Only new", "違う" => "Different",
        "同じ" => "Same", "比べられない" => "Not comparable",
        _ => kind,
    };

    /// <summary>言語が変わったことを知らせる。</summary>
    public static event Action? Changed;
    /// <summary>
    /// Switches the language, writes it to the settings file, and then tells listeners, in that
    /// order.
    /// </summary>
    public static void Set(bool ja)
    {
        // Choosing the current language again does nothing, so no file write and no Changed event
        // happen.
        if (Ja == ja) return;
        // Ja must change before Save, because Save reads Ja to decide which language to store.
        Ja = ja;
        // A failed save does not undo the switch. It only sets LastSaveError, so the new language
        // still applies for this run.
        Save();
        // Listeners are called after the save, so a handler that reads LastSaveError or
        // SaveFailedText sees this attempt's result.
        Changed?.Invoke();
    }

    /// <summary>表示言語。英語圏・日本語圏以外の OS では英語にする。</summary>
    public static bool Ja { get; private set; } = true;

    /// <summary>支援の案内の進み具合。</summary>
    public static SupportPromptState Support => (_settings.SupportBanner ??= new());

    /// <summary>設定ファイルのあるフォルダ（Windows %APPDATA% / macOS ~/Library/Application Support /
    /// Linux ~/.config）。環境変数 UWDIFF_SETTINGS が立っているときはそのフォルダを使う。</summary>
    public static string SettingsFolder
    {
        // Worked out on every read instead of once, so a change to the variable while the app is
        // running takes effect on the next load or save.
        get
        {
            // An empty variable counts as unset, so UWDIFF_SETTINGS= falls back to the per-user
            // application data folder.
            string over = Environment.GetEnvironmentVariable("UWDIFF_SETTINGS") ?? "";
            return over.Length > 0
                ? over
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "UwDiff");
        }
    }

    /// <summary>読んだ設定ファイルのパス（面に出す文字に使う）。</summary>
    private static string SettingsFile => Path.Combine(SettingsFolder, "settings.json");

    /// <summary>起動時に設定ファイルを読む。ファイルは 16 MB までしか読まない。</summary>
    public static void Load()
    {
        // SmallFile は共通部品なので、日本語かどうかの判定はここから手渡す
        SmallFile.Japanese = () => Ja;
        // Starts from defaults each time, so a failed read never keeps values from an earlier
        // Load.
        _settings = new Settings();
        // Cleared here so a notice from an earlier load is not shown again; only a later save can
        // set it.
        PendingCorruptNotice = null;
        // Stays false when the file is missing, too large, unreadable, or holds the JSON literal
        // null, which deserializes to null without throwing.
        bool loaded = false;
        try
        {
            // Reading only goes ahead when the size check passes, so a settings file over 16 MB is
            // never parsed.
            if (SmallFile.CanRead(SettingsFile, MaxSettingsBytes))
                if (JsonSerializer.Deserialize<Settings>(SmallFile.ReadText(SettingsFile, MaxSettingsBytes)) is { } s)
                {
                    // The parsed object replaces the defaults completely. Properties missing from
                    // the JSON keep the values set by the Settings initializers.
                    _settings = s;
                    // Only a file that parsed to an object counts as loaded. Other exception types
                    // are not caught here and escape from Load.
                    loaded = true;
                }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            // 読めなければ既定の設定で始める
        }
        // A file that loaded has any earlier unreadable mark removed. A file that still passes
        // CanRead but did not load (bad JSON, or JSON null) is marked as unloadable.
        if (loaded) SmallFile.ClearUnloadable(SettingsFile);
        else if (SmallFile.CanRead(SettingsFile, MaxSettingsBytes)) SmallFile.MarkUnloadable(SettingsFile);
        // JSON can set SupportBanner to null explicitly, and Support and the rest of the code rely
        // on it being present.
        _settings.SupportBanner ??= new();
        // Null means no language has been chosen yet, because Save is the only place that writes
        // Language.
        string? lang = _settings.Language;
        // "ja" gives Japanese, and any other stored value such as "en" gives English. Only an
        // absent value asks the OS.
        Ja = lang != null ? lang == "ja" : OsIsJapanese();
    }

    /// <summary>文字を切り替えたときに保存する（値の保存は SaveSettings の 1 本だけ）。</summary>
    private static void Save()
    {
        // Stores the language as "ja" or "en", the two forms Load tells apart.
        _settings.Language = Ja ? "ja" : "en";
        SaveSettings();
    }

    /// <summary>設定を保存できなかったときの理由。</summary>
    public static string? LastSaveError { get; private set; }

    /// <summary>保存の成否や、壊れた設定ファイルを逃がしたことが変わったときに知らせる。</summary>
    public static event Action? SaveStateChanged;

    /// <summary>壊れた設定ファイルを逃がした先。TakeCorruptNotice で取り出す。</summary>
    public static string? PendingCorruptNotice { get; private set; }

    /// <summary>壊れた設定ファイルを逃がしたことを、呼んだ時につど新しく作る。</summary>
    public static string? TakeCorruptNotice()
    {
        // A one-time notice: it is cleared before the text is returned, so a second call gets null
        // until another file is set aside.
        string? note = PendingCorruptNotice;
        if (note == null) return null;
        PendingCorruptNotice = null;
        // The message is built from the current language at the time of the call, with the
        // settings path first and the place the file was moved to second.
        return F("SettingsCorruptKept", SettingsFile, note);
    }

    /// <summary>保存に失敗したことを、呼んだ時につど新しく作る。</summary>
    public static string SaveFailedText => F("SettingsSaveFailed", SettingsFile, LastSaveError ?? "");

    /// <summary>
    /// The only method that writes settings.json; Save and any other caller of this public method
    /// go through it.
    /// </summary>
    public static void SaveSettings()
    {
        try
        {
            // Does nothing when the folder already exists, and it makes sure the write has a
            // folder on first run or after UWDIFF_SETTINGS points at a new path.
            Directory.CreateDirectory(SettingsFolder);
            // A non-null result is taken as the place an existing unreadable file was moved to. It
            // is stored for TakeCorruptNotice, and the warning is sent right away.
            if (SmallFile.WriteJson(SettingsFile, JsonSerializer.Serialize(_settings), MaxSettingsBytes, false) is { } moved)
            {
                PendingCorruptNotice = moved;
                SaveStateChanged?.Invoke();
            }
            // On success the event fires only when an earlier error is being cleared, so ordinary
            // saves do not raise SaveStateChanged.
            if (LastSaveError == null) return;
            LastSaveError = null;                // 直ったら消す（誤った警告を残さない）
            SaveStateChanged?.Invoke();          // 開いている窓に見えている警告の文も消す
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 読み取り専用のフォルダ・並列のプロセスからの奪い合いなど。
            // 落とさず、理由を残して知らせる
            LastSaveError = SmallFile.Reason(ex);
            // The settings in memory are kept, so the app goes on with them. The next successful
            // save clears the error.
            SaveStateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Returns true when the system language looks Japanese. Each platform has its own source, and
    /// a failure of the lookup falls back to Japanese.
    /// </summary>
    private static bool OsIsJapanese()
    {
        // UI 言語を優先し、読めなければロケールの名。Windows は GetUserDefaultUILanguage、
        // macOS は defaults（AppleLanguages）。
        try
        {
            // Only the low ten bits of the language id are compared, so every regional variant of
            // the same language gives the same answer.
            if (OperatingSystem.IsWindows()) return (GetUserDefaultUILanguage() & 0x3FF) == 0x11;
            if (OperatingSystem.IsMacOS())
            {
                // Reads the global list of preferred languages and captures its output from the
                // process.
                var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/defaults", "read -g AppleLanguages")
                {
                    RedirectStandardOutput = true, UseShellExecute = false,
                };
                // Process.Start returns null only when no new process is started, which cannot
                // happen with UseShellExecute false, hence the null-forgiving operator.
                using var p = System.Diagnostics.Process.Start(psi)!;
                // Reading all output before waiting keeps the child from blocking on a full pipe.
                // The 2000 ms wait then only bounds the exit after the output has closed.
                string v = p.StandardOutput.ReadToEnd();
                p.WaitForExit(2000);
                // The output lists languages most preferred first, quoted or bare; for ( "ja-JP",
                // "en-US" ) or ( ja, "en-US" ) the first entry starts with "ja", so the result is
                // true.
                return v.TrimStart(' ', '\t', '\r', '\n', '(', '"').StartsWith("ja");
            }
            // Follows POSIX precedence, LC_ALL over LC_MESSAGES over LANG, and skips empty values;
            // with only LANG=ja_JP.UTF-8 set, loc becomes "ja_JP.UTF-8".
            string loc = Environment.GetEnvironmentVariable("LC_ALL") is { Length: > 0 } all
                ? all
                : Environment.GetEnvironmentVariable("LC_MESSAGES") is { Length: > 0 } msg
                    ? msg
                    : Environment.GetEnvironmentVariable("LANG") ?? "";
            // When none of the three variables is set, loc is empty and the answer is English.
            return loc.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException
            or InvalidOperationException or EntryPointNotFoundException or DllNotFoundException)
        {
            // If the OS lookup throws one of these exceptions, the app starts in Japanese, the
            // same language Ja holds before Load.
            return true;
        }
    }

    /// <summary>
    /// The shape of settings.json. Property names are serialized as written, so renaming one makes
    /// existing files lose that value on the next load.
    /// </summary>
    private sealed class Settings
    {
        /// <summary>
        /// Null means the user never picked a language, and Load then asks the OS.
        /// </summary>
        public string? Language { get; set; }
        /// <summary>
        /// Filled by default when the key is missing; Load fills it again if the JSON sets it to
        /// null.
        /// </summary>
        public SupportPromptState? SupportBanner { get; set; } = new();
    }
}
