/*
 * Builds a modal, multi-select list of installed apps in code and fills it asynchronously once the
 * window loads. Returns the .lnk paths of the chosen apps, or an empty list when the dialog is not
 * confirmed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OmniDock.Services;

namespace OmniDock.Controls;

/// <summary>
/// スタートメニューのアプリ一覧から、グループに追加するアプリを複数選択するダイアログ。
/// 選択されたショートカット（.lnk）のパスを返す。キャンセル時は空。
/// </summary>
public static class AppPickerDialog
{
    public static List<string> Show(Window? owner)
    {
        var win = DialogTheme.MakeWindow("アプリを追加", owner!);
        win.Width = 400;
        win.SizeToContent = SizeToContent.Height;

        var status = DialogTheme.Label("読み込み中...");
        var list = new ListBox
        {
            Height = 360,
            SelectionMode = SelectionMode.Multiple,
            DisplayMemberPath = nameof(InstalledAppService.AppInfo.DisplayName),
            Background = DialogTheme.SurfaceAlt,
            Foreground = DialogTheme.TextPrimary,
            BorderBrush = DialogTheme.BorderLine,
        };

        var ok = DialogTheme.MakeButton("追加", isDefault: true);
        var cancel = DialogTheme.MakeButton("キャンセル", isDefault: false);
        // Only OK sets DialogResult to true; closing the dialog any other way gives the empty
        // result.
        ok.Click += (_, _) => win.DialogResult = true;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(status);
        panel.Children.Add(list);
        panel.Children.Add(DialogTheme.MakeButtonRow(cancel, ok));
        win.Content = panel;

        win.Loaded += async (_, _) =>
        {
            // The list stays empty under the loading text until the apps arrive, so confirming
            // earlier returns no paths.
            list.ItemsSource = await InstalledAppService.GetInstalledAppsAsync();
            status.Text = "追加するアプリを選択（複数選択可）";
            list.Focus();
        };

        if (win.ShowDialog() != true) return [];
        // Each selected AppInfo is reduced to its LnkPath.
        return list.SelectedItems.Cast<InstalledAppService.AppInfo>().Select(app => app.LnkPath).ToList();
    }
}
