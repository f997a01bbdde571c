/*
 * Code-behind for a WPF control that shows one folder's shortcut items, either as a grid of icon
 * buttons inside DropZone/IconPanel or as a DetailPanel list, chosen by the view model's ViewMode.
 * On load or DataContext change it attaches to the FolderViewModel, subscribes to its Items
 * collection and property changes, and detaches on unload. Bursts of collection changes are merged
 * into one background-priority rebuild of the icon buttons. Items can be reordered by a manual
 * mouse-capture drag that ends in MoveItem, launched by double-click, and configured from a
 * context menu. Every tooltip, menu, dialog and message box is wrapped in a
 * NotifyMenuOpen/NotifyMenuClose pair on the main window.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using OmniDock.ViewModels;

namespace OmniDock.Controls;

public partial class FolderControl : UserControl
{
    /// <summary>
    /// Re-reads DataContext on every access, so it can be null or differ from _attachedVm between
    /// calls.
    /// </summary>
    private FolderViewModel? Vm => DataContext as FolderViewModel;

    public FolderControl()
    {
        InitializeComponent();

        // The expander's state flows back into the view model here; AttachAndRefresh pushes it the
        // other way when attaching.
        MainExpander.Collapsed += (_, _) =>
        {
            if (Vm != null) Vm.IsExpanded = false;
        };

        MainExpander.Expanded += (_, _) =>
        {
            if (Vm != null) Vm.IsExpanded = true;
        };

        // DropZone has no press handler; in icon mode each button records the press itself in
        // RefreshIcons, and these handlers only continue or end the drag.
        DropZone.PreviewMouseMove += ItemDrag_PreviewMouseMove;
        DropZone.PreviewMouseLeftButtonUp += ItemDrag_PreviewMouseUp;
        DropZone.LostMouseCapture += (_, ev) =>
        {
            // Icon-mode drags capture IconPanel, so only a capture loss originating there ends the
            // drag; losses bubbling up from other elements are ignored.
            if (_itemDragging && ev.OriginalSource == IconPanel)
                CleanupItemDrag();
        };

        DetailPanel.PreviewMouseLeftButtonDown += ItemDrag_PreviewMouseDown;
        DetailPanel.PreviewMouseMove += ItemDrag_PreviewMouseMove;
        DetailPanel.PreviewMouseLeftButtonUp += ItemDrag_PreviewMouseUp;
        DetailPanel.LostMouseCapture += (_, ev) =>
        {
            if (_itemDragging && ev.OriginalSource == DetailPanel)
                CleanupItemDrag();
        };

        // AttachVm returns early for an already attached model, so repeated
        // Loaded/DataContextChanged calls never double-subscribe but still refresh the icons and
        // view mode.
        DataContextChanged += (_, _) => AttachAndRefresh();
        Loaded += (_, _) => AttachAndRefresh();
        // DetachVm clears _attachedVm, so a later Loaded attaches again from scratch.
        Unloaded += (_, _) => DetachVm();
    }

    private void AttachAndRefresh()
    {
        AttachVm();
        if (Vm is null)
            return;

        // Setting the expander raises Expanded or Collapsed, which writes the same value back to
        // the view model.
        MainExpander.IsExpanded = Vm.IsExpanded;
        RefreshIcons();
        ApplyViewMode();
    }

    /// <summary>
    /// Keeps the model whose events were subscribed, so unsubscribing hits the right object even
    /// after DataContext has already changed.
    /// </summary>
    private FolderViewModel? _attachedVm;

    private void AttachVm()
    {
        var vm = Vm;
        if (ReferenceEquals(_attachedVm, vm))
            return;

        // The old model's handlers and the tooltip counts and icon subscriptions tied to its
        // buttons are released before the new model is hooked up.
        DetachVm();
        if (vm is null)
            return;

        _attachedVm = vm;
        vm.Items.CollectionChanged += OnVmItemsChanged;
        vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void DetachVm()
    {
        // Runs even when no model is attached, because the buttons and tooltip counts can outlive
        // the model reference.
        ClearIconSubscriptions();
        // +1 した分を必ず -1 する
        ReleaseAllTooltipCounts();
        if (_attachedVm is null)
            return;

        _attachedVm.Items.CollectionChanged -= OnVmItemsChanged;
        _attachedVm.PropertyChanged -= OnVmPropertyChanged;
        _attachedVm = null;
    }

    // ========================================
    // アイコン表示用の購読管理
    // ========================================

    private readonly Dictionary<ShortcutItemViewModel, PropertyChangedEventHandler> _iconSubscriptions = new();

    /// <summary>
    /// Removes the Icon watchers that RefreshIcons added to each item, so discarded buttons are not
    /// kept alive by the items.
    /// </summary>
    private void ClearIconSubscriptions()
    {
        foreach (var kv in _iconSubscriptions)
            kv.Key.PropertyChanged -= kv.Value;
        _iconSubscriptions.Clear();
    }

    // ========================================
    // ツールチップ中断カウント
    // ========================================

    // フォルダ内項目のツールチップが開いている間だけカウントする。ボタン単位で
    // 追跡するので、同じボタンで二重にカウントされることはない。
    private readonly HashSet<Button> _tooltipCounted = new();

    private void CountTooltipOpen(Button btn)
    {
        // Add returns false for a button already counted, so a repeated ToolTipOpening does not
        // increment twice.
        if (!_tooltipCounted.Add(btn))
            return;
        (Application.Current.MainWindow as MainWindow)?.NotifyMenuOpen();
    }

    private void CountTooltipClose(Button btn)
    {
        // Remove returns false for a button whose count was already released in bulk, so no extra
        // decrement is sent.
        if (!_tooltipCounted.Remove(btn))
            return;
        (Application.Current.MainWindow as MainWindow)?.NotifyMenuClose();
    }

    /// <summary>
    /// この UserControl が破棄される・非表示になる時点でまだツールチップが開いている場合、
    /// 対応する NotifyMenuClose() は永遠に発火しない（メニューが最前面に戻らなくなる）ため、
    /// 残っているカウントを必ず解放する。
    /// </summary>
    private void ReleaseAllTooltipCounts()
    {
        // The count is read before clearing so exactly one close is sent per outstanding open; for
        // example, two open tooltips give n = 2 and two NotifyMenuClose calls.
        int n = _tooltipCounted.Count;
        if (n == 0)
            return;
        _tooltipCounted.Clear();

        var mw = Application.Current.MainWindow as MainWindow;
        for (int i = 0; i < n; i++)
            mw?.NotifyMenuClose();
    }

    private void OnVmItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Every kind of collection change goes through the coalescing scheduler rather than
        // rebuilding immediately.
        ScheduleIconRefresh();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only ViewMode is reacted to; every other property change is ignored here.
        if (e.PropertyName == nameof(FolderViewModel.ViewMode))
            ApplyViewMode();
    }

    private void ApplyViewMode()
    {
        if (Vm is null) return;

        // Only the exact string "Icon" selects icon mode; any other value, including null, shows
        // DetailPanel.
        bool iconMode = Vm.ViewMode == "Icon";
        DropZone.Visibility = iconMode ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = iconMode ? Visibility.Collapsed : Visibility.Visible;

        // Icons are rebuilt on entering icon mode, because RefreshIcons skips building them while
        // the detail view is active.
        if (iconMode)
            RefreshIcons();
    }

    // ========================================
    // Iconモード
    // ========================================

    private bool _iconRefreshPending = false;

    private void ScheduleIconRefresh()
    {
        // Merges bursts: ten CollectionChanged events raised in a row queue a single rebuild,
        // since the flag stays set until the queued callback runs.
        if (_iconRefreshPending) return;
        _iconRefreshPending = true;

        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            () =>
            {
                // The flag is cleared before rebuilding, so changes raised during or after the
                // rebuild schedule a fresh one.
                _iconRefreshPending = false;
                RefreshIcons();
            });
    }

    private void RefreshIcons()
    {
        // Order matters: item watchers are unhooked and tooltip counts released before the buttons
        // that own them are discarded.
        ClearIconSubscriptions();
        // このメソッドが呼ばれるたびに旧ボタンを全部破棄するので、付け直す時は
        // +1 した分だけを必ず戻しておく
        ReleaseAllTooltipCounts();
        IconPanel.Children.Clear();

        // When there is no model or the detail view is active, the panel is left empty.
        if (Vm is null) return;
        if (Vm.ViewMode != "Icon") return;

        foreach (var item in Vm.Items)
        {
            // DataContext holds the item so GetIconVmAtPoint can map a hit button back to its view
            // model.
            var btn = new Button
            {
                Width = 60,
                Height = 70,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = MakeToolTip(item.Name),
                DataContext = item,
            };

            // The closures capture this button, so opening and closing are counted per button.
            btn.ToolTipOpening += (_, _) => CountTooltipOpen(btn);
            btn.ToolTipClosing += (_, _) => CountTooltipClose(btn);

            btn.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // A press with ClickCount 2 launches the item and is marked handled, so it never
                // arms a drag.
                if (e.ClickCount >= 2)
                {
                    // 2回目の押下でドラッグ判定させないため、ドラッグ開始は1回目押下時のみ
                    e.Handled = true;
                    _ = LaunchItemAsync(item);
                    return;
                }
                // The first press only arms a candidate; the start point is window-relative
                // because GetPosition(null) is used.
                _itemDragVm = item;
                _itemDragStartPoint = e.GetPosition(null);
            };
            btn.PreviewMouseMove += (_, e) =>
            {
                // Only the button that recorded the press may start a drag, and only while no drag
                // is running.
                if (!ReferenceEquals(_itemDragVm, item) || _itemDragging) return;
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    _itemDragVm = null;
                    return;
                }
                // With a start of (100,100) and a current point of (102,103), the Y difference
                // reaches 3, so the drag begins.
                if (!IsDragDistance(_itemDragStartPoint, e.GetPosition(null))) return;
                BeginItemDrag(e);
                // Sets the initial target right away instead of waiting for the next move.
                UpdateItemDrag(e);
            };
            btn.MouseRightButtonUp += (_, e) =>
            {
                e.Handled = true;  // MainWindow側にカスケードさせない
                // ShowItemContextMenu shows nothing for folder items.
                ShowItemContextMenu(item);
            };

            SetButtonIcon(btn, item);

            // Icon変更時に反映
            PropertyChangedEventHandler sub = (_, pe) =>
            {
                if (pe.PropertyName == nameof(ShortcutItemViewModel.Icon))
                    SetButtonIcon(btn, item);
            };
            item.PropertyChanged += sub;
            // Stored by item so ClearIconSubscriptions can remove exactly this handler later.
            _iconSubscriptions[item] = sub;

            IconPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// Replaces the whole button content on every call instead of updating the image in place.
    /// </summary>
    private void SetButtonIcon(Button btn, ShortcutItemViewModel item)
    {
        var stackPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };

        var image = new Image
        {
            Width = 32,
            Height = 32,
            Margin = new Thickness(0, 0, 0, 3)
        };

        // A null icon leaves the image empty but keeps its 32x32 space, so labels stay aligned.
        if (item.Icon is not null)
            image.Source = item.Icon;

        // The label is limited to 60 by 20 units and trimmed with an ellipsis.
        var textBlock = new TextBlock
        {
            Text = item.Name,
            Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
            FontSize = 9,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 60,
            MaxHeight = 20,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        stackPanel.Children.Add(image);
        stackPanel.Children.Add(textBlock);
        btn.Content = stackPanel;
    }

    private void DetailPanel_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // 行の上で右クリックされた行が選択されていなくても、その行のメニューを出す
        var item = GetDetailVmAtPoint(e.GetPosition(DetailPanel))
                   ?? DetailPanel.SelectedItem as ShortcutItemViewModel;
        // With no row under the pointer and no selection, the event is left unhandled and keeps
        // bubbling.
        if (item is null) return;
        e.Handled = true;  // MainWindow側にカスケードさせない
        ShowItemContextMenu(item);
    }

    /// <summary>
    /// Walks up the visual tree from the hit element; because DataContext inherits, any element
    /// inside a row yields that row's item, and empty space yields null.
    /// </summary>
    private ShortcutItemViewModel? GetDetailVmAtPoint(Point point)
    {
        var hit = DetailPanel.InputHitTest(point) as DependencyObject;
        while (hit is not null)
        {
            if (hit is FrameworkElement fe
                && fe.DataContext is ShortcutItemViewModel vm)
                return vm;
            hit = VisualTreeHelper.GetParent(hit);
        }
        return null;
    }

    /// <summary>
    /// When the tooltip popup opens, its window handle is passed to ForcePopupTopmost; if it has no
    /// HwndSource, nothing is done.
    /// </summary>
    private static ToolTip MakeToolTip(object content)
    {
        var tip = new ToolTip { Content = content };
        tip.Opened += (_, _) =>
        {
            if (PresentationSource.FromVisual(tip) is HwndSource hwndSrc)
                MainWindow.ForcePopupTopmost(hwndSrc.Handle);
        };
        return tip;
    }

    private void DeleteFolderBtn_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is null) return;

        var mw = Application.Current.MainWindow as MainWindow;
        // The finally block guarantees the matching close even if MessageBox.Show throws.
        mw?.NotifyMenuOpen();
        MessageBoxResult result;
        try
        {
            result = MessageBox.Show(
                $"フォルダ「{Path.GetFileName(Vm.FolderPath)}」を削除しますか？",
                "OmniDock",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
        }
        finally
        {
            mw?.NotifyMenuClose();
        }

        // The folder is removed only after an explicit Yes.
        if (result == MessageBoxResult.Yes)
            mw?.RemoveFolder(Vm);
    }

    private void GoBackBtn_Click(object sender, RoutedEventArgs e)
    {
        Vm?.GoBack();
    }

    private void FolderArea_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;  // メインメニュー表示のカスケードを防ぐ
    }

    // DropAreaへのDrop無効化
    private void DropArea_DragEnter(object sender, System.Windows.DragEventArgs e)
    {
        // The DropArea handlers refuse every external drop by setting no effect and marking the
        // event handled.
        e.Effects = System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void DropArea_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        e.Handled = true;
    }

    private void DropArea_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        e.Effects = System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void DropArea_Drop(object sender, System.Windows.DragEventArgs e)
    {
        e.Handled = true;
    }


    // ========================================
    // アイテム並び替えドラッグ（マウスキャプチャによる手動ドラッグ）
    // DropArea(アイコン枠)自体はdropターゲットから外してあるため、この
    // マウスドラッグは「ファイルを受け取る」用途ではない。
    // ========================================

    private bool _itemDragging = false;
    private Point _itemDragStartPoint;        // 論理座標
    /// <summary>
    /// Set on press as a candidate; _itemDragging becomes true only after the threshold is crossed.
    /// </summary>
    private ShortcutItemViewModel? _itemDragVm;
    private ShortcutItemViewModel? _itemDragCurrentTarget;

    /// <summary>
    /// A fixed 3-unit threshold, not the system drag metrics; crossing it on either axis alone is
    /// enough.
    /// </summary>
    private const double DragThreshold = 3.0;  // 論理PX

    private bool IsDragDistance(Point start, Point current)
    {
        return Math.Abs(start.X - current.X) >= DragThreshold
            || Math.Abs(start.Y - current.Y) >= DragThreshold;
    }

    private void BeginItemDrag(MouseEventArgs e)
    {
        if (_itemDragVm is null || Vm is null || _itemDragging) return;
        _itemDragging = true;
        _itemDragCurrentTarget = null;
        // The panel of the active view takes capture, so move and up events keep arriving when the
        // pointer leaves it.
        if (Vm.ViewMode == "Icon")
            IconPanel.CaptureMouse();
        else
            DetailPanel.CaptureMouse();
    }

    /// <summary>
    /// マウス位置にある、ドラッグ中の項目以外の項目を _itemDragCurrentTarget にする。
    /// </summary>
    private void UpdateItemDrag(MouseEventArgs e)
    {
        if (!_itemDragging || _itemDragVm is null || Vm is null) return;

        ShortcutItemViewModel? hit = Vm.ViewMode == "Icon"
            ? GetIconVmAtPoint(e.GetPosition(IconPanel))
            : GetDetailVmAtPoint(e.GetPosition(DetailPanel));

        // Hovering over the dragged item itself or over empty space clears the target, so
        // releasing there moves nothing.
        _itemDragCurrentTarget = (hit is not null && !ReferenceEquals(hit, _itemDragVm))
            ? hit
            : null;
    }

    private ShortcutItemViewModel? GetIconVmAtPoint(Point point)
    {
        // A hit that is not a FrameworkElement yields null; the buttons are then scanned in order
        // to find the one containing the hit.
        var hit = IconPanel.InputHitTest(point) as FrameworkElement;
        foreach (var child in IconPanel.Children)
        {
            if (child is not Button btn)
                continue;
            if (IsDescendantOf(hit, btn))
                return btn.DataContext as ShortcutItemViewModel;
        }
        return null;
    }

    // ========================================
    // Detail モード用の並び替えドラッグ
    // ListView が自身で処理する前に Preview イベントで捕捉する。
    // ========================================

    private void ItemDrag_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press on empty list space arms nothing, and the event is not handled, so the ListView
        // still selects normally.
        var vm = GetDetailVmAtPoint(e.GetPosition(DetailPanel));
        if (vm is null) return;

        _itemDragVm = vm;
        _itemDragStartPoint = e.GetPosition(null);
    }

    private void ItemDrag_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_itemDragVm is null) return;

        // If the button was released without an up event reaching here, an unstarted candidate is
        // dropped; a running drag is left to the up or capture-loss cleanup.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            if (!_itemDragging) _itemDragVm = null;
            return;
        }

        if (!_itemDragging)
        {
            // In icon mode drags are started only by the button handlers, so this path only
            // continues an existing one.
            if (Vm?.ViewMode == "Icon") return;  // Iconは別経路
            if (!IsDragDistance(_itemDragStartPoint, e.GetPosition(null))) return;
            BeginItemDrag(e);
        }

        UpdateItemDrag(e);
    }

    private void ItemDrag_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // An up with no running drag still cleans up, clearing the candidate left by a plain
        // click.
        if (!_itemDragging || _itemDragVm is null || Vm is null)
        {
            CleanupItemDrag();
            return;
        }

        if (_itemDragCurrentTarget is not null
            && !ReferenceEquals(_itemDragCurrentTarget, _itemDragVm))
        {
            Vm.MoveItem(_itemDragVm, _itemDragCurrentTarget);
        }

        CleanupItemDrag();
    }

    private void CleanupItemDrag()
    {
        // _itemDragging is cleared before capture is released, so the LostMouseCapture handlers
        // that fire see no active drag and do not run cleanup again.
        _itemDragging = false;
        _itemDragVm = null;
        _itemDragCurrentTarget = null;
        IconPanel.ReleaseMouseCapture();
        DetailPanel.ReleaseMouseCapture();
    }

    /// <summary>
    /// Stops at the first parent that is not a FrameworkElement, returning false.
    /// </summary>
    private bool IsDescendantOf(FrameworkElement? element, FrameworkElement ancestor)
    {
        while (element is not null)
        {
            if (element == ancestor) return true;
            element = VisualTreeHelper.GetParent(element) as FrameworkElement;
        }
        return false;
    }

    // ========================================
    // 起動
    // ========================================

    private async Task LaunchItemAsync(ShortcutItemViewModel s)
    {
        if (Vm is null)
            return;

        // When IsDirectory is unknown, the extension decides: a path like "C:\Tools\App" counts as
        // a folder, while "C:\a\b.exe" does not.
        bool isFolder = s.IsDirectory
                      ?? !Path.HasExtension(s.Path);

        if (isFolder)
        {
            // Folders are opened inside this control rather than through the shell.
            Vm.OpenFolder(s.Path);
            return;
        }

        // Shell execution lets documents and shortcuts open with their associated program, and the
        // "runas" verb needs it to request elevation.
        var info = new ProcessStartInfo
        {
            FileName = s.Path,
            UseShellExecute = true,
        };

        if (s.RunAsAdmin)
            info.Verb = "runas";

        // ArgumentList passes the folder as one argument and quotes it if needed.
        if (!string.IsNullOrEmpty(s.LaunchFolder))
            info.ArgumentList.Add(s.LaunchFolder);

        try
        {
            // Process.Start runs on the thread pool so the UI is not blocked; any failure,
            // including a cancelled elevation prompt, skips RecordLaunch.
            using var proc = await Task.Run(() => Process.Start(info));
            (Application.Current.MainWindow as MainWindow)?.RecordLaunch(s);
        }
        catch
        {
            // 起動失敗は無視
        }
    }

    private void DetailPanel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Launches the selected item, which may not be the row directly under the cursor.
        if (DetailPanel.SelectedItem is not ShortcutItemViewModel s)
            return;

        _ = LaunchItemAsync(s);
    }

    private void ShowItemContextMenu(ShortcutItemViewModel s)
    {
        if (Vm is null) return;
        // Uses the same folder test as LaunchItemAsync, so folders get no menu.
        if (s.IsDirectory ?? !Path.HasExtension(s.Path)) return;

        var menu = new ContextMenu();

        var runAsAdminItem = new MenuItem
        {
            Header = s.RunAsAdmin ? "通常起動に戻す" : "管理者として起動する"
        };
        // The toggle reads RunAsAdmin at click time, not the value shown when the menu was built.
        runAsAdminItem.Click += (_, _) => Vm.SetRunAsAdmin(s, !s.RunAsAdmin);
        menu.Items.Add(runAsAdminItem);
        menu.Items.Add(new Separator());

        var launchFolderItem = new MenuItem
        {
            Header = "起動時に開くフォルダを指定..."
        };
        launchFolderItem.Click += (_, _) => PickLaunchFolder(s);

        var clearLaunchFolderItem = new MenuItem
        {
            Header = "起動時フォルダの指定を解除",
            IsEnabled = !string.IsNullOrEmpty(s.LaunchFolder)
        };
        // Passing null clears the stored launch folder.
        clearLaunchFolderItem.Click += (_, _) => Vm.SetLaunchFolder(s, null);

        menu.Items.Add(launchFolderItem);
        menu.Items.Add(clearLaunchFolderItem);
        menu.PlacementTarget = this;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

        var mw = Application.Current.MainWindow as MainWindow;
        mw?.NotifyMenuOpen();
        // Closed supplies the close that matches the open above, however the menu is dismissed.
        menu.Closed += (_, _) => mw?.NotifyMenuClose();

        menu.IsOpen = true;
    }

    private void PickLaunchFolder(ShortcutItemViewModel s)
    {
        if (Vm is null) return;

        var dlg = new OpenFolderDialog
        {
            Title = "起動時に開くフォルダを選択"
        };

        var mw = Application.Current.MainWindow as MainWindow;
        mw?.NotifyMenuOpen();
        try
        {
            // Cancelling, or a result with an empty folder name, leaves the setting unchanged.
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.FolderName))
                Vm.SetLaunchFolder(s, dlg.FolderName);
        }
        finally
        {
            mw?.NotifyMenuClose();
        }
    }
}
