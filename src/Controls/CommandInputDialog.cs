/*
 * Builds and shows a modal WPF dialog that collects a display name, a multi-line PowerShell script
 * and a show-window flag, and returns them as a tuple, or null when the dialog is not confirmed.
 * The OK handler checks both text fields before setting DialogResult, and the accepted flag it
 * sets is read only after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OmniDock.Controls;

/// <summary>
/// PowerShell コマンドの追加・編集ダイアログ。表示名 / 複数行スクリプト / ウィンドウ表示トグルを入力させる。
/// </summary>
public static class CommandInputDialog
{
    /// <param name="initialLabel">編集時の現在値。新規追加時は null。</param>
    /// <param name="initialScript">編集時の現在値。新規追加時は null。</param>
    /// <param name="initialShowWindow">編集時の現在値。新規追加時は false。</param>
    public static (string label, string scriptContent, bool showWindow)? Show(
        Window owner, string? initialLabel = null, string? initialScript = null, bool initialShowWindow = false)
    {
        // Edit mode depends only on the script being non-null, so passing just a label still gives
        // the add-style title and button text.
        bool isEdit = initialScript != null;
        var win = DialogTheme.MakeWindow(isEdit ? "コマンドを編集" : "PowerShell コマンドを追加", owner);
        win.Width = 480;
        win.SizeToContent = SizeToContent.Height;

        var nameBox = DialogTheme.MakeTextBox();
        nameBox.Text = initialLabel ?? "";

        var scriptBox = DialogTheme.MakeTextBox();
        scriptBox.Text = initialScript ?? "";
        // Return and Tab are typed into the script instead of pressing the default OK button or
        // moving focus, and NoWrap with auto scroll bars keeps each script line whole.
        scriptBox.AcceptsReturn = true;
        scriptBox.AcceptsTab    = true;
        scriptBox.TextWrapping  = TextWrapping.NoWrap;
        scriptBox.FontFamily    = new System.Windows.Media.FontFamily("Consolas");
        scriptBox.MinHeight     = 160;
        scriptBox.MaxHeight     = 320;
        scriptBox.VerticalScrollBarVisibility   = ScrollBarVisibility.Auto;
        scriptBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;

        var showWindowCheck = new CheckBox
        {
            Content    = "実行中のウィンドウを表示する",
            IsChecked  = initialShowWindow,
            Foreground = DialogTheme.TextPrimary,
            Margin     = new Thickness(0, 10, 0, 0),
        };

        var ok     = DialogTheme.MakeButton(isEdit ? "保存" : "追加", isDefault: true);
        var cancel = DialogTheme.MakeButton("キャンセル", isDefault: false);

        bool accepted = false;
        ok.Click += (_, _) =>
        {
            // A blank or whitespace-only field keeps the dialog open and moves focus to it, and
            // the name is checked before the script.
            if (string.IsNullOrWhiteSpace(nameBox.Text))
            {
                nameBox.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(scriptBox.Text))
            {
                scriptBox.Focus();
                return;
            }
            accepted = true;
            // Setting DialogResult closes the modal window, so ShowDialog returns true.
            win.DialogResult = true;
        };
        cancel.Click += (_, _) => win.DialogResult = false;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(DialogTheme.Label("表示名"));
        panel.Children.Add(nameBox);
        panel.Children.Add(DialogTheme.Label("PowerShell コマンド（複数行可）", topMargin: 12));
        panel.Children.Add(scriptBox);
        panel.Children.Add(showWindowCheck);
        panel.Children.Add(DialogTheme.MakeButtonRow(cancel, ok));
        win.Content = panel;

        win.Loaded += (_, _) => nameBox.Focus();

        // Cancel or any other close leaves ShowDialog not true, so the result is null.
        if (win.ShowDialog() != true || !accepted) return null;

        // Only the label is trimmed, and the script is returned exactly as typed.
        return (nameBox.Text.Trim(), scriptBox.Text, showWindowCheck.IsChecked == true);
    }
}
