/*
 * Keeps a dock group that shows two kinds of shortcuts: items the user added by hand (files,
 * folders, resolved .lnk/.url targets, web URLs and command scripts) and the entries of an
 * optional folder. It also holds the text of an optional memo file. RebuildShortcuts merges the
 * two private lists into the bound Shortcuts collection, with manual items first. Setting
 * FolderPath or MemoFilePath starts a background reload and replaces the file-system watcher.
 * Watcher events pass through a 300 ms dispatcher timer, and background results are applied on the
 * UI dispatcher only if their path is still current. ToData and FromData convert to and from the
 * persisted ShortcutGroupData.
 */
using System.Collections.ObjectModel;
using System.IO;
using OmniDock.Helpers;
using OmniDock.Models;

namespace OmniDock.ViewModels;

/// <summary>
/// Owns two watchers and two lazily created debounce timers; Dispose releases the watchers.
/// </summary>
public class ShortcutGroupViewModel : GroupItemViewModel, IDisposable
{
    public override string GroupType => "Shortcut";

    /// <summary>
    /// The private init lets FromData restore a saved id, and new groups get a fresh GUID string.
    /// </summary>
    public string Id { get; private init; } = Guid.NewGuid().ToString();

    private string _groupName = "お気に入りアプリ";
    public string GroupName
    {
        get => _groupName;
        set { _groupName = value; OnPropertyChanged(); }
    }

    private bool _isEditingName;
    public bool IsEditingName
    {
        get => _isEditingName;
        set { _isEditingName = value; OnPropertyChanged(); }
    }

    private string? _folderPath;
    public string? FolderPath
    {
        get => _folderPath;
        // The field is assigned first because RefreshFolderShortcuts reads FolderPath and the
        // background watcher check compares against _folderPath. There is no equality check, so
        // assigning the same path again re-enumerates the folder and recreates the watcher.
        set
        {
            _folderPath = value;
            OnPropertyChanged();
            RefreshFolderShortcuts();
            ResetFolderWatcher(value);
        }
    }

    private string? _memoFilePath;
    public string? MemoFilePath
    {
        get => _memoFilePath;
        // Same order as FolderPath: the field is set before the reload and the watcher reset read
        // it. RefreshMemoContent also raises the HasMemo notification.
        set
        {
            _memoFilePath = value;
            OnPropertyChanged();
            RefreshMemoContent();
            ResetMemoWatcher(value);
        }
    }

    private string _memoContent = "";
    public string MemoContent
    {
        get => _memoContent;
        set { _memoContent = value; OnPropertyChanged(); }
    }

    public bool HasMemo => !string.IsNullOrEmpty(MemoFilePath);

