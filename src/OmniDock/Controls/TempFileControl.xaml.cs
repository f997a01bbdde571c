/*
 * Keeps a temporary list of files. Files dropped in from outside go to the TempFileViewModel.
 * Items can be dragged back out as file drops, opened by double-click, moved, copied or removed.
 * The view model is read from DataContext on each use through Vm, and FileList shows its Items
 * once one is set. Dragging out takes two steps: PreviewMouseDown records the pressed item and
 * point, and PreviewMouseMove starts the drag only after the pointer has moved far enough.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OmniDock.ViewModels;

namespace OmniDock.Controls;

public partial class TempFileControl : UserControl
{
    private TempFileViewModel? Vm => DataContext as TempFileViewModel;
    private Point _dragStart;
    private TempFileItemViewModel? _dragItem;

    public TempFileControl()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (Vm != null)
                FileList.ItemsSource = Vm.Items;
        };
    }

    private void DropArea_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void DropArea_Drop(object sender, DragEventArgs e)
    {
        if (Vm == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            foreach (var f in files)
                Vm.AddFile(f);
        e.Handled = true;
    }

    private void FileList_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var dep = e.OriginalSource as DependencyObject;
        // Walks up the visual tree from the pressed element to its ListBoxItem.
        while (dep != null && dep is not ListBoxItem)
        {
            // A press on a Button inside the item clears _dragItem, so clicking the button never
            // starts a drag.
            if (dep is Button) { _dragItem = null; return; }
            dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
        }
        // Both this point and the one in PreviewMouseMove are taken relative to the same root, so
        // their difference is the pointer's movement.
        _dragStart = e.GetPosition(null);
        _dragItem = (dep as ListBoxItem)?.DataContext as TempFileItemViewModel;
    }

    private void FileList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed) return;
        var pos = e.GetPosition(null);
        // The pointer must move 4 px on either axis: from (10,10), a move to (13,12) does nothing,
        // but a move to (14,10) starts the drag.
        if (Math.Abs(pos.X - _dragStart.X) < 4 && Math.Abs(pos.Y - _dragStart.Y) < 4) return;
        var data = new DataObject(DataFormats.FileDrop, new[] { _dragItem.FilePath });
        DragDrop.DoDragDrop(FileList, data, DragDropEffects.Copy | DragDropEffects.Move);
        // DoDragDrop returns only when the drag ends; clearing _dragItem stops further moves from
        // starting a second drag from the same press.
        _dragItem = null;
    }

    private void MoveMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (Vm == null) return;
        if (FileList.SelectedItem is not TempFileItemViewModel selected) return;
        var mainWindow = Application.Current.MainWindow as MainWindow;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "移動先フォルダを選択" };
        mainWindow?.NotifyMenuOpen();
        bool ok;
        // NotifyMenuClose sits in finally, so it is paired with NotifyMenuOpen even if ShowDialog
        // throws.
        try { ok = dialog.ShowDialog() == true; }
        finally { mainWindow?.NotifyMenuClose(); }
        if (!ok) return;
        // Errors raised by the move are shown to the user and not rethrown, so the list stays
        // usable.
        try { Vm.MoveFileTo(selected, dialog.FolderName); }
        catch (Exception ex) { MessageBox.Show("移動に失敗しました。\n" + ex.Message, "エラー"); }
    }

    private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (Vm == null) return;
        if (FileList.SelectedItem is not TempFileItemViewModel selected) return;
        var mainWindow = Application.Current.MainWindow as MainWindow;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "コピー先フォルダを選択" };
        mainWindow?.NotifyMenuOpen();
        bool ok;
        try { ok = dialog.ShowDialog() == true; }
        finally { mainWindow?.NotifyMenuClose(); }
        if (!ok) return;
        try { Vm.CopyFileTo(selected, dialog.FolderName); }
        catch (Exception ex) { MessageBox.Show("コピーに失敗しました。\n" + ex.Message, "エラー"); }
    }

    private void RemoveMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (Vm == null) return;
        if (FileList.SelectedItem is TempFileItemViewModel item)
            Vm.RemoveFile(item);
    }

    private void DeleteItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is TempFileItemViewModel item)
            Vm?.RemoveFile(item);
        // Marking the click handled stops it from routing further up the tree.
        e.Handled = true;
    }

    private async void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var dep = e.OriginalSource as DependencyObject;
        while (dep != null && dep is not ListBoxItem)
        {
            // A double-click on a Button inside an item launches nothing.
            if (dep is Button) return;
            dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
        }
        if (FileList.SelectedItem is not TempFileItemViewModel item) return;
        var psi = new ProcessStartInfo { FileName = item.FilePath, UseShellExecute = true };
        try
        {
            // Process.Start runs on the thread pool, so the shell launch does not block the UI.
            // The using statement disposes the returned Process and also accepts null.
            // RecordLaunch is reached only if the start did not throw.
            using var proc = await Task.Run(() => Process.Start(psi));
            (Application.Current.MainWindow as MainWindow)?.RecordLaunch(new ShortcutItemViewModel { Path = item.FilePath });
        }
        catch (Exception ex) { MessageBox.Show("起動に失敗しました。\n" + ex.Message, "エラー"); }
    }
}
