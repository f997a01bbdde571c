/*
 * Lists web browsers registered under the StartMenuInternet clients key by reading each browser's
 * default name and its open command, reducing that command to an executable path and keeping only
 * paths that exist on disk. GetInstalledBrowsers scans the machine hive and then the user hive
 * into one shared list and one shared set of seen paths, so a browser registered in both appears
 * once, with the machine entry's name. Errors opening a key are swallowed, so an unreadable entry
 * is skipped and an unreadable hive adds nothing.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace OmniDock.Services;

public static class BrowserDetectionService
{
    public record BrowserInfo(string DisplayName, string ExePath);

    private const string StartMenuInternetKey = @"SOFTWARE\Clients\StartMenuInternet";

    public static List<BrowserInfo> GetInstalledBrowsers()
    {
        var result = new List<BrowserInfo>();
        // Keyed on executable path ignoring case, so duplicates are dropped across both hives.
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        CollectFrom(Registry.LocalMachine, result, seen);
        CollectFrom(Registry.CurrentUser, result, seen);

        return result;
    }

    static void CollectFrom(RegistryKey root, List<BrowserInfo> result, HashSet<string> seen)
    {
        try
        {
            using var clients = root.OpenSubKey(StartMenuInternetKey);
            if (clients == null)
                return;

            foreach (var name in clients.GetSubKeyNames())
            {
                try
                {
                    using var browser = clients.OpenSubKey(name);
                    if (browser == null)
                        continue;

                    // The key's default value is the display name; an empty one falls back to the
                    // subkey name.
                    var displayName = browser.GetValue(null) as string;
                    if (string.IsNullOrWhiteSpace(displayName))
                        displayName = name;

                    using var command = browser.OpenSubKey(@"shell\open\command");
                    var exe = ExtractExePath(command?.GetValue(null) as string);
                    if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                        continue;

                    if (!seen.Add(exe))
                        continue;

                    result.Add(new BrowserInfo(displayName, exe));
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    static string? ExtractExePath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return null;

        var trimmed = command.Trim();

        // A quoted command yields the text between the first two quotes, e.g. "C:\Apps\b.exe" --
        // %1 gives C:\Apps\b.exe; an unquoted one is cut at its first space.
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            // No closing quote gives null.
            if (end <= 0)
                return null;
            return trimmed.Substring(1, end - 1);
        }

        var space = trimmed.IndexOf(' ');
        return space > 0 ? trimmed.Substring(0, space) : trimmed;
    }
}
