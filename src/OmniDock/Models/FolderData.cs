/*
 * Saved state of one folder entry: its path, an optional item order and an expanded flag.
 */
namespace OmniDock.Models;

public class FolderData
{
    public string Id { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public List<string>? ItemOrder { get; set; }
    public bool IsExpanded { get; set; } = true;
}
