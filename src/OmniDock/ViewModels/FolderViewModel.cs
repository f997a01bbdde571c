/*
 * Shows the entries of a root directory as shortcut items, lets the user open subfolders and go
 * back, and keeps a custom item order for each visited path. Setting the root resets navigation,
 * and every CurrentPath change starts a background listing and recreates a FileSystemWatcher on a
 * worker thread. Watcher events are funnelled through the UI dispatcher into one debounced
 * refresh, and watcher failures schedule a re-arm with doubling delay. A generation counter lets
 * stale watcher setups, retries and Dispose cancel one another, and ToData/FromData persist only
 * the root's order.
 */
using OmniDock.Helpers;
using OmniDock.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace OmniDock.ViewModels;

public class FolderViewModel : GroupItemViewModel, IDisposable
{
    public string Id { get; private init; } = Guid.NewGuid().ToString();
    public override string GroupType => "Folder";

    private string _folderPath = "";
    public string FolderPath
    {
        get => _folderPath;
        set { _folderPath = value; OnPropertyChanged(); OnPropertyChanged(nameof(FolderName)); ResetToRoot(); }
    }
    public string FolderName => Path.GetFileName(_folderPath);

    private string _currentPath = "";
    public string CurrentPath
    {
        get => _currentPath;
        // Order matters: RefreshItems and ResetFolderWatcher use the new value, and
        // UpdateCanGoBack reads the stack that callers change before assigning.
        set { _currentPath = value; OnPropertyChanged(); RefreshItems(); ResetFolderWatcher(value); UpdateCanGoBack(); }
    }

    private bool _canGoBack;
    public bool CanGoBack { get => _canGoBack; set { _canGoBack = value; OnPropertyChanged(); } }

    private string _viewMode = "Icon";
    public string ViewMode { get => _viewMode; set { _viewMode = value; OnPropertyChanged(); } }

    public ObservableCollection<ShortcutItemViewModel> Items { get; } = new();

    public event EventHandler? ItemsReordered;

    private readonly Stack<string> _folderStack = new();
    /// <summary>
    /// Remembered order per path, capped by an LRU list whose head is the least recently saved
    /// path.
    /// </summary>
    private readonly Dictionary<string, List<string>> _itemOrderByPath = new();
    private readonly LinkedList<string> _orderCacheLru = new();
    private const int MaxOrderCacheEntries = 64;

    /// <summary>
    /// Saving moves the path to the LRU tail. When a 65th path is saved, the head is dropped,
    /// unless the head is the root.
    /// </summary>
    private void SetItemOrder(string path, List<string> order)
    {
        _itemOrderByPath[path] = order;
        var node = _orderCacheLru.Find(path);
        if (node != null) _orderCacheLru.Remove(node);
        _orderCacheLru.AddLast(path);
        // キャッシュの件数を制限する。現在のフォルダ（ルート）は追い出さない。
        while (_orderCacheLru.Count > MaxOrderCacheEntries)
        {
            var first = _orderCacheLru.First;
            if (first == null) break;
            _orderCacheLru.RemoveFirst();
            // The root appears once in the list, so after it is requeued the loop reaches a
            // non-root entry and ends.
            if (first.Value == _folderPath) { _orderCacheLru.AddLast(first.Value); continue; } // ルートは追い出さない
            _itemOrderByPath.Remove(first.Value);
        }
    }

    private FileSystemWatcher? _folderWatcher;
    private DispatcherTimer? _folderDebounce;

