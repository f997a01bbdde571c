/*
 * Code-behind that launches a recent shortcut on click, reusing ShortcutGroupControl's static
 * launch routine.
 */
using System.Windows;
using System.Windows.Controls;
using OmniDock.ViewModels;

namespace OmniDock.Controls;

/// <summary>
/// 最近使用したショートカットのコントロール。
/// </summary>
public partial class RecentHistoryControl : UserControl
{
    public RecentHistoryControl()
    {
        InitializeComponent();
    }

    private async void RecentItem_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the bound item; other types are ignored.
        if (sender is Button btn && btn.DataContext is ShortcutItemViewModel vm)
        {
            await ShortcutGroupControl.LaunchShortcutAsync(vm);
        }
    }
}
