/*
 * Runs an edge-docked sidebar window that grows from zero width when the cursor reaches a monitor
 * edge, and shrinks again on a short timer unless a flag in IsPinned holds it open. The
 * constructor sets a rough position, OnSourceInitialized registers the Win32 pieces (AppBar,
 * foreground hook, timers, system events), and InitializeViewModel later binds the view model and
 * applies its settings. Edge triggers come from a 30 ms cursor poll and a low-level mouse hook.
 * The hook also follows Explorer windows dragged onto the group area to create groups. Group and
 * folder lists reorder through mouse-capture drags with a snapshot ghost, and Window_Closing tears
 * the subscriptions, hooks and services down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using OmniDock.Controls;
using OmniDock.Services;
using OmniDock.ViewModels;

namespace OmniDock;

public partial class MainWindow : Window
{
    /// <summary>
    /// The one view model behind every panel. It exists from construction, but its Initialize runs
    /// only in InitializeViewModel, after the window has loaded.
    /// </summary>
    private readonly MainViewModel _vm    = new();
    /// <summary>
    /// Started by Expand and the drag-enter expansions and stopped by Collapse, so sampling follows
    /// the expanded state. AttachSystemMonitor hands it to the gadget, and Window_Closing disposes
    /// it.
    /// </summary>
    private readonly SystemMonitorService _sysMonService = new();
    /// <summary>
    /// Its ClipboardChanged event is forwarded to the clipboard view model through
    /// Dispatcher.Invoke, so the view model is only touched on the UI thread.
    /// </summary>
    private readonly ClipboardMonitorService _clipService = new();

    /// <summary>
    /// Last foreground window owned by another process, recorded by OnForegroundChanged.
    /// PasteToLastActiveWindowAsync sends Ctrl+V to it, and IntPtr.Zero means nothing has been seen
    /// yet.
    /// </summary>
    private IntPtr _prevForegroundWindow = IntPtr.Zero;
    /// <summary>
    /// Handle from SetWinEventHook. Window_Closing releases it and resets it to zero.
    /// </summary>
    private IntPtr _winEventHook  = IntPtr.Zero;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable and is not collected
    /// while the hook is installed.
    /// </summary>
    private WinEventDelegate? _winEventProc;
    /// <summary>
    /// Filled in OnSourceInitialized and compared against the owner of each new foreground window
    /// so that activating this sidebar never replaces the paste target.
    /// </summary>
    private uint _selfProcessId;

    // ── Service instances ──
    private RecentDocumentService? _recentDocumentService;
    /// <summary>
    /// Created in InitializeViewModel. It can be null when a foreground event arrives earlier,
    /// which is why OnForegroundChanged calls it with ?.
    /// </summary>
    private ForegroundAppTracker? _foregroundAppTracker;

    // ── State ──
    private bool _isExpanded;
    /// <summary>
    /// Toggled only by the pin button. Unlike the other flags, it also decides whether AppBar space
    /// is reserved and whether a paste ends with a collapse.
    /// </summary>
    private bool _isUserPinned;
    /// <summary>
    /// True while the settings panel replaces the main panel, between SettingsBtn_Click and
    /// BackBtn_Click.
    /// </summary>
    private bool _isSettingsOpen;
    /// <summary>
    /// Set around gadget DoDragDrop and for the whole of a group or folder capture drag. The
    /// cleanup methods clear it.
    /// </summary>
    private bool _isDragging;        // 内部並べ替えドラッグ中
    /// <summary>
    /// Set on the UI thread when the mouse hook decides an Explorer window is being dragged, and
    /// cleared on button release.
    /// </summary>
    private bool _explorerWindowDragging; // Explorer ウィンドウのドラッグ中
    /// <summary>
    /// A counter, so overlapping menus, the folder dialog and the resize grip each hold the sidebar
    /// open until all of them have closed. While it is above zero, EnsureTopmost does nothing.
    /// </summary>
    private int _openMenuCount;
    // クリップボード項目のペースト操作中フラグ。ペースト完了前にサイドバーが自動で
    // 消えないようこのフラグで抑止する。
    private bool _isPasting;
    // グループ／フォルダの表示名をインライン編集中のフラグ。編集開始から完了までの間は、
    // ホバー展開の維持や他操作中と同様にサイドバーを自動収納させないための抑止。
    private bool _isRenaming;
    /// <summary>
    /// Recreated on every ScheduleCollapse and nulled by CancelCollapse. When it ticks it checks
    /// IsPinned again before collapsing.
    /// </summary>
    private DispatcherTimer? _collapseTimer;
    // ホバー開始から展開までの遅延タイマー（HoverOpenDelayMs > 0 の場合のみ使用）
    private DispatcherTimer? _openDelayTimer;
    /// <summary>
    /// 30 ms timer that samples GetCursorPos and calls CheckHotStripEdge, separately from the mouse
    /// hook, which calls the same method on mouse moves.
    /// </summary>
    private DispatcherTimer? _edgePollTimer;

    // ── Foreground tracking / monitors ──
    private double _dpiScaleX = 1.0;

    // ── Win32 ──
    private const uint GA_ROOT = 2;
    /// <summary>
    /// Posted to an Explorer window after a group has been created from its folder.
    /// </summary>
    private const uint WM_CLOSE = 0x0010;
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    /// <summary>
    /// Used by ForceSetForegroundWindow to join input queues temporarily when a plain
    /// SetForegroundWindow is refused.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax,
        IntPtr hmodWinEventProc, WinEventDelegate lpfnWinEventProc,
        uint idProcess, uint idThread, uint dwFlags);
    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hWinEventHook);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentProcessId();

    // ── SendInput / INPUT 構造体 (x64: 40 bytes) ──
    private delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType,
        IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);
    /// <summary>
    /// Used as both the minimum and maximum of the hook range, so the callback only receives
    /// foreground changes.
    /// </summary>
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    /// <summary>
    /// Out-of-context hooks run the callback in this process, on the thread that installed the
    /// hook, so OnForegroundChanged can touch fields without locking.
    /// </summary>
    private const uint WINEVENT_OUTOFCONTEXT  = 0x0000;
    /// <summary>
    /// Virtual-key codes for the Ctrl+V sequence that SendCtrlV builds.
    /// </summary>
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_V       = 0x56;
    private const uint INPUT_KEYBOARD  = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint SWP_NOSIZE     = 0x0001;
    private const uint SWP_NOMOVE     = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    /// <summary>
    /// The special insert-after handle -1 puts the window in the topmost band. Both EnsureTopmost
    /// and ForcePopupTopmost use it.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    /// <summary>
    /// Reasserts the topmost state every two seconds. Window_Closing stops it.
    /// </summary>
    private DispatcherTimer? _topmostTimer;

    /// <summary>
    /// Layout must match the native INPUT: a type tag followed by the union. Marshal.SizeOf of this
    /// struct is passed as cbSize to SendInput.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint   type;
        public InputUnion U;
    }

    /// <summary>
    /// All three members overlap at offset 0, so the union is as large as its largest member. That
    /// size is what gives INPUT its native size, even though only the keyboard member is ever
    /// filled.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT    mi;
        [FieldOffset(0)] public KEYBDINPUT    ki;
        [FieldOffset(0)] public HARDWAREINPUT hi;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint   dwFlags;
        public uint   time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// These two are declared only so the union reaches its full native size. No code here writes
    /// to them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MOUSEINPUT    { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)] private struct HARDWAREINPUT { public uint uMsg; public ushort wParamL, wParamH; }

    // ── AppBar constants ──
    private const uint ABM_NEW    = 0x0;
    /// <summary>
    /// AppBar messages in the order used: NEW registers, QUERYPOS asks the shell to adjust a
    /// rectangle, SETPOS commits it, REMOVE unregisters.
    /// </summary>
    private const uint ABM_REMOVE = 0x1;
    private const uint ABM_QUERYPOS = 0x2;
    private const uint ABM_SETPOS   = 0x3;
    /// <summary>
    /// Edge codes for uEdge. DockSide "Left" maps to ABE_LEFT, and every other value maps to
    /// ABE_RIGHT.
    /// </summary>
    private const uint ABE_LEFT  = 0;
    private const uint ABE_RIGHT = 2;

    [DllImport("shell32.dll")]
    private static extern uint SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Sequential layout mirroring the shell structure. cbSize is always set from Marshal.SizeOf
    /// before a call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct APPBARDATA
    {
        public uint   cbSize;
        public IntPtr hWnd;
        public uint   uCallbackMessage;
        public uint   uEdge;
        public RECT   rc;
        public int    lParam;
    }

    /// <summary>
    /// Physical pixel rectangle. Right and Bottom are exclusive, as CollapseIfCursorOutside treats
    /// them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    // Group/folder carousel reorder drag state
    private bool _groupCaptureDragging;
    /// <summary>
    /// In window coordinates (GetPosition(null)), compared with later moves to pass the 4-DIP drag
    /// threshold.
    /// </summary>
    private Point _groupCaptureDragStartPoint;
    private GroupItemViewModel? _groupCaptureDragItem;
    private FrameworkElement? _groupCaptureDragContainer;
    private Rectangle? _groupCaptureDragGhost;
    /// <summary>
    /// Where the cursor sat inside the container when the drag began. Subtracting it keeps the
    /// ghost under the same grab point as the cursor moves.
    /// </summary>
    private Point _groupCaptureDragGhostOffset;
    /// <summary>
    /// -1 when no drag is active. During a drag it holds the last index sent to AnimateGroupShift,
    /// so animations restart only when the target changes.
    /// </summary>
    private int _groupCaptureDragCurrentTargetIndex = -1;
    /// <summary>
    /// Vertical centres of the non-dragged containers, measured once at drag start in ItemsControl
    /// coordinates. Later moves compare against these fixed values rather than the animated
    /// positions.
    /// </summary>
    private readonly List<(object item, double centerY)> _groupDragSlots = new();

    /// <summary>
    /// Folder drag state mirrors the group fields one for one and is handled by the parallel
    /// Folder* methods.
    /// </summary>
    private bool _folderCaptureDragging;
    private Point _folderCaptureDragStartPoint;
    private FolderViewModel? _folderCaptureDragItem;
    private FrameworkElement? _folderCaptureDragContainer;
    private Rectangle? _folderCaptureDragGhost;
    private Point _folderCaptureDragGhostOffset;
    private int _folderCaptureDragCurrentTargetIndex = -1;
    private readonly List<(object item, double centerY)> _folderDragSlots = new();

    /// <summary>
    /// Tags placed on the ghost rectangles so RemoveDragGhosts can find and remove only the ghosts
    /// of one list from the shared DragCanvas.
    /// </summary>
    private const string GroupDragGhostTag  = "GroupDragGhost";
    private const string FolderDragGhostTag = "FolderDragGhost";

    // ── Drag & drop ──
    private GadgetItemViewModel? _draggingGadget;
    /// <summary>
    /// Window-coordinate press point for a gadget handle. It is compared by IsDragDistance before
    /// DoDragDrop starts.
    /// </summary>
    private Point _dragStartPoint;

    internal void RecordLaunch(ShortcutItemViewModel item)
    {
        _vm.RecordLaunch(item);
    }

    /// <summary>
    /// Any single true flag or an open menu keeps the sidebar expanded. Collapse timers check this
    /// again when they fire, so a flag set during the 150 ms wait still prevents the collapse.
    /// </summary>
    private bool IsPinned =>
        _isUserPinned || _isSettingsOpen || _isDragging || _explorerWindowDragging || _openMenuCount > 0 || _isPasting || _isRenaming;

    // 名前変更の開始／完了通知。編集中はサイドバーを自動収納させない。
    internal void NotifyRenameStart()
    {
        _isRenaming = true;
        // Stops a collapse that is already counting down, so the editor is not hidden while the
        // name is being typed.
        CancelCollapse();
    }

    internal void NotifyRenameEnd()
    {
        _isRenaming = false;
        // Collapse is scheduled only when nothing else pins the sidebar and the cursor is not over
        // it. Otherwise SideBar_MouseLeave handles it later.
        if (!IsPinned && !SideBar.IsMouseOver)
            ScheduleCollapse();
    }

    internal void NotifyMenuOpen()
    {
        // Each open must be matched by one NotifyMenuClose. The folder dialog and the resize grip
        // use the same pair.
        _openMenuCount++;
        CancelCollapse();
    }

    internal void NotifyMenuClose()
    {
        // Floored at zero. An extra close would otherwise leave -1, and the next open would bring
        // it only to 0 and fail to pin.
        _openMenuCount = Math.Max(0, _openMenuCount - 1);
        if (!IsPinned && !SideBar.IsMouseOver)
            ScheduleCollapse();
    }

    // ────────────────────────────────────────────
    public MainWindow()
    {
        InitializeComponent();

        // Starting position: full work-area height against the right edge of the primary screen.
        // ApplySidebarWidth, ApplyDockSide and ApplyMonitorTarget correct it once settings are
        // loaded.
        var wa = SystemParameters.WorkArea;
        Top    = wa.Top;
        Height = wa.Height;
        Left   = SystemParameters.PrimaryScreenWidth - SidebarWidth;

        Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribed first so the deferred setup runs once even if Loaded is raised again.
        Loaded -= MainWindow_Loaded;
        // ContextIdle has a higher priority than ApplicationIdle, so InitializeViewModel runs
        // before the virtual-desktop pinning.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, PinToAllVirtualDesktops);
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, InitializeViewModel);
    }

    private void InitializeViewModel()
    {
        // Must run before any binding below, because the collections and settings read afterwards
        // come from it.
        _vm.Initialize();

        // Recent document / foreground tracking services
        _recentDocumentService = new RecentDocumentService(Dispatcher, path => _vm.RecordExternalUse(path));
        // Not awaited, so initialization continues while the service starts.
        _recentDocumentService.StartAsync();
        _foregroundAppTracker = new ForegroundAppTracker(path => _vm.RecordExternalUse(path));

        // Set after Initialize so bindings see the loaded values rather than the defaults.
        DataContext = _vm;
        SettingsPanelCtrl.DataContext = _vm;

        // Gadgets: MainViewModel.Gadgets (ObservableCollection<GadgetItemViewModel>) の
        // すべてのガジェットを ItemsControl にバインド。
        GadgetItemsControl.ItemsSource = _vm.Gadgets;

        // Groups carousel
        GroupItemsControl.ItemsSource = _vm.Groups;
        // Groups and folders are separate ItemsControls with separate drag state.
        FolderItemsControl.ItemsSource = _vm.Folders;

        // If capture is lost while a reorder drag is running, the drag is ended so it commits and
        // cleans up. The OriginalSource check ignores capture changes raised by descendants.
        GroupItemsControl.LostMouseCapture += (_, ev) =>
        {
            if (_groupCaptureDragging && ev.OriginalSource == GroupItemsControl)
                EndGroupCaptureDrag();
        };
        FolderItemsControl.LostMouseCapture += (_, ev) =>
        {
            if (_folderCaptureDragging && ev.OriginalSource == FolderItemsControl)
                EndFolderCaptureDrag();
        };

        // Applied once now, and again whenever SidebarBrush changes.
        ApplyAccentTheme();
        // Routes each setting to the method that applies it. PinBehavior changes recompute the
        // reserved AppBar width, which is 0 unless user-pinned with AvoidOverlap.
        _vm.PropertyChanged += (_, ev) =>
        {
            if (ev.PropertyName == nameof(MainViewModel.SidebarBrush))
                ApplyAccentTheme();
            if (ev.PropertyName == nameof(MainViewModel.PinBehavior))
                UpdateAppBarReservation(GetPinReservationWidth());
            if (ev.PropertyName == nameof(MainViewModel.HotStripInvisible))
                ApplyHotStripMode();
            if (ev.PropertyName == nameof(MainViewModel.DockSide))
                ApplyDockSide();
            if (ev.PropertyName == nameof(MainViewModel.MonitorTarget))
                ApplyMonitorTarget();
            // Reattached only when the monitor is switched on, at Loaded priority, so the gadget
            // container has time to be generated first.
            if (ev.PropertyName == nameof(MainViewModel.ShowSystemMonitor) && _vm.ShowSystemMonitor)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, AttachSystemMonitor);
        };

        // CollectionChanged: groups — save and subscribe to FolderPath changes
        SetupGroupAutoSave();
        // Every add, remove or move in either list saves and rehooks the item events.
        // SetupGroupAutoSave tolerates repeated calls.
        _vm.Groups.CollectionChanged   += (_, _) => { _vm.SaveSettings(); SetupGroupAutoSave(); };
        _vm.Folders.CollectionChanged  += (_, _) => { _vm.SaveSettings(); SetupGroupAutoSave(); };

        // Size + position
        ApplySidebarWidth(_vm.SidebarWidth);
        ApplyDockSide();
        ApplyMonitorTarget();
        ApplyHotStripMode();
        UpdatePinButton();

        // system monitor attach (needs visual tree)
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, AttachSystemMonitor);
    }

    /// <summary>
    /// Removes each handler before adding it, so calling this after every collection change never
    /// subscribes twice. Only ShortcutGroupViewModel entries of Groups are hooked.
    /// </summary>
    private void SetupGroupAutoSave()
    {
        foreach (var g in _vm.Groups.OfType<ShortcutGroupViewModel>())
        {
            g.PropertyChanged -= OnGroupSettingChanged;
            g.PropertyChanged += OnGroupSettingChanged;
            g.ShortcutsReordered -= OnShortcutsReordered;
            g.ShortcutsReordered += OnShortcutsReordered;
        }
        foreach (var f in _vm.Folders)
        {
            f.ItemsReordered -= OnShortcutsReordered;
            f.ItemsReordered += OnShortcutsReordered;
        }
    }

    private void OnGroupSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties trigger a save. Other group property changes are saved by
        // later saves, such as the one in BackBtn_Click.
        if (e.PropertyName is "FolderPath" or "MemoFilePath")
            _vm.SaveSettings();
    }

    private void OnShortcutsReordered(object? sender, EventArgs e)
    {
        _vm.SaveSettings();
    }

    // ── Source initialized (Win32) ──
    private IntPtr _hwnd = IntPtr.Zero; // HWND cache

    protected override void OnSourceInitialized(EventArgs e)
    {
        // The HWND exists from here on, so the clipboard service, the hooks and the AppBar are all
        // set up in this method rather than in the constructor.
        base.OnSourceInitialized(e);

        _clipService.ClipboardChanged += () =>
            Dispatcher.Invoke(() => _vm.ClipboardVm.OnClipboardChanged());
        _clipService.Initialize(this);

        _selfProcessId  = GetCurrentProcessId();

        // foreground-window tracking
        _winEventProc = OnForegroundChanged;
        // idProcess and idThread of 0 hook every process and thread on the desktop.
        _winEventHook = SetWinEventHook(
            EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, _winEventProc,
            0, 0, WINEVENT_OUTOFCONTEXT);

        var window = new WindowInteropHelper(this);
        _hwnd = window.Handle;
        // Taken from the composition target. It falls back to 1.0 when no presentation source is
        // available yet.
        _dpiScaleX      = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        // Needs _hwnd, because RegisterAppBar returns early while it is zero.
        RegisterAppBar();

        // Monitor management
        var primaryScreenCenter = new POINT { x = (int)(SystemParameters.PrimaryScreenWidth * _dpiScaleX / 2), y = (int)(SystemParameters.PrimaryScreenHeight * _dpiScaleX / 2) };
        // The starting host monitor is the one nearest the primary centre. The edge checks and
        // ApplyMonitorTarget can switch it later.
        _currentMonitorHandle = MonitorFromPoint(primaryScreenCenter, MONITOR_DEFAULTTONEAREST);
        _currentMonitorPhysRect = QueryMonitorInfo(_currentMonitorHandle).rcMonitor;

        // Static SystemEvents hold their handlers, so Window_Closing removes all four of these
        // again.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.SessionEnding += OnSessionEnding;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

        // The tick calls EnsureTopmost, which is skipped while a menu is open.
        _topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _topmostTimer.Tick += (_, _) => EnsureTopmost();
        _topmostTimer.Start();

        // Edge-detection poll timer
        _edgePollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        // If GetCursorPos fails, the tick is skipped. The hook path still calls CheckHotStripEdge
        // on every mouse move.
        _edgePollTimer.Tick += (_, _) =>
        {
            if (GetCursorPos(out var pt))
                CheckHotStripEdge(pt);
        };
        _edgePollTimer.Start();
    }

    // ── Pin this window onto every Windows 11 virtual desktop ──
    // Strategy (multi-layer):
    //   1) WindowsDesktop.WindowExtensions.Pin() — pin via the library
    //   2) If already pinned, skip
    //   3) As backup, subscribe to VirtualDesktop.CurrentChanged and MoveToDesktop
    private void PinToAllVirtualDesktops()
    {
        // Counts as success only if IsPinned reports true after the Pin call. Any exception from
        // the library leaves success false.
        bool success = false;
        try
        {
            if (!WindowsDesktop.WindowExtensions.IsPinned(this))
                WindowsDesktop.WindowExtensions.Pin(this);
            success = WindowsDesktop.WindowExtensions.IsPinned(this);
        }
        catch (Exception)
        {
            // Library API unsupported — fall through to fallback handler
        }

        // Once pinning is confirmed, no desktop-switch handler is attached.
        if (success) return;

        // Fallback: explicitly follow on desktop switch
        try
        {
            // Each desktop switch moves the window to the new desktop and reasserts topmost on the
            // UI thread. The handler stays subscribed for the life of the process.
            WindowsDesktop.VirtualDesktop.CurrentChanged += (_, args) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        WindowsDesktop.WindowExtensions.MoveToDesktop(this, args.NewDesktop);
                        EnsureTopmost();
                    }
                    catch (Exception) { /* placement failure is non-fatal */ }
                });
            };
        }
        catch (Exception) { /* placement failure is non-fatal */ }
    }

    private void EnsureTopmost()
    {
        // Does nothing before the HWND exists or while any menu or dialog is counted as open.
        if (_hwnd == IntPtr.Zero || _openMenuCount > 0) return;
        SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Same topmost call for another window handle, such as a popup. Zero is ignored.
    /// </summary>
    internal static void ForcePopupTopmost(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    // ── Display configuration change ──
    // Re-apply the target monitor and the topmost state.
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // Run after the current change notification has completed
        Dispatcher.BeginInvoke(() =>
        {
            // Runs after the notification returns: it recomputes whether a secondary monitor
            // exists, moves the window if needed, and restores topmost.
            ApplyMonitorTarget();
            EnsureTopmost();
        });
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Only Resume triggers the resync. Suspend and other modes are ignored.
        if (e.Mode == PowerModes.Resume)
            ScheduleResyncCollapse();
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Logon and unlock resync. Locking and other switch reasons do nothing.
        if (e.Reason is SessionSwitchReason.SessionLogon or SessionSwitchReason.SessionUnlock)
            ScheduleResyncCollapse();
    }

    private void OnSessionEnding(object? sender, SessionEndingEventArgs e)
    {
        // Saves before the session ends. Any exception is swallowed so the shutdown is not
        // blocked.
        try { _vm.SaveSettings(); } catch { }
    }

    /// <summary>
    /// After resume or unlock the visual state may not match the cursor until the next mouse move.
    /// Wait briefly, restore the topmost state, then collapse if the cursor is outside the window.
    /// </summary>
    private void ScheduleResyncCollapse()
    {
        // A new one-shot timer for each call. It stops itself on its first tick, 400 ms later.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            // Asks WPF to recompute which elements the mouse is over, since no mouse move may have
            // happened after the resume.
            try { Mouse.Synchronize(); } catch { /* ignore */ }
            EnsureTopmost();
            CollapseIfCursorOutside();
        };
        t.Start();
    }

    private void CollapseIfCursorOutside()
    {
        // Nothing to do if already collapsed or pinned, or if the cursor or window rectangle
        // cannot be read.
        if (!_isExpanded || IsPinned) return;
        if (!GetCursorPos(out var p)) return;
        if (!GetWindowRect(_hwnd, out var r))
            return;
        // Both values are physical pixels, and Right and Bottom are exclusive. With a window
        // spanning 1620..1920, x=1919 is inside and x=1920 is outside.
        bool inside = p.x >= r.Left && p.x < r.Right && p.y >= r.Top && p.y < r.Bottom;
        if (!inside) Collapse();
    }

    private void OnForegroundChanged(IntPtr hHook, uint eventType, IntPtr hwnd,
        int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
    {
        // Null handles are dropped before the owning process is queried.
        if (hwnd == IntPtr.Zero) return;
        GetWindowThreadProcessId(hwnd, out uint eventPid);
        // Clicking the sidebar itself makes it the foreground window. Skipping this process keeps
        // the previous app as the paste target.
        if (eventPid == _selfProcessId) return;   // ignore transient focus on our own UI
        _prevForegroundWindow = hwnd;
        // Passes only the process ID on. The tracker turns it into a path through the callback set
        // up in InitializeViewModel.
        _foregroundAppTracker?.OnForeground(eventPid);
    }

    // ─────────────────────────────────────────
    //  クリップボード項目を書き出してから直前ウィンドウに Ctrl+V を送る
    // ─────────────────────────────────────────
    internal async Task PasteToLastActiveWindowAsync(ClipboardItemViewModel item)
    {
        // ペースト操作の間は _isPasting を立てて IsPinned に含め、(mouse leave や
        // 遅延収納で) ペースト完了前にメニューが消えないようにする。
        _isPasting = true;
        // Stops any pending collapse at once. _isPasting keeps later ones from firing until the
        // finally block runs.
        CancelCollapse();
        try
        {
            // WriteToClipboard（リトライ付き）で書き出す。
            // 書き出しに失敗したらペーストしない（古い内容を貼るのを防ぐ）。
            if (!TryWriteToClipboardWithRetry(item)) return;

            // The target must still exist and not be minimized. Otherwise nothing is pasted,
            // although the clipboard already holds the item.
            var target = _prevForegroundWindow;
            if (target == IntPtr.Zero || !IsWindow(target) || IsIconic(target))
                return;

            // Waits 120 ms so the target can become active before the keystrokes, then 50 ms after
            // them so the paste can begin before the sidebar collapses.
            ForceSetForegroundWindow(target);
            await Task.Delay(120);

            SendCtrlV();
            await Task.Delay(50);
        }
        finally
        {
            // Runs on every path, including the early returns. It collapses directly unless the
            // user pinned the sidebar, even if other pin flags are set.
            _isPasting = false;
            if (!_isUserPinned) Collapse();
        }
    }

    private static void ForceSetForegroundWindow(IntPtr target)
    {
        // When SetForegroundWindow is refused, this thread's input is attached to the target's
        // thread, the call is retried, and the threads are always detached in finally.
        if (SetForegroundWindow(target)) return;
        uint myTid  = GetCurrentThreadId();
        uint tgtTid = GetWindowThreadProcessId(target, out _);
        // Attaching a thread to itself is not meaningful, so the method stops there.
        if (myTid == tgtTid) return;
        if (AttachThreadInput(myTid, tgtTid, true))
        {
            try   { SetForegroundWindow(target); }
            finally { AttachThreadInput(myTid, tgtTid, false); }
        }
    }

    private static void SendCtrlV()
    {
        // Ctrl down, V down, V up, Ctrl up. One SendInput call inserts all four together, so other
        // input cannot land between them.
        var inputs = new INPUT[]
        {
            new INPUT { type = INPUT_KEYBOARD, U = new InputUnion { ki = new KEYBDINPUT { wVk = VK_CONTROL } } },
            new INPUT { type = INPUT_KEYBOARD, U = new InputUnion { ki = new KEYBDINPUT { wVk = VK_V } } },
            new INPUT { type = INPUT_KEYBOARD, U = new InputUnion { ki = new KEYBDINPUT { wVk = VK_V, dwFlags = KEYEVENTF_KEYUP } } },
            new INPUT { type = INPUT_KEYBOARD, U = new InputUnion { ki = new KEYBDINPUT { wVk = VK_CONTROL, dwFlags = KEYEVENTF_KEYUP } } },
        };
        // The element size passed must be the marshalled INPUT size, or SendInput rejects the
        // array.
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    // ── クリップボードが他プロセスに開かれていて書き込めない場合に備えたリトライ ──
    private static bool TryWriteToClipboardWithRetry(ClipboardItemViewModel item)
    {
        // Only exceptions are retried, up to 5 times with a 20 ms sleep between attempts, blocking
        // the UI thread for at most about 100 ms. A false return from WriteToClipboard is returned
        // immediately and not retried.
        const int maxAttempts = 5;
        for (int i = 0; i < maxAttempts; i++)
        {
            try
            {
                return item.WriteToClipboard();
            }
            catch
            {
                Thread.Sleep(20);
            }
        }
        return false;
    }

    // ─────────────────────────────────────────
    //  SystemMonitorService → attach visual gadget
    //  ItemsControl のテンプレート展開後にコードビハインドから CPU/MEM/NET 画面描画要素へ
    //  Service を渡す（GadgetItemsControl.ItemsSource は _vm.Gadgets にバインド済み）
    // ─────────────────────────────────────────
    private void AttachSystemMonitor()
    {
        // Uses the first system monitor gadget only. It returns if that gadget's container or
        // control is not in the visual tree yet, and a later call, such as the one after
        // ShowSystemMonitor is set, can try again.
        foreach (var g in _vm.Gadgets)
        {
            if (g is SystemMonitorGadgetViewModel)
            {
                var container = GadgetItemsControl.ItemContainerGenerator.ContainerFromItem(g) as FrameworkElement;
                var gadget = FindVisualChild<SystemMonitorGadget>(container);
                if (gadget == null) return;
                gadget.AttachService(_sysMonService);
                return;
            }
        }
    }

    // ─────────────────────────────────────────
    //  Window Movement / Monitor Management
    // ─────────────────────────────────────────
    private void HotStrip_MouseEnter(object sender, MouseEventArgs e) { CancelCollapse(); ScheduleExpand(); }
    /// <summary>
    /// A leave only matters while a delayed open is pending. Once expanded, leaving the strip is
    /// handled by the sidebar's own leave event.
    /// </summary>
    private void HotStrip_MouseLeave(object sender, MouseEventArgs e)
    {
        // 開くディレイ中にカーソルが離れたらタイマーをキャンセル（誤操作防止）
        if (!_isExpanded)
            CancelScheduledExpand();
    }

    /// <summary>
    /// A drag from another app expands the sidebar at once, with no delay or animation. The running
    /// width animation is cleared first, because it would otherwise override the local Width value.
    /// </summary>
    private void HotStrip_DragEnter(object sender, DragEventArgs e)
    {
        CancelCollapse();
        if (!_isExpanded)
        {
            _isExpanded = true;
            SideBar.BeginAnimation(FrameworkElement.WidthProperty, null);
            SideBar.Width = SidebarWidth;
            _sysMonService.Start();
        }
        // The strip never accepts the drop. Leaving Handled false lets the event keep routing.
        e.Effects = DragDropEffects.None;
        e.Handled = false;
    }
    private void SideBar_MouseEnter(object sender, MouseEventArgs e) => CancelCollapse();
    private void SideBar_MouseLeave(object sender, MouseEventArgs e)
    {
        // The 150 ms collapse timer can still be cancelled if the cursor comes back in time.
        if (!IsPinned) ScheduleCollapse();
    }

    private void ScheduleExpand()
    {
        if (_isExpanded)
            return;

        // A delay of 0 or less opens at once. With 300, the sidebar opens 300 ms after the first
        // trigger, unless a leave or CheckHotStripEdge cancels the timer first.
        int delayMs = _vm?.HoverOpenDelayMs ?? 0;
        if (delayMs <= 0)
        {
            Expand();
            return;
        }

        // ディレイタイマーが既に動いている場合は再起動しない
        if (_openDelayTimer != null)
            return;

        _openDelayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
        _openDelayTimer.Tick += (_, _) =>
        {
            CancelScheduledExpand();
            Expand();
        };
        _openDelayTimer.Start();
    }

    private void CancelScheduledExpand()
    {
        // Stopping and clearing the field lets ScheduleExpand start a fresh timer next time.
        _openDelayTimer?.Stop();
        _openDelayTimer = null;
    }

    private void Expand()
    {
        // Returns when already expanded, so repeated triggers do not replay the animation.
        if (_isExpanded) return;
        _isExpanded = true;
        // 並べ替えドラッグ中でなければ、残った不透明度・可視性の変更を元に戻す。
        if (!_groupCaptureDragging && !_folderCaptureDragging)
        {
            // Undoes faded or collapsed containers left by an interrupted reorder, but only when
            // no reorder drag is still in progress.
            RestoreContainerVisuals(GroupItemsControl, _vm.Groups);
            RestoreContainerVisuals(FolderItemsControl, _vm.Folders);
        }
        EnsureTopmost();
        AnimateSideBar(0, SidebarWidth);
        _sysMonService.Start();

        // GroupItemsControl のコンテナ生成完了を待って矩形を計算
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // A 250 ms one-shot, longer than the 200 ms width animation, after which the group area's
        // screen rectangle is measured for Explorer drop detection.
        t.Tick += (_, _) => { t.Stop(); UpdateGroupAreaScreenRect(); };
        t.Start();
    }

    internal static RenderTargetBitmap RenderElementSnapshot(FrameworkElement element)
    {
        var dpi = VisualTreeHelper.GetDpi(element);
        // The bitmap size is in device pixels. A 280x64 DIP element at 1.25 scale becomes 350x80.
        // Math.Max keeps a collapsed element from producing a zero-size bitmap.
        int w = Math.Max(1, (int)Math.Ceiling(element.ActualWidth  * dpi.DpiScaleX));
        int h = Math.Max(1, (int)Math.Ceiling(element.ActualHeight * dpi.DpiScaleY));
        var bmp = new RenderTargetBitmap(w, h,
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        // Drawing through a VisualBrush at (0,0) puts the element's own top-left at the bitmap
        // origin, ignoring where it sits inside its parent.
        var vb   = new VisualBrush(element) { Stretch = Stretch.None };
        var dv   = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawRectangle(vb, null, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        bmp.Render(dv);
        return bmp;
    }

    private void Collapse()
    {
        if (!_isExpanded) return;
        _isExpanded = false;
        AnimateSideBar(SidebarWidth, 0);
        _sysMonService.Stop();
        // Cleared so the Explorer drag logic never hit-tests against a rectangle from the last
        // expanded state.
        _groupAreaScreenRect = Rect.Empty;
    }

    private void AnimateSideBar(double from, double to)
    {
        // The start value is always passed explicitly, so a new animation restarts from that width
        // instead of the current animated value.
        var anim = new DoubleAnimation(from, to, TimeSpan.FromSeconds(0.2))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        SideBar.BeginAnimation(FrameworkElement.WidthProperty, anim);
    }

    private void ScheduleCollapse()
    {
        // Any earlier countdown is stopped and replaced, so the last leave decides when the
        // collapse happens.
        _collapseTimer?.Stop();
        _collapseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _collapseTimer.Tick += (_, _) =>
        {
            _collapseTimer?.Stop();
            // IsPinned is checked again at the tick, so anything that pinned the sidebar during
            // the 150 ms wait wins.
            if (!IsPinned) Collapse();
        };
        _collapseTimer.Start();
    }

    private void CancelCollapse()
    {
        // Nulling the field makes the pending timer inert, even though its tick handler stays
        // attached.
        _collapseTimer?.Stop();
        _collapseTimer = null;
    }

    // ─────────────────────────────────────────
    //  Pin button
    // ─────────────────────────────────────────
    private void PinBtn_Click(object sender, RoutedEventArgs e)
    {
        _isUserPinned = !_isUserPinned;
        UpdatePinButton();
        // The reservation follows the pin state immediately: the sidebar width when user-pinned
        // under AvoidOverlap, otherwise 0, which releases the space.
        UpdateAppBarReservation(GetPinReservationWidth());
        if (!IsPinned && !SideBar.IsMouseOver) ScheduleCollapse();
    }

    private int GetPinReservationWidth()
    {
        // Only the combination of a user pin and PinBehavior "AvoidOverlap" reserves space. A
        // rounded 299.6 DIP becomes 300, which UpdateAppBarReservation then converts to pixels.
        return _isUserPinned && _vm.PinBehavior == "AvoidOverlap"
            ? (int)Math.Round(SidebarWidth)
            : 0;
    }

    private void UpdatePinButton()
    {
        if (_isUserPinned)
        {
            PinBtn.Content    = "📌";
            // SetResourceReference keeps the link to the key, so ApplyAccentTheme's replacement
            // brushes recolor the button without calling this again.
            PinBtn.SetResourceReference(Control.ForegroundProperty, "SidebarTextAccent");
            PinBtn.ToolTip    = "ピン止め中（クリックで解除）";
        }
        else
        {
            // 未ピンは📌アイコンに斜線を重ねて「解除状態」を表現する。
            PinBtn.Content    = BuildPinOffGlyph();
            PinBtn.SetResourceReference(Control.ForegroundProperty, "SidebarTextSecondary");
            PinBtn.ToolTip    = "クリックで展開状態を固定";
        }
    }

    // 📌を下地に配し、右下方向に伸びる斜線を重ねたグリフ。
    private static UIElement BuildPinOffGlyph()
    {
        // A 16x16 overlay: the pin glyph is centered, and a rounded line from (1.5,1.5) to
        // (14.5,14.5) crosses it. Its stroke also follows the theme resource.
        var container = new Grid { Width = 16, Height = 16 };
        container.Children.Add(new TextBlock
        {
            Text = "📌",
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        var slash = new Line
        {
            X1 = 1.5, Y1 = 1.5, X2 = 14.5, Y2 = 14.5,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            SnapsToDevicePixels = true
        };
        slash.SetResourceReference(Shape.StrokeProperty, "SidebarTextSecondary");
        container.Children.Add(slash);
        return container;
    }

    // ─────────────────────────────────────────
    //  Settings
    // ─────────────────────────────────────────
    private void SettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Switching panels without saving. BackBtn_Click saves and releases this pin.
        _isSettingsOpen = true;
        MainPanel.Visibility = Visibility.Collapsed;
        SettingsPanelContainer.Visibility = Visibility.Visible;
    }

    private void BackBtn_Click(object sender, RoutedEventArgs e)
    {
        // Saves before the panels switch back, then schedules a collapse if nothing else pins the
        // sidebar and the cursor is elsewhere.
        _vm.SaveSettings();
        SettingsPanelContainer.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;
        _isSettingsOpen = false;
        if (!IsPinned && !SideBar.IsMouseOver) ScheduleCollapse();
    }

    // ─────────────────────────────────────────
    //  Group operations
    // ─────────────────────────────────────────
    private void AddGroupBtn_Click(object sender, RoutedEventArgs e)
    {
        _vm.AddShortcutGroup();
    }

    private void AddFolderBtn_Click(object sender, RoutedEventArgs e)
    {
        // The modal dialog counts as an open menu, so the sidebar stays open while it is shown.
        // The finally block releases it even if the dialog throws.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "フォルダを選択" };
        NotifyMenuOpen();
        try
        {
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.FolderName))
            {
                // The group is created first and its path set afterwards. The explicit save stores
                // the path, since FolderPath changes on a folder group are not watched by
                // SetupGroupAutoSave.
                var vm = _vm.AddFolderGroup();
                vm.FolderPath = dlg.FolderName;
                _vm.SaveSettings();
            }
        }
        finally { NotifyMenuClose(); }
    }

    public void RemoveFolder(FolderViewModel fvm) => _vm.RemoveFolderGroup(fvm);

    // ─────────────────────────────────────────
    //  Group Delete
    // ─────────────────────────────────────────
    private void ShortcutGroup_DeleteRequested(object sender, EventArgs e)
    {
        // Only requests raised by a ShortcutGroupControl whose DataContext is a
        // ShortcutGroupViewModel remove anything.
        if (sender is ShortcutGroupControl sgc && sgc.DataContext is ShortcutGroupViewModel vm)
            _vm.RemoveShortcutGroup(vm);
    }

    // ─────────────────────────────────────────
    //  New group drop zone (background)
    // ─────────────────────────────────────────
    private void GroupScrollArea_DragEnter(object sender, DragEventArgs e)
    {
        // Only file drops light up the border, in the same color SetGroupScrollDropHighlight uses.
        // Other data leaves it unchanged.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        GroupScrollDropBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0x89, 0xB4, 0xFA));
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }
    private void GroupScrollArea_DragLeave(object sender, DragEventArgs e)
    {
        GroupScrollDropBorder.BorderBrush = Brushes.Transparent;
    }
    private void GroupScrollArea_DragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// The border is cleared before any checks, so a rejected drop still removes the highlight.
    /// </summary>
    private void GroupScrollArea_Drop(object sender, DragEventArgs e)
    {
        GroupScrollDropBorder.BorderBrush = Brushes.Transparent;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;

        // The group name is the parent folder of the first file. For D:\Work\Reports\a.txt the
        // name is Reports. For a drive root such as D:\, GetDirectoryName is null and GetFileName
        // is empty, so the default name is used.
        var firstDir = System.IO.Path.GetDirectoryName(files[0]);
        var groupName = string.IsNullOrEmpty(firstDir)
            ? System.IO.Path.GetFileName(files[0]) ?? "グループ"
            : (System.IO.Path.GetFileName(firstDir) ?? firstDir);
        if (string.IsNullOrEmpty(groupName)) groupName = "グループ";

        var vm = _vm.AddShortcutGroup();
        vm.GroupName = groupName;
        // Every dropped path is added to the new group in the order given, whatever folder it came
        // from.
        foreach (var f in files)
            vm.AddShortcut(f, false);

        e.Handled = true;
    }

    // ─────────────────────────────────────────
    //  Gadget drag within panel
    // ─────────────────────────────────────────
    private void GadgetHandle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The press point and the gadget under the handle are recorded. Move starts the drag only
        // after the threshold.
        _dragStartPoint = e.GetPosition(null);
        _draggingGadget = (sender as FrameworkElement)?.DataContext as GadgetItemViewModel;
    }

    private void GadgetHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggingGadget == null || e.LeftButton != MouseButtonState.Pressed) return;
        if (!IsDragDistance(_dragStartPoint, e.GetPosition(null))) return;

        // DoDragDrop blocks until the drop finishes, so _isDragging covers the whole drag and is
        // cleared right after it returns.
        _isDragging = true;
        DragDrop.DoDragDrop(GadgetItemsControl, new DataObject(typeof(GadgetItemViewModel), _draggingGadget), DragDropEffects.Move);
        _isDragging = false;
        _draggingGadget = null;
        if (!IsPinned && !SideBar.IsMouseOver) ScheduleCollapse();
    }

    private void GadgetArea_DragOver(object sender, DragEventArgs e)
    {
        // Only gadget payloads get the Move effect. Everything else is refused over this area.
        e.Effects = e.Data.GetData(typeof(GadgetItemViewModel)) != null
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void GadgetArea_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(GadgetItemViewModel)) is not GadgetItemViewModel dragged) return;
        var pos    = e.GetPosition(GadgetItemsControl);
        // The target is the gadget whose container lies under the drop point. Dropping on empty
        // space or on the same gadget does nothing.
        var target = GetItemAtPoint<GadgetItemViewModel>(GadgetItemsControl, pos);
        if (target == null || target == dragged) return;

        int from = _vm.Gadgets.IndexOf(dragged);
        int to   = _vm.Gadgets.IndexOf(target);
        // Moves the dragged gadget into the target's index. From 0 to 2, the list A,B,C becomes
        // B,C,A.
        _vm.Gadgets.Move(from, to);
        e.Handled = true;
    }

    // ─────────────────────────────────────────
    //  Group carousel capture drag
    // ─────────────────────────────────────────

    private void GroupArea_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clears any drag left active, for example by a missed mouse up, before handling the new
        // press.
        if (_groupCaptureDragging) CleanUpGroupCaptureDrag();
        _groupCaptureDragItem = null;
        _groupCaptureDragging = false;
        // Only presses inside an element tagged DragHandle, and not inside a Button, can start a
        // reorder.
        if (!IsInDragHandle(e.OriginalSource as DependencyObject)) return;
        _groupCaptureDragStartPoint = e.GetPosition(null);
        _groupCaptureDragItem = GetItemAtPoint<ShortcutGroupViewModel>(
            GroupItemsControl, e.GetPosition(GroupItemsControl));
    }

    private void GroupArea_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // A press outside a handle leaves the item null, so moves are ignored. The 4-DIP
        // IsDragDistance threshold turns a press into a drag.
        if (_groupCaptureDragItem == null || e.LeftButton != MouseButtonState.Pressed)
            return;
        if (!_groupCaptureDragging)
        {
            if (!IsDragDistance(_groupCaptureDragStartPoint, e.GetPosition(null))) return;
            BeginGroupCaptureDrag(e);
        }
        else
        {
            UpdateGroupCaptureDrag(e);
        }
    }

    private void GroupArea_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Handled is set only when a drag ends, so an ordinary click still reaches the group
        // controls.
        if (_groupCaptureDragging)
        {
            EndGroupCaptureDrag();
            e.Handled = true;
        }
        else
        {
            _groupCaptureDragItem = null;
        }
    }

    private void BeginGroupCaptureDrag(MouseEventArgs e)
    {
        // Groups may hold other item types, and only shortcut groups can be dragged.
        if (_groupCaptureDragItem is not ShortcutGroupViewModel)
            return;
        _groupCaptureDragContainer = GroupItemsControl.ItemContainerGenerator
            .ContainerFromItem(_groupCaptureDragItem) as FrameworkElement;
        if (_groupCaptureDragContainer != null)
        {
            // 透明状態を写さないよう、スナップショット前に本体を不透明・可視に戻す。
            // 移動中の見た目はゴーストで表現し、本体は非表示にする。
            _groupCaptureDragContainer.Opacity    = 1.0;
            _groupCaptureDragContainer.Visibility = Visibility.Visible;
            // Made opaque and visible, and laid out, before the snapshot so the ghost does not
            // show a faded or empty state left from earlier.
            _groupCaptureDragContainer.UpdateLayout();

            try
            {
                var bmp = RenderElementSnapshot(_groupCaptureDragContainer);
                _groupCaptureDragGhostOffset = e.GetPosition(_groupCaptureDragContainer);
                _groupCaptureDragGhost = new Rectangle
                {
                    Width          = _groupCaptureDragContainer.ActualWidth,
                    Height         = _groupCaptureDragContainer.ActualHeight,
                    Fill           = new ImageBrush(bmp),
                    Opacity        = 0.85,
                    IsHitTestVisible = false,
                    Tag            = GroupDragGhostTag,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1.03, 1.03),
                    Effect         = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 3, Opacity = 0.5 }
                };
                PlaceGroupGhostAtMouse(e);
                DragCanvas.Children.Add(_groupCaptureDragGhost);
            }
            catch { }

            // The real container hides only when a ghost exists. If the snapshot failed, it stays
            // in place at 25% opacity as a fallback.
            if (_groupCaptureDragGhost != null)
                _groupCaptureDragContainer.Visibility = Visibility.Collapsed;
            else
                _groupCaptureDragContainer.Opacity = 0.25; // フォールバック: ゴースト生成失敗時はフェード
        }
        // Slot centres are taken once, skipping the dragged item, and serve every later move of
        // this drag.
        CaptureDragSlots(
            GroupItemsControl,
            _vm.Groups.OfType<ShortcutGroupViewModel>(),
            _groupCaptureDragItem,
            _groupDragSlots);
        _groupCaptureDragCurrentTargetIndex = _vm.Groups.IndexOf(_groupCaptureDragItem);

        _groupCaptureDragging = true;
        _isDragging = true;
        Cursor = Cursors.SizeAll;
        // Capture keeps mouse moves and the release arriving even when the cursor leaves the list.
        // LostMouseCapture ends the drag if capture is taken away.
        GroupItemsControl.CaptureMouse();
    }

    private void UpdateGroupCaptureDrag(MouseEventArgs e)
    {
        PlaceGroupGhostAtMouse(e);
        // The current index of the dragged item is read fresh, so the shift animation uses its
        // position in the collection.
        int fromIndex = _vm.Groups.IndexOf(_groupCaptureDragItem!);
        int toIndex = GetTargetGroupIndexFromMouseY(
            e.GetPosition(GroupItemsControl).Y);

        if (toIndex != _groupCaptureDragCurrentTargetIndex)
        {
            _groupCaptureDragCurrentTargetIndex = toIndex;
            AnimateGroupShift(fromIndex, toIndex);
        }
    }

    /// <summary>
    /// The flag is cleared first so LostMouseCapture, raised by the release below, does not
    /// re-enter this method.
    /// </summary>
    private void EndGroupCaptureDrag()
    {
        _groupCaptureDragging = false;
        try
        {
            GroupItemsControl.ReleaseMouseCapture();

            if (_groupCaptureDragItem != null)
            {
                int fromIndex = _vm.Groups.IndexOf(_groupCaptureDragItem);
                int toIndex   = _groupCaptureDragCurrentTargetIndex;
                // Offsets are removed before the Move, so relocated containers do not keep the
                // animated displacement.
                ResetAllGroupTransforms();

                // Invalid indexes and no-op moves are skipped. Either way, the finally block
                // cleans up the ghost, slots and flags.
                if (fromIndex >= 0 && toIndex >= 0
                    && toIndex < _vm.Groups.Count && fromIndex != toIndex)
                {
                    _vm.Groups.Move(fromIndex, toIndex);
                }
            }
        }
        finally
        {
            CleanUpGroupCaptureDrag();
        }

        if (!IsPinned && !SideBar.IsMouseOver)
            ScheduleCollapse();
    }

    /// <summary>
    /// Safe to call repeatedly. It restores every container, removes only group ghosts and releases
    /// capture only if it is still held.
    /// </summary>
    private void CleanUpGroupCaptureDrag()
    {
        ResetAllGroupTransforms();
        _groupCaptureDragGhost = null;
        RemoveDragGhosts(GroupDragGhostTag);
        RestoreContainerVisuals(GroupItemsControl, _vm.Groups);
        _groupCaptureDragContainer = null;
        _groupDragSlots.Clear();
        Cursor = null;
        _groupCaptureDragItem = null;
        _groupCaptureDragCurrentTargetIndex = -1;
        _groupCaptureDragging = false;
        _isDragging = false;
        if (GroupItemsControl.IsMouseCaptured)
            GroupItemsControl.ReleaseMouseCapture();
    }

    private void PlaceGroupGhostAtMouse(MouseEventArgs e)
    {
        if (_groupCaptureDragGhost == null) return;
        // The cursor is converted into DragCanvas coordinates, and the grab offset is subtracted
        // so the ghost tracks the grab point.
        var mousePos = GroupItemsControl.TranslatePoint(
            e.GetPosition(GroupItemsControl), DragCanvas);
        Canvas.SetLeft(_groupCaptureDragGhost, mousePos.X - _groupCaptureDragGhostOffset.X);
        Canvas.SetTop(_groupCaptureDragGhost,  mousePos.Y - _groupCaptureDragGhostOffset.Y);
    }

    private int GetTargetGroupIndexFromMouseY(double mouseY)
    {
        return ResolveMoveTargetIndex(
            _vm.Groups, _groupCaptureDragItem, _groupDragSlots, mouseY);
    }

    private void AnimateGroupShift(int fromIndex, int toIndex)
    {
        // One slot is the dragged container's height plus a 6 DIP gap, or 60 when no container is
        // known. Moving from 1 to 3 slides items 2 and 3 up one slot, while all others animate
        // back to 0.
        double spacing = (_groupCaptureDragContainer?.ActualHeight ?? 60) + 6.0;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        for (int i = 0; i < _vm.Groups.Count; i++)
        {
            var item = _vm.Groups[i];
            if (item == _groupCaptureDragItem) continue;
            if (item is not ShortcutGroupViewModel) continue;
            var container = GroupItemsControl.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
            if (container == null) continue;

            // Reuses an existing TranslateTransform. A container with any other render transform
            // gets its transform replaced.
            if (container.RenderTransform is not TranslateTransform)
                container.RenderTransform = new TranslateTransform();
            var translate = (TranslateTransform)container.RenderTransform;
            double targetY = 0;
            if (fromIndex < toIndex && i > fromIndex && i <= toIndex)
                targetY = -spacing;
            else if (fromIndex > toIndex && i >= toIndex && i < fromIndex)
                targetY = spacing;
            var anim = new DoubleAnimation(targetY, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease };
            translate.BeginAnimation(TranslateTransform.YProperty, anim);
        }
    }

    private void ResetAllGroupTransforms()
    {
        foreach (var item in _vm.Groups)
        {
            var container = GroupItemsControl.ItemContainerGenerator
                .ContainerFromItem(item) as FrameworkElement;
            if (container?.RenderTransform is TranslateTransform translate)
            {
                // Clearing the animation first matters, because an animated value would otherwise
                // override the plain assignment to 0.
                translate.BeginAnimation(TranslateTransform.YProperty, null);
                translate.Y = 0;
            }
        }
    }

    // ─────────────────────────────────────────
    //  Folder carousel capture drag
    // ─────────────────────────────────────────

    private void FolderArea_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Folder handling mirrors the group methods. The difference is that every folder item is
        // draggable, so no type filter is applied.
        if (_folderCaptureDragging) CleanUpFolderCaptureDrag();
        _folderCaptureDragItem = null;
        _folderCaptureDragging = false;
        if (!IsInDragHandle(e.OriginalSource as DependencyObject)) return;
        _folderCaptureDragStartPoint = e.GetPosition(null);
        _folderCaptureDragItem = GetItemAtPoint<FolderViewModel>(
            FolderItemsControl, e.GetPosition(FolderItemsControl));
    }

    private void FolderArea_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_folderCaptureDragItem == null || e.LeftButton != MouseButtonState.Pressed)
            return;
        if (!_folderCaptureDragging)
        {
            if (!IsDragDistance(_folderCaptureDragStartPoint, e.GetPosition(null))) return;
            BeginFolderCaptureDrag(e);
        }
        else
        {
            UpdateFolderCaptureDrag(e);
        }
    }

    private void FolderArea_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_folderCaptureDragging)
        {
            EndFolderCaptureDrag();
            e.Handled = true;
        }
        else
        {
            _folderCaptureDragItem = null;
        }
    }

    private void BeginFolderCaptureDrag(MouseEventArgs e)
    {
        // No type check, unlike groups: any hit FolderViewModel can be dragged.
        if (_folderCaptureDragItem == null) return;
        _folderCaptureDragContainer = FolderItemsControl.ItemContainerGenerator
            .ContainerFromItem(_folderCaptureDragItem) as FrameworkElement;
        if (_folderCaptureDragContainer != null)
        {
            // Group 側と同様、スナップショット前に本体を不透明・可視に戻し、移動中の見た目はゴーストで表現する。
            _folderCaptureDragContainer.Opacity    = 1.0;
            _folderCaptureDragContainer.Visibility = Visibility.Visible;
            _folderCaptureDragContainer.UpdateLayout();

            try
            {
                var bmp = RenderElementSnapshot(_folderCaptureDragContainer);
                _folderCaptureDragGhostOffset = e.GetPosition(_folderCaptureDragContainer);
                _folderCaptureDragGhost = new Rectangle
                {
                    Width          = _folderCaptureDragContainer.ActualWidth,
                    Height         = _folderCaptureDragContainer.ActualHeight,
                    Fill           = new ImageBrush(bmp),
                    Opacity        = 0.85,
                    IsHitTestVisible = false,
                    Tag            = FolderDragGhostTag,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1.03, 1.03),
                    Effect         = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 3, Opacity = 0.5 }
                };
                PlaceFolderGhostAtMouse(e);
                DragCanvas.Children.Add(_folderCaptureDragGhost);
            }
            catch { }

            // Same fallback as for groups: hide the container when a ghost exists, fade it to 25%
            // otherwise.
            if (_folderCaptureDragGhost != null)
                _folderCaptureDragContainer.Visibility = Visibility.Collapsed;
            else
                _folderCaptureDragContainer.Opacity = 0.25;
        }
        CaptureDragSlots(
            FolderItemsControl,
            _vm.Folders,
            _folderCaptureDragItem,
            _folderDragSlots);
        _folderCaptureDragCurrentTargetIndex = _vm.Folders.IndexOf(_folderCaptureDragItem);

        _folderCaptureDragging = true;
        _isDragging = true;
        Cursor = Cursors.SizeAll;
        // Capture and SizeAll cursor match the group drag. CleanUpFolderCaptureDrag restores both.
        FolderItemsControl.CaptureMouse();
    }

    private void UpdateFolderCaptureDrag(MouseEventArgs e)
    {
        PlaceFolderGhostAtMouse(e);
        int fromIndex = _vm.Folders.IndexOf(_folderCaptureDragItem!);
        int toIndex = GetTargetFolderIndexFromMouseY(
            e.GetPosition(FolderItemsControl).Y);

        if (toIndex != _folderCaptureDragCurrentTargetIndex)
        {
            _folderCaptureDragCurrentTargetIndex = toIndex;
            AnimateFolderShift(fromIndex, toIndex);
        }
    }

    private void EndFolderCaptureDrag()
    {
        // Cleared before releasing capture so the LostMouseCapture handler does not call this
        // method again.
        _folderCaptureDragging = false;
        try
        {
            FolderItemsControl.ReleaseMouseCapture();

            if (_folderCaptureDragItem != null)
            {
                int fromIndex = _vm.Folders.IndexOf(_folderCaptureDragItem);
                int toIndex   = _folderCaptureDragCurrentTargetIndex;
                // Transforms reset before Move, for the same reason as on the group side.
                ResetAllFolderTransforms();

                if (fromIndex >= 0 && toIndex >= 0
                    && toIndex < _vm.Folders.Count && fromIndex != toIndex)
                {
                    _vm.Folders.Move(fromIndex, toIndex);
                }
            }
        }
        finally
        {
            CleanUpFolderCaptureDrag();
        }

        if (!IsPinned && !SideBar.IsMouseOver)
            ScheduleCollapse();
    }

    private void CleanUpFolderCaptureDrag()
    {
        // Order and effects mirror CleanUpGroupCaptureDrag, working on folder state and the folder
        // ghost tag.
        ResetAllFolderTransforms();
        _folderCaptureDragGhost = null;
        RemoveDragGhosts(FolderDragGhostTag);
        RestoreContainerVisuals(FolderItemsControl, _vm.Folders);
        _folderCaptureDragContainer = null;
        _folderDragSlots.Clear();
        Cursor = null;
        _folderCaptureDragItem = null;
        _folderCaptureDragCurrentTargetIndex = -1;
        _folderCaptureDragging = false;
        _isDragging = false;
        if (FolderItemsControl.IsMouseCaptured)
            FolderItemsControl.ReleaseMouseCapture();
    }

    private void PlaceFolderGhostAtMouse(MouseEventArgs e)
    {
        if (_folderCaptureDragGhost == null) return;
        // Positions the folder ghost in DragCanvas coordinates, minus the grab offset.
        var mousePos = FolderItemsControl.TranslatePoint(
            e.GetPosition(FolderItemsControl), DragCanvas);
        Canvas.SetLeft(_folderCaptureDragGhost, mousePos.X - _folderCaptureDragGhostOffset.X);
        Canvas.SetTop(_folderCaptureDragGhost,  mousePos.Y - _folderCaptureDragGhostOffset.Y);
    }

    private int GetTargetFolderIndexFromMouseY(double mouseY)
    {
        return ResolveMoveTargetIndex(
            _vm.Folders, _folderCaptureDragItem, _folderDragSlots, mouseY);
    }

    private void AnimateFolderShift(int fromIndex, int toIndex)
    {
        // Same spacing rule as for groups: dragged height plus 6, or 60 without a container.
        double spacing = (_folderCaptureDragContainer?.ActualHeight ?? 60) + 6.0;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        for (int i = 0; i < _vm.Folders.Count; i++)
        {
            var item = _vm.Folders[i];
            if (item == _folderCaptureDragItem) continue;
            var container = FolderItemsControl.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
            if (container == null) continue;

            if (container.RenderTransform is not TranslateTransform)
                container.RenderTransform = new TranslateTransform();
            var translate = (TranslateTransform)container.RenderTransform;
            double targetY = 0;
            if (fromIndex < toIndex && i > fromIndex && i <= toIndex)
                targetY = -spacing;
            else if (fromIndex > toIndex && i >= toIndex && i < fromIndex)
                targetY = spacing;
            var anim = new DoubleAnimation(targetY, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease };
            translate.BeginAnimation(TranslateTransform.YProperty, anim);
        }
    }

    private void ResetAllFolderTransforms()
    {
        // Clears every folder container's vertical offset and its running animation.
        foreach (var item in _vm.Folders)
        {
            var container = FolderItemsControl.ItemContainerGenerator
                .ContainerFromItem(item) as FrameworkElement;
            if (container?.RenderTransform is TranslateTransform translate)
            {
                translate.BeginAnimation(TranslateTransform.YProperty, null);
                translate.Y = 0;
            }
        }
    }

    private static void CaptureDragSlots(
        ItemsControl control,
        System.Collections.IEnumerable items,
        object? dragged,
        List<(object item, double centerY)> slots)
    {
        // Items without a generated container, or with zero height (for example collapsed ones),
        // get no slot. The dragged item is skipped.
        slots.Clear();
        foreach (var item in items)
        {
            if (item == dragged) continue;
            var c = control.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
            if (c == null || c.ActualHeight <= 0) continue;
            var transform = c.TransformToAncestor(control);
            // The container's top-left is mapped into the ItemsControl, and half the height is
            // added to get its centre.
            var top = transform.Transform(new Point(0, 0)).Y;
            slots.Add((item, top + c.ActualHeight / 2));
        }
    }

    private static int ResolveMoveTargetIndex(
        System.Collections.IList collection,
        object? dragged,
        List<(object item, double centerY)> slots,
        double mouseY)
    {
        if (dragged == null) return -1;
        int dragIndex = collection.IndexOf(dragged);
        // With no slots, or with the dragged item missing from the collection, the current index
        // is returned, so the list does not change.
        if (dragIndex < 0 || slots.Count == 0) return dragIndex;

        // Counts slots whose centre lies above the cursor. Take A,B,C,D with B dragged and centres
        // A=30, C=150, D=210: at y=160 the count stops at D.
        int predecessorIndex = 0;
        while (predecessorIndex < slots.Count && slots[predecessorIndex].centerY < mouseY) predecessorIndex++;

        int targetIndex;
        if (predecessorIndex < slots.Count)
        {
            targetIndex = collection.IndexOf(slots[predecessorIndex].item);
            if (targetIndex < 0) return dragIndex;
            // A slot after the dragged item moves down by one, because removing the dragged item
            // shifts it. In the example, D at 3 gives 2, so B lands between C and D.
            if (targetIndex > dragIndex) targetIndex--;
        }
        else
        {
            // Past the last centre, the target is after the last slot. At y=250, D at 3 gives 2,
            // plus 1 is 3, so B moves to the end.
            targetIndex = collection.IndexOf(slots[slots.Count - 1].item);
            if (targetIndex < 0) return dragIndex;
            if (targetIndex > dragIndex) targetIndex--;
            targetIndex++;
        }

        // Keeps the result inside the collection. A cursor above every centre gives the first
        // slot's index, such as 0 for A.
        return Math.Clamp(targetIndex, 0, collection.Count - 1);
    }

    private void RemoveDragGhosts(string tag)
    {
        // Iterates backwards so RemoveAt does not skip the element that slides into a removed
        // index.
        for (int i = DragCanvas.Children.Count - 1; i >= 0; i--)
        {
            if (DragCanvas.Children[i] is FrameworkElement fe &&
                (fe.Tag as string) == tag)
                DragCanvas.Children.RemoveAt(i);
        }
    }

    private static void RestoreContainerVisuals(
        ItemsControl control, System.Collections.IEnumerable items)
    {
        foreach (var item in items)
        {
            if (control.ItemContainerGenerator.ContainerFromItem(item)
                is FrameworkElement c)
            {
                // Writes only when a value differs, resetting opacity and visibility left by a
                // reorder.
                if (c.Opacity != 1.0) c.Opacity = 1.0;
                if (c.Visibility != Visibility.Visible) c.Visibility = Visibility.Visible;
            }
        }
    }

    private static bool IsInDragHandle(DependencyObject? source)
    {
        while (source != null)
        {
            // Any Button between the hit element and the handle, such as a delete button, wins, so
            // clicking it never starts a drag.
            if (source is Button) return false; // Delete button excluded
            if (source is FrameworkElement fe &&
                (fe.Tag as string) == "DragHandle")
                return true;
            source = VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    // ─────────────────────────────────────────
    //  Window closing
    // ─────────────────────────────────────────
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Static SystemEvents would otherwise keep this window reachable and call into it after it
        // closes.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.SessionEnding -= OnSessionEnding;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _topmostTimer?.Stop();
        _topmostTimer = null;
        _edgePollTimer?.Stop();
        _edgePollTimer = null;
        // Hooks are removed before the services they feed are disposed.
        UninstallMouseHook();
        if (_winEventHook != IntPtr.Zero)
        {
            UnhookWinEvent(_winEventHook);
            _winEventHook = IntPtr.Zero;
        }

        // The AppBar is unregistered before the settings are saved and the group and folder view
        // models disposed.
        UnregisterAppBar();
        _vm.SaveSettings();
        foreach (var g in _vm.Groups.OfType<ShortcutGroupViewModel>())
            g.Dispose();
        foreach (var f in _vm.Folders)
            f.Dispose();
        _sysMonService.Dispose();
        _clipService.Dispose();
        _recentDocumentService?.Dispose();
    }

    // ─────────────────────────────────────────
    //  Monitor management (edge detection + multi-monitor)
    // ─────────────────────────────────────────

    private const int  WH_MOUSE_LL        = 14;
    /// <summary>
    /// Mouse messages watched by the low-level hook. The monitor constants are used by
    /// MonitorFromPoint and by the dwFlags test.
    /// </summary>
    private const int  WM_MOUSEMOVE       = 0x0200;
    private const int  WM_LBUTTONDOWN     = 0x0201;
    private const int  WM_LBUTTONUP       = 0x0202;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint MONITORINFOF_PRIMARY      = 1;

    /// <summary>
    /// Zero means no hook. InstallMouseHook and UninstallMouseHook both rely on that.
    /// </summary>
    private IntPtr _mouseHookHandle = IntPtr.Zero;
    /// <summary>
    /// Kept alive for the same reason as _winEventProc, and cleared only after the hook is removed.
    /// </summary>
    private LowLevelMouseProc? _mouseHookProc;
    /// <summary>
    /// Marked volatile. Read by CheckHotStripEdge and written there and by ApplyMonitorTarget.
    /// </summary>
    private volatile IntPtr _currentMonitorHandle = IntPtr.Zero;
    /// <summary>
    /// Full monitor rectangle in physical pixels, used for docking positions, AppBar rectangles and
    /// the Explorer edge test.
    /// </summary>
    private RECT _currentMonitorPhysRect;
    /// <summary>
    /// Refreshed by ApplyMonitorTarget. It lets SecondaryOnly fall back to every monitor on
    /// single-screen setups.
    /// </summary>
    private volatile bool _hasSecondaryMonitor;

    // ── Explorer drag tracking ──
    private bool    _trackingExplorerDrag;
    /// <summary>
    /// Last over/not-over state, so the highlight is dispatched only when it changes.
    /// </summary>
    private bool    _explorerOverGroupArea;
    private IntPtr  _trackedExplorerHwnd;    // ドラッグ追跡中の本体hwnd（WM_CLOSE対象）
    private IntPtr  _explorerDragCandidate;  // LBUTTONDOWN 直後の候補hwnd
    private RECT    _explorerCandidateRect;  // 候補起点の矩形（ドラッグ開始判定用）
    /// <summary>
    /// Screen rectangle of the group scroll area, Rect.Empty while collapsed, compared with the
    /// hook's cursor coordinates.
    /// </summary>
    private Rect    _groupAreaScreenRect;    // 新規グループドロップ領域（スクリーン座標）

    // ─── Win32 structs / imports ───

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int x; public int y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        /// <summary>
        /// Native layout of the low-level hook data. Only pt is read.
        /// </summary>
        public POINT pt;
        public uint mouseData, flags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MONITORINFO
    {
        /// <summary>
        /// GetMonitorInfo requires cbSize, which QueryMonitorInfo fills in before each call.
        /// </summary>
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Delegates for EnumDisplayMonitors and SetWindowsHookEx callbacks.
    /// </summary>
    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref RECT lprcMonitor, IntPtr dwData);
    private delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr GetModuleHandle(string lpModuleName);

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(POINT pt);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    // ─────────────────────────────────────────

    /// <summary>
    ///  低レベルマウスフックを常駐させる。エッジ検出と Explorer ウィンドウのドラッグ追跡に使う。
    /// </summary>
    private void InstallMouseHook()
    {
        // Safe to call repeatedly. ApplyHotStripMode calls it on every mode or dock change, and
        // only the first call installs the hook.
        if (_mouseHookHandle != IntPtr.Zero) return;
        _mouseHookProc = MouseHookCallback;
        using var p = Process.GetCurrentProcess();
        using var m = p.MainModule!;
        // A thread ID of 0 makes WH_MOUSE_LL global. The callback runs on this thread's message
        // loop.
        _mouseHookHandle = SetWindowsHookEx(WH_MOUSE_LL, _mouseHookProc,
            GetModuleHandle(m.ModuleName), 0);
    }

    private void UninstallMouseHook()
    {
        if (_mouseHookHandle == IntPtr.Zero) return;
        // The handle and the delegate are both cleared so a later InstallMouseHook can install a
        // fresh hook.
        UnhookWindowsHookEx(_mouseHookHandle);
        _mouseHookHandle = IntPtr.Zero;
        _mouseHookProc = null;
    }

    // ─────────────────────────────────────────
    //  エッジ検出はフック／ポーリングで判定→UI更新は Dispatch する
    //  （フックの戻り値をブロックするとシステム全体のマウス入力が遅延するため）
    // ─────────────────────────────────────────
    private void CheckHotStripEdge(POINT pt)
    {
        // Called from the hook and the poll. All UI work is queued with BeginInvoke so this
        // returns quickly.
        bool isLeft = _vm?.DockSide == "Left";
        bool invisible = _vm?.HotStripInvisible ?? false;

        // カーソルに最も近いモニターを判定。対象外のモニターでは反応しない。
        IntPtr mon = MonitorFromPoint(pt, MONITOR_DEFAULTTONEAREST);
        // The edge is measured against the monitor under the cursor, not the current host monitor,
        // so any allowed monitor can trigger.
        MONITORINFO info = QueryMonitorInfo(mon);
        bool monitorAllowed = IsMonitorAllowed(info);

        // 垂直上下20%のデッドゾーンを判定
        bool verticalDeadZoneOk = true;
        // With the dead zone on, a 0..1080 monitor gives a margin of 216, so only y from 216 to
        // 864 can trigger.
        if (_vm?.EdgeVerticalDeadZone == true)
        {
            int monitorTop = info.rcMonitor.Top;
            int monitorBottom = info.rcMonitor.Bottom;
            int zoneMargin = (int)((monitorBottom - monitorTop) * 0.20);
            verticalDeadZoneOk = pt.y >= (monitorTop + zoneMargin) &&
                                  pt.y <= (monitorBottom - zoneMargin);
        }

        // Left docking triggers within 1 px of the edge when the strip is invisible and within 10
        // px otherwise. Right docking always needs x at Right-2 or beyond; for Right=1920 that is
        // 1918 or 1919.
        bool atTrigger = monitorAllowed &&
                         verticalDeadZoneOk &&
                         (isLeft ? pt.x <= info.rcMonitor.Left + (invisible ? 1 : 10)
                                 : pt.x >= info.rcMonitor.Right - 2);

        // Edge hits while expanded are ignored here, because the sidebar's own mouse events handle
        // them.
        if (atTrigger && !_isExpanded)
        {
            // The handle is updated immediately, so the repeated triggers that follow do not queue
            // the move again.
            if (mon != _currentMonitorHandle)
            {
                // ホスト対象モニターの切替
                _currentMonitorHandle = mon;
                // A copy of the struct for the lambda, so the queued move uses the monitor info
                // from this moment.
                var capturedInfo = info;
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () => MoveToMonitor(capturedInfo));
            }

            // モニター移動と展開は別々にディスパッチする
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                CancelCollapse();
                ScheduleExpand();
            });
            return;
        }

        // ホバーディレイ中にカーソルがエッジから離れたら予約を取り消す
        if (!atTrigger && _openDelayTimer != null)
            Dispatcher.BeginInvoke(DispatcherPriority.Input, CancelScheduledExpand);
    }

    private IntPtr MouseHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes must be passed on without processing.
        if (nCode < 0) return CallNextHookEx(_mouseHookHandle, nCode, wParam, lParam);

        var hook = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
        // For WH_MOUSE_LL the message ID arrives in wParam, and the coordinates are read from the
        // struct behind lParam.
        int msg = (int)wParam;

        if (msg == WM_MOUSEMOVE)
        {
            // エッジ検出（UI 更新はディスパッチするだけですぐ返す）
            bool isLeft = _vm?.DockSide == "Left";
            CheckHotStripEdge(hook.pt);

            // 候補の Explorer ウィンドウが動いたらドラッグ追跡を開始する。
            if (_explorerDragCandidate != IntPtr.Zero && !_trackingExplorerDrag)
            {
                // If the candidate's rectangle can no longer be read, the window is gone and the
                // candidate is dropped.
                if (GetWindowRect(_explorerDragCandidate, out var r))
                {
                    int dx = Math.Abs(r.Left - _explorerCandidateRect.Left);
                    int dy = Math.Abs(r.Top - _explorerCandidateRect.Top);
                    // A candidate that moves more than 3 px from where it was clicked counts as a
                    // window drag. A 2 px shift is treated as a click.
                    if (dx > 3 || dy > 3) // 3px を超えて動いたらウィンドウドラッグとみなす
                    {
                        _trackedExplorerHwnd = _explorerDragCandidate;
                        _trackingExplorerDrag = true;
                        _explorerOverGroupArea = false;
                        _explorerDragCandidate = IntPtr.Zero;
                        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                        {
                            _explorerWindowDragging = true;
                            CancelCollapse();
                            // Measured now if already expanded. Otherwise Expand's own delayed
                            // measurement fills it in.
                            if (_isExpanded) UpdateGroupAreaScreenRect();
                        });
                    }
                }
                else _explorerDragCandidate = IntPtr.Zero; // 候補ウィンドウが閉じられた
            }

            if (_trackingExplorerDrag)
            {
                // The edge zone is as wide as the sidebar. At 300 DIP and 1.25 scale that is 375
                // px, so on a right monitor ending at 1920, any x from 1545 triggers.
                int sidebarPhysW = (int)Math.Round(SidebarWidth * _dpiScaleX);
                var r = _currentMonitorPhysRect;
                bool atEdge = isLeft
                    ? hook.pt.x <= r.Left + sidebarPhysW
                    : hook.pt.x >= r.Right - sidebarPhysW;
                if (atEdge)
                {
                    if (!_isExpanded)
                        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => { CancelCollapse(); Expand(); });
                    else
                        Dispatcher.BeginInvoke(DispatcherPriority.Input, CancelCollapse);
                }

                var groupRect = _groupAreaScreenRect;
                // When empty while expanded, a remeasure is queued. The local copy stays empty for
                // this move, so the cursor only counts as over on later moves.
                if (groupRect.IsEmpty && _isExpanded)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Input, UpdateGroupAreaScreenRect);
                    groupRect = _groupAreaScreenRect;
                }
                // Inclusive bounds in physical pixels, matching the PointToScreen values stored by
                // UpdateGroupAreaScreenRect.
                bool over = !groupRect.IsEmpty &&
                    hook.pt.x >= groupRect.Left && hook.pt.x <= groupRect.Right &&
                    hook.pt.y >= groupRect.Top  && hook.pt.y <= groupRect.Bottom;
                if (over != _explorerOverGroupArea)
                {
                    _explorerOverGroupArea = over;
                    Dispatcher.BeginInvoke(DispatcherPriority.Input,
                        () => SetGroupScrollDropHighlight(over));
                }
            }
        }
        else if (msg == WM_LBUTTONDOWN)
        {
            // クリックされたトップレベルウィンドウが Explorer なら追跡候補にする。
            IntPtr clickedWnd = WindowFromPoint(hook.pt);
            // GA_ROOT climbs from the clicked child to its top-level window, whose class name
            // identifies Explorer.
            IntPtr topLevelWnd = clickedWnd != IntPtr.Zero ? GetAncestor(clickedWnd, GA_ROOT) : IntPtr.Zero;
            if (topLevelWnd != IntPtr.Zero)
            {
                var sb = new StringBuilder(64);
                GetClassName(topLevelWnd, sb, sb.Capacity);
                string cls = sb.ToString();
                // Only these two Explorer window classes become candidates. Clicking any other
                // top-level window clears the candidate.
                if ((cls == "CabinetWClass" || cls == "ExploreWClass") && GetWindowRect(topLevelWnd, out var rect))
                {
                    _explorerDragCandidate = topLevelWnd;
                    _explorerCandidateRect = rect;
                }
                else _explorerDragCandidate = IntPtr.Zero;
            }
        }
        else if (msg == WM_LBUTTONUP)
        {
            // The candidate is dropped on every release, so a plain click never becomes tracking
            // later.
            _explorerDragCandidate = IntPtr.Zero; // ドラッグせずにクリックした場合は候補を捨てる
            if (_trackingExplorerDrag)
            {
                // The state is copied before the fields reset, because the queued lambda runs
                // after this callback returns.
                bool wasOver = _explorerOverGroupArea;
                IntPtr hwnd = _trackedExplorerHwnd;
                _trackedExplorerHwnd = IntPtr.Zero;
                _trackingExplorerDrag = false;
                _explorerOverGroupArea = false;

                Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    _explorerWindowDragging = false;
                    SetGroupScrollDropHighlight(false);
                    // A group is created only if the release happened over the group area. After
                    // that, collapse follows the normal pin rules.
                    if (wasOver)
                        CreateGroupFromExplorer(hwnd);
                    if (!IsPinned && !SideBar.IsMouseOver)
                        ScheduleCollapse();
                });
            }

            // ウィンドウ外でボタンを離した場合も並べ替えドラッグを終了する。
            if (_groupCaptureDragging || _folderCaptureDragging)
            {
                // Releases outside the window would never reach the controls, so the reorder is
                // ended from the hook instead.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    if (_groupCaptureDragging) EndGroupCaptureDrag();
                    if (_folderCaptureDragging) EndFolderCaptureDrag();
                });
            }
        }

        // Every message, handled or not, is passed on. The hook never swallows input.
        return CallNextHookEx(_mouseHookHandle, nCode, wParam, lParam);
    }

    private void ApplyHotStripMode()
    {
        bool invisible = _vm.HotStripInvisible;

        // An invisible strip has zero width, so only the edge checks, not mouse-enter on the
        // strip, can open the sidebar.
        HotStrip.Width = invisible ? 0 : 10;

        // どのモードでもフック自体は常時稼働
        InstallMouseHook();
    }

    // ── 新規グループ追加用のドロップ領域 ──

    private void UpdateGroupAreaScreenRect()
    {
        try
        {
            // While collapsed, the area has no screen position, so the rectangle is emptied.
            if (!_isExpanded) { _groupAreaScreenRect = Rect.Empty; return; }
            // PointToScreen は物理ピクセルを返すので、右下の角も同じ座標系で求める
            var wpfPos = GroupScrollViewer.PointToScreen(new Point(0, 0));
            var wpfEnd = GroupScrollViewer.PointToScreen(
                new Point(GroupScrollViewer.ActualWidth, GroupScrollViewer.ActualHeight));
            // Built from two corners, so any failure in PointToScreen, such as a missing
            // presentation source, lands in the catch and empties it.
            _groupAreaScreenRect = new Rect(wpfPos, wpfEnd);
        }
        catch { _groupAreaScreenRect = Rect.Empty; }
    }

    private void SetGroupScrollDropHighlight(bool active)
    {
        // A new brush on each activation. Deactivating sets the border back to transparent.
        GroupScrollDropBorder.BorderBrush = active
            ? new SolidColorBrush(Color.FromRgb(137, 180, 250))
            : Brushes.Transparent;
    }

    /// <summary>
    /// Shell.Application のウィンドウ一覧を走査し、HWND が一致する Explorer ウィンドウの現在フォルダを返す。
    /// </summary>
    private static string? GetExplorerFolderPath(IntPtr explorerHwnd)
    {
        try
        {
            // Late-bound COM through Shell.Application. Any failure to create it or enumerate its
            // windows returns null.
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return null;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic windows = shell.Windows();
            for (int i = 0; i < (int)windows.Count; i++)
            {
                dynamic? w = null;
                try
                {
                    w = windows.Item(i);
                    if (w == null) continue;
                    IntPtr wHwnd = new IntPtr((long)Convert.ToInt64(w.HWND));
                    // Windows are matched by HWND. Errors on a single entry are swallowed and the
                    // scan moves on.
                    if (wHwnd != explorerHwnd) continue;
                    string url = (string)w.LocationURL;
                    if (string.IsNullOrEmpty(url)) return null;
                    if (!url.StartsWith("file:///", StringComparison.OrdinalIgnoreCase)) return null;
                    return Uri.UnescapeDataString(url.Substring(8)).Replace('/', '\\');
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    private void CreateGroupFromExplorer(IntPtr explorerHwnd)
    {
        string? path = GetExplorerFolderPath(explorerHwnd);
        // A null path or a folder that no longer exists creates nothing and leaves the Explorer
        // window open.
        if (path == null || !Directory.Exists(path)) return;
        string folderName = System.IO.Path.GetFileName(path);
        // A drive root has no file name: D:\ gives an empty name, and trimming makes it D:.
        if (string.IsNullOrEmpty(folderName)) folderName = path.TrimEnd('\\', '/');
        var vm = _vm.AddShortcutGroup();
        vm.GroupName  = folderName;
        vm.FolderPath = path;
        // WM_CLOSE is posted only after the group exists, and only if the window is still alive.
        if (IsWindow(explorerHwnd))
            PostMessage(explorerHwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
    }

    private static MONITORINFO QueryMonitorInfo(IntPtr hMon)
    {
        // cbSize must be set before the call. If GetMonitorInfo fails, the struct stays zeroed
        // apart from that field.
        var info = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(hMon, ref info);
        return info;
    }

    /// <summary>
    /// このモニターで反応してよいか（「対象モニター」設定）。
    /// セカンダリのみ指定でもセカンダリモニターが無い場合は常に許可する。
    /// </summary>
    private bool IsMonitorAllowed(MONITORINFO info)
    {
        // "All" or a missing view model allows every monitor.
        string target = _vm?.MonitorTarget ?? "All";
        if (target == "All") return true;
        if (target == "SecondaryOnly" && !_hasSecondaryMonitor) return true;
        // PrimaryOnly allows only the primary monitor. SecondaryOnly, and any other value, allows
        // only non-primary monitors.
        bool isPrimary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0;
        return target == "PrimaryOnly" ? isPrimary : !isPrimary;
    }

    private static MONITORINFO? FindMonitor(bool wantPrimary)
    {
        MONITORINFO? found = null;
        // Enumeration stops at the first monitor whose primary flag matches. The callback only
        // runs during this synchronous call.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr h, IntPtr dc, ref RECT r, IntPtr data) =>
        {
            var mi = QueryMonitorInfo(h);
            bool isPrimary = (mi.dwFlags & MONITORINFOF_PRIMARY) != 0;
            if (isPrimary != wantPrimary) return true;
            found = mi; return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>モニター構成の変更後、および「対象モニター」設定の変更後に呼ばれる</summary>
    private void ApplyMonitorTarget()
    {
        // セカンダリモニターの有無を更新
        _hasSecondaryMonitor = FindMonitor(wantPrimary: false) != null;

        // With "All", no relocation is needed after the secondary flag is refreshed.
        string target = _vm?.MonitorTarget ?? "All";
        if (target == "All") return;

        // 現在のモニターが対象外なら対象モニターへ移動する。
        if (_currentMonitorHandle == IntPtr.Zero) return;
        var cur = QueryMonitorInfo(_currentMonitorHandle);
        // No move while the host monitor still satisfies the setting, so the sidebar stays where
        // the user left it.
        if (IsMonitorAllowed(cur)) return; // まだ対象内なのでそのまま

        // PrimaryOnly looks for the primary monitor. Any other target looks for the first
        // secondary one.
        var moved = FindMonitor(target == "PrimaryOnly");
        if (moved == null) return; // 移動先が無ければ現在位置のまま

        var r = moved.Value.rcMonitor;
        // The handle is looked up again from the monitor's centre point, because the enumeration
        // result carries only the info struct.
        _currentMonitorHandle = MonitorFromPoint(
            new POINT { x = (r.Left + r.Right) / 2, y = (r.Top + r.Bottom) / 2 }, MONITOR_DEFAULTTONEAREST);
        MoveToMonitor(moved.Value);
    }

    private void MoveToMonitor(MONITORINFO monInfo)
    {
        bool isLeft = _vm?.DockSide == "Left";
        // Position and height come from the work area, which excludes taskbars. A 1920x1040 work
        // area at 1.25 gives a height of 832 DIP and, when docked right, Left = 1536 - width.
        double top = monInfo.rcWork.Top / _dpiScaleX;
        double height = (monInfo.rcWork.Bottom - monInfo.rcWork.Top) / _dpiScaleX;
        double left = isLeft
            ? monInfo.rcWork.Left / _dpiScaleX
            : monInfo.rcWork.Right / _dpiScaleX - SidebarWidth;

        Left = left; Top = top; Height = height;
        // The full monitor rectangle, not the work area, is stored for the later edge and AppBar
        // calculations.
        _currentMonitorPhysRect = monInfo.rcMonitor;

        // The AppBar is re-registered on the new monitor. Space is reserved again only if the pin
        // reservation is non-zero.
        ReregisterAppBar();
        int w = GetPinReservationWidth();
        if (w > 0) UpdateAppBarReservation(w);
    }

    // ─────────────────────────────────────────
    //  Resize grip (width adjust)
    // ─────────────────────────────────────────
    private double SidebarWidth => _vm?.SidebarWidth ?? 300;
    /// <summary>
    /// True only between a grip press and release.
    /// </summary>
    private bool _resizingSidebar;
    private double _resizeStartWidth;
    private double _resizeStartScreenX;

    private void ResizeGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_vm == null) return;
        _resizingSidebar = true;
        _resizeStartWidth   = SidebarWidth;
        // The starting screen X is in physical pixels. MouseMove divides the difference by the DPI
        // scale.
        _resizeStartScreenX = PointToScreen(e.GetPosition(this)).X;
        ResizeGrip.CaptureMouse();
        // ドラッグ中にカーソルがサイドバー外へ出ても収納されないよう抑止する
        NotifyMenuOpen();
        e.Handled = true;
    }

    private void ResizeGrip_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_resizingSidebar) return;
        var screenPos = PointToScreen(e.GetPosition(this));
        // Widths grow when dragged away from the docked edge. Docked right at 1.5 scale, a -60 px
        // move gives delta -40, so a 300 width becomes 340.
        double delta = (screenPos.X - _resizeStartScreenX) / _dpiScaleX;
        double newWidth = _vm.DockSide == "Left"
            ? _resizeStartWidth + delta
            : _resizeStartWidth - delta;
        ApplySidebarWidth(newWidth);
    }

    private void ResizeGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_resizingSidebar) return;
        _resizingSidebar = false;
        ResizeGrip.ReleaseMouseCapture();
        NotifyMenuClose();  // ドラッグ終了で抑止解除
        // Reservation and saving happen once, on release, rather than on every move.
        UpdateAppBarReservation(GetPinReservationWidth());
        _vm?.SaveSettings();  // ドラッグ終了でのみ保存
        e.Handled = true;
    }

    private void ApplySidebarWidth(double width)
    {
        if (_vm == null) return;
        _vm.SidebarWidth = width;
        // Reads the value back from the view model instead of using the argument, so whatever the
        // setter stored is what gets applied.
        double w = _vm.SidebarWidth;
        Width = w;
        bool isLeft = _vm.DockSide == "Left";
        var r = _currentMonitorPhysRect;
        // The window is aligned to the full monitor rectangle of the host monitor. Docked right,
        // its left side is the right edge divided by the scale, minus the width.
        Left = isLeft
            ? r.Left / _dpiScaleX
            : r.Right / _dpiScaleX - w;
        // 展開中は SideBar.Width がアニメーションで上書きされないよう最終値で上書き
        if (_isExpanded)
        {
            // While expanded, the finished animation's value would otherwise hide the new local
            // Width.
            SideBar.BeginAnimation(FrameworkElement.WidthProperty, null);
            SideBar.Width = w;
        }
    }

    private void ApplyDockSide()
    {
        bool isLeft = _vm.DockSide == "Left";

        // コンテナレベルの配置
        HotStrip.HorizontalAlignment   = isLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        SideBar.HorizontalAlignment    = isLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        // The grip sits on the inner side, opposite the docked edge.
        ResizeGrip.HorizontalAlignment = isLeft ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        // 角丸（物理端に接する側は四角、反対側は丸角）
        SideBar.CornerRadius = isLeft
            ? new CornerRadius(0, 8, 8, 0)
            : new CornerRadius(8, 0, 0, 8);

        // ウィンドウ位置を現在のモニターの端に合わせる
        var r = _currentMonitorPhysRect;
        // The same alignment rule as in ApplySidebarWidth, so switching sides moves the window to
        // the other edge of the current monitor.
        Left = isLeft
            ? r.Left / _dpiScaleX
            : r.Right / _dpiScaleX - SidebarWidth;

        // AppBar を登録し直し、必要なら予約幅を設定する
        ReregisterAppBar();
        // Re-registration resets the reservation to 0. It is set again only when a user pin with
        // AvoidOverlap requires it.
        int w = GetPinReservationWidth();
        if (w > 0) UpdateAppBarReservation(w);

        ApplyHotStripMode();
    }

    // ─────────────────────────────────────────
    //  見えないエッジストリップ（HotStripInvisible）対応
    //  ドラッグ中にカーソルがエッジ付近に来たら展開する
    // ─────────────────────────────────────────
    private void Window_DragEnter(object sender, DragEventArgs e)
    {
        // Only the invisible strip mode needs this. With a visible strip, HotStrip_DragEnter
        // performs the same expansion.
        if (!_vm.HotStripInvisible)
            return;

        var pos = e.GetPosition(this);
        // A 30 DIP band at the docked edge of the window, in window coordinates.
        const double zone = 30.0;
        bool inZone = _vm.DockSide == "Left"
            ? pos.X <= zone
            : pos.X >= ActualWidth - zone;
        if (inZone)
        {
            CancelCollapse();
            // Expands at once, without animation or delay, clearing any animation first, like
            // HotStrip_DragEnter.
            if (!_isExpanded)
            {
                _isExpanded = true;
                SideBar.BeginAnimation(FrameworkElement.WidthProperty, null);
                SideBar.Width = SidebarWidth;
                _sysMonService.Start();
            }
        }
        // ドロップ先としては受け付けない（展開のみ）
        e.Effects = DragDropEffects.None;
        e.Handled = false;
    }

    // ─────────────────────────────────────────
    //  AppBar 登録
    // ─────────────────────────────────────────
    private void RegisterAppBar()
    {
        if (_hwnd == IntPtr.Zero) return;
        var abd = new APPBARDATA
        {
            cbSize = (uint)Marshal.SizeOf<APPBARDATA>(),
            hWnd   = _hwnd
        };
        // Registration is followed by a zero-width reservation, so the AppBar exists without
        // taking space until pinning asks for it.
        SHAppBarMessage(ABM_NEW, ref abd);
        UpdateAppBarReservation(0);
    }

    private void ReregisterAppBar()
    {
        // Removing and adding again lets the shell pick up a new edge or monitor.
        UnregisterAppBar();
        RegisterAppBar();
    }

    private void UnregisterAppBar()
    {
        if (_hwnd == IntPtr.Zero) return;
        var abd = new APPBARDATA
        {
            cbSize = (uint)Marshal.SizeOf<APPBARDATA>(),
            hWnd = _hwnd
        };
        // No-op before the HWND exists. Otherwise the shell releases any reserved space.
        SHAppBarMessage(ABM_REMOVE, ref abd);
    }

    private void UpdateAppBarReservation(int widthDip)
    {
        if (_hwnd == IntPtr.Zero) return;
        var source = PresentationSource.FromVisual(this);
        double dpiScale = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        // The DPI is read again here rather than taken from _dpiScaleX. 300 DIP at 1.25 gives 375
        // px.
        int phyW = (int)Math.Round(widthDip * dpiScale);

        // スクリーン全体ではなく対象モニターの幅・高さで予約する
        var rcMon = _currentMonitorPhysRect;
        // The rectangle spans the host monitor's full height, along the docked edge. On a 0..1920
        // monitor docked right with 375 px, Left is 1545.
        bool isLeft = _vm?.DockSide == "Left";
        var abd = new APPBARDATA
        {
            cbSize = (uint)Marshal.SizeOf<APPBARDATA>(),
            hWnd   = _hwnd,
            uEdge  = isLeft ? ABE_LEFT : ABE_RIGHT,
            rc     = isLeft
                ? new RECT { Left = rcMon.Left, Top = rcMon.Top, Right = rcMon.Left + phyW, Bottom = rcMon.Bottom }
                : new RECT { Left = rcMon.Right - phyW, Top = rcMon.Top, Right = rcMon.Right, Bottom = rcMon.Bottom }
        };
        // QUERYPOS may adjust the rectangle for other AppBars, and SETPOS commits the adjusted
        // one.
        SHAppBarMessage(ABM_QUERYPOS, ref abd);

        // SETPOS でウィンドウが動かされても物理端に留まるよう、正しい位置を控えておく
        double correctLeft = isLeft
            ? rcMon.Left / dpiScale
            : rcMon.Right / dpiScale - SidebarWidth;
        // The current Top is saved before SETPOS, which may move the window.
        double correctTop = Top;

        SHAppBarMessage(ABM_SETPOS, ref abd);

        // SETPOS で動いた位置を戻し、再レイアウト後にも非同期で再確定する
        Left = correctLeft;
        Top = correctTop;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            Left = correctLeft;
            Top = correctTop;
        });
    }

    // ─────────────────────────────────────────
    //  配色
    // ─────────────────────────────────────────
    private void ApplyAccentTheme()
    {
        // Every themed brush is derived from this single color.
        var sidebar = _vm.SidebarBrush.Color;
        // 背景輝度に応じてレイヤー配色を直接定義する
        double luma = GetRelativeLuminance(sidebar);
        // Relative luminance below 0.45 counts as dark. Mid gray (128) is about 0.216, so it gets
        // a white overlay and light text.
        bool darkSidebar = luma < 0.45;

        Color overlayColor = darkSidebar
            ? Color.FromRgb(255, 255, 255)
            : Color.FromRgb(0, 0, 0);

        // Each layer mixes the overlay into the base color by a fraction. A base of 32 with white
        // at 0.06 gives 32 + 223 × 0.06 ≈ 45.
        Color alt     = Blend(sidebar, overlayColor, darkSidebar ? 0.06 : 0.05);
        Color surface = Blend(sidebar, overlayColor, darkSidebar ? 0.11 : 0.08);
        Color hover   = Blend(sidebar, overlayColor, darkSidebar ? 0.20 : 0.16);
        Color border  = Blend(sidebar, overlayColor, darkSidebar ? 0.26 : 0.20);
        Color group   = Blend(sidebar, overlayColor, darkSidebar ? 0.48 : 0.42);

        // Primary text and danger colors are fixed pairs. Secondary text and accent are blends, so
        // they follow the chosen color.
        Color textPrimary   = darkSidebar
            ? Color.FromRgb(0xF3, 0xF3, 0xF3)
            : Color.FromRgb(0x1A, 0x1A, 0x1A);
        Color textSecondary = Blend(sidebar, overlayColor, darkSidebar ? 0.62 : 0.55);
        Color accent        = Blend(sidebar, overlayColor, darkSidebar ? 0.85 : 0.70);

        Color danger = darkSidebar
            ? Color.FromRgb(0xF1, 0x70, 0x7A)
            : Color.FromRgb(0xC4, 0x2B, 0x1C);

        // The resources are replaced with new brushes, so elements that reference these keys
        // dynamically, such as the pin button, repaint.
        var res = Application.Current.Resources;
        // 毎回新しいブラシを作成してリソースを差し替える。
        res["SidebarTextPrimary"]      = new SolidColorBrush(textPrimary);
        res["SidebarTextSecondary"]    = new SolidColorBrush(textSecondary);
        res["SidebarTextAccent"]       = new SolidColorBrush(accent);
        res["SidebarBorderBrush"]      = new SolidColorBrush(border);
        res["SidebarGroupBorderBrush"] = new SolidColorBrush(group);
        res["SidebarBorderTextBrush"]  = new SolidColorBrush(textPrimary);
        res["SidebarSurface"]          = new SolidColorBrush(surface);
        res["SidebarSurfaceAlt"]       = new SolidColorBrush(alt);
        res["SidebarSurfaceHover"]     = new SolidColorBrush(hover);
        res["SidebarDanger"]           = new SolidColorBrush(danger);
    }

    private static Color Blend(Color a, Color b, double t)
    {
        // Linear interpolation per channel, rounded to the nearest byte. t = 0 returns a and t = 1
        // returns b.
        static byte L(byte x, byte y, double t) => (byte)Math.Round(x + (y - x) * t);
        return Color.FromRgb(L(a.R, b.R, t), L(a.G, b.G, t), L(a.B, b.B, t));
    }

    private static double GetRelativeLuminance(Color c)
    {
        // The standard sRGB linearization followed by the luminance weights. Black gives 0 and
        // white gives 1.
        static double Lin(double v) => v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        return 0.2126 * Lin(c.R / 255.0) + 0.7152 * Lin(c.G / 255.0) + 0.0722 * Lin(c.B / 255.0);
    }

    // ─────────────────────────────────────────
    //  Utility
    // ─────────────────────────────────────────
    private static bool IsDragDistance(Point start, Point current)
        => Math.Abs(current.X - start.X) > 4 || Math.Abs(current.Y - start.Y) > 4;

    /// <summary>
    /// Depth-first: a child's whole subtree is searched before its next sibling. A null parent,
    /// such as a container that was not generated, returns null.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null) return null;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            if (FindVisualChild<T>(child) is T nested) return nested;
        }
        return null;
    }

    private static T? GetItemAtPoint<T>(ItemsControl control, Point point) where T : class
    {
        // Hit-tests, then walks up the visual tree to the nearest element whose DataContext is a
        // T. Inherited DataContexts mean any element inside an item's template resolves to that
        // item.
        var el = control.InputHitTest(point) as DependencyObject;
        while (el != null)
        {
            if (el is FrameworkElement fe && fe.DataContext is T vm) return vm;
            el = VisualTreeHelper.GetParent(el);
        }
        return null;
    }
}
