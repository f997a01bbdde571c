/*
 * Lists Start menu shortcuts of the current user and of all users as launchable apps, sorted by
 * name. GetInstalledAppsAsync scans on a worker thread once and returns the stored list afterwards
 * unless refresh is true. Shortcuts are deduplicated by file name, so a per-user shortcut hides an
 * all-users one with the same name, and uninstall, readme and release-notes entries are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace OmniDock.Services;

public static class InstalledAppService
{
    public record AppInfo(string DisplayName, string LnkPath);

    /// <summary>
    /// Shared by all callers; the same list instance is returned until a refresh replaces it.
    /// </summary>
    static List<AppInfo>? _cache;

    public static async Task<List<AppInfo>> GetInstalledAppsAsync(bool refresh = false)
    {
        if (!refresh && _cache != null)
            return _cache;

        return _cache = await Task.Run(Collect);
    }

    static List<AppInfo> Collect()
    {
        var result = new List<AppInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        string?[] roots =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        ];

        foreach (var root in roots)
            CollectFrom(root, result, seen);

        // Ordered by display name under the current culture, ignoring case.
        result.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
        return result;
    }

    static void CollectFrom(string? root, List<AppInfo> result, HashSet<string> seen)
    {
        if (string.IsNullOrEmpty(root))
            return;

        try
        {
            if (!Directory.Exists(root))
                return;

            // Inaccessible subfolders are skipped instead of ending the enumeration.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
            };

            foreach (var file in Directory.EnumerateFiles(root, "*.lnk", options))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (string.IsNullOrWhiteSpace(name) || IsNoise(name))
                    continue;

                if (!seen.Add(name))
                    continue;

                result.Add(new AppInfo(name, file));
            }
        }
        catch
        {

        }
    }

    static bool IsNoise(string name)
    {
        // Matched as substrings ignoring case, e.g. "Foo Uninstall" is noise; the keywords come in
        // English and Japanese.
        string[] keywords =
        [
            "uninstall",
            "アンインストール",
            "設定解除",
            "readme",
            "お読みください",
            "release notes",
            "リリースノート",
        ];

        foreach (var keyword in keywords)
        {
            if (name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
