/*
 * Saved shortcut group: a name, an optional folder and memo file, an expanded flag and its
 * explicit shortcuts.
 */
namespace OmniDock.Models;

public class ShortcutGroupData
{
    public string Id { get; set; } = "";
    public string GroupName { get; set; } = "";
    public string? FolderPath { get; set; }
    public string? MemoFilePath { get; set; }
    public bool IsExpanded { get; set; } = true;

    // フォルダ由来のショートカットの並び順（パスの一覧）
    public List<string> FolderItemOrder { get; set; } = [];
    public List<ShortcutItem> Shortcuts { get; set; } = [];
}
