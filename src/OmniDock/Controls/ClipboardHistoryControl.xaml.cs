/*
 * Routes clicks from clipboard history item templates to actions. Each handler takes the
 * ClipboardItemViewModel from the sender's DataContext. It then asks the main window to paste that
 * item, or calls the control's ClipboardHistoryViewModel to pin, remove or copy it. Context menu
 * open and close are passed on to the main window.
 */
using System.Windows;
using System.Windows.Controls;
using OmniDock.ViewModels;

namespace OmniDock.Controls;

/// <summary>
/// クリップボード履歴。項目クリックで直前のウィンドウへ貼り付け、ピン留め・削除・コピーができる。
/// </summary>
public partial class ClipboardHistoryControl : UserControl
{
    /// <summary>
    /// Null when the DataContext is not a ClipboardHistoryViewModel; pin, remove and copy then do
    /// nothing.
    /// </summary>
    private ClipboardHistoryViewModel? Vm => DataContext as ClipboardHistoryViewModel;

    public ClipboardHistoryControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Buttons and menu items inside an item template inherit the item as their DataContext, which
    /// identifies the entry that was clicked.
    /// </summary>
    private static ClipboardItemViewModel? ItemOf(object sender)
        => (sender as FrameworkElement)?.DataContext as ClipboardItemViewModel;

    private async void Item_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item && Application.Current.MainWindow is MainWindow mw)
            await mw.PasteToLastActiveWindowAsync(item);
    }

    private void PinBtn_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
            Vm?.TogglePin(item);
    }

    private void RemoveBtn_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
            Vm?.RemoveItem(item);
    }

    private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
            Vm?.CopyItem(item);
    }

    // メニューを開いている間はサイドバーを収納させない
    private void ItemMenu_Opened(object sender, RoutedEventArgs e)
        => (Application.Current.MainWindow as MainWindow)?.NotifyMenuOpen();

    private void ItemMenu_Closed(object sender, RoutedEventArgs e)
        => (Application.Current.MainWindow as MainWindow)?.NotifyMenuClose();
}
