/*
 * Clipboard history entry for an image stored as a PNG file in the image cache; it keeps only the
 * file name, size and content hash. The thumbnail is decoded on first access to Thumbnail,
 * HasThumbnail or ThumbnailMissing, and only once. WriteToClipboard reloads the full file, and
 * OnRemovedFromHistory deletes it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using OmniDock.Services;

namespace OmniDock.ViewModels;

public class ClipboardImageItemViewModel : ClipboardItemViewModel
{
    public string CacheFileName { get; set; } = "";
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public string ContentHash { get; set; } = "";

    private System.Windows.Media.Imaging.BitmapImage? _thumbnail;
    private bool _thumbnailAttempted;

    public override string DisplayText => $"🖼 画像 ({PixelWidth}×{PixelHeight})";
    public override string TooltipText => DisplayText;

    public System.Windows.Media.Imaging.BitmapImage? Thumbnail
    {
        get { EnsureThumbnailLoaded(); return _thumbnail; }
    }

    public bool HasThumbnail
    {
        get { EnsureThumbnailLoaded(); return _thumbnail != null; }
    }

    public bool ThumbnailMissing => !HasThumbnail;

    private void EnsureThumbnailLoaded()
    {
        if (_thumbnailAttempted) return;
        // Set before loading, so a missing or unreadable file is not retried on later bindings and
        // the thumbnail stays null.
        _thumbnailAttempted = true;
        try
        {
            var path = OmniDock.Services.ClipboardImageCache.GetPath(CacheFileName);
            if (!System.IO.File.Exists(path)) return;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(path);
            // Only one dimension is set so the other keeps the aspect ratio: 1920×1080 decodes to
            // 96×54 and 600×1200 to 24×48; an unknown 0×0 size counts as landscape.
            if (PixelWidth >= PixelHeight)
                bmp.DecodePixelWidth = 96;
            else
                bmp.DecodePixelHeight = 48;
            bmp.EndInit();
            bmp.Freeze();
            _thumbnail = bmp;
        }
        catch { _thumbnail = null; }
    }

    public override bool WriteToClipboard()
    {
        var path = OmniDock.Services.ClipboardImageCache.GetPath(CacheFileName);
        // Returns false when the cache file has been deleted, leaving the clipboard unchanged.
        if (!File.Exists(path)) return false;
        // OnLoad なのでファイルロックを即解放
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(path);
        bmp.EndInit();
        bmp.Freeze();
        System.Windows.Clipboard.SetImage(bmp);
        return true;
    }

    public override void OnRemovedFromHistory()
    {
        try { File.Delete(OmniDock.Services.ClipboardImageCache.GetPath(CacheFileName)); } catch { /* ignore */ }
    }
}
