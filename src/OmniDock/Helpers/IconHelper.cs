/*
 * Produces icons for paths and URLs as frozen ImageSources, returning null on any failure. Path
 * icons come from the shell's SHGetFileInfo on a thread-pool thread, either from the path type
 * alone or from the file itself. The returned HICON is copied into a BitmapSource and then
 * destroyed. URL icons are downloaded from the host's /favicon.ico. Freezing lets the images
 * created off the UI thread be used on it.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OmniDock.Helpers;

/// <summary>
/// ファイル・フォルダ・URL のアイコン取得。取得はすべて UI スレッド外で行い、Freeze 済みの画像を返す。
/// 失敗時は null。
/// </summary>
public static class IconHelper
{
    private const uint SHGFI_ICON = 0x000000100;
    private const uint SHGFI_LARGEICON = 0x000000000;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

    /// <summary>
    /// A single client is shared by all favicon requests; the five-second timeout limits how long a
    /// slow host can hold up a result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>ファイルに触れず、パスの種類（拡張子）からシェルのアイコンを得る。</summary>
    public static Task<ImageSource?> GetQuickIconAsync(string path)
    {
        // With SHGFI_USEFILEATTRIBUTES the shell does not touch the path, so this attribute alone
        // picks the icon. For example, C:\a\b.txt is treated as a normal file, while C:\a\b is
        // treated as a folder.
        uint attributes = Path.HasExtension(path) ? FILE_ATTRIBUTE_NORMAL : FILE_ATTRIBUTE_DIRECTORY;
        return Task.Run(() => GetShellIcon(path, attributes, SHGFI_USEFILEATTRIBUTES));
    }

    /// <summary>ファイル自身のアイコン（exe やショートカットの埋め込みアイコンなど）を得る。</summary>
    public static Task<ImageSource?> GetRealIconAsync(string path)
        => Task.Run(() => GetShellIcon(path, 0, 0));

    /// <summary>
    /// Returns the same result as GetRealIconAsync.
    /// </summary>
    public static Task<ImageSource?> GetIconAsync(string path) => GetRealIconAsync(path);

    /// <summary>URL のホストの /favicon.ico を取得する。</summary>
    public static async Task<ImageSource?> GetFaviconAsync(string url)
    {
        try
        {
            var host = new Uri(url).Host;
            // Only the host is kept, so the URL's scheme, port and path are dropped and HTTPS is
            // always used.
            var bytes = await Http.GetByteArrayAsync($"https://{host}/favicon.ico").ConfigureAwait(false);
            using var stream = new MemoryStream(bytes);
            // OnLoad decodes the whole stream before the using block disposes it; only the first
            // image of a multi-image .ico is returned.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze();
            return frame;
        }
        catch
        {
            return null;
        }
    }

    private static ImageSource? GetShellIcon(string path, uint fileAttributes, uint extraFlags)
    {
        try
        {
            var info = new SHFILEINFO();
            var result = SHGetFileInfo(path, fileAttributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(),
                SHGFI_ICON | SHGFI_LARGEICON | extraFlags);
            // A zero return or a zero icon handle means the shell supplied no icon.
            if (result == IntPtr.Zero || info.hIcon == IntPtr.Zero)
                return null;

            try
            {
                var source = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                // The icon handle from SHGetFileInfo belongs to the caller; the finally block
                // destroys it after the copy, whether or not the conversion threw.
                DestroyIcon(info.hIcon);
            }
        }
        catch
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
