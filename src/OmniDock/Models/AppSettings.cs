/*
 * A plain property bag of every saved setting, which SettingsService turns into JSON and back. The
 * initializers act as defaults both for a new file and for any property that is missing from the
 * JSON.
 */
namespace OmniDock.Models;

/// <summary>
/// settings.json に保存するアプリ設定。
/// </summary>
public class AppSettings
{
    public bool ShowClock { get; set; } = true;
    public bool ShowSearch { get; set; } = true;
    public bool ShowSystemMonitor { get; set; } = true;
    public bool ShowClipboard { get; set; } = true;
    public bool ShowTempFile { get; set; } = true;
    public bool ShowGroups { get; set; } = true;
    public bool ShowFolders { get; set; } = true;
    public bool ShowRecentHistory { get; set; } = true;

    public int RecentHistoryMaxCount { get; set; } = 10;
    public int ClipboardMaxCount { get; set; } = 20;
    public string ClockFontWeight { get; set; } = "Bold";
    public string? ShortcutViewMode { get; set; } = "Icon";
    public string AccentColor { get; set; } = "#1E1E2E";

    // サイドバー背景の不透明度（%）
    public int SidebarOpacity { get; set; } = 100;

    public bool HideGroupScrollbar { get; set; }
    public bool HotStripInvisible { get; set; }
    public bool EdgeVerticalDeadZone { get; set; }
    public string PinBehavior { get; set; } = "AvoidOverlap";
    public int HoverOpenDelayMs { get; set; }
    public string DockSide { get; set; } = "Right";
    public int SidebarWidth { get; set; } = 300;
    public string MonitorTarget { get; set; } = "All";

    /// <summary>
    /// The lists start empty rather than null, but an explicit null in the JSON sets them to null.
    /// </summary>
    public List<string> GadgetOrder { get; set; } = [];
    public List<string> GroupOrder { get; set; } = [];
    public List<string> FolderOrder { get; set; } = [];
    public List<ShortcutGroupData> ShortcutGroups { get; set; } = [];
    public List<FolderData> Folders { get; set; } = [];
    /// <summary>
    /// Declared nullable, so readers must handle a null list here.
    /// </summary>
    public List<ShortcutItem>? RecentHistory { get; set; } = [];
    public List<ClipboardHistoryEntry> ClipboardEntries { get; set; } = [];

    // 旧形式（テキストのみ）のクリップボード履歴。読み込み時に ClipboardEntries へ移行する。
    public List<string> ClipboardHistory { get; set; } = [];
}