    private string _viewMode = "Icon";
    public string ViewMode
    {
        get => _viewMode;
        set { _viewMode = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Only these user-added items are editable and persisted with their settings.
    /// </summary>
    private readonly List<ShortcutItemViewModel> _manualShortcuts = new();
    /// <summary>
    /// This list is rebuilt from scratch on each folder enumeration, and only its order survives
    /// through _folderOrder.
    /// </summary>
    private readonly List<ShortcutItemViewModel> _folderShortcuts = new();
    /// <summary>
    /// Full paths of folder entries in display order. It is the sort key for the next enumeration
    /// and the value saved by ToData.
    /// </summary>
    private List<string> _folderOrder = new();

    /// <summary>
    /// This collection is rebuilt wholesale by RebuildShortcuts, so anything added to it directly
    /// is lost on the next rebuild.
    /// </summary>
    public ObservableCollection<ShortcutItemViewModel> Shortcuts { get; } = new();

    // ── 監視 ─────────────────────────────────────

    private FileSystemWatcher? _folderWatcher;
    private FileSystemWatcher? _memoWatcher;

    // debounce 用 DispatcherTimer
    private System.Windows.Threading.DispatcherTimer? _folderDebounce;
    private System.Windows.Threading.DispatcherTimer? _memoDebounce;

    /// <summary>
    /// The old watcher is disposed synchronously and the new one is built on the thread pool. Only
    /// name changes in the top-level folder are watched, so editing a file's content does not
    /// trigger a refresh.
    /// </summary>
    private void ResetFolderWatcher(string? path)
    {
        _folderWatcher?.Dispose();
        _folderWatcher = null;
        if (string.IsNullOrEmpty(path)) return;

        // FileSystemWatcher の生成はブロッキングし得るためバックグラウンドで行う
        Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(path)) return;
                var w = new FileSystemWatcher(path)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };
                // These handlers run on thread-pool threads, which is why ScheduleFolderRefresh
                // marshals to the dispatcher.
                w.Created += (_, _) => ScheduleFolderRefresh();
                w.Deleted += (_, _) => ScheduleFolderRefresh();
                w.Renamed += (_, _) => ScheduleFolderRefresh();
                // 切り替え後のパスと一致する場合のみ採用（古い watcher が後から代入されるのを防ぐ）
                if (_folderPath != path) { w.Dispose(); return; }
                _folderWatcher = w;
            }
            catch { }
        });
    }

    /// <summary>
    /// Watches a single file name inside its directory. Only Changed is handled, so deleting or
    /// renaming the memo file does not refresh the content. A missing file or a failed watcher
    /// creation leaves no watcher and is silently ignored.
    /// </summary>
    private void ResetMemoWatcher(string? path)
    {
        _memoWatcher?.Dispose();
        _memoWatcher = null;
        if (string.IsNullOrEmpty(path)) return;

        Task.Run(() =>
        {
            try
            {
                if (!File.Exists(path)) return;
                var dir = Path.GetDirectoryName(path)!;
                var file = Path.GetFileName(path);
                var w = new FileSystemWatcher(dir, file)
                {
                    NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                w.Changed += (_, _) => ScheduleMemoRefresh();
                // 切り替え後のパスと一致する場合のみ採用
                if (_memoFilePath != path) { w.Dispose(); return; }
                _memoWatcher = w;
            }
            catch { }
        });
    }

    /// <summary>
    /// Called from watcher threads. BeginInvoke moves the work onto the UI thread, where the
    /// DispatcherTimer must live, and the timer is created on the first event.
    /// </summary>
    private void ScheduleFolderRefresh()
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            _folderDebounce ??= new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            // Removing the handler before adding it keeps exactly one subscription, even though
            // this code runs once per file-system event.
            _folderDebounce.Tick -= OnFolderDebounceTick;
            _folderDebounce.Tick += OnFolderDebounceTick;
            // Stop followed by Start restarts the interval. For example, events at 0, 100 and 250
            // ms produce a single refresh at about 550 ms.
            _folderDebounce.Stop();
            _folderDebounce.Start();
        });
    }

    /// <summary>
    /// Same debounce scheme as the folder path, using its own timer so memo and folder bursts do
    /// not reset each other.
    /// </summary>
    private void ScheduleMemoRefresh()
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            _memoDebounce ??= new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _memoDebounce.Tick -= OnMemoDebounceTick;
            _memoDebounce.Tick += OnMemoDebounceTick;
            _memoDebounce.Stop();
            _memoDebounce.Start();
        });
    }

    /// <summary>
    /// A DispatcherTimer repeats until stopped, so stopping it here gives one refresh per burst
    /// instead of one every 300 ms.
    /// </summary>
    private void OnFolderDebounceTick(object? sender, EventArgs e)
    {
        _folderDebounce!.Stop();
        RefreshFolderShortcuts();
    }

    private void OnMemoDebounceTick(object? sender, EventArgs e)
    {
        _memoDebounce!.Stop();
        RefreshMemoContent();
    }

    /// <summary>
    /// Releases the watchers currently assigned; a later FolderPath or MemoFilePath assignment
    /// creates new ones.
    /// </summary>
    public void Dispose()
    {
        _folderWatcher?.Dispose();
        _memoWatcher?.Dispose();
    }

    // ── 並び替え・編集 ─────────────────────────────

    /// <summary>ドラッグ&ドロップによる並び替え完了時に発火</summary>
    public event EventHandler? ShortcutsReordered;

    /// <summary>from を to の位置に移動する（両方とも同じ IsFromFolder であること）</summary>
    public void MoveShortcut(ShortcutItemViewModel from, ShortcutItemViewModel to)
    {
        // Shortcuts always lists manual items before folder items, so an item can only move within
        // its own list.
        if (from.IsFromFolder != to.IsFromFolder) return;

        var list = from.IsFromFolder ? _folderShortcuts : _manualShortcuts;
        int fromIdx = list.IndexOf(from);
        int toIdx = list.IndexOf(to);
        if (fromIdx < 0 || toIdx < 0 || fromIdx == toIdx) return;

        // Remove-then-insert at the target's old index. For [A,B,C,D], moving A onto C gives
        // [B,C,A,D], landing after the target. Moving D onto B gives [A,D,B,C], landing before it.
        list.RemoveAt(fromIdx);
        list.Insert(toIdx, from);

        // Only folder moves rewrite _folderOrder, so the next enumeration and ToData keep the new
        // order.
        if (from.IsFromFolder)
            _folderOrder = _folderShortcuts.Select(s => s.Path).ToList();

        RebuildShortcuts();
        // Raised after the rebuild, so handlers see the new order.
        ShortcutsReordered?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>ドロップされたファイルのパスでショートカットを追加する
    /// （コンテナ内の手動アイテムへの挿入。他コンテナからの移動は AdoptShortcut を使う）</summary>
    public void AddShortcut(string path, bool allowDuplicate = false)
    {
        // Only paths that exist as a file or directory are accepted.
        if (string.IsNullOrEmpty(path)) return;
        if (!File.Exists(path) && !Directory.Exists(path)) return;

        string? label = null;

        // The .lnk and .url files are resolved to their target. If resolution fails or returns the
        // same path, the shortcut file itself is stored without a label.
        var ext = Path.GetExtension(path);
        if (ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".url", StringComparison.OrdinalIgnoreCase))
        {
            var resolved = ShortcutResolver.Resolve(path);
            if (!string.IsNullOrEmpty(resolved) &&
                !string.Equals(resolved, path, StringComparison.OrdinalIgnoreCase))
            {
                // 表示名は元の .lnk のファイル名を優先（勝手に変更しない）
                label = Path.GetFileNameWithoutExtension(path);

                // A shortcut pointing at a web address becomes a URL item that keeps the
                // shortcut's file name as its label.
                if (resolved.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    resolved.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    AddUrlShortcut(resolved, label, allowDuplicate);
                    return;
                }
                path = resolved;
            }
        }

        // The duplicate check is an exact, case-sensitive string match against manual items only;
        // folder items with the same path are not considered.
        if (!allowDuplicate)
        {
            bool exists = _manualShortcuts.Any(s => s.Path == path);
            if (exists) return;
        }

        var vm = new ShortcutItemViewModel { Path = path, IsFromFolder = false, Label = label };
        _manualShortcuts.Add(vm);
        RebuildShortcuts();
        // The icon loads in the background; until it arrives, the view can show FallbackGlyph.
        _ = LoadItemIconAsync(vm);
    }

    public void AddUrlShortcut(string url, string? label = null, bool allowDuplicate = false)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        url = url.Trim();
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;

        if (!allowDuplicate)
        {
            bool exists = _manualShortcuts.Any(s => s.Path == url);
            if (exists) return;
        }

        var vm = new ShortcutItemViewModel
        {
            Path = url,
            IsFromFolder = false,
            Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim()
        };
        _manualShortcuts.Add(vm);
        RebuildShortcuts();
        _ = LoadItemIconAsync(vm);
    }

    public void AddCommandShortcut(string script, string label, bool showWindow)
    {
        // The Path is "cmd:" plus a 32-character hex GUID, which makes each command unique and
        // never a URL. No icon is loaded, because LoadItemIconAsync returns early for commands.
        if (string.IsNullOrWhiteSpace(script) || string.IsNullOrWhiteSpace(label)) return;
        var vm = new ShortcutItemViewModel
        {
            Path = "cmd:" + Guid.NewGuid().ToString("N"),
            IsFromFolder = false,
            Label = label.Trim(),
            CommandScript = script,
            ShowCommandWindow = showWindow
        };
        _manualShortcuts.Add(vm);
        RebuildShortcuts();
    }

    public void UpdateCommandShortcut(ShortcutItemViewModel item, string script, string label, bool showWindow)
    {
        // Only command items that are manual members of this group are updated.
        if (!item.IsCommand) return;
        if (!_manualShortcuts.Contains(item)) return;
        if (string.IsNullOrWhiteSpace(script) || string.IsNullOrWhiteSpace(label)) return;
        item.CommandScript = script;
        item.Label = label.Trim();
        item.ShowCommandWindow = showWindow;
        ShortcutsReordered?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only manual items can be removed, and no ShortcutsReordered event is raised here.
    /// </summary>
    public void RemoveShortcut(ShortcutItemViewModel item)
    {
        if (_manualShortcuts.Remove(item))
            RebuildShortcuts();
    }

    /// <summary>外部（別グループ）からドロップされたショートカット指定を、
    /// このグループの手動アイテムとして取り込む（任意指定。AddShortcut と違い
    /// 生成元グループの参照は持ち込まない）。</summary>
    public bool AdoptShortcut(ShortcutItemViewModel src)
    {
        // Copies every persisted setting into a new item rather than reusing src, so the source's
        // icon and group membership stay behind. IsFromFolder is forced to false, and no duplicate
        // check is made.
        if (src == null || string.IsNullOrEmpty(src.Path)) return false;

        var vm = new ShortcutItemViewModel
        {
            Path = src.Path,
            IsFromFolder = false,
            Label = src.Label,
            RunAsAdmin = src.RunAsAdmin,
            BrowserPath = src.BrowserPath,
            LaunchFolder = src.LaunchFolder,
            CommandScript = src.CommandScript,
            ShowCommandWindow = src.ShowCommandWindow
        };
        _manualShortcuts.Add(vm);
        RebuildShortcuts();
        ShortcutsReordered?.Invoke(this, EventArgs.Empty);
        _ = LoadItemIconAsync(vm);
        return true;
    }

    /// <summary>手動アイテムをこのグループ（親デッキ）から破棄する（アプリなどは起動しない）</summary>
    public bool DetachShortcut(ShortcutItemViewModel item)
    {
        // Returns false when the item is not a manual member of this group.
        if (_manualShortcuts.Remove(item))
        {
            RebuildShortcuts();
            ShortcutsReordered?.Invoke(this, EventArgs.Empty);
            return true;
        }
        return false;
    }

    public void RenameShortcut(ShortcutItemViewModel item, string newName)
    {
        // Folder items have no stored label. A blank name clears the label, so Name falls back to
        // the host or file name.
        if (item.IsFromFolder) return;
        if (!_manualShortcuts.Contains(item)) return;
        item.Label = string.IsNullOrWhiteSpace(newName) ? null : newName.Trim();
        ShortcutsReordered?.Invoke(this, EventArgs.Empty);
    }

    public void SetRunAsAdmin(ShortcutItemViewModel item, bool value)
    {
        if (item.IsFromFolder) return;
        if (!_manualShortcuts.Contains(item)) return;
        item.RunAsAdmin = value;
        ShortcutsReordered?.Invoke(this, EventArgs.Empty);
    }

    public void SetBrowser(ShortcutItemViewModel item, string? browserPath)
    {
        // This is gated on IsUrl instead of IsFromFolder. Folder entries are file-system paths and
        // never URLs, so only manual URL items qualify.
        if (!item.IsUrl) return;
        if (!_manualShortcuts.Contains(item)) return;
        item.BrowserPath = browserPath;
        ShortcutsReordered?.Invoke(this, EventArgs.Empty);
    }

    public void SetLaunchFolder(ShortcutItemViewModel item, string? folder)
    {
        if (item.IsFromFolder) return;
        if (!_manualShortcuts.Contains(item)) return;
        item.LaunchFolder = string.IsNullOrWhiteSpace(folder) ? null : folder;
        ShortcutsReordered?.Invoke(this, EventArgs.Empty);
    }

    // ── パブリックメソッド ──────────────────────────

    public void RefreshFolderShortcuts()
    {
        // The path is captured once and compared again on the dispatcher to discard results for a
        // folder that has since changed.
        var folderPath = FolderPath;
        // With no folder, the folder items are cleared synchronously, but _folderOrder is kept.
        if (string.IsNullOrEmpty(folderPath))
        {
            _folderShortcuts.Clear();
            RebuildShortcuts();
            return;
        }

        // 重い列挙はバックグラウンドで行い、UI反映のみ Dispatcher へ戻す
        Task.Run(() =>
        {
            List<string>? entries = null;
            try
            {
                // On a missing folder or an enumeration error, entries stays null. The folder list
                // is then emptied, and _folderOrder is left intact.
                if (Directory.Exists(folderPath))
                    entries = Directory.EnumerateFileSystemEntries(folderPath).ToList();
            }
            catch { }

            // Application.Current can be null during shutdown, in which case the results are
            // dropped.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(() =>
            {
                // コールバック到着時にフォルダが変わっていたら反映しない。
                // さもないと古いフォルダ内容でフォルダ順が上書きされ、
                // 新フォルダの :order が化けて別パスのショートカットが消える
                if (FolderPath != folderPath) return;

                _folderShortcuts.Clear();
                if (entries != null)
                {
                    // _folderOrder の相対順でソートし、_folderOrder 未登録の際はアルファベット順
                    var orderMap = new Dictionary<string, int>();
                    // The map uses exact, case-sensitive path keys. If a path occurs twice in
                    // _folderOrder, the later index wins.
                    for (int i = 0; i < _folderOrder.Count; i++)
                        orderMap[_folderOrder[i]] = i;

                    // Known paths come first in saved order, and unknown paths follow
                    // alphabetically, ignoring case. With _folderOrder [b, a] and entries a, b, c,
                    // Z, the result is b, a, c, Z.
                    entries.Sort((a, b) =>
                    {
                        bool ha = orderMap.TryGetValue(a, out int ia);
                        bool hb = orderMap.TryGetValue(b, out int ib);
                        if (ha && hb) return ia.CompareTo(ib);
                        if (ha) return -1;
                        if (hb) return 1;
                        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
                    });

                    // New item objects are created on every refresh, so earlier folder item
                    // references no longer belong to Shortcuts and their icons must be reloaded.
                    foreach (var path in entries)
                        _folderShortcuts.Add(new ShortcutItemViewModel { Path = path, IsFromFolder = true });

                    // _folderOrder を実際の順序に更新（次回起動時も正しく復元されるように）。
                    // 列挙できなかったとき（フォルダが一時的に無いなど）は保存済みの順序を残す
                    _folderOrder = _folderShortcuts.Select(s => s.Path).ToList();
                }

                RebuildShortcuts();
                // This loads icons for every item in Shortcuts, including manual items that
                // already have one.
                StartLoadingIcons();
            });
        });
    }

    public void StartLoadingIcons()
    {
        foreach (var item in Shortcuts)
            _ = LoadItemIconAsync(item);
    }

    /// <summary>
    /// This is static and only touches the item it is given. Commands get no icon, and URLs get
    /// only a favicon; if the favicon is null, Icon stays unset and FallbackGlyph shows. Files get
    /// a quick icon, followed by the real one.
    /// </summary>
    public static async Task LoadItemIconAsync(ShortcutItemViewModel item)
    {
        if (item.IsCommand)
            return;

        if (item.IsUrl)
        {
            // URLはファビコンで取得。解決できなければ ShortcutItemViewModel.FallbackGlyph の 🌐 を表示する。
            var favicon = await IconHelper.GetFaviconAsync(item.Path);
            if (favicon != null)
                item.Icon = favicon;
            return;
        }

        // 1) ディレクトリ判定のみ先行（重い Stat は行わない）
        _ = ResolveIsDirectoryAsync(item);

        // 2) クイックアイコン → 実アイコンの順で表示
        var quickIcon = await IconHelper.GetQuickIconAsync(item.Path);
        // The quick icon is applied only when nothing is shown yet, so it does not replace an icon
        // that is already in place.
        if (quickIcon != null && item.Icon == null)
            item.Icon = quickIcon;

        // 3) 実アイコンは非同期で後から適用
        var realIcon = await IconHelper.GetRealIconAsync(item.Path);
        // The real icon replaces whatever is shown.
        if (realIcon != null)
            item.Icon = realIcon;
    }

    /// <summary>
    /// Checks for a directory first, then a file. If neither exists or the check throws,
    /// IsDirectory is left unchanged rather than set to false.
    /// </summary>
    private static async Task ResolveIsDirectoryAsync(ShortcutItemViewModel item)
    {
        var path = item.Path;
        var isDir = await Task.Run(() =>
        {
            try
            {
                if (Directory.Exists(path)) return (bool?)true;
                if (File.Exists(path)) return (bool?)false;
            }
            catch { }
            return (bool?)null;
        });
        if (isDir.HasValue)
            item.IsDirectory = isDir;
    }

    /// <summary>
    /// Clearing and re-adding keeps the manual-then-folder order that MoveShortcut depends on.
    /// </summary>
    private void RebuildShortcuts()
    {
        Shortcuts.Clear();
        foreach (var s in _manualShortcuts)
            Shortcuts.Add(s);
        foreach (var s in _folderShortcuts)
            Shortcuts.Add(s);
    }


    /// <summary>
    /// HasMemo is notified here because it is computed from MemoFilePath and its setter calls this
    /// method. An empty path clears the content synchronously.
    /// </summary>
    public void RefreshMemoContent()
    {
        OnPropertyChanged(nameof(HasMemo));
        var path = MemoFilePath;
        if (string.IsNullOrEmpty(path))
        {
            MemoContent = "";
            return;
        }

        // 大容量ファイルでもメインスレッドを止めないよう I/O はバックグラウンド
        Task.Run(() =>
        {
            string content;
            try
            {
                // Both a missing file and a read error produce an empty memo.
                content = File.Exists(path) ? File.ReadAllText(path) : "";
            }
            catch
            {
                content = "";
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(() =>
            {
                // 読み込み中にメモ設定が変わっていたら反映しない
                if (MemoFilePath != path) return;
                MemoContent = content;
            });
        });
    }

    /// <summary>
    /// Folder items are saved only as their ordered paths. Manual items keep every setting except
    /// the icon and IsDirectory.
    /// </summary>
    public ShortcutGroupData ToData()
    {
        var data = new ShortcutGroupData
        {
            Id = Id,
            GroupName = GroupName,
            FolderPath = FolderPath,
            MemoFilePath = MemoFilePath,
            IsExpanded = IsExpanded
        };

        foreach (var path in _folderOrder)
            data.FolderItemOrder.Add(path);

        foreach (var s in _manualShortcuts)
            data.Shortcuts.Add(new ShortcutItem { Path = s.Path, Label = s.Label, RunAsAdmin = s.RunAsAdmin, BrowserPath = s.BrowserPath, LaunchFolder = s.LaunchFolder, CommandScript = s.CommandScript, ShowCommandWindow = s.ShowCommandWindow });

        return data;
    }

    public static ShortcutGroupViewModel FromData(ShortcutGroupData d)
    {
        var vm = new ShortcutGroupViewModel
        {
            Id = d.Id,
            GroupName = d.GroupName,
            IsExpanded = d.IsExpanded
        };

        // プロパティ setter を使わず内部フィールドに直接代入し、各 setter による副作用
        // （二重ウォッチャー生成・非同期フォルダ/メモ再読込）を抑止する。
        // 以降の呼び出しで直接構築する Watcher はここで確定した値と常に一致する。
        vm._folderPath = d.FolderPath;
        vm._memoFilePath = d.MemoFilePath;
        // A null saved order becomes an empty list, so every folder entry sorts alphabetically.
        vm._folderOrder = d.FolderItemOrder ?? new List<string>();

        foreach (var s in d.Shortcuts)
        {
            var item = new ShortcutItemViewModel
            {
                Path = s.Path,
                IsFromFolder = false,
                Label = s.Label,
                RunAsAdmin = s.RunAsAdmin,
                BrowserPath = s.BrowserPath,
                LaunchFolder = s.LaunchFolder,
                CommandScript = s.CommandScript,
                ShowCommandWindow = s.ShowCommandWindow
            };
            vm._manualShortcuts.Add(item);
        }

        // With a folder, the rebuild and icon loading happen later on the dispatcher. Without one,
        // only the manual items are placed into Shortcuts.
        if (!string.IsNullOrEmpty(d.FolderPath))
            vm.RefreshFolderShortcuts();
        else
            vm.RebuildShortcuts();

        // These calls read the fields set above. Because the setters were skipped, the watchers
        // are created exactly once, here.
        vm.RefreshMemoContent();
        vm.ResetFolderWatcher(d.FolderPath);
        vm.ResetMemoWatcher(d.MemoFilePath);

        return vm;
    }
}

