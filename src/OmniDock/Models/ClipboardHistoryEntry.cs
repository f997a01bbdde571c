/*
 * One saved clipboard history item; Type selects which of the text, image or file-path fields
 * applies.
 */
namespace OmniDock.Models;

public class ClipboardHistoryEntry
{
    // "Text" / "Image" / "Files"
    public string Type { get; set; } = "Text";
    public string? Text { get; set; }
    public string? ImageFileName { get; set; }
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public string? ImageHash { get; set; }
    public List<string>? FilePaths { get; set; }
    public bool IsPinned { get; set; }
}
