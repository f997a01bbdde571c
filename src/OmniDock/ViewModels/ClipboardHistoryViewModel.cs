/*
 * Keeps an ordered clipboard history where pinned items form a block at the front and unpinned
 * items follow, newest first. OnClipboardChanged records one format per change, and each handler
 * either moves a matching existing item to the newest unpinned slot or creates a new one.
 * TrimToMax then drops the oldest unpinned items beyond MaxCount. RemoveItem and TrimToMax call
 * OnRemovedFromHistory on what they drop, so image items can delete their cache files. LoadHistory
 * and ToEntries convert to and from persisted entries.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using OmniDock.Helpers;
using OmniDock.Models;
using OmniDock.Services;

namespace OmniDock.ViewModels;

public class ClipboardHistoryViewModel : GroupItemViewModel
{
    public override string GroupType => "Clipboard";
    public override bool IsVisibleInScrollArea => false;

    /// <summary>
    /// Cap on unpinned items only; the default is 20.
    /// </summary>
    private int _maxCount = 20;
    public int MaxCount
    {
        get => _maxCount;
        set
        {
            // Takes effect at once: lowering it evicts the oldest unpinned items now, and 0
            // removes every unpinned item.
            _maxCount = value;
            OnPropertyChanged();
            TrimToMax();
        }
    }

    public ObservableCollection<ClipboardItemViewModel> Items { get; } = new();

    public void OnClipboardChanged()
    {
        try
        {
            // Formats are tried in the order text, files, image, and only the first match is
            // recorded; whitespace-only text falls through to the file and image checks.
            if (System.Windows.Clipboard.ContainsText())
            {
                var text = System.Windows.Clipboard.GetText();
                if (!string.IsNullOrWhiteSpace(text)) { HandleText(text); return; }
            }
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                HandleFiles();
                return;
            }
            if (System.Windows.Clipboard.ContainsImage())
            {
                HandleImage();
            }
        }
        catch
        {
            // クリップボード占有でエラー、無視
        }
    }

    private void HandleText(string text)
    {
        // Duplicates are found by exact, case-sensitive string equality.
        var existing = Items.OfType<ClipboardTextItemViewModel>().FirstOrDefault(t => t.Text == text);
        if (existing != null)
        {
            if (existing.IsPinned || TopUnpinned() == existing) return; // 最新・ピン留め重複はスキップ
            // The existing instance is moved rather than recreated, so each distinct text keeps
            // one entry.
            Items.Remove(existing);
            InsertAsNewest(existing);
            TrimToMax();
        }
        else
        {
            InsertAsNewest(new ClipboardTextItemViewModel { Text = text });
            TrimToMax();
        }
    }

    private void HandleImage()
    {
        System.Windows.Media.Imaging.BitmapSource source;
        // GetImage can throw or return null while the clipboard is changing or held; either way
        // nothing is recorded.
        try { source = System.Windows.Clipboard.GetImage()!; } catch { return; }
        if (source == null) return;
        // Freeze makes the bitmap immutable, which also lets WPF use it from other threads.
        source.Freeze();

        // PNG にエンコードしてハッシュ計算
        byte[] pngBytes;
        try
        {
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            pngBytes = ms.ToArray();
        }
        catch { return; }

        // The hash of the encoded PNG is the image's identity, so the same picture copied twice
        // maps to one entry; it is stored as uppercase hex, 64 characters for SHA-256.
        var hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pngBytes));

        // ハッシュ一致を検索
        var existing = Items.OfType<ClipboardImageItemViewModel>().FirstOrDefault(i => i.ContentHash == hash);
        if (existing != null)
        {
            if (existing.IsPinned || TopUnpinned() == existing) return; // 最新・ピン留め重複はスキップ
            Items.Remove(existing);
            InsertAsNewest(existing);
            TrimToMax();
            return;
        }

        ClipboardImageCache.EnsureDirectory();
        // A fresh GUID in N format (32 hex digits, no hyphens) gives each capture its own cache
        // file.
        var cacheFileName = $"{System.Guid.NewGuid():N}.png";

        // If the cache file cannot be written, the image is dropped, so a new image item is only
        // added after its file exists.
        try
        {
            System.IO.File.WriteAllBytes(ClipboardImageCache.GetPath(cacheFileName), pngBytes);
        }
        catch { return; }

        InsertAsNewest(new ClipboardImageItemViewModel
        {
            CacheFileName = cacheFileName,
            PixelWidth = source.PixelWidth,
            PixelHeight = source.PixelHeight,
            ContentHash = hash
        });
        TrimToMax();
    }

    private void HandleFiles()
    {
        System.Collections.Specialized.StringCollection paths;
        try { paths = System.Windows.Clipboard.GetFileDropList(); } catch { return; }
        if (paths == null || paths.Count == 0) return;

        // Null or empty entries are removed; if nothing remains, the change is ignored.
        var list = paths.Cast<string>().Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (list.Count == 0) return;

        // 同一パス列が既存なら最新へスキップ
        var existing = Items.OfType<ClipboardFileItemViewModel>()
            .FirstOrDefault(i => i.FilePaths.SequenceEqual(list));
        // The lookup above compares path lists in order, so the same files copied in a different
        // order form a separate entry.
        if (existing != null)
        {
            if (existing.IsPinned || TopUnpinned() == existing) return; // 最新・ピン留め重複はスキップ
            Items.Remove(existing);
            InsertAsNewest(existing);
            TrimToMax();
            return;
        }

        var item = new ClipboardFileItemViewModel { FilePaths = list };
        InsertAsNewest(item);
        TrimToMax();
        // Icon loading is not awaited: the item appears first and its Icon fills in later.
        _ = LoadFileIconAsync(item);
    }

    // 未ピンの最も新しい項目（ピン留めは常に先頭固定のため）
    private ClipboardItemViewModel? TopUnpinned()
    {
        // Because pinned items sit at the front, the pinned count is also the index of the newest
        // unpinned item: with 2 pinned among 5 items this returns Items[2], and if every item is
        // pinned it returns null.
        var pinnedCount = Items.Count(i => i.IsPinned);
        return pinnedCount < Items.Count ? Items[pinnedCount] : null;
    }

    private void InsertAsNewest(ClipboardItemViewModel item)
    {
        // ピン留め無視で常に最新（ピン留め群の直後）
        Items.Insert(Items.Count(i => i.IsPinned), item);
    }

    private static async Task LoadFileIconAsync(ClipboardFileItemViewModel item)
    {
        // Only the first path's icon is shown.
        if (item.FilePaths.Count == 0) return;
        var path = item.FilePaths[0];
        var quick = await IconHelper.GetQuickIconAsync(path);
        // The quick icon is used only if Icon is still unset, and the real icon then replaces it
        // whenever one is found; a null from either keeps the current icon.
        if (quick != null && item.Icon == null) item.Icon = quick;
        var real = await IconHelper.GetRealIconAsync(path);
        if (real != null) item.Icon = real;
    }

    /// <summary>
    /// Neither exceptions nor a false result from WriteToClipboard (for example, when the source
    /// files are gone) reach the caller.
    /// </summary>
    public void CopyItem(ClipboardItemViewModel item)
    {
        // 失敗（他アプリ占有）しても無視
        try { item.WriteToClipboard(); } catch { }
    }

    /// <summary>
    /// Raised by RemoveItem and TogglePin, not by clipboard captures, trimming or LoadHistory.
    /// </summary>
    public event System.Action? HistoryChanged;

    public void RemoveItem(ClipboardItemViewModel item)
    {
        // Items not in the history are ignored without raising HistoryChanged; a removed item gets
        // OnRemovedFromHistory, which for images deletes the cache file.
        if (!Items.Remove(item)) return;
        item.OnRemovedFromHistory();
        HistoryChanged?.Invoke();
    }

    public void TogglePin(ClipboardItemViewModel item)
    {
        if (!Items.Contains(item)) return;
        item.IsPinned = !item.IsPinned;
        // 一旦外して再配置（ピン留めは先頭へ）
        Items.Remove(item);
        // Pinning moves the item to index 0, so the most recently pinned item comes first;
        // unpinning puts it right after the pinned block as the newest unpinned item.
        if (item.IsPinned)
            Items.Insert(0, item);
        else
            InsertAsNewest(item);
        // Unpinning raises the unpinned count, so this can evict the oldest unpinned item when the
        // history was already full.
        TrimToMax();
        HistoryChanged?.Invoke();
    }

    private void TrimToMax()
    {
        // 最大件数は未ピンのみに適用（ピン留めは対象外）
        var unpinnedCount = Items.Count(i => !i.IsPinned);
        // Walking from the end removes the oldest unpinned items first; e.g. MaxCount 2 with [P,
        // A, B, C], where P is pinned, removes C and keeps P, A and B.
        for (int i = Items.Count - 1; i >= 0 && unpinnedCount > _maxCount; i--)
        {
            if (!Items[i].IsPinned)
            {
                // Called before removal so image items delete their cache file.
                Items[i].OnRemovedFromHistory();
                Items.RemoveAt(i);
                unpinnedCount--;
            }
        }
    }

    public void LoadHistory(System.Collections.Generic.IEnumerable<ClipboardHistoryEntry> entries)
    {
        // Clear does not call OnRemovedFromHistory on the items it replaces.
        Items.Clear();
        foreach (var entry in entries)
        {
            ClipboardItemViewModel? vm = null;
            // Type decides the item kind, with any entry that has Text as the fallback; entries
            // lacking the data for every kind are skipped, and the rest keep their stored order.
            if (entry.Type == "Image" && !string.IsNullOrEmpty(entry.ImageFileName))
                vm = new ClipboardImageItemViewModel
                {
                    CacheFileName = entry.ImageFileName,
                    PixelWidth = entry.ImageWidth,
                    PixelHeight = entry.ImageHeight,
                    ContentHash = entry.ImageHash ?? ""
                };
            else if (entry.Type == "Files" && entry.FilePaths is { Count: > 0 })
                vm = new ClipboardFileItemViewModel { FilePaths = entry.FilePaths! };
            else if (!string.IsNullOrEmpty(entry.Text))
                vm = new ClipboardTextItemViewModel { Text = entry.Text! };
            if (vm != null) { vm.IsPinned = entry.IsPinned; Items.Add(vm); }
        }
        // Trimming here applies MaxCount to the loaded list and deletes the cache files of dropped
        // images.
        TrimToMax();
        // Orphan cache cleanup: delete cache files not referenced by loaded items
        var referencedFiles = Items.OfType<ClipboardImageItemViewModel>().Select(i => i.CacheFileName);
        // Only file names still referenced after trimming are passed in.
        ClipboardImageCache.CleanupOrphans(referencedFiles);
        // Icons are not persisted, so each loaded file item fetches its icon again in the
        // background.
        foreach (var i in Items.OfType<ClipboardFileItemViewModel>())
            _ = LoadFileIconAsync(i);
    }

    /// <summary>
    /// Select is lazy: entries are built when the result is enumerated, from Items as it is at that
    /// moment. The fallback arm writes an unknown item type as empty text, which LoadHistory then
    /// skips.
    /// </summary>
    public IEnumerable<ClipboardHistoryEntry> ToEntries() =>
        Items.Select(i => i switch
        {
            ClipboardTextItemViewModel t  => new ClipboardHistoryEntry { Type = "Text",  Text = t.Text,
                IsPinned = t.IsPinned },
            ClipboardImageItemViewModel im => new ClipboardHistoryEntry { Type = "Image",
                ImageFileName = im.CacheFileName, ImageWidth = im.PixelWidth, ImageHeight = im.PixelHeight,
                ImageHash = im.ContentHash, IsPinned = im.IsPinned },
            ClipboardFileItemViewModel f  => new ClipboardHistoryEntry { Type = "Files", FilePaths = f.FilePaths,
                IsPinned = f.IsPinned },
            _ => new ClipboardHistoryEntry { Type = "Text", Text = "", IsPinned = i.IsPinned }
        });
}
