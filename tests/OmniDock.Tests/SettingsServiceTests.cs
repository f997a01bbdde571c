/*
 * Round-trips an AppSettings through SettingsService Save and Load on a file in a fresh temp
 * folder, and checks that a missing or half-written file loads as defaults. Each test gets its own
 * temp directory, which Dispose deletes again. Saving and loading use two separate SettingsService
 * objects, so the loaded value comes from a second instance reading the file rather than from the
 * one that saved it.
 */
using System.Text.Json;
using OmniDock.Models;
using OmniDock.Services;
using Xunit;

namespace OmniDock.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own directory, named
    /// with a random suffix after the prefix.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("OmniDockTests-").FullName;

    // Save が保存先フォルダを作ることも確かめるため、まだ無いフォルダの下を使う
    private string SettingsPath => Path.Combine(_directory, "OmniDock", "settings.json");

    /// <summary>
    /// The recursive delete also removes the OmniDock subfolder and the settings file that the
    /// tests create inside it.
    /// </summary>
    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void SavedSettingsLoadBackUnchanged()
    {
        // The settings fill nested groups, folders, history and all three clipboard entry types,
        // so the comparison below reaches nested lists as well as top-level values.
        var settings = new AppSettings
        {
            ShowClock = false,
            ShowRecentHistory = false,
            RecentHistoryMaxCount = 25,
            ClipboardMaxCount = 40,
            ClockFontWeight = "Light",
            ShortcutViewMode = "Detail",
            AccentColor = "#2E3440",
            SidebarOpacity = 80,
            HideGroupScrollbar = true,
            PinBehavior = "AlwaysOnTop",
            HoverOpenDelayMs = 300,
            DockSide = "Left",
            SidebarWidth = 420,
            MonitorTarget = "SecondaryOnly",
            GadgetOrder = ["SystemMonitor", "Clock", "Search"],
            GroupOrder = ["g1", "clipboard", "tempfile"],
            FolderOrder = ["f1"],
            ShortcutGroups =
            [
                new ShortcutGroupData
                {
                    Id = "g1",
                    GroupName = "仕事",
                    FolderPath = @"C:\Work",
                    MemoFilePath = @"C:\Work\memo.md",
                    IsExpanded = false,
                    FolderItemOrder = [@"C:\Work\b.txt", @"C:\Work\a.txt"],
                    Shortcuts =
                    [
                        new ShortcutItem { Path = @"C:\Tools\app.exe", Label = "アプリ", RunAsAdmin = true, LaunchFolder = @"D:\Data" },
                        new ShortcutItem { Path = "https://example.com", BrowserPath = @"C:\Browser\browser.exe" },
                        new ShortcutItem { Path = "cmd:0123", Label = "掃除", CommandScript = "Get-ChildItem\nRemove-Item x", ShowCommandWindow = true },
                    ],
                },
            ],
            Folders = [new FolderData { Id = "f1", FolderPath = @"C:\Docs", ItemOrder = [@"C:\Docs\z.pdf"], IsExpanded = false }],
            RecentHistory = [new ShortcutItem { Path = @"C:\Docs\z.pdf", Label = "資料" }],
            ClipboardEntries =
            [
                new ClipboardHistoryEntry { Type = "Text", Text = "こんにちは", IsPinned = true },
                new ClipboardHistoryEntry { Type = "Image", ImageFileName = "abc.png", ImageWidth = 640, ImageHeight = 480, ImageHash = "FF00" },
                new ClipboardHistoryEntry { Type = "Files", FilePaths = [@"C:\a.txt", @"C:\b.txt"] },
            ],
        };

        // Save runs before the OmniDock folder exists, so this also exercises the folder creation
        // that SettingsPath relies on.
        new SettingsService(SettingsPath).Save(settings);
        var loaded = new SettingsService(SettingsPath).Load();

        Assert.True(File.Exists(SettingsPath));
        // Comparing the JSON serializations of both objects checks every serialized property at
        // once, so the model classes need no equality members of their own.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
        // The script holds a newline, so this checks that it comes back as a real line break after
        // being escaped in the file and read back.
        Assert.Equal("Get-ChildItem\nRemove-Item x", loaded.ShortcutGroups[0].Shortcuts[2].CommandScript);
        // OfType<string> drops null names, so the test expects the text and files entries to come
        // back with no image file name and only the image entry to keep abc.png.
        Assert.Equal(["abc.png"], loaded.ClipboardEntries.Select(e => e.ImageFileName).OfType<string>());
    }

    [Fact]
    public void MissingOrCorruptFileLoadsDefaults()
    {
        var defaults = JsonSerializer.Serialize(new AppSettings());

        // No file exists yet at this point, because the settings folder is first created on the
        // next line.
        Assert.Equal(defaults, JsonSerializer.Serialize(new SettingsService(SettingsPath).Load()));

        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Truncated JSON: Load must fall back to the defaults rather than throw.
        File.WriteAllText(SettingsPath, "{ \"ShowClock\": fals");
        Assert.Equal(defaults, JsonSerializer.Serialize(new SettingsService(SettingsPath).Load()));
    }
}
