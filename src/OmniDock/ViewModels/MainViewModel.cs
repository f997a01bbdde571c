/*
 * Holds the sidebar's whole UI state and keeps it in step with an AppSettings object loaded by
 * SettingsService. Initialize must run first: it replaces the settings, rebuilds gadgets, groups,
 * folders and the recent list from them, and primes backing fields without change notifications.
 * Most bound setters write both to a child view model or field and to _settings. SaveSettings
 * later copies the child state back and writes the whole object. Recent launches and clipboard
 * changes go through ScheduleSaveSettings, a one-second debounce, while removing a group or folder
 * saves at once.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Media;
using OmniDock.Models;
using OmniDock.Services;

namespace OmniDock.ViewModels;

public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Initialize reads the AppSettings instance held in _settings from this service, and
    /// SaveSettings writes it back through it.
    /// </summary>
    private readonly SettingsService _settingsService = new();
    private readonly StartupService _startupService = new();
    /// <summary>
    /// Initialize replaces this wholesale; until then setters write into this default instance.
    /// </summary>
    private AppSettings _settings = new();

    public ObservableCollection<GadgetItemViewModel> Gadgets { get; } = [];
    public ObservableCollection<GroupItemViewModel> Groups { get; } = [];
    public ObservableCollection<ShortcutItemViewModel> RecentItems { get; } = [];
    /// <summary>
    /// Mirrors the first RecentHistoryMaxCount entries of RecentItems and is rebuilt by
    /// TrimRecentHistory; RecentItems itself may hold up to 50.
    /// </summary>
    public ObservableCollection<ShortcutItemViewModel> VisibleRecentItems { get; } = [];
    public ObservableCollection<FolderViewModel> Folders { get; } = [];

    /// <summary>
    /// These gadget view models live as long as this view model; Initialize places the first three
    /// in Gadgets and the clipboard and temp-file ones in Groups.
    /// </summary>
    public ClockGadgetViewModel ClockVm { get; } = new();
    public SearchGadgetViewModel SearchVm { get; } = new();
    public SystemMonitorGadgetViewModel SysMonVm { get; } = new();
    public ClipboardHistoryViewModel ClipboardVm { get; } = new();
    public TempFileViewModel TempFileVm { get; } = new();

    private bool _isSettingsOpen;
    private bool _showGroups = true;
    private bool _showFolders = true;
    /// <summary>
    /// Filled asynchronously from StartupService; it stays Disabled until RefreshStartupStateAsync
    /// or ApplyRunAtStartupAsync completes.
    /// </summary>
    private StartupState _startupState = StartupState.Disabled;
    private string _shortcutViewMode = "Icon";
    private string _accentColorHex = "#1E1E2E";
    /// <summary>
    /// Matches the default accent at full opacity; Initialize replaces it with a brush built from
    /// the saved accent and opacity.
    /// </summary>
    private SolidColorBrush _sidebarBrush = new(Color.FromRgb(0x1E, 0x1E, 0x2E));

    public bool IsSettingsOpen
    {
        get => _isSettingsOpen;
        set { _isSettingsOpen = value; OnPropertyChanged(nameof(IsSettingsOpen)); }
    }

    /// <summary>
    /// Visibility lives on the gadget view model; the setter also mirrors it into _settings so the
    /// next save keeps it.
    /// </summary>
    public bool ShowClock
    {
        get => ClockVm.IsVisible;
        set { ClockVm.IsVisible = value; _settings.ShowClock = value; OnPropertyChanged(nameof(ShowClock)); }
    }

    public bool ShowSearch
    {
        get => SearchVm.IsVisible;
        set { SearchVm.IsVisible = value; _settings.ShowSearch = value; OnPropertyChanged(nameof(ShowSearch)); }
    }

    public bool ShowSystemMonitor
    {
        get => SysMonVm.IsVisible;
        set { SysMonVm.IsVisible = value; _settings.ShowSystemMonitor = value; OnPropertyChanged(nameof(ShowSystemMonitor)); }
    }

    /// <summary>
    /// Forwards the limit to the clipboard view model, which owns how many entries it keeps.
    /// </summary>
    public int ClipboardMaxCount
    {
        get => ClipboardVm.MaxCount;
        set { ClipboardVm.MaxCount = value; _settings.ClipboardMaxCount = value; OnPropertyChanged(nameof(ClipboardMaxCount)); }
    }

    public bool ShowClipboard
    {
        get => ClipboardVm.IsVisible;
        set { ClipboardVm.IsVisible = value; _settings.ShowClipboard = value; OnPropertyChanged(nameof(ShowClipboard)); }
    }

    public bool ShowTempFile
    {
        get => TempFileVm.IsVisible;
        set { TempFileVm.IsVisible = value; _settings.ShowTempFile = value; OnPropertyChanged(nameof(ShowTempFile)); }
    }

    public bool ShowGroups
    {
        get => _showGroups;
        set { _showGroups = value; _settings.ShowGroups = value; OnPropertyChanged(nameof(ShowGroups)); }
    }

    public bool ShowFolders
    {
        get => _showFolders;
        set { _showFolders = value; _settings.ShowFolders = value; OnPropertyChanged(nameof(ShowFolders)); }
    }

    public bool ShowRecentHistory
    {
        get => _settings.ShowRecentHistory;
        set { _settings.ShowRecentHistory = value; OnPropertyChanged(nameof(ShowRecentHistory)); }
    }

    /// <summary>
    /// Both getter and setter clamp to 1–50, so a stored 0 reads as 1 and a request for 80 stores
    /// 50; each set rebuilds the visible list and schedules a save.
    /// </summary>
    public int RecentHistoryMaxCount
    {
        get => Math.Clamp(_settings.RecentHistoryMaxCount, 1, 50);
        set
        {
            _settings.RecentHistoryMaxCount = Math.Clamp(value, 1, 50);
            TrimRecentHistory();
            OnPropertyChanged(nameof(RecentHistoryMaxCount));
            ScheduleSaveSettings();
        }
    }

    /// <summary>
    /// Caps RecentItems at 50 by dropping from the end, the oldest side, since new entries go to
    /// index 0. VisibleRecentItems is then refilled with the first RecentHistoryMaxCount items,
    /// e.g. 12 entries and a limit of 5 show entries 0–4.
    /// </summary>
    private void TrimRecentHistory()
    {
        while (RecentItems.Count > 50)
        {
            RecentItems.RemoveAt(RecentItems.Count - 1);
        }

        VisibleRecentItems.Clear();
        foreach (ShortcutItemViewModel item in RecentItems.Take(RecentHistoryMaxCount))
        {
            VisibleRecentItems.Add(item);
        }
    }

    /// <summary>
    /// Records a path opened from outside the shortcut groups; matching on Path ignores case, so
    /// C:\A.txt and c:\a.txt count as one entry.
    /// </summary>
    public void RecordExternalUse(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        ShortcutItemViewModel? existing = RecentItems.FirstOrDefault(
            x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            // An unknown path goes through RecordLaunch with a bare item, which builds the stored
            // copy, trims the list and schedules the save.
            RecordLaunch(new ShortcutItemViewModel { Path = path });
            return;
        }

        // Already first: the order would not change, so neither the visible list nor the file is
        // touched.
        if (RecentItems.IndexOf(existing) == 0)
        {
            return;
        }

        // Moving keeps the existing item and its loaded icon instead of creating a new one.
        RecentItems.Move(RecentItems.IndexOf(existing), 0);
        TrimRecentHistory();
        ScheduleSaveSettings();
    }

    /// <summary>
    /// Puts a copy of the launched item at the front of the history; a path already present is
    /// removed first, so each path appears once regardless of case.
    /// </summary>
    public void RecordLaunch(ShortcutItemViewModel item)
    {
        if (string.IsNullOrWhiteSpace(item.Path))
        {
            return;
        }

        // コマンドは履歴に記録しない
        if (item.IsCommand)
        {
            return;
        }

        // 既存の同じパスを削除
        ShortcutItemViewModel? existing = RecentItems.FirstOrDefault(
            x => string.Equals(x.Path, item.Path, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            RecentItems.Remove(existing);
        }

        // 先頭に追加
        ShortcutItemViewModel newItem = new()
        {
            Path = item.Path,
            Label = item.Label,
            Icon = item.Icon,   // 元のアイコンを引き継ぐ（非同期取得を省略）
            RunAsAdmin = item.RunAsAdmin,
            BrowserPath = item.BrowserPath,
            LaunchFolder = item.LaunchFolder,
            CommandScript = item.CommandScript,
            ShowCommandWindow = item.ShowCommandWindow,
            IsDirectory = item.IsDirectory,
        };
        // The history holds its own view model, separate from the item shown in its group.
        RecentItems.Insert(0, newItem);
        // Trimming after the insert lets a 51st entry fall off the end and makes the visible list
        // show the new first entry.
        TrimRecentHistory();

        // アイコンなしの場合のみ非同期取得
        if (newItem.Icon is null)
        {
            // Not awaited; the icon appears whenever the load finishes.
            ShortcutGroupViewModel.LoadItemIconAsync(newItem);
        }

        // 保存を遅延（UI スレッドをブロックしない）
        ScheduleSaveSettings();
    }

    /// <summary>
    /// Setting the weight also raises the three IsClock* flags, so radio buttons bound to them all
    /// refresh together.
    /// </summary>
    public string ClockFontWeight
    {
        get => ClockVm.ClockFontWeight;
        set
        {
            ClockVm.ClockFontWeight = value;
            _settings.ClockFontWeight = value;
            OnPropertyChanged(nameof(ClockFontWeight));
            OnPropertyChanged(nameof(IsClockBold));
            OnPropertyChanged(nameof(IsClockNormal));
            OnPropertyChanged(nameof(IsClockLight));
        }
    }

    /// <summary>
    /// Setters act only on true, so unchecking a radio button never clears the weight; only the
    /// checked one sets it.
    /// </summary>
    public bool IsClockBold { get => ClockFontWeight == "Bold"; set { if (value) ClockFontWeight = "Bold"; } }
    public bool IsClockNormal { get => ClockFontWeight == "Normal"; set { if (value) ClockFontWeight = "Normal"; } }
    public bool IsClockLight { get => ClockFontWeight == "Light"; set { if (value) ClockFontWeight = "Light"; } }

    public bool HideGroupScrollbar
    {
        get => _settings.HideGroupScrollbar;
        // Pushes the new flag to every existing group and folder right away.
        set { _settings.HideGroupScrollbar = value; OnPropertyChanged(nameof(HideGroupScrollbar)); PropagateScrollbarSetting(); }
    }

    public string PinBehavior
    {
        get => _settings.PinBehavior;
        set { _settings.PinBehavior = value; OnPropertyChanged(nameof(PinBehavior)); OnPropertyChanged(nameof(IsPinAvoidOverlap)); OnPropertyChanged(nameof(IsPinAlwaysOnTop)); }
    }

    public bool IsPinAvoidOverlap { get => PinBehavior == "AvoidOverlap"; set { if (value) PinBehavior = "AvoidOverlap"; } }
    public bool IsPinAlwaysOnTop { get => PinBehavior == "AlwaysOnTop"; set { if (value) PinBehavior = "AlwaysOnTop"; } }

    public bool HotStripInvisible
    {
        get => _settings.HotStripInvisible;
        set { _settings.HotStripInvisible = value; OnPropertyChanged(nameof(HotStripInvisible)); }
    }

    public bool EdgeVerticalDeadZone
    {
        get => _settings.EdgeVerticalDeadZone;
        set { _settings.EdgeVerticalDeadZone = value; OnPropertyChanged(nameof(EdgeVerticalDeadZone)); }
    }

    public int HoverOpenDelayMs
    {
        get => _settings.HoverOpenDelayMs;
        // Clamped to 0–1000 ms; HoverOpenDelaySeconds is raised too because it is derived from the
        // same value.
        set { _settings.HoverOpenDelayMs = Math.Clamp(value, 0, 1000); OnPropertyChanged(nameof(HoverOpenDelayMs)); OnPropertyChanged(nameof(HoverOpenDelaySeconds)); }
    }
    /// <summary>
    /// Formats milliseconds as seconds with two decimals, e.g. 250 becomes 0.25 followed by the
    /// seconds suffix.
    /// </summary>
    public string HoverOpenDelaySeconds => $"{_settings.HoverOpenDelayMs / 1000.0:0.00} 秒";

    public string DockSide
    {
        get => _settings.DockSide;
        set { _settings.DockSide = value; OnPropertyChanged(nameof(DockSide)); OnPropertyChanged(nameof(IsDockLeft)); OnPropertyChanged(nameof(IsDockRight)); }
    }

    public bool IsDockLeft { get => DockSide == "Left"; set { if (value) DockSide = "Left"; } }
    public bool IsDockRight { get => DockSide == "Right"; set { if (value) DockSide = "Right"; } }

    public const double MinSidebarWidth = 200;
    public const double MaxSidebarWidth = 900;

    /// <summary>
    /// Reads and writes are clamped to MinSidebarWidth–MaxSidebarWidth and stored as a whole
    /// number, e.g. 950.4 stores 900 and 250.6 stores 251; an unchanged rounded value raises no
    /// notification.
    /// </summary>
    public double SidebarWidth
    {
        get => Math.Clamp(_settings.SidebarWidth, MinSidebarWidth, MaxSidebarWidth);
        set
        {
            int v = (int)Math.Round(Math.Clamp(value, MinSidebarWidth, MaxSidebarWidth));
            if (_settings.SidebarWidth == v) return;
            _settings.SidebarWidth = v;
            OnPropertyChanged(nameof(SidebarWidth));
        }
    }

    public string MonitorTarget
    {
        get => _settings.MonitorTarget;
        set { _settings.MonitorTarget = value; OnPropertyChanged(nameof(MonitorTarget)); OnPropertyChanged(nameof(IsMonitorAll)); OnPropertyChanged(nameof(IsMonitorPrimaryOnly)); OnPropertyChanged(nameof(IsMonitorSecondaryOnly)); }
    }
    public bool IsMonitorAll { get => MonitorTarget == "All"; set { if (value) MonitorTarget = "All"; } }
    public bool IsMonitorPrimaryOnly { get => MonitorTarget == "PrimaryOnly"; set { if (value) MonitorTarget = "PrimaryOnly"; } }
    public bool IsMonitorSecondaryOnly { get => MonitorTarget == "SecondaryOnly"; set { if (value) MonitorTarget = "SecondaryOnly"; } }

    /// <summary>
    /// Reports on for both a user-enabled and a policy-enabled startup. Setting starts an
    /// asynchronous change, and the getter keeps the old answer until the service returns the new
    /// state.
    /// </summary>
    public bool RunAtStartup
    {
        get => _startupState is StartupState.Enabled or StartupState.EnabledByPolicy;
        set => _ = ApplyRunAtStartupAsync(value);
    }

    public bool IsRunAtStartupDisabledByUser => _startupState == StartupState.DisabledByUser;

    private async System.Threading.Tasks.Task ApplyRunAtStartupAsync(bool enabled)
    {
        // The state returned by the service, not the requested value, becomes the new state; both
        // bound properties are then refreshed.
        _startupState = await _startupService.SetEnabledAsync(enabled);
        OnPropertyChanged(nameof(RunAtStartup));
        OnPropertyChanged(nameof(IsRunAtStartupDisabledByUser));
    }

    /// <summary>
    /// Initialize starts this without awaiting it; notifications are raised once the service
    /// answers.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshStartupStateAsync()
    {
        _startupState = await _startupService.GetStateAsync();
        OnPropertyChanged(nameof(RunAtStartup));
        OnPropertyChanged(nameof(IsRunAtStartupDisabledByUser));
    }

    /// <summary>
    /// Only groups and folders already in the collections get the flag; new ones copy it in
    /// AddShortcutGroup and AddFolderGroup.
    /// </summary>
    private void PropagateScrollbarSetting()
    {
        foreach (GroupItemViewModel g in Groups)
            g.HideScrollbar = _settings.HideGroupScrollbar;
        foreach (FolderViewModel f in Folders)
            f.HideScrollbar = _settings.HideGroupScrollbar;
    }

    /// <summary>
    /// Changes raise both view-mode flags and push the mode to every shortcut group and folder.
    /// </summary>
    public string ShortcutViewMode
    {
        get => _shortcutViewMode;
        set
        {
            _shortcutViewMode = value;
            _settings.ShortcutViewMode = value;
            OnPropertyChanged(nameof(ShortcutViewMode));
            OnPropertyChanged(nameof(IsIconView));
            OnPropertyChanged(nameof(IsDetailView));
            PropagateViewMode();
        }
    }

    public bool IsIconView { get => _shortcutViewMode == "Icon"; set { if (value) ShortcutViewMode = "Icon"; } }
    public bool IsDetailView { get => _shortcutViewMode == "Detail"; set { if (value) ShortcutViewMode = "Detail"; } }

    /// <summary>
    /// OfType skips the clipboard and temp-file groups, so only shortcut groups and folders receive
    /// the mode.
    /// </summary>
    private void PropagateViewMode()
    {
        foreach (ShortcutGroupViewModel g in Groups.OfType<ShortcutGroupViewModel>())
            g.ViewMode = _shortcutViewMode;
        foreach (FolderViewModel f in Folders)
            f.ViewMode = _shortcutViewMode;
    }

    public string AccentColorHex => _accentColorHex;

    public SolidColorBrush SidebarBrush
    {
        get => _sidebarBrush;
        private set { _sidebarBrush = value; OnPropertyChanged(nameof(SidebarBrush)); }
    }

    /// <summary>
    /// Stores the string as given and rebuilds the brush; the string must be one ColorConverter
    /// accepts, or RebuildSidebarBrush throws.
    /// </summary>
    public void SetAccentColor(string hexRgb)
    {
        _accentColorHex = hexRgb;
        _settings.AccentColor = hexRgb;
        OnPropertyChanged(nameof(AccentColorHex));
        RebuildSidebarBrush();
    }

    public int SidebarOpacity
    {
        get => _settings.SidebarOpacity;
        set { _settings.SidebarOpacity = value; OnPropertyChanged(nameof(SidebarOpacity)); RebuildSidebarBrush(); }
    }

    /// <summary>
    /// Combines the accent's RGB with an alpha taken from SidebarOpacity as a percentage, e.g. 80
    /// gives 0.8 × 255 = 204, and 50 gives 127.5, which Math.Round turns into 128.
    /// </summary>
    private void RebuildSidebarBrush()
    {
        Color color = (Color)ColorConverter.ConvertFromString(_accentColorHex);
        byte alpha = (byte)Math.Round(_settings.SidebarOpacity / 100.0 * 255);
        SidebarBrush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
    }

    /// <summary>
    /// Converts the older plain-text clipboard list into typed entries once. It runs only when no
    /// typed entries exist yet and some old text does, drops empty strings, and clears the old list
    /// so a later load does not convert it again.
    /// </summary>
    private void MigrateLegacyClipboardHistory()
    {
        if (_settings.ClipboardEntries.Count > 0)
            return;
        if (_settings.ClipboardHistory.Count == 0)
            return;

        _settings.ClipboardEntries = _settings.ClipboardHistory
            .Where(t => !string.IsNullOrEmpty(t))
            .Select(t => new ClipboardHistoryEntry { Type = "Text", Text = t })
            .ToList();
        _settings.ClipboardHistory.Clear();
    }

    /// <summary>
    /// Must run before the view model is used: it replaces _settings and rebuilds the gadget,
    /// group, folder and recent collections, clearing each one before refilling it.
    /// </summary>
    public void Initialize()
    {
        // Not awaited, so RunAtStartup reports the default Disabled state until the service
        // answers.
        _ = RefreshStartupStateAsync();
        _settings = _settingsService.Load();

        // These backing fields are assigned directly, so no change notifications are raised for
        // them here.
        _shortcutViewMode = _settings.ShortcutViewMode ?? "Icon";
        _accentColorHex = string.IsNullOrEmpty(_settings.AccentColor) ? "#1E1E2E" : _settings.AccentColor;
        Color accentColor = (Color)ColorConverter.ConvertFromString(_accentColorHex);
        byte initAlpha = (byte)Math.Round(_settings.SidebarOpacity / 100.0 * 255);
        _sidebarBrush = new SolidColorBrush(Color.FromArgb(initAlpha, accentColor.R, accentColor.G, accentColor.B));

        // MaxCount is set before the history loads, and migration runs first so converted old text
        // is included in the load.
        ClipboardVm.MaxCount = _settings.ClipboardMaxCount;
        MigrateLegacyClipboardHistory();
        ClipboardVm.LoadHistory(_settings.ClipboardEntries);

        // Only these three are gadgets; the clipboard and temp-file view models are placed among
        // the groups below.
        var gadgetMap = new System.Collections.Generic.Dictionary<string, GadgetItemViewModel>
        {
            ["Clock"] = ClockVm,
            ["Search"] = SearchVm,
            ["SystemMonitor"] = SysMonVm,
        };
        ClockVm.IsVisible = _settings.ShowClock;
        ClockVm.ClockFontWeight = string.IsNullOrEmpty(_settings.ClockFontWeight) ? "Bold" : _settings.ClockFontWeight;
        SearchVm.IsVisible = _settings.ShowSearch;
        SysMonVm.IsVisible = _settings.ShowSystemMonitor;
        ClipboardVm.IsVisible = _settings.ShowClipboard;
        TempFileVm.IsVisible = _settings.ShowTempFile;
        _showGroups = _settings.ShowGroups;
        _showFolders = _settings.ShowFolders;

        RecentItems.Clear();
        VisibleRecentItems.Clear();
        // Reads at most the first 50 saved entries and skips any entry with a blank path or a
        // command script.
        foreach (OmniDock.Models.ShortcutItem item in (_settings.RecentHistory ?? []).Take(50))
        {
            // コマンドは履歴から除外
            if (string.IsNullOrWhiteSpace(item.Path) || item.CommandScript is not null)
                continue;

            ShortcutItemViewModel vm = new()
            {
                Path = item.Path,
                Label = item.Label,
                RunAsAdmin = item.RunAsAdmin,
                BrowserPath = item.BrowserPath,
                LaunchFolder = item.LaunchFolder,
                CommandScript = item.CommandScript,
                ShowCommandWindow = item.ShowCommandWindow,
            };
            RecentItems.Add(vm);
            // アイコンを非同期取得
            ShortcutGroupViewModel.LoadItemIconAsync(vm);
        }
        // Fills VisibleRecentItems from the restored list according to RecentHistoryMaxCount.
        TrimRecentHistory();

        Gadgets.Clear();
        // The saved order wins. Unknown keys are ignored, and any gadget missing from the order is
        // appended afterwards, e.g. a saved order holding only SystemMonitor puts SystemMonitor
        // first, then the other two.
        var gadgetOrder = _settings.GadgetOrder.Count > 0
            ? _settings.GadgetOrder
            : ["Clock", "Search", "SystemMonitor"];
        foreach (string key in gadgetOrder)
        {
            if (gadgetMap.TryGetValue(key, out GadgetItemViewModel? gvm))
                Gadgets.Add(gvm);
        }
        foreach (var kv in gadgetMap)
        {
            if (!Gadgets.Contains(kv.Value))
                Gadgets.Add(kv.Value);
        }

        // Keyed by group Id; ToDictionary throws if the saved data holds two groups with the same
        // Id.
        var groupMap = _settings.ShortcutGroups.ToDictionary(
            d => d.Id, ShortcutGroupViewModel.FromData);
        Groups.Clear();
        // The ids clipboard and tempfile are reserved for the two built-in groups. A shortcut
        // group is removed from the map once placed, so what remains afterwards are the groups
        // missing from the saved order.
        foreach (string id in _settings.GroupOrder.Count > 0 ? _settings.GroupOrder : [])
        {
            if (id == "clipboard")
                Groups.Add(ClipboardVm);
            else if (id == "tempfile")
                Groups.Add(TempFileVm);
            else if (groupMap.TryGetValue(id, out ShortcutGroupViewModel? svm))
            {
                Groups.Add(svm);
                groupMap.Remove(id);
            }
        }
        // Groups absent from GroupOrder land after the ordered ones.
        foreach (ShortcutGroupViewModel svm in groupMap.Values)
            Groups.Add(svm);

        // The built-in groups are always present; they are appended at the end when the saved
        // order omitted them.
        if (!Groups.Contains(ClipboardVm))
            Groups.Add(ClipboardVm);
        if (!Groups.Contains(TempFileVm))
            Groups.Add(TempFileVm);

        // Guarantees at least one shortcut group, inserted at the top.
        if (!Groups.OfType<ShortcutGroupViewModel>().Any())
            Groups.Insert(0, new ShortcutGroupViewModel());

        // Pushes the view mode and scrollbar flag to groups and folders; folders are rebuilt below
        // and set again there.
        PropagateViewMode();
        PropagateScrollbarSetting();

        // The default is written straight into the settings without a change notification.
        if (string.IsNullOrEmpty(_settings.PinBehavior))
            _settings.PinBehavior = "AvoidOverlap";

        // アイコン読み込みを最後に開始
        foreach (var svm in Groups.OfType<ShortcutGroupViewModel>())
            svm.StartLoadingIcons();

        // Uses the same ordering scheme as the groups: saved FolderOrder first, then any folder
        // not named in it; duplicate folder Ids make ToDictionary throw.
        var folderMap = _settings.Folders.ToDictionary(
            d => d.Id, FolderViewModel.FromData);
        Folders.Clear();
        foreach (string id in _settings.FolderOrder.Count > 0 ? _settings.FolderOrder : [])
        {
            if (folderMap.TryGetValue(id, out FolderViewModel? fvm))
            {
                Folders.Add(fvm);
                folderMap.Remove(id);
            }
        }
        foreach (FolderViewModel fvm in folderMap.Values)
            Folders.Add(fvm);
        foreach (FolderViewModel fvm in Folders)
        {
            fvm.ViewMode = _shortcutViewMode;
            fvm.HideScrollbar = _settings.HideGroupScrollbar;
        }

        // Subscribed last, so any HistoryChanged raised while loading above does not trigger a
        // save.
        ClipboardVm.HistoryChanged += ScheduleSaveSettings;
    }

    /// <summary>
    /// ScheduleSaveSettings creates this on first use and reuses it afterwards.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _saveDebounce;

    /// <summary>
    /// Debounces saving: each call restarts a one-second countdown, so a burst of changes produces
    /// one SaveSettings call a second after the last of them. The DispatcherTimer ticks on the
    /// dispatcher of the thread that first created it.
    /// </summary>
    public void ScheduleSaveSettings()
    {
        if (_saveDebounce is null)
        {
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            timer.Tick += (_, _) =>
            {
                // Stopped before saving so the timer fires only once per countdown.
                timer.Stop();
                SaveSettings();
            };
            _saveDebounce = timer;
        }
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    /// <summary>
    /// Inserts new groups just before the clipboard group, so they sit above it. The group takes
    /// the current view mode and scrollbar flag, but nothing is saved here.
    /// </summary>
    public ShortcutGroupViewModel AddShortcutGroup()
    {
        ShortcutGroupViewModel vm = new();
        vm.ViewMode = _shortcutViewMode;
        vm.HideScrollbar = _settings.HideGroupScrollbar;
        int clipIndex = Groups.IndexOf(ClipboardVm);
        if (clipIndex >= 0)
            Groups.Insert(clipIndex, vm);
        else
            Groups.Add(vm);
        return vm;
    }

    public void RemoveShortcutGroup(ShortcutGroupViewModel vm)
    {
        // Disposed before removal; settings are then saved at once rather than through the
        // debounce.
        vm.Dispose();
        Groups.Remove(vm);
        SaveSettings();
    }

    /// <summary>
    /// Folders are appended at the end; as with AddShortcutGroup, nothing is saved here.
    /// </summary>
    public FolderViewModel AddFolderGroup()
    {
        FolderViewModel vm = new();
        vm.ViewMode = _shortcutViewMode;
        vm.HideScrollbar = _settings.HideGroupScrollbar;
        Folders.Add(vm);
        return vm;
    }

    public void RemoveFolderGroup(FolderViewModel vm)
    {
        vm.Dispose();
        Folders.Remove(vm);
        SaveSettings();
    }

    /// <summary>
    /// Copies the state held by the child view models back into _settings, rebuilds ordered lists
    /// for gadgets, groups and folders, and writes everything in one Save call.
    /// </summary>
    public void SaveSettings()
    {
        _settings.ShowClock = ClockVm.IsVisible;

        // Cancels any pending debounced save, since this call writes the current state anyway.
        _saveDebounce?.Stop();

        _settings.ClockFontWeight = ClockVm.ClockFontWeight;
        _settings.ShowSearch = SearchVm.IsVisible;
        _settings.ShowSystemMonitor = SysMonVm.IsVisible;
        _settings.ShowClipboard = ClipboardVm.IsVisible;
        _settings.ShowTempFile = TempFileVm.IsVisible;
        _settings.ShowGroups = _showGroups;
        _settings.ShowFolders = _showFolders;
        // Rebuilt from the full RecentItems list, not only its visible part.
        _settings.RecentHistory = RecentItems.Select(x => new OmniDock.Models.ShortcutItem
        {
            Path = x.Path,
            Label = x.Label,
            RunAsAdmin = x.RunAsAdmin,
            BrowserPath = x.BrowserPath,
            LaunchFolder = x.LaunchFolder,
            CommandScript = x.CommandScript,
            ShowCommandWindow = x.ShowCommandWindow,
        }).ToList();
        _settings.ClipboardMaxCount = ClipboardVm.MaxCount;
        _settings.ShortcutViewMode = _shortcutViewMode;
        _settings.AccentColor = _accentColorHex;
        _settings.ClipboardEntries = ClipboardVm.ToEntries().ToList();
        _settings.GadgetOrder = Gadgets.Select(g => g.Key).ToList();
        var groupOrder = new System.Collections.Generic.List<string>();
        var groupDataList = new System.Collections.Generic.List<ShortcutGroupData>();
        // Built-in groups are written only as their reserved ids in GroupOrder, and only shortcut
        // groups contribute data to ShortcutGroups, which matches how Initialize reads them back.
        foreach (GroupItemViewModel g in Groups)
        {
            if (g is ShortcutGroupViewModel svm)
            {
                groupOrder.Add(svm.Id);
                groupDataList.Add(svm.ToData());
            }
            else if (g is ClipboardHistoryViewModel)
            {
                groupOrder.Add("clipboard");
            }
            else if (g is TempFileViewModel)
            {
                groupOrder.Add("tempfile");
            }
        }
        _settings.GroupOrder = groupOrder;
        _settings.ShortcutGroups = groupDataList;
        _settings.FolderOrder = Folders.Select(f => f.Id).ToList();
        _settings.Folders = Folders.Select(f => f.ToData()).ToList();
        _settingsService.Save(_settings);
    }
}
