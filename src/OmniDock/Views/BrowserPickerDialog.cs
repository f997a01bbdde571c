/*
 * Shows a modal single-choice list. The first entry stands for the default browser (Tag null),
 * followed by detected browsers (Tag is the exe path). The entry matching the current browser is
 * preselected. Returns whether the user confirmed, plus the chosen path.
 */
using System.Windows;
using System.Windows.Controls;
using OmniDock.Services;

namespace OmniDock.Controls;

/// <summary>
/// URL ショートカットを開くブラウザの選択ダイアログ。「既定のブラウザ」（null）とインストール済みブラウザから選ぶ。
/// </summary>
public static class BrowserPickerDialog
{
    public static (bool ok, string? chosen) Show(Window? owner, string? current)
    {
        var win = DialogTheme.MakeWindow("起動ブラウザを指定", owner!);
        win.Width = 360;
        win.SizeToContent = SizeToContent.Height;

        var list = new ListBox
        {
            MinHeight = 120,
            MaxHeight = 320,
            Background = DialogTheme.SurfaceAlt,
            Foreground = DialogTheme.TextPrimary,
            BorderBrush = DialogTheme.BorderLine,
        };
        list.Items.Add(new ListBoxItem { Content = "既定のブラウザ", Tag = null });
        foreach (var browser in BrowserDetectionService.GetInstalledBrowsers())
            list.Items.Add(new ListBoxItem { Content = browser.DisplayName, Tag = browser.ExePath });

        // Index 0 is the fallback. The loop replaces it with any entry whose path matches current,
        // ignoring case. A null current matches the default entry, since both are null. If several
        // entries match, the last one stays selected.
        list.SelectedIndex = 0;
        foreach (ListBoxItem item in list.Items)
        {
            if (string.Equals(item.Tag as string, current, StringComparison.OrdinalIgnoreCase))
                list.SelectedItem = item;
        }

        var ok = DialogTheme.MakeButton("OK", isDefault: true);
        var cancel = DialogTheme.MakeButton("キャンセル", isDefault: false);
        ok.Click += (_, _) => win.DialogResult = true;
        // A double-click confirms the current selection just as OK does.
        list.MouseDoubleClick += (_, _) => win.DialogResult = true;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(DialogTheme.Label("この URL を開くブラウザ"));
        panel.Children.Add(list);
        panel.Children.Add(DialogTheme.MakeButtonRow(cancel, ok));
        win.Content = panel;

        win.Loaded += (_, _) => list.Focus();

        if (win.ShowDialog() != true) return (false, null);
        // Gives (true, null) both for the default entry and when nothing is selected.
        return (true, (list.SelectedItem as ListBoxItem)?.Tag as string);
    }
}
