/*
 * Reads and writes AppSettings as indented JSON at one file path. By default that is settings.json
 * in an OmniDock folder under the roaming AppData. Load never throws and falls back to defaults.
 * Save creates the folder first and lets I/O errors reach the caller.
 */
using System.IO;
using System.Text.Json;
using OmniDock.Models;

namespace OmniDock.Services;

/// <summary>
/// 設定を JSON で読み書きする。既定の保存先は %AppData%\OmniDock\settings.json。
/// </summary>
public class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _filePath;

    public SettingsService(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OmniDock",
            "settings.json");
    }

    /// <summary>ファイルが無い・読めない場合は既定値を返す。</summary>
    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_filePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath), JsonOptions) ?? new AppSettings();
        }
        catch
        {
        }
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        // WriteAllText needs the directory to exist; CreateDirectory does nothing when it already
        // does.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