    private void ResetFolderWatcher(string path)
    {
        // Each call takes a new generation, so any setup task or retry timer holding an older
        // value gives up.
        var gen = Interlocked.Increment(ref _watcherGeneration);
        Interlocked.Exchange(ref _folderWatcher, null)?.Dispose();
        _watcherRetry?.Stop();
        _watcherRetry = null;
        if (string.IsNullOrEmpty(path) || _disposed) return;
        _ = Task.Run(() =>
        {
            FileSystemWatcher? watcher = null;
            try
            {
                // A missing directory is not treated as an error; the watcher is retried later
                // with backoff.
                if (!Directory.Exists(path)) { ScheduleWatcherRearm(path, gen); return; }
                watcher = new FileSystemWatcher(path)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                    IncludeSubdirectories = false,
                    InternalBufferSize = 32768 // 32 KB
                };
                watcher.Created += (_, _) => ScheduleFolderRefresh();
                watcher.Deleted += (_, _) => ScheduleFolderRefresh();
                watcher.Renamed += (_, _) => ScheduleFolderRefresh();
                watcher.Error += (_, _) => ScheduleWatcherRearm(path, gen);
                watcher.EnableRaisingEvents = true;

                // Generation is checked before and after publishing. If a newer reset cleared the
                // field between the two checks, this watcher is removed again; if it was never
                // published, finally disposes it.
                if (Volatile.Read(ref _watcherGeneration) != gen) return;
                Interlocked.Exchange(ref _folderWatcher, watcher)?.Dispose();
                // Clearing the local hands ownership to the field, so finally does not dispose the
                // published watcher.
                watcher = null;
                if (Volatile.Read(ref _watcherGeneration) != gen)
                {
                    Interlocked.Exchange(ref _folderWatcher, null)?.Dispose();
                    return;
                }

                // A successful setup resets the backoff to its 2 s base.
                Volatile.Write(ref _watcherRetryDelayMs, WatcherRetryBaseMs);
            }
            catch { ScheduleWatcherRearm(path, gen); }
            finally { watcher?.Dispose(); }
        });
    }

    private void ScheduleWatcherRearm(string path, int gen)
    {
        if (_disposed || Volatile.Read(ref _watcherGeneration) != gen) return;

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;

        // Each scheduled retry waits the current delay and doubles it for the next one: 2000,
        // 4000, 8000, 16000, 32000, then capped at 60000 ms.
        var delay = Volatile.Read(ref _watcherRetryDelayMs);
        Volatile.Write(ref _watcherRetryDelayMs, Math.Min(delay * 2, WatcherRetryMaxMs));

        try
        {
            dispatcher.BeginInvoke(() =>
            {
                if (_disposed || Volatile.Read(ref _watcherGeneration) != gen) return;

                _watcherRetry?.Stop(); // 新しい再設定の予約は前の予約を取り消す
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delay) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    if (_disposed || Volatile.Read(ref _watcherGeneration) != gen) return;
                    // Changes made while no watcher existed were missed, so the listing is
                    // reloaded as well. This call bumps the generation itself, which makes this
                    // timer's gen stale.
                    ResetFolderWatcher(path);
                    RefreshItems();
                };
                _watcherRetry = timer;
                timer.Start();
            });
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Each event restarts one shared 300 ms timer, so a burst of file changes produces a single
    /// refresh 300 ms after the last event. The timer is created lazily on the UI thread and
    /// reused.
    /// </summary>
    private void ScheduleFolderRefresh()
    {
        if (_disposed) return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
        try
        {
            dispatcher.BeginInvoke(() =>
            {
                if (_disposed) return;
                if (_folderDebounce == null)
                {
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        if (_disposed) return;
                        RefreshItems();
                    };
                    _folderDebounce = timer;
                }
                _folderDebounce.Stop();
                _folderDebounce.Start();
            });
        }
        catch (InvalidOperationException) { } // 確認から BeginInvoke までの間に Dispatcher が終了した
    }

    /// <summary>
    /// Read from watcher callbacks and Task.Run workers, hence volatile.
    /// </summary>
    private volatile bool _disposed;

    private int _watcherRetryDelayMs = WatcherRetryBaseMs;
    private DispatcherTimer? _watcherRetry;
    private int _watcherGeneration;

    private const int WatcherRetryBaseMs = 2000;
    private const int WatcherRetryMaxMs = 60000;

    public void Dispose()
    {
        // Set first, so that dispatcher callbacks and timer ticks already queued return early.
        _disposed = true;
        _folderDebounce?.Stop();
        _folderDebounce = null;
        _watcherRetry?.Stop();
        _watcherRetry = null;
        // Dispose より前に始まった Task.Run の再設定も無効にする
        Interlocked.Increment(ref _watcherGeneration);
        Interlocked.Exchange(ref _folderWatcher, null)?.Dispose();
    }

    public void ResetToRoot()
    {
        _folderStack.Clear();
        CurrentPath = _folderPath;
    }

    public void OpenFolder(string path)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
        // Pushed before the assignment so the setter's UpdateCanGoBack sees a non-empty stack.
        _folderStack.Push(_currentPath);
        CurrentPath = path;
    }

    public void GoBack()
    {
        if (_folderStack.Count == 0) return;
        // Popped before the assignment, so CanGoBack turns false when the last entry is used.
        CurrentPath = _folderStack.Pop();
    }

    private void UpdateCanGoBack() => CanGoBack = _folderStack.Count > 0;

    // フォルダの列挙は UI スレッド外で行い、結果は
    // そのフォルダがまだ表示中の場合だけ反映する。
    public void RefreshItems()
    {
        if (_disposed) return;
        // Captured so the result can be dropped if the user navigates away before enumeration
        // finishes.
        var path = _currentPath;
        if (string.IsNullOrEmpty(path))
        {
            Items.Clear();
            return;
        }

        _ = Task.Run(() =>
        {
            List<string>? entries = null;
            try
            {
                // Enumeration errors are swallowed; entries stays null and the list ends up empty.
                if (Directory.Exists(path))
                    entries = Directory.EnumerateFileSystemEntries(path).ToList();
            }
            catch { }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            _ = dispatcher.BeginInvoke(() =>
            {
                if (_disposed || _currentPath != path) return; // 古い結果
                Items.Clear();
                if (entries != null)
                {
                    // 保存済みの並び順を先に、新しい項目はその後にアルファベット順
                    var savedOrder = _itemOrderByPath.TryGetValue(path, out var order)
                        ? order
                        : new List<string>();
                    var orderMap = new Dictionary<string, int>();
                    for (int i = 0; i < savedOrder.Count; i++)
                        orderMap[savedOrder[i]] = i;
                    // Compares full paths. Saved order [C, A] with entries A, b, C, d gives C, A,
                    // b, d: saved items first in saved order, the rest case-insensitively.
                    entries.Sort((a, b) =>
                    {
                        bool ai = orderMap.TryGetValue(a, out int ax), bi = orderMap.TryGetValue(b, out int bx);
                        if (ai && bi) return ax.CompareTo(bx);
                        if (ai) return -1;
                        if (bi) return 1;
                        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
                    });
                    foreach (var fp in entries)
                    {
                        var item = new ShortcutItemViewModel { Path = fp, IsFromFolder = true };
                        // Per-path settings are reapplied to the freshly created items.
                        if (_runAsAdminByItemPath.TryGetValue(fp, out var runAsAdmin)) item.RunAsAdmin = runAsAdmin;
                        if (_launchFolderByItemPath.TryGetValue(fp, out var launchFolder)) item.LaunchFolder = launchFolder;
                        Items.Add(item);
                    }
                    SetItemOrder(path, Items.Select(s => s.Path).ToList()); // 監視による再読込で並び順を失わないよう明示的に保存
                }
                // Runs even when entries is null; with no items it does nothing.
                StartLoadingIcons();
            });
        });
    }

    public void StartLoadingIcons()
    {
        foreach (var item in Items)
            _ = LoadItemIconAsync(item);
    }

    /// <summary>
    /// The quick icon is applied only if no icon is set yet; the real icon replaces whatever is
    /// there when it arrives. Directory detection runs alongside without being awaited.
    /// </summary>
    private static async Task LoadItemIconAsync(ShortcutItemViewModel item)
    {
        var quick = await IconHelper.GetQuickIconAsync(item.Path);
        if (quick != null && item.Icon == null)
            item.Icon = quick;

        _ = ResolveIsDirectoryAsync(item);

        var real = await IconHelper.GetRealIconAsync(item.Path);
        if (real != null)
            item.Icon = real;
    }

    private static async Task ResolveIsDirectoryAsync(ShortcutItemViewModel item)
    {
        var path = item.Path;
        var result = await Task.Run<bool?>(() =>
        {
            try
            {
                if (Directory.Exists(path)) return true;
                if (File.Exists(path)) return false;
            }
            catch { }
            // Null when neither check succeeds or one throws, leaving IsDirectory unchanged.
            return null;
        });
        if (result.HasValue)
            item.IsDirectory = result;
    }

    // 項目ごとの設定はパスをキーに保持し、フォルダを読み込み直しても残る。
    public void SetRunAsAdmin(ShortcutItemViewModel item, bool value)
    {
        item.RunAsAdmin = value;
        _runAsAdminByItemPath[item.Path] = value;
    }

    public void SetLaunchFolder(ShortcutItemViewModel item, string? folder)
    {
        // Blank or whitespace input is stored as null, so a reload also clears the folder.
        item.LaunchFolder = string.IsNullOrWhiteSpace(folder) ? null : folder;
        _launchFolderByItemPath[item.Path] = item.LaunchFolder;
    }

    private readonly Dictionary<string, bool> _runAsAdminByItemPath = new();
    private readonly Dictionary<string, string?> _launchFolderByItemPath = new();

    /// <summary>
    /// The item takes the target's index. In [A, B, C], moving A onto C gives [B, C, A], and C onto
    /// A gives [C, A, B]. The new order is saved for the current path.
    /// </summary>
    public void MoveItem(ShortcutItemViewModel from, ShortcutItemViewModel to)
    {
        int fromIdx = Items.IndexOf(from);
        int toIdx = Items.IndexOf(to);
        if (fromIdx < 0 || toIdx < 0 || fromIdx == toIdx) return;
        Items.RemoveAt(fromIdx);
        Items.Insert(toIdx, from);
        SetItemOrder(_currentPath, Items.Select(s => s.Path).ToList());
        ItemsReordered?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only the root's order is persisted; subfolder orders and per-item settings are not included.
    /// </summary>
    public FolderData ToData() => new()
    {
        Id = Id,
        FolderPath = _folderPath,
        ItemOrder = _itemOrderByPath.TryGetValue(_folderPath, out var o) ? o : new List<string>(),
        IsExpanded = IsExpanded
    };

    public static FolderViewModel FromData(FolderData d)
    {
        // Assigning the backing field skips the setter here, so the order can be stored first.
        var vm = new FolderViewModel
        {
            Id = d.Id,
            IsExpanded = d.IsExpanded,
            _folderPath = d.FolderPath // ↓ FolderPath の setter は ResetToRoot を呼ぶ
        };
        // Stored before ResetToRoot so the first listing already uses the saved order.
        if (d.ItemOrder is { Count: > 0 })
            vm.SetItemOrder(d.FolderPath, d.ItemOrder);
        vm.ResetToRoot();
        return vm;
    }
}
