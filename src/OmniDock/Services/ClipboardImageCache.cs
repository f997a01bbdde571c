/*
 * Keeps clipboard images as files in a fixed folder under the roaming application data directory:
 * GetPath builds file paths there, EnsureDirectory creates the folder before writing, and
 * CleanupOrphans deletes PNG files the caller no longer lists.
 */
using System.Collections.Generic;
using System.IO;

namespace OmniDock.Services;

public static class ClipboardImageCache
{
    public static readonly string Directory = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "OmniDock",
        "ClipboardCache");

    public static string GetPath(string fileName)
    {
        return System.IO.Path.Combine(Directory, fileName);
    }

    public static void EnsureDirectory()
    {
        System.IO.Directory.CreateDirectory(Directory);
    }

    public static void CleanupOrphans(IEnumerable<string> keepFileNames)
    {
        try
        {
            if (!System.IO.Directory.Exists(Directory))
                return;

            // Names are compared with bare file names ignoring case, so callers pass names without
            // folders.
            var keep = new HashSet<string>(keepFileNames, System.StringComparer.OrdinalIgnoreCase);

            foreach (var file in System.IO.Directory.GetFiles(Directory, "*.png"))
            {
                if (!keep.Contains(System.IO.Path.GetFileName(file)))
                {
                    // A file that cannot be deleted is left in place and the loop continues.
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }
}