/// <summary>
/// Path and IsFromFolder do not raise notifications and are set only in initializers here, so
/// bindings to Name and IsUrl assume they do not change.
/// </summary>
public class ShortcutItemViewModel : ViewModelBase
{
    public string Path { get; set; } = "";

    public bool IsFromFolder { get; set; }

    private string? _label;
    public string? Label
    {
        get => _label;
        // Name is derived from Label, so both notifications are raised.
        set { _label = value; OnPropertyChanged(); OnPropertyChanged(nameof(Name)); }
    }

    /// <summary>URLかどうか（パスが http:// または https:// で始まる場合）</summary>
    public bool IsUrl => Path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                         Path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    public bool IsCommand => !string.IsNullOrEmpty(CommandScript);

    /// <summary>
    /// The glyph is chosen in order: command, then URL, then file.
    /// </summary>
    public string FallbackGlyph => IsCommand ? "⚡" : (IsUrl ? "🌐" : "📄");

    public string Name
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Label))
                return Label!;

            if (IsUrl)
            {
                // URL の場合はホスト名を表示
                if (Uri.TryCreate(Path, UriKind.Absolute, out var uri))
                    return uri.Host;
                // A URL that fails absolute parsing shows the raw path.
                return Path;
            }

            // 末尾の区切り文字を除いてファイル/フォルダ名を取得し、末尾の空白を削る
            var name = System.IO.Path.GetFileName(Path.TrimEnd(
                System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)).TrimEnd();
            // A drive root such as "C:\" trims to "C:", whose file name is empty, so the full path
            // is shown.
            return string.IsNullOrEmpty(name) ? Path : name;
        }
    }

    private System.Windows.Media.ImageSource? _icon;
    public System.Windows.Media.ImageSource? Icon
    {
        get => _icon;
        set { _icon = value; OnPropertyChanged(); }
    }

    // 管理者として実行するかどうか
    private bool _runAsAdmin;
    public bool RunAsAdmin
    {
        get => _runAsAdmin;
        set { _runAsAdmin = value; OnPropertyChanged(); }
    }

    // 指定したブラウザで開く（未指定なら既定ブラウザ）
    private string? _browserPath;
    public string? BrowserPath
    {
        get => _browserPath;
        set { _browserPath = value; OnPropertyChanged(); OnPropertyChanged(nameof(BrowserDisplayName)); }
    }

    /// <summary>
    /// The installed browser list is looked up on every read. An unlisted path falls back to the
    /// executable's name, so "C:\x\browser.exe" shows "browser".
    /// </summary>
    public string? BrowserDisplayName
    {
        get
        {
            if (string.IsNullOrEmpty(BrowserPath)) return null;
            var installed = OmniDock.Services.BrowserDetectionService.GetInstalledBrowsers()
                .Find(b => string.Equals(b.ExePath, BrowserPath, StringComparison.OrdinalIgnoreCase));
            return installed?.DisplayName ?? System.IO.Path.GetFileNameWithoutExtension(BrowserPath);
        }
    }

    // フォルダ/ファイル起動時の作業ディレクトリ（省略可）
    private string? _launchFolder;
    public string? LaunchFolder
    {
        get => _launchFolder;
        set { _launchFolder = value; OnPropertyChanged(); }
    }

    // ディレクトリかどうか（未判定は null。アイコン読み込み時に判定する）
    public bool? IsDirectory { get; set; }

    // コマンドショートカットのスクリプト
    private string? _commandScript;
    public string? CommandScript
    {
        get => _commandScript;
        // IsCommand depends on CommandScript, so it is notified here as well.
        set { _commandScript = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsCommand)); }
    }

    private bool _showCommandWindow;
    public bool ShowCommandWindow
    {
        get => _showCommandWindow;
        set { _showCommandWindow = value; OnPropertyChanged(); }
    }

    // ── インライン編集 ───────────────────────────────

    private bool _isEditingName;
    public bool IsEditingName
    {
        get => _isEditingName;
        set { _isEditingName = value; OnPropertyChanged(); }
    }

    private string _editingText = "";
    public string EditingText
    {
        get => _editingText;
        set { _editingText = value; OnPropertyChanged(); }
    }
}

/// <summary>
/// CallerMemberName fills in the property name when OnPropertyChanged is called from a setter,
/// while derived properties are passed with nameof.
/// </summary>
public class ViewModelBase : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));
}
