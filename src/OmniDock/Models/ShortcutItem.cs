/*
 * Saved launch entry: the target path plus an optional label and launch options such as elevation,
 * browser and launch folder.
 */
namespace OmniDock.Models;

public class ShortcutItem
{
    public string Path { get; set; } = "";
    public string? Label { get; set; }
    public bool RunAsAdmin { get; set; }
    public string? BrowserPath { get; set; }
    public string? LaunchFolder { get; set; }
    public string? CommandScript { get; set; }
    public bool ShowCommandWindow { get; set; }
}
