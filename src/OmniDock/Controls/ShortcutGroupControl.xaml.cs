/*
 * Hosts one shortcut group. It shows the group's items either as a grid of icon buttons (Icon view
 * mode) or as a detail list, launches them, and offers per-item and group context menus, inline
 * renaming, file and URL drops, and drag reordering. RefreshIcons rebuilds every icon button from
 * the view model's Shortcuts and re-subscribes to each item's property changes, so the buttons are
 * throwaway views of the collection. A drag starts with a mouse-down that records a candidate
 * item, begins in BeginItemDrag once the pointer moves past a small threshold, is updated by
 * UpdateItemDrag on each move, and ends in EndItemDrag on release, which either reorders within
 * this group or hands the item to another group under the pointer. Popups, dialogs and tooltips
 * are bracketed by paired NotifyMenuOpen/NotifyMenuClose calls on the main window.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using OmniDock.Helpers;
using OmniDock.ViewModels;
using Path           = System.IO.Path;
using MessageBox     = System.Windows.MessageBox;
using MenuItem       = System.Windows.Controls.MenuItem;
using ContextMenu    = System.Windows.Controls.ContextMenu;
using Separator      = System.Windows.Controls.Separator;
using Cursors        = System.Windows.Input.Cursors;
using UserControl    = System.Windows.Controls.UserControl;
using DataFormats    = System.Windows.DataFormats;
using DataObject     = System.Windows.DataObject;
using DragEventArgs  = System.Windows.DragEventArgs;
using IDataObject    = System.Windows.IDataObject;
using WpfButton      = System.Windows.Controls.Button;

namespace OmniDock.Controls
{
    public partial class ShortcutGroupControl : UserControl
    {
        // ── アイテムのドラッグ並び替え ──────────────────────────────────────
        private bool    _itemDragging;
        /// <summary>
        /// Index of the dragged item in Shortcuts when the drag began, or -1 when no drag is
        /// active; the shift animations compare every other item's index against it.
        /// </summary>
        private int     _itemDragFromIndex = -1;
        /// <summary>
        /// Index of the current drop target, or the start index when no target is found;
        /// UpdateItemDrag restarts the shift animations only when this value changes.
        /// </summary>
        private int     _itemDragCurrentTargetIdx = -1;
        /// <summary>
        /// Press position in window coordinates (GetPosition(null)), compared with later move
        /// positions by IsDragDistance.
        /// </summary>
        private Point   _itemDragStartPoint;
        /// <summary>
        /// Item under the press; it is set on mouse-down before any drag starts, so a non-null
        /// value while _itemDragging is false means a drag is pending.
        /// </summary>
        private ShortcutItemViewModel? _itemDragVm;
        /// <summary>
        /// Item the dragged one would be dropped onto; EndItemDrag passes it to MoveShortcut.
        /// </summary>
        private ShortcutItemViewModel? _itemDragCurrentTarget;
        /// <summary>
        /// Visual of the dragged item, faded while dragging and restored to full opacity by
        /// CleanupItemDrag.
        /// </summary>
        private FrameworkElement? _itemDragContainer;
        /// <summary>
        /// Snapshot image that follows the cursor; null when no drag is running or when building it
        /// failed.
        /// </summary>
        private Rectangle?     _itemDragGhost;
        /// <summary>
        /// Canvas the ghost was added to, kept so cleanup removes it from that same canvas.
        /// </summary>
        private Canvas?        _itemDragGhostCanvas;
        /// <summary>
        /// Grab point inside the dragged container, subtracted when placing the ghost so the cursor
        /// stays over the same spot of the image.
        /// </summary>
        private Point          _itemDragGhostOffset;

        /// <summary>
        /// Handlers attached to each item by RefreshIcons, kept so the next rebuild can detach them
        /// before the buttons are discarded; otherwise old handlers would keep rebuilding buttons
        /// that are no longer shown.
        /// </summary>
        private readonly Dictionary<ShortcutItemViewModel, PropertyChangedEventHandler> _iconSubscriptions = new();
        /// <summary>
        /// Buttons whose tooltip opening has been reported to the main window and whose closing has
        /// not; a set, so each button counts at most once.
        /// </summary>
        private readonly HashSet<WpfButton> _tooltipCounted = new();

        /// <summary>
        /// Null until a ShortcutGroupViewModel is assigned as DataContext; most handlers return
        /// early in that case.
        /// </summary>
        private ShortcutGroupViewModel? Vm => DataContext as ShortcutGroupViewModel;

        /// <summary>
        /// Raised only after the user confirms deletion; the removal itself is left to the
        /// subscriber.
        /// </summary>
        public event EventHandler? DeleteRequested;

        public ShortcutGroupControl()
        {
            InitializeComponent();
            // All view-model wiring happens in OnDataContextChanged, once a group view model is
            // available.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Wiring runs only when the new context is a group view model; any other value leaves
            // the control as it is.
            if (Vm == null) return;

            // The expander starts from the view model's state, and the two handlers write the
            // user's changes back.
            MainExpander.IsExpanded = Vm.IsExpanded;
            MainExpander.Collapsed += (_, _) => Vm.IsExpanded = false;
            MainExpander.Expanded  += (_, _) => Vm.IsExpanded = true;

            RefreshIcons();
            // Any add, remove or move in Shortcuts rebuilds all icon buttons, so button order
            // follows collection order, which the slot arithmetic in AnimateIconShift relies on.
            Vm.Shortcuts.CollectionChanged += (_, _) => RefreshIcons();
            // HasMemo toggles the memo area, and ViewMode switches between the icon grid and the
            // detail list.
            Vm.PropertyChanged += (_, pe) =>
            {
                if (pe.PropertyName == nameof(ShortcutGroupViewModel.HasMemo))
                    MemoArea.Visibility = Vm.HasMemo ? Visibility.Visible : Visibility.Collapsed;
                if (pe.PropertyName == nameof(ShortcutGroupViewModel.ViewMode))
                    ApplyViewMode();
            };

            // Applies the current memo and view state once, because the handlers above only react
            // to later changes.
            MemoArea.Visibility = Vm.HasMemo ? Visibility.Visible : Visibility.Collapsed;
            ApplyViewMode();

            // In Icon mode each button records its own press, so only move and release are hooked
            // on the drop zone.
            DropZone.PreviewMouseMove += ItemDrag_PreviewMouseMove;
            DropZone.PreviewMouseLeftButtonUp += ItemDrag_PreviewMouseUp;
            // During an icon drag IconPanel holds the capture. If it loses capture while a drag is
            // still flagged, the drag is discarded without a drop. EndItemDrag clears the flag
            // before it releases capture, so a normal drop skips this.
            DropZone.LostMouseCapture += (_, ev) =>
            {
                if (_itemDragging && ev.OriginalSource == IconPanel)
                    CleanupItemDrag();
            };

            // The detail list needs the press handler too, because its rows are not built by this
            // class and have no per-row handlers.
            DetailPanel.PreviewMouseLeftButtonDown += ItemDrag_PreviewMouseDown;
            DetailPanel.PreviewMouseMove += ItemDrag_PreviewMouseMove;
            DetailPanel.PreviewMouseLeftButtonUp += ItemDrag_PreviewMouseUp;
            // Same rule as for the icon panel: only DetailPanel's own loss of capture during a
            // flagged drag discards it.
            DetailPanel.LostMouseCapture += (_, ev) =>
            {
                if (_itemDragging && ev.OriginalSource == DetailPanel)
                    CleanupItemDrag();
            };
        }

        /// <summary>
        /// Shows exactly one of the two presentations. Icon buttons are built only in Icon mode,
        /// because RefreshIcons returns early otherwise, so switching to Icon mode triggers a
        /// rebuild.
        /// </summary>
        private void ApplyViewMode()
        {
            if (Vm == null) return;
            bool isIcon = Vm.ViewMode == "Icon";
            DropZone.Visibility    = isIcon ? Visibility.Visible : Visibility.Collapsed;
            DetailPanel.Visibility = isIcon ? Visibility.Collapsed : Visibility.Visible;
            if (isIcon) RefreshIcons();
        }

        private void CountTooltipOpen(WpfButton btn)
        {
            // Add returns false when this button is already counted, so a repeated opening event
            // does not send a second NotifyMenuOpen.
            if (!_tooltipCounted.Add(btn)) return;
            (Application.Current.MainWindow as MainWindow)?.NotifyMenuOpen();
        }

        private void CountTooltipClose(WpfButton btn)
        {
            // Only buttons counted by CountTooltipOpen produce a NotifyMenuClose, which keeps the
            // two calls paired.
            if (!_tooltipCounted.Remove(btn)) return;
            (Application.Current.MainWindow as MainWindow)?.NotifyMenuClose();
        }

        /// <summary>
        /// Sends one NotifyMenuClose for each button still counted and forgets them all. After the
        /// set is cleared, a later closing event from one of those buttons finds nothing to remove
        /// and sends no second close.
        /// </summary>
        private void ReleaseAllTooltipCounts()
        {
            int n = _tooltipCounted.Count;
            if (n == 0) return;
            _tooltipCounted.Clear();
            var mw = Application.Current.MainWindow as MainWindow;
            for (int i = 0; i < n; i++) mw?.NotifyMenuClose();
        }

        // ── アイコン表示（Icon モード）──────────────────────────────────────
        private void RefreshIcons()
        {
            // 古いプロパティ通知の購読を解除してからクリアする
            foreach (var kvp in _iconSubscriptions)
                kvp.Key.PropertyChanged -= kvp.Value;
            _iconSubscriptions.Clear();
            // Releases tooltip counts before the buttons are thrown away, because their tooltips
            // can no longer be closed through the set afterwards.
            ReleaseAllTooltipCounts();

            // Children are cleared even when the view is not in Icon mode, so leaving Icon mode
            // also discards the buttons.
            IconPanel.Children.Clear();
            if (Vm == null) return;
            if (Vm.ViewMode != "Icon") return;

            foreach (var s in Vm.Shortcuts)
            {
                // 44x52 plus a 2-pixel margin on each side gives 48x56 cells, the step sizes
                // AnimateIconShift uses to compute slot offsets.
                var btn = new WpfButton
                {
                    Width      = 44,
                    Height     = 52,
                    Margin     = new Thickness(2),
                    Background = Brushes.Transparent,
                    ToolTip    = MakeToolTip(BuildItemTooltip(s)),  // 即座に出すツールチップ
                    Tag        = s,
                };
                SetButtonIcon(btn, s);

                // Rebuilds the button's content and tooltip when any property shown on the button
                // changes; IsEditingName swaps the label between plain text and the inline rename
                // box.
                PropertyChangedEventHandler refresh = (sender, pe) =>
                {
                    if (pe.PropertyName is nameof(ShortcutItemViewModel.Icon)
                        or nameof(ShortcutItemViewModel.IsEditingName)
                        or nameof(ShortcutItemViewModel.RunAsAdmin)
                        or nameof(ShortcutItemViewModel.BrowserPath)
                        or nameof(ShortcutItemViewModel.LaunchFolder)
                        or nameof(ShortcutItemViewModel.Name)
                        or nameof(ShortcutItemViewModel.ShowCommandWindow))
                    {
                        SetButtonIcon(btn, s);
                        // Releases this button's open count before its tooltip object is replaced,
                        // so a tooltip that was open at that moment cannot leave a count held.
                        CountTooltipClose(btn);
                        btn.ToolTip = MakeToolTip(BuildItemTooltip(s));
                    }
                };
                s.PropertyChanged += refresh;
                // The indexer stores or overwrites the handler for this item, so the next rebuild
                // can detach it.
                _iconSubscriptions[s] = refresh;

                btn.ToolTipOpening += (_, _) => CountTooltipOpen(btn);
                btn.ToolTipClosing += (_, _) => CountTooltipClose(btn);

                btn.Click += async (_, _) =>
                {
                    // Clicks are ignored while the item's name is being edited, so working in the
                    // rename box does not launch the item.
                    if (s.IsEditingName) return;
                    await LaunchShortcutAsync(s);
                };
                // A fresh menu is built on each right-click, so entries such as the admin toggle
                // reflect the item's current state. The detail list builds the same layout in
                // DetailPanel_MouseRightButtonUp.
                btn.MouseRightButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    var menu = new ContextMenu();
                    if (CanRunAsAdmin(s))
                    {
                        var adminToggle = new MenuItem { Header = s.RunAsAdmin ? "通常起動に戻す" : "管理者として起動する" };
                        adminToggle.Click += (_, _) => Vm?.SetRunAsAdmin(s, !s.RunAsAdmin);
                        menu.Items.Add(adminToggle);
                        menu.Items.Add(new Separator());
                    }
                    if (CanSetBrowser(s))
                    {
                        var browserMenuItem = new MenuItem { Header = "起動ブラウザを指定..." };
                        browserMenuItem.Click += (_, _) => PickBrowser(s);
                        menu.Items.Add(browserMenuItem);
                        menu.Items.Add(new Separator());
                    }
                    AddLaunchFolderMenuItems(menu, s);
                    if (s.IsCommand)
                    {
                        var editItem = new MenuItem { Header = "コマンドを編集..." };
                        editItem.Click += (_, _) => EditCommandShortcut(s);
                        menu.Items.Add(editItem);
                        menu.Items.Add(new Separator());
                    }
                    // Items flagged IsFromFolder still show these entries, but disabled.
                    var renameItem = new MenuItem { Header = "名前を変更", IsEnabled = !s.IsFromFolder };
                    renameItem.Click += (_, _) => BeginRename(s);
                    var removeItem = new MenuItem { Header = "削除", IsEnabled = !s.IsFromFolder };
                    removeItem.Click += (_, _) => Vm!.RemoveShortcut(s);
                    menu.Items.Add(renameItem);
                    menu.Items.Add(removeItem);
                    ShowContextMenu(menu);
                };
                // Only records a pending drag. The button's own move handler starts it, because
                // ItemDrag_PreviewMouseMove does not start drags in Icon mode.
                btn.PreviewMouseLeftButtonDown += (_, e) =>
                {
                    if (s.IsEditingName) return;
                    _itemDragVm = s;
                    _itemDragStartPoint = e.GetPosition(null);
                };
                btn.PreviewMouseMove += (_, e) =>
                {
                    if (s.IsEditingName) return;
                    // Only the pressed button may start the drag, and only once.
                    if (_itemDragVm != s || _itemDragging) return;
                    // The button was released without dragging; clearing the pending item stops a
                    // later move with the button held elsewhere from starting a drag.
                    if (e.LeftButton != MouseButtonState.Pressed) { _itemDragVm = null; return; }
                    if (!IsDragDistance(_itemDragStartPoint, e.GetPosition(null))) return;
                    // Calling UpdateItemDrag right after BeginItemDrag places the ghost and
                    // computes a first target without waiting for the next move.
                    BeginItemDrag(e);
                    UpdateItemDrag(e);
                };

                IconPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Replaces the button's whole content with a label, an image or fallback glyph, and, for
        /// elevated non-URL items, a badge overlay. The label shows the first five characters of
        /// the name, so "Notepad++" shows as "Notep" with the full name in the label's own tooltip.
        /// While editing, the label is the rename box.
        /// </summary>
        private void SetButtonIcon(WpfButton btn, ShortcutItemViewModel s)
        {
            FrameworkElement labelElement;

            if (!s.IsEditingName)
            {
                labelElement = new TextBlock
                {
                    Text = s.Name.Length > 5 ? s.Name[..5] : s.Name,
                    FontSize = 9,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = MakeToolTip(s.Name)
                };
            }
            else
            {
                labelElement = BuildInlineRenameBox(s);
            }

            var inner = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            if (s.Icon != null)
            {
                inner.Children.Add(new Image { Source = s.Icon, Width = 28, Height = 28 });
            }
            else
            {
                // Fallback when the item has no icon: a globe for URLs, a lightning bolt for
                // commands, otherwise the upper-cased first letter, or "?" for an empty name.
                var letter = new TextBlock
                {
                    Text = s.IsUrl ? "🌐" : s.IsCommand ? "⚡" : string.IsNullOrEmpty(s.Name) ? "?" : s.Name[..1].ToUpper(),
                    FontSize = (s.IsUrl || s.IsCommand) ? 22 : 14,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                };
                // The emoji font is set only for the two emoji glyphs, and letters keep the
                // default font.
                if (s.IsUrl || s.IsCommand) letter.FontFamily = new FontFamily("Segoe UI Emoji");
                inner.Children.Add(letter);
            }
            inner.Children.Add(labelElement);

            // A Grid the same size as the button stacks the badge over the normal content; URLs
            // never get the badge, even when RunAsAdmin is set.
            if (s.RunAsAdmin && !s.IsUrl)
            {
                var overlay = new Grid { Width = 44, Height = 52 };
                overlay.Children.Add(inner);
                overlay.Children.Add(BuildAdminBadge());
                btn.Content = overlay;
            }
            else
            {
                btn.Content = inner;
            }
        }

        /// <summary>
        /// Elevation is offered only for items not flagged IsFromFolder, not URLs, and either
        /// commands or non-directory paths. When IsDirectory is unknown, a path without an
        /// extension counts as a directory, so C:\Tools is excluded and C:\Tools\app.exe is
        /// allowed.
        /// </summary>
        private static bool CanRunAsAdmin(ShortcutItemViewModel s) =>
            !s.IsFromFolder && !s.IsUrl && (s.IsCommand || (s.IsDirectory ?? !Path.HasExtension(s.Path)) == false);

        /// <summary>フォルダとして開くかどうか（Path がディレクトリのショートカット）</summary>
        private static bool IsFolderTarget(ShortcutItemViewModel s) =>
            !s.IsUrl && !s.IsCommand && (s.IsDirectory ?? Path.HasExtension(s.Path) == false);

        private static bool CanSetBrowser(ShortcutItemViewModel s) => s.IsUrl;
        /// <summary>
        /// A launch folder can be set only on items that allow elevation and are not commands,
        /// which means plain file paths.
        /// </summary>
        private static bool CanSetLaunchFolder(ShortcutItemViewModel s) => CanRunAsAdmin(s) && !s.IsCommand;

        /// <summary>
        /// Tooltip text is the name plus one extra line for each setting that is present: the
        /// chosen browser for URLs, the launch folder, and for commands whether the window is
        /// shown.
        /// </summary>
        private static string BuildItemTooltip(ShortcutItemViewModel s)
        {
            var tip = s.Name;
            if (s.IsUrl && !string.IsNullOrEmpty(s.BrowserDisplayName))
                tip += $"\n起動ブラウザ: {s.BrowserDisplayName}";
            if (!string.IsNullOrEmpty(s.LaunchFolder))
                tip += $"\n開くフォルダ: {s.LaunchFolder}";
            if (s.IsCommand)
                tip += s.ShowCommandWindow ? "\nPowerShell コマンド（ウィンドウ表示）" : "\nPowerShell コマンド（バックグラウンド実行）";
            return tip;
        }

        /// <summary>即座に出すツールチップ。Opened でポップアップを最前面に持ち上げる。</summary>
        private static System.Windows.Controls.ToolTip MakeToolTip(object content)
        {
            var tip = new System.Windows.Controls.ToolTip { Content = content };
            tip.Opened += (_, _) =>
            {
                // The popup's window handle exists only once it is shown, which is why the raise
                // happens in Opened.
                if (PresentationSource.FromVisual(tip) is System.Windows.Interop.HwndSource hwnd)
                    MainWindow.ForcePopupTopmost(hwnd.Handle);
            };
            return tip;
        }

        /// <summary>バッジ（盾）</summary>
        private static FrameworkElement BuildAdminBadge()
        {
            // Not hit-testable, so clicks on the badge reach the button underneath.
            var shield = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M6,0.5 L11.5,2.2 L11.5,7 C11.5,10.5 9,12.7 6,13.5 C3,12.7 0.5,10.5 0.5,7 L0.5,2.2 Z"),
                Fill = new SolidColorBrush(Color.FromRgb(0x2D, 0x7D, 0xD2)),
                Stroke = Brushes.White,
                StrokeThickness = 1,
                Width = 12,
                Height = 14,
                Stretch = Stretch.Fill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 3, 0),
                IsHitTestVisible = false,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 2, ShadowDepth = 0, Opacity = 0.6 }
            };
            return shield;
        }

        /// <summary>
        /// The rename box takes its initial text from EditingText and carries the item in Tag, so
        /// the shared key and focus handlers can find the item. On Loaded it takes focus and
        /// selects everything, so typing replaces the old name.
        /// </summary>
        private TextBox BuildInlineRenameBox(ShortcutItemViewModel s)
        {
            var box = new TextBox
            {
                Text = s.EditingText,
                FontSize = 9,
                Width = 40,
                Tag = s,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
            };
            box.KeyDown += InlineRename_KeyDown;
            box.LostFocus += InlineRename_LostFocus;
            box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
            return box;
        }
        // ── グループ起動処理 ────────────────────────────────────────────────

        /// <summary>ショートカットの起動。ネットワークパスの場合は事前に接続する。</summary>
        public static async Task LaunchShortcutAsync(ShortcutItemViewModel s)
        {
            // Commands go through a temporary script file and never reach the network-share or
            // path logic below.
            if (s.IsCommand)
            {
                await LaunchCommandAsync(s);
                return;
            }

            if (IsFolderTarget(s))
            {
                // For a folder on a network share, the share is connected first on a worker
                // thread, with the main window as dialog owner. Cancelled stops silently,
                // Unreachable shows a warning, and any other result falls through to the normal
                // launch.
                var shareRoot = NetworkShareHelper.GetShareRoot(s.Path);
                if (shareRoot != null)
                {
                    var owner = new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle;
                    var r = await Task.Run(() => NetworkShareHelper.Connect(shareRoot, owner));
                    switch (r)
                    {
                        case NetworkShareHelper.ConnectResult.Cancelled:
                            return;
                        case NetworkShareHelper.ConnectResult.Unreachable:
                            MessageBox.Show(
                                "ネットワークフォルダに接続できませんでした。\n" + shareRoot +
                                "\n\n接続先の電源・ネットワーク接続・共有名、アクセス権限をご確認ください。",
                                "OmniDock", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                    }
                }
            }
            try
            {
                var psi = BuildLaunchProcessStartInfo(s);
                // Process.Start runs off the UI thread. The using disposes only this Process
                // object, not the started program, and also accepts the null that Start can return
                // for shell-executed targets.
                using var proc = await Task.Run(() => Process.Start(psi));
                (Application.Current.MainWindow as MainWindow)?.RecordLaunch(s);
            }
            catch (Exception ex)
            {
                // Any failure, including a declined elevation prompt, is shown as a message
                // instead of escaping the async click handlers that await this method.
                MessageBox.Show("起動できませんでした。\n" + ex.Message, "OmniDock", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the item's script with Windows PowerShell. The script is written to a temp file on
        /// a worker thread, then powershell.exe runs it with -File, hidden or shown according to
        /// ShowCommandWindow, and elevated with the runas verb when RunAsAdmin is set.
        /// </summary>
        private static async Task LaunchCommandAsync(ShortcutItemViewModel s)
        {
            string scriptPath;
            try
            {
                scriptPath = await Task.Run(() => WriteCommandScriptToTempFile(s));
            }
            catch (Exception ex)
            {
                MessageBox.Show("コマンドの準備に失敗しました。\n" + ex.Message, "OmniDock", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // UseShellExecute stays true because the runas verb needs it. -NoExit keeps a shown
            // window open after the script ends, -NoProfile skips the user's profile scripts, and
            // the script path is quoted so spaces in the temp path survive.
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = true,
                WindowStyle = s.ShowCommandWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                Arguments = (s.ShowCommandWindow ? "-NoExit " : "")
                          + "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArgument(scriptPath)
            };
            if (s.RunAsAdmin) psi.Verb = "runas";

            try
            {
                var proc = await Task.Run(() => Process.Start(psi));
                (Application.Current.MainWindow as MainWindow)?.RecordLaunch(s);
                // 一時スクリプトは子プロセス終了後に掃除する（実行中に消すとコマンドが止まる）
                if (proc != null)
                {
                    // EnableRaisingEvents is required for Exited to fire; the closure keeps the
                    // Process object until then, and the handler disposes it.
                    proc.EnableRaisingEvents = true;
                    proc.Exited += (_, _) =>
                    {
                        try { File.Delete(scriptPath); } catch { }
                        proc.Dispose();
                    };
                }
            }
            catch (Exception ex)
            {
                // If the start fails the script will never run, so it is deleted at once; errors
                // from the delete are ignored.
                try { File.Delete(scriptPath); } catch { }
                MessageBox.Show("起動できませんでした。\n" + ex.Message, "OmniDock", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each launch gets its own file, named by a fresh GUID in 32-digit form under the temp
        /// folder's OmniDock\Scripts directory, so two runs never share a file. UTF8Encoding(true)
        /// writes a byte-order mark, which lets Windows PowerShell read non-ASCII script text as
        /// UTF-8. A null script becomes an empty file.
        /// </summary>
        private static string WriteCommandScriptToTempFile(ShortcutItemViewModel s)
        {
            var dir = Path.Combine(Path.GetTempPath(), "OmniDock", "Scripts");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(file, s.CommandScript ?? "", new System.Text.UTF8Encoding(true));
            return file;
        }

        /// <summary>
        /// Picks how to start a non-command item: a URL with a chosen browser, a folder through
        /// explorer, or anything else through the shell.
        /// </summary>
        private static ProcessStartInfo BuildLaunchProcessStartInfo(ShortcutItemViewModel s)
        {
            // ブラウザ指定のURLはそのブラウザで開く
            if (s.IsUrl && !string.IsNullOrEmpty(s.BrowserPath))
            {
                // The browser executable is started directly; ArgumentList quotes the URL itself,
                // so it arrives as a single argument.
                var browserPsi = new ProcessStartInfo(s.BrowserPath)
                {
                    UseShellExecute = false
                };
                if (!string.IsNullOrEmpty(s.Path)) browserPsi.ArgumentList.Add(s.Path);
                return browserPsi;
            }

            // Path がフォルダのショートカットは explorer で開く（ネットワークフォルダも通常どおり開く）
            if (IsFolderTarget(s))
            {
                // Quoted so a path with spaces reaches explorer as one argument.
                return new ProcessStartInfo("explorer.exe")
                {
                    UseShellExecute = true,
                    Arguments = QuoteArgument(s.Path)
                };
            }

            // Everything else, including a URL with no chosen browser, is handed to the shell,
            // which opens it with its associated program. The runas verb requests elevation, and a
            // launch folder is passed as the only argument.
            var psi = new ProcessStartInfo(s.Path) { UseShellExecute = true };
            if (s.RunAsAdmin && !s.IsUrl) psi.Verb = "runas";
            if (!string.IsNullOrEmpty(s.LaunchFolder)) psi.Arguments = QuoteArgument(s.LaunchFolder);
            return psi;
        }

        /// <summary>コマンドライン引数用のクォート（末尾が \ だと " を直前に置き、" まで食う事態になる）</summary>
        private static string QuoteArgument(string path)
        {
            // Counts the trailing backslashes and doubles them before the closing quote, because
            // under the usual Windows argument rules 2n backslashes before a quote yield n
            // backslashes and leave the quote as a delimiter. For example, C:\dir\ becomes
            // "C:\dir\\", which parses back to C:\dir\. An empty string gives "".
            var trailing = 0;
            while (trailing < path.Length && path[^(trailing + 1)] == '\\') trailing++;
            return "\"" + path + new string('\\', trailing) + "\"";
        }

        /// <summary>
        /// The folder dialog starts at the current launch folder when one is set. The choice is
        /// stored through the view model, and cancelling changes nothing. The notify pair sits in
        /// try/finally, so an exception from the dialog still sends the close.
        /// </summary>
        private void PickLaunchFolder(ShortcutItemViewModel s)
        {
            var dlg = new OpenFolderDialog { Title = "起動時に開くフォルダを選択" };
            if (!string.IsNullOrEmpty(s.LaunchFolder)) dlg.InitialDirectory = s.LaunchFolder;
            var mw = Application.Current.MainWindow as MainWindow;
            mw?.NotifyMenuOpen();
            try
            {
                if (dlg.ShowDialog() == true)
                    Vm?.SetLaunchFolder(s, dlg.FolderName);
            }
            finally { mw?.NotifyMenuClose(); }
        }

        private void AddLaunchFolderMenuItems(ContextMenu menu, ShortcutItemViewModel s)
        {
            // The clear entry appears only when a folder is already set, and a separator follows
            // whenever anything was added.
            if (!CanSetLaunchFolder(s)) return;
            var item = new MenuItem { Header = "起動時に開くフォルダを指定..." };
            item.Click += (_, _) => PickLaunchFolder(s);
            menu.Items.Add(item);
            if (!string.IsNullOrEmpty(s.LaunchFolder))
            {
                var clear = new MenuItem { Header = "起動フォルダの指定を解除" };
                clear.Click += (_, _) => Vm?.SetLaunchFolder(s, null);
                menu.Items.Add(clear);
            }
            menu.Items.Add(new Separator());
        }

        /// <summary>起動ブラウザ選択ダイアログを表示</summary>
        private void PickBrowser(ShortcutItemViewModel s)
        {
            // The dialog returns whether the user confirmed, plus a browser path that may be null.
            // Only a confirmed result is applied.
            var owner = Window.GetWindow(this);
            var mw = Application.Current.MainWindow as MainWindow;
            mw?.NotifyMenuOpen();
            bool ok;
            string? chosen;
            try
            {
                (ok, chosen) = BrowserPickerDialog.Show(owner, s.BrowserPath);
            }
            finally { mw?.NotifyMenuClose(); }
            if (ok) Vm?.SetBrowser(s, chosen);
        }

        // ── アプリ追加ダイアログを開く ──────────────────────────────────────

        private void AddAppsFromPicker()
        {
            // Each path the picker returns is added in order; an empty result adds nothing.
            if (Vm == null) return;
            var mw = Application.Current.MainWindow as MainWindow;
            mw?.NotifyMenuOpen();
            try
            {
                var paths = AppPickerDialog.Show(mw);
                foreach (var path in paths)
                    Vm.AddShortcut(path);
            }
            finally { mw?.NotifyMenuClose(); }
        }
        private void BeginRename(ShortcutItemViewModel s)
        {
            if (Vm == null || s.IsFromFolder) return;
            // EditingText is filled with the current name before the edit flag is set, because
            // BuildInlineRenameBox reads it when the box is created.
            s.EditingText = s.Name;
            // ドラッグ解除直後の再構築完了を待ってから開始
            Dispatcher.BeginInvoke(() => s.IsEditingName = true, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void InlineRename_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter saves and Escape discards; both are marked handled.
            if (e.Key == Key.Enter) { CommitInlineRename(sender as TextBox, save: true); e.Handled = true; }
            else if (e.Key == Key.Escape) { CommitInlineRename(sender as TextBox, save: false); e.Handled = true; }
        }

        /// <summary>
        /// Losing focus saves, so clicking elsewhere keeps the typed name.
        /// </summary>
        private void InlineRename_LostFocus(object sender, RoutedEventArgs e) =>
            CommitInlineRename(sender as TextBox, save: true);

        /// <summary>エディット欄が表示された時にフォーカス・全選択する（再構築をまたいだ再編集を含む）</summary>
        private void InlineRename_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Input priority postpones focusing until the pending layout work has run.
            if (sender is TextBox box && box.IsVisible)
                box.Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); }, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void CommitInlineRename(TextBox? box, bool save)
        {
            // Clearing IsEditingName rebuilds the button and removes the box, which can then lose
            // focus and call back here. The IsEditingName check turns that second call into a
            // no-op, so Escape is not followed by a save and Enter does not rename twice.
            if (box?.Tag is not ShortcutItemViewModel s || !s.IsEditingName) return;
            if (save) Vm?.RenameShortcut(s, box.Text);
            s.IsEditingName = false;
        }

        // ── グループ削除 ─────────────────────────────────────────────────────

        private void DeleteGroupBtn_Click(object sender, RoutedEventArgs e)
        {
            // Deletion needs an explicit Yes; any other answer does nothing.
            if (MessageBox.Show($"「{Vm?.GroupName}」を削除しますか？", "グループ削除",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                DeleteRequested?.Invoke(this, EventArgs.Empty);
        }

        // ── アイテムのドラッグ並び替え ──────────────────────────────────────

        private void ItemDrag_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clearing first means a press that finds no item cancels any pending drag.
            _itemDragVm = null;
            if (Vm == null) return;

            ShortcutItemViewModel? vm;
            if (Vm.ViewMode == "Icon")
            {
                // Walks up the visual tree from the pressed element to the enclosing button that
                // carries an item in Tag.
                var dep = e.OriginalSource as DependencyObject;
                vm = null;
                while (dep != null)
                {
                    if (dep is WpfButton b && b.Tag is ShortcutItemViewModel found) { vm = found; break; }
                    dep = VisualTreeHelper.GetParent(dep);
                }
            }
            else
            {
                // Detail rows are found by hit-testing the list at the press point.
                vm = GetDetailVmAtPoint(e.GetPosition(DetailPanel));
            }
            if (vm == null) return;
            _itemDragStartPoint = e.GetPosition(null);
            _itemDragVm = vm;
        }

        private void ItemDrag_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moves with no pending item or without the left button held are ignored.
            if (_itemDragVm == null || e.LeftButton != MouseButtonState.Pressed) return;
            if (!_itemDragging)
            {
                // アイコンボタン側の押下は、ボタンの MouseMove パス（常時接続済み）から開始する。
                // プレビューパスでも受けると開始が二重になる。
                if (Vm?.ViewMode == "Icon") return;
                if (!IsDragDistance(_itemDragStartPoint, e.GetPosition(null))) return;
                BeginItemDrag(e);
                UpdateItemDrag(e);
                return;
            }
            // Once a drag is running, moves from either path update it.
            UpdateItemDrag(e);
        }

        private void ItemDrag_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_itemDragging)
            {
                // The release point is taken relative to the window, so EndItemDrag can hit-test
                // over every group, not only this one.
                var win = Window.GetWindow(this);
                var winPoint = win != null ? e.GetPosition(win) : (Point?)null;
                EndItemDrag(win, winPoint);
                // Marked handled so later handlers on the route that skip handled events ignore
                // the release that ended the drag.
                e.Handled = true;
            }
            else _itemDragVm = null;
        }

        /// <summary>
        /// Starts dragging _itemDragVm. It records the item's index as both start and current
        /// target, finds the item's visual, builds a snapshot ghost, fades the original, and
        /// captures the mouse on the active panel so moves and the release keep arriving while the
        /// pointer is outside it.
        /// </summary>
        private void BeginItemDrag(MouseEventArgs e)
        {
            if (_itemDragVm == null || Vm == null) return;
            bool isIconMode = Vm.ViewMode == "Icon";
            _itemDragFromIndex = Vm.Shortcuts.IndexOf(_itemDragVm);
            _itemDragCurrentTargetIdx = _itemDragFromIndex;
            _itemDragContainer = isIconMode
                ? GetButtonForVm(_itemDragVm)
                : (DetailPanel.ItemContainerGenerator.ContainerFromItem(_itemDragVm) as FrameworkElement);

            if (_itemDragContainer != null)
            {
                try
                {
                    var bitmap = MainWindow.RenderElementSnapshot(_itemDragContainer);
                    // Where inside the item the mouse grabbed it, used as the ghost's offset from
                    // the cursor.
                    _itemDragGhostOffset = e.GetPosition(_itemDragContainer);
                    // Scaled 1.1 around its centre and partly transparent. It is not hit-testable,
                    // so the window hit test at drop time sees what lies beneath it rather than
                    // the ghost.
                    _itemDragGhost = new Rectangle
                    {
                        Width  = _itemDragContainer.ActualWidth,
                        Height = _itemDragContainer.ActualHeight,
                        Fill   = new ImageBrush(bitmap),
                        Opacity = 0.85,
                        IsHitTestVisible = false,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform       = new ScaleTransform(1.1, 1.1),
                        Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 10, ShadowDepth = 3, Opacity = 0.5 }
                    };
                    // 別グループへの移動中も見えるよう、ゴーストはウィンドウの DragCanvas に置く。
                    // 無い場合は自分の Canvas に描く。
                    _itemDragGhostCanvas = (Window.GetWindow(this) as MainWindow)?.DragCanvas ?? ItemDragCanvas;
                    // Positioned before it is added, so it never appears at the canvas origin.
                    PlaceItemGhostAtMouse(e);
                    _itemDragGhostCanvas.Children.Add(_itemDragGhost);
                }
                catch { /* ゴーストの作成に失敗してもドラッグ自体は継続 */ }

                // 元の位置を視覚的に薄く見せる
                _itemDragContainer.Opacity = 0.25;
            }

            // The drop target is unknown until the first UpdateItemDrag.
            _itemDragCurrentTarget = null;
            _itemDragging = true;
            Cursor = Cursors.SizeAll;

            // Capture goes to the panel of the current view mode; EndItemDrag releases it from the
            // same panel, and the LostMouseCapture handlers check for that panel.
            if (isIconMode)
                IconPanel.CaptureMouse();
            else
                DetailPanel.CaptureMouse();
        }

        private void UpdateItemDrag(MouseEventArgs e)
        {
            // ゴースト位置更新
            PlaceItemGhostAtMouse(e);

            // Past this point the view model is needed to turn the target into an index.
            if (Vm == null) return;
            bool isIcon = Vm.ViewMode == "Icon";

            // ドロップ先対象アイテム計算
            ShortcutItemViewModel? target = isIcon
                ? GetTargetItemInIconMode(e.GetPosition(IconPanel))
                : GetTargetItemInDetailMode(e.GetPosition(DetailPanel).Y);

            // With no target the item would stay where it is, so the start index is used and the
            // animations return every item to its own slot. For example, dragging index 1 onto the
            // item at index 4 shifts items 2 to 4 back by one slot.
            int toIdx = target != null ? Vm.Shortcuts.IndexOf(target) : _itemDragFromIndex;
            // Animations restart only when the target index changes, not on every move.
            if (toIdx != _itemDragCurrentTargetIdx)
            {
                _itemDragCurrentTargetIdx = toIdx;
                _itemDragCurrentTarget = target;
                if (isIcon) AnimateIconShift(_itemDragFromIndex, toIdx);
                else AnimateDetailShift(_itemDragFromIndex, toIdx);
            }
        }

        private void EndItemDrag(Window? win = null, Point? winPoint = null)
        {
            // Saved before CleanupItemDrag resets these fields.
            var vm = _itemDragVm;
            var target = _itemDragCurrentTarget;

            // Cleared before capture is released, so the LostMouseCapture handlers triggered by
            // the release see no running drag and skip their own cleanup.
            _itemDragging = false;
            if (Vm?.ViewMode == "Icon") IconPanel.ReleaseMouseCapture();
            else DetailPanel.ReleaseMouseCapture();
            CleanupItemDrag();

            if (vm == null || Vm == null) return;

            // 別グループ（ShortcutGroupControl 配下）の上でドロップされたら、そのグループへ移す。
            var targetGroup = FindGroupControlAt(win, winPoint);
            // A drop over another group moves the item there. This group detaches it only when
            // AdoptShortcut reports success, so a refused adoption leaves the item in place.
            if (targetGroup != null && targetGroup.Vm != null && !ReferenceEquals(targetGroup, this))
            {
                if (targetGroup.Vm.AdoptShortcut(vm))
                    Vm.DetachShortcut(vm);
                return;
            }

            // Otherwise the item is reordered within this group; with no target it stays where it
            // is.
            if (target != null) Vm.MoveShortcut(vm, target);
        }

        /// <summary>
        /// ドロップ位置にあるグループコントロールを返す。
        /// </summary>
        private ShortcutGroupControl? FindGroupControlAt(Window? win, Point? winPoint)
        {
            // Hit-tests the window at the release point and walks up the visual tree to the
            // nearest group control, which may be this one. It returns null when there is no
            // window or point or nothing is hit.
            if (win == null || winPoint is not Point p) return null;
            if (win.InputHitTest(p) is not DependencyObject dep) return null;
            while (dep != null)
            {
                if (dep is ShortcutGroupControl g) return g;
                dep = VisualTreeHelper.GetParent(dep);
            }
            return null;
        }

        /// <summary>
        /// Restores everything a drag changed and sets every drag field back to its idle value;
        /// calling it again after a reset changes nothing.
        /// </summary>
        private void CleanupItemDrag()
        {
            ResetAllItemTransforms();
            // The ghost is removed from the canvas it was added to, with ItemDragCanvas as the
            // fallback.
            if (_itemDragGhost != null)
            {
                (_itemDragGhostCanvas ?? ItemDragCanvas).Children.Remove(_itemDragGhost);
                _itemDragGhost = null;
                _itemDragGhostCanvas = null;
            }
            if (_itemDragContainer != null)
            {
                _itemDragContainer.Opacity = 1.0;
                _itemDragContainer = null;
            }
            Cursor = null;
            _itemDragVm = null;
            _itemDragCurrentTarget = null;
            _itemDragFromIndex = -1;
            _itemDragCurrentTargetIdx = -1;
            _itemDragging = false;
        }

        private void PlaceItemGhostAtMouse(MouseEventArgs e)
        {
            // Does nothing when no ghost was built, for example when the snapshot failed.
            if (_itemDragGhost == null) return;
            var p = e.GetPosition(_itemDragGhostCanvas ?? ItemDragCanvas);
            Canvas.SetLeft(_itemDragGhost, p.X - _itemDragGhostOffset.X);
            Canvas.SetTop(_itemDragGhost, p.Y - _itemDragGhostOffset.Y);
        }

        /// <summary>
        /// Over 180 ms, slides the buttons between the start and target indices one slot toward the
        /// gap and sends all other buttons back to zero. The column count is the panel width
        /// divided by the 48-pixel cell, at least one.
        /// </summary>
        private void AnimateIconShift(int fromIdx, int toIdx)
        {
            if (Vm == null) return;
            // ActualWidth が 0 の場合はレイアウト未完了。アニメーションなし
            double panelWidth = IconPanel.ActualWidth;
            // A width of zero or less leaves the buttons unanimated.
            if (panelWidth <= 0) return;
            int panelCols = Math.Max(1, (int)(panelWidth / 48));

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            foreach (WpfButton btn in IconPanel.Children)
            {
                if (btn.Tag is not ShortcutItemViewModel s) continue;
                if (s == _itemDragVm) continue;
                // Slot arithmetic uses the item's collection index, matching the order in which
                // RefreshIcons laid out the buttons.
                int idx = Vm.Shortcuts.IndexOf(s);
                if (btn.RenderTransform is not TranslateTransform tt)
                    btn.RenderTransform = tt = new TranslateTransform();

                double dx = 0, dy = 0;
                // Dragging forward, items after the start up to the target move one slot earlier.
                // With 4 columns and a drag from 1 to 4, item 4 goes to slot 3: dx = (3 - 0) * 48
                // = 144 and dy = (0 - 1) * 56 = -56, so it wraps to the end of the row above.
                if (fromIdx < toIdx && idx > fromIdx && idx <= toIdx)
                {
                    // 前に詰める：自分の前のアイテムのスロットへ
                    int target = idx - 1;
                    dx = (target % panelCols - idx % panelCols) * 48.0;
                    dy = (target / panelCols - idx / panelCols) * 56.0;
                }
                else if (fromIdx > toIdx && idx >= toIdx && idx < fromIdx)
                {
                    // Dragging backward, items from the target up to just before the start move
                    // one slot later.
                    int target = idx + 1;
                    dx = (target % panelCols - idx % panelCols) * 48.0;
                    dy = (target / panelCols - idx / panelCols) * 56.0;
                }

                // Every other button is animated, including those going back to 0, so a change of
                // target also undoes earlier shifts.
                tt.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(dx, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
                tt.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(dy, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            }
        }


        /// <summary>
        /// Detail rows move only vertically, by the dragged row's height, or by 24 when there is no
        /// dragged container. Rows without a generated container are skipped.
        /// </summary>
        private void AnimateDetailShift(int fromIdx, int toIdx)
        {
            if (Vm == null) return;
            double itemH = _itemDragContainer?.ActualHeight ?? 24;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            for (int i = 0; i < Vm.Shortcuts.Count; i++)
            {
                var s = Vm.Shortcuts[i];
                if (s == _itemDragVm) continue;
                var container = DetailPanel.ItemContainerGenerator.ContainerFromItem(s) as FrameworkElement;
                if (container == null) continue;
                if (container.RenderTransform is not TranslateTransform tt)
                    container.RenderTransform = tt = new TranslateTransform();
                double dy = 0;
                if (fromIdx < toIdx && i > fromIdx && i <= toIdx) dy = -itemH;
                else if (fromIdx > toIdx && i >= toIdx && i < fromIdx) dy = itemH;
                tt.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(dy, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            }
        }

        /// <summary>
        /// Clears transforms on icon buttons and detail rows alike, whatever the current mode.
        /// </summary>
        private void ResetAllItemTransforms()
        {
            foreach (WpfButton btn in IconPanel.Children)
            {
                // アニメーション残留防止: BeginAnimation(null) を明示してからリセット
                if (btn.RenderTransform is TranslateTransform tt)
                {
                    tt.BeginAnimation(TranslateTransform.XProperty, null);
                    tt.BeginAnimation(TranslateTransform.YProperty, null);
                    tt.X = tt.Y = 0;
                }
            }
            if (Vm == null) return;
            foreach (var s in Vm.Shortcuts)
            {
                var container = DetailPanel.ItemContainerGenerator.ContainerFromItem(s) as FrameworkElement;
                if (container?.RenderTransform is TranslateTransform tt)
                {
                    tt.BeginAnimation(TranslateTransform.YProperty, null);
                    tt.Y = 0;
                }
            }
        }

        /// <summary>
        /// Returns the first eligible button on a row below the mouse, or in the mouse's row with
        /// the mouse over its left half. If the mouse is past every button, it returns the last
        /// eligible one. Only items with the dragged item's IsFromFolder flag qualify, and the
        /// dragged item is skipped, so null means no item qualifies.
        /// </summary>
        private ShortcutItemViewModel? GetTargetItemInIconMode(Point mousePos)
        {
            bool dragIsFromFolder = _itemDragVm?.IsFromFolder ?? false;
            ShortcutItemViewModel? lastValid = null;
            foreach (WpfButton btn in IconPanel.Children)
            {
                if (btn.Tag is not ShortcutItemViewModel s) continue;
                if (s.IsFromFolder != dragIsFromFolder || s == _itemDragVm) continue;
                lastValid = s;
                var topLeft = btn.TransformToAncestor(IconPanel).Transform(new Point(0, 0));
                bool aboveThisRow = mousePos.Y < topLeft.Y;
                bool inThisRow = mousePos.Y >= topLeft.Y && mousePos.Y < topLeft.Y + btn.ActualHeight;
                bool leftHalf = mousePos.X < topLeft.X + btn.ActualWidth / 2;
                if (aboveThisRow || (inThisRow && leftHalf)) return s;
            }
            return lastValid;
        }

        /// <summary>
        /// Returns the first eligible row whose vertical midpoint lies below the mouse, else the
        /// last eligible row. With rows 24 high at 0 and 24, a mouse at Y 30 passes the first row
        /// (30 &gt;= 12) and picks the second (30 &lt; 36). A row without a generated container can
        /// still be the fallback but is never matched directly.
        /// </summary>
        private ShortcutItemViewModel? GetTargetItemInDetailMode(double mouseY)
        {
            if (Vm == null) return null;
            bool dragIsFromFolder = _itemDragVm?.IsFromFolder ?? false;
            ShortcutItemViewModel? lastValid = null;
            foreach (var s in Vm.Shortcuts)
            {
                if (s.IsFromFolder != dragIsFromFolder || s == _itemDragVm) continue;
                lastValid = s;
                var container = DetailPanel.ItemContainerGenerator.ContainerFromItem(s) as FrameworkElement;
                if (container == null) continue;
                double itemY = container.TransformToAncestor(DetailPanel).Transform(new Point(0, 0)).Y;
                if (mouseY < itemY + container.ActualHeight / 2) return s;
            }
            return lastValid;
        }

        /// <summary>
        /// Hit-tests the icon panel at a point and returns the item of the enclosing button, or
        /// null.
        /// </summary>
        private ShortcutItemViewModel? GetButtonVmAtPoint(Point point)
        {
            var dep = IconPanel.InputHitTest(point) as DependencyObject;
            while (dep != null)
            {
                if (dep is WpfButton b && b.Tag is ShortcutItemViewModel vm) return vm;
                dep = VisualTreeHelper.GetParent(dep);
            }
            return null;
        }

        private ShortcutItemViewModel? GetDetailVmAtPoint(Point point)
        {
            // 行の中身は DataContext にアイテムを持つので、ヒットした要素から親を辿って探す。
            var dep = DetailPanel.InputHitTest(point) as DependencyObject;
            while (dep != null)
            {
                if (dep is FrameworkElement fe && fe.DataContext is ShortcutItemViewModel vm) return vm;
                dep = VisualTreeHelper.GetParent(dep);
            }
            return null;
        }

        /// <summary>
        /// Reference search over the current buttons; returns null when no button carries the item.
        /// </summary>
        private WpfButton? GetButtonForVm(ShortcutItemViewModel vm)
        {
            foreach (WpfButton b in IconPanel.Children)
                if (ReferenceEquals(b.Tag, vm)) return b;
            return null;
        }

        /// <summary>
        /// True when the pointer has moved more than 4 pixels on either axis; both points must be
        /// in the same coordinate space.
        /// </summary>
        private static bool IsDragDistance(Point start, Point current) =>
            Math.Abs(current.X - start.X) > 4 || Math.Abs(current.Y - start.Y) > 4;

        private async void DetailPanel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Launches the selected row; nothing happens when no item is selected.
            if (DetailPanel.SelectedItem is not ShortcutItemViewModel s) return;
            await LaunchShortcutAsync(s);
        }

        private void DetailPanel_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // クリック位置のアイテムを優先し、取れない場合だけ SelectedItem を使う。
            var clickedVm = GetDetailVmAtPoint(e.GetPosition(DetailPanel))
                            ?? DetailPanel.SelectedItem as ShortcutItemViewModel;
            if (Vm == null || clickedVm == null) return;
            // The local function captures clickedVm, so every menu action targets the row that was
            // clicked even if the selection changes later.
            ContextMenu CreateMenu()
            {
                var menu = new ContextMenu();
                if (CanRunAsAdmin(clickedVm))
                {
                    var adminToggle = new MenuItem { Header = clickedVm.RunAsAdmin ? "通常起動に戻す" : "管理者として起動する" };
                    adminToggle.Click += (_, _) => Vm.SetRunAsAdmin(clickedVm, !clickedVm.RunAsAdmin);
                    menu.Items.Add(adminToggle);
                    menu.Items.Add(new Separator());
                }
                if (CanSetBrowser(clickedVm))
                {
                    var browserItem = new MenuItem { Header = "起動ブラウザを指定..." };
                    browserItem.Click += (_, _) => PickBrowser(clickedVm);
                    menu.Items.Add(browserItem);
                    menu.Items.Add(new Separator());
                }
                AddLaunchFolderMenuItems(menu, clickedVm);
                if (clickedVm.IsCommand)
                {
                    var editItem = new MenuItem { Header = "コマンドを編集..." };
                    editItem.Click += (_, _) => EditCommandShortcut(clickedVm);
                    menu.Items.Add(editItem);
                    menu.Items.Add(new Separator());
                }
                var renameItem = new MenuItem { Header = "名前を変更", IsEnabled = !clickedVm.IsFromFolder };
                renameItem.Click += (_, _) => BeginRename(clickedVm);
                var removeItem = new MenuItem { Header = "削除", IsEnabled = !clickedVm.IsFromFolder };
                removeItem.Click += (_, _) => Vm.RemoveShortcut(clickedVm);
                menu.Items.Add(renameItem);
                menu.Items.Add(removeItem);
                return menu;
            }
            ShowContextMenu(CreateMenu());
            // Marked handled so the click does not go on to open another menu.
            e.Handled = true;
        }

        private void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            // The drag is accepted only for files or an http/https URL; anything else is left
            // unhandled with its default effects.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) && ExtractUrl(e.Data) == null) return;
            DropArea.BorderBrush = new SolidColorBrush(Color.FromRgb(0x89, 0xB4, 0xFA));
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        private void DropArea_DragLeave(object sender, DragEventArgs e)
        {
            // Clears the highlight set in DragEnter.
            DropArea.BorderBrush = Brushes.Transparent;
        }

        private void DropArea_DragOver(object sender, DragEventArgs e)
        {
            // Applies the same acceptance test on every DragOver, setting the copy effect each
            // time.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) && ExtractUrl(e.Data) == null) return;
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        private void DropArea_Drop(object sender, DragEventArgs e)
        {
            DropArea.BorderBrush = Brushes.Transparent;
            if (Vm == null) return;

            // Files take precedence over a URL when both are present, and every dropped path
            // becomes a shortcut.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                foreach (var path in paths)
                    Vm.AddShortcut(path);
                e.Handled = true;
                return;
            }

            var url = ExtractUrl(e.Data);
            if (url != null)
            {
                Vm.AddUrlShortcut(url);
                e.Handled = true;
            }
        }

        /// <summary>
        /// ドロップデータからURLを取り出す。
        /// ブラウザのアドレスバー／リンクからは UniformResourceLocatorW か text/plain で渡される。
        /// file:// など http(s) 以外のURLは対象外とする。
        /// </summary>
        private static string? ExtractUrl(System.Windows.IDataObject data)
        {
            // Formats are tried in this order, and the first value that is an http or https URL
            // after trimming wins. A string payload is used as it is; a MemoryStream is decoded as
            // UTF-16 with trailing NUL characters removed.
            foreach (var format in new[] { "UniformResourceLocatorW", "UniformResourceLocator", DataFormats.Text })
            {
                if (!data.GetDataPresent(format)) continue;
                var raw = data.GetData(format);
                var text = raw as string ?? (raw is MemoryStream ms ? System.Text.Encoding.Unicode.GetString(ms.ToArray()).TrimEnd('\0') : null);
                if (string.IsNullOrWhiteSpace(text)) continue;
                text = text.Trim();
                if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return text;
            }
            return null;
        }

        // ── グループ名書き換え ────────────────────────────────────────────

        private void GroupNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click swaps the label for the edit box and tells the main window a rename
            // started; CommitNameEdit reverses both.
            if (e.ClickCount == 2)
            {
                GroupNameText.Visibility = Visibility.Collapsed;
                GroupNameEdit.Visibility = Visibility.Visible;
                GroupNameEdit.Focus();
                GroupNameEdit.SelectAll();
                (Application.Current.MainWindow as MainWindow)?.NotifyRenameStart();
                e.Handled = true;
            }
        }

        private void GroupNameEdit_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Escape both just close the editor; the text is not handled here.
            if (e.Key == Key.Enter || e.Key == Key.Escape)
                CommitNameEdit();
        }

        private void GroupNameEdit_LostFocus(object sender, RoutedEventArgs e)
            => CommitNameEdit();

        private void CommitNameEdit()
        {
            // The visibility check makes any second call, such as LostFocus after Enter, return
            // early, so NotifyRenameStart and NotifyRenameEnd stay paired.
            if (GroupNameEdit.Visibility != Visibility.Visible) return;
            GroupNameEdit.Visibility = Visibility.Collapsed;
            GroupNameText.Visibility = Visibility.Visible;
            (Application.Current.MainWindow as MainWindow)?.NotifyRenameEnd();
        }

        // ── グループ設定の右クリックメニュー ──────────────────────────────

        private void GroupArea_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Vm == null) return;
            // Opens the group menu on any right-click that reaches the group area once a view
            // model is set.
            ShowGroupSettingsMenu();
            e.Handled = true;
        }

        private void ShowGroupSettingsMenu()
        {
            if (Vm == null) return;

            // The menu is built fresh each time: folder and memo settings first, then the add
            // actions.
            var menu = new ContextMenu();

            var addAppItem = new MenuItem { Header = "アプリを追加..." };
            addAppItem.Click += (_, _) => AddAppsFromPicker();

            var addUrlItem = new MenuItem { Header = "URL を追加..." };
            addUrlItem.Click += (_, _) =>
            {
                var mw = Application.Current.MainWindow as MainWindow;
                mw?.NotifyMenuOpen();
                try
                {
                    var res = UrlInputDialog.Show(mw);
                    // The dialog returns a tuple or nothing; only a confirmed url and name add a
                    // shortcut.
                    if (res is (var url, var name)) Vm.AddUrlShortcut(url, name);
                }
                finally { mw?.NotifyMenuClose(); }
            };

            var pickFolderItem = new MenuItem { Header = "フォルダを指定してアイコン表示..." };
            pickFolderItem.Click += (_, _) =>
            {
                var dlg = new OpenFolderDialog { Title = "フォルダを選択" };
                var mw = Application.Current.MainWindow as MainWindow;
                mw?.NotifyMenuOpen();
                // Cancelling the dialog keeps the current folder path.
                try { if (dlg.ShowDialog() == true) Vm.FolderPath = dlg.FolderName; }
                finally { mw?.NotifyMenuClose(); }
            };

            var clearFolderItem = new MenuItem { Header = "フォルダ指定を解除" };
            clearFolderItem.Click += (_, _) => Vm.FolderPath = null;

            var pickMemoItem = new MenuItem { Header = "メモファイルを指定..." };
            pickMemoItem.Click += (_, _) =>
            {
                // Only .txt and .md files are offered.
                var dlg = new OpenFileDialog { Filter = "テキスト/Markdown (*.txt;*.md)|*.txt;*.md" };
                var mw = Application.Current.MainWindow as MainWindow;
                mw?.NotifyMenuOpen();
                try { if (dlg.ShowDialog() == true) Vm.MemoFilePath = dlg.FileName; }
                finally { mw?.NotifyMenuClose(); }
            };

            var clearMemoItem = new MenuItem { Header = "メモ表示を解除" };
            clearMemoItem.Click += (_, _) => Vm.MemoFilePath = null;

            var addCommandItem = new MenuItem { Header = "PowerShell コマンドを追加..." };
            addCommandItem.Click += (_, _) =>
            {
                var mw = Application.Current.MainWindow as MainWindow;
                mw?.NotifyMenuOpen();
                try
                {
                    var res = CommandInputDialog.Show(mw);
                    // The dialog's tuple order is name, script, window flag, while
                    // AddCommandShortcut takes the script first.
                    if (res is (var name, var script, var showWindow))
                        Vm.AddCommandShortcut(script, name, showWindow);
                }
                finally { mw?.NotifyMenuClose(); }
            };

            menu.Items.Add(pickFolderItem);
            menu.Items.Add(clearFolderItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(pickMemoItem);
            menu.Items.Add(clearMemoItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(addAppItem);
            menu.Items.Add(addUrlItem);
            menu.Items.Add(addCommandItem);

            ShowContextMenu(menu);
        }

        private void EditCommandShortcut(ShortcutItemViewModel s)
        {
            if (Vm == null) return;
            var mw = Application.Current.MainWindow as MainWindow;
            mw?.NotifyMenuOpen();
            try
            {
                // The dialog is pre-filled with the item's label, script and window setting;
                // cancelling leaves the item unchanged.
                var res = CommandInputDialog.Show(mw, s.Label, s.CommandScript, s.ShowCommandWindow);
                if (res is (var name, var script, var showWindow))
                    Vm.UpdateCommandShortcut(s, script, name, showWindow);
            }
            finally { mw?.NotifyMenuClose(); }
        }

        /// <summary>
        /// メニューが開いている間であることをメインウィンドウに通知してから開く。
        /// </summary>
        private void ShowContextMenu(ContextMenu menu)
        {
            var mw = Application.Current.MainWindow as MainWindow;
            mw?.NotifyMenuOpen();
            // Closed is hooked before the menu opens, so each menu shown here sends one
            // NotifyMenuClose when it closes.
            menu.Closed += (_, _) => mw?.NotifyMenuClose();
            menu.IsOpen = true;
        }
    }
}
