/*
 * Maps a shortcut file to what it points at. A .url file is read line by line for the URL= value
 * in its [InternetShortcut] section. A .lnk file is opened through the WScript.Shell COM object.
 * Any other extension, an empty result or an exception returns the input path unchanged.
 */
using System.IO;

namespace OmniDock.Helpers;

/// <summary>
/// ショートカットファイルのリンク先を返す。.url は URL、.lnk はターゲットのパス。
/// それ以外や解決できない場合は元のパスをそのまま返す。
/// </summary>
public static class ShortcutResolver
{
    public static string Resolve(string path)
    {
        try
        {
            var extension = Path.GetExtension(path);
            if (extension.Equals(".url", StringComparison.OrdinalIgnoreCase))
                return ReadInternetShortcutUrl(path) ?? path;
            if (extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                return ReadShellLinkTarget(path) ?? path;
        }
        catch
        {
        }
        return path;
    }

    /// <summary>[InternetShortcut] セクションの URL= の値</summary>
    private static string? ReadInternetShortcutUrl(string path)
    {
        bool inSection = false;
        foreach (var rawLine in File.ReadLines(path))
        {
            var line = rawLine.Trim();
            // Each section header resets the flag, so URL= lines outside [InternetShortcut] are
            // ignored. The first matching line decides, and an empty value there yields null.
            if (line.StartsWith('['))
            {
                inSection = line.Equals("[InternetShortcut]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (inSection && line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
            {
                var url = line[4..].Trim();
                return url.Length > 0 ? url : null;
            }
        }
        return null;
    }

    /// <summary>WScript.Shell でショートカットのターゲットを読む</summary>
    private static string? ReadShellLinkTarget(string path)
    {
        // Null when the ProgID is not registered; dynamic binds the COM calls at run time.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null) return null;
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic link = shell.CreateShortcut(path);
        // An empty TargetPath gives null, so Resolve returns the .lnk path itself.
        string target = link.TargetPath;
        return string.IsNullOrEmpty(target) ? null : target;
    }
}
