/*
 * Builds a modal dialog that asks for a URL and an optional display name, using DialogTheme for
 * the window, fields and buttons. Show returns the two texts, or null when the dialog is cancelled
 * or closed.
 */
using System.Windows;
using System.Windows.Controls;

namespace OmniDock.Controls;

public static class UrlInputDialog
{
    public static (string url, string name)? Show(Window owner)
    {
        var win = DialogTheme.MakeWindow("URL を追加", owner);
        win.Width = 400;
        win.SizeToContent = SizeToContent.Height;

        var urlBox = DialogTheme.MakeTextBox();
        var nameBox = DialogTheme.MakeTextBox();
        var btnAdd = DialogTheme.MakeButton("追加", isDefault: true);
        var btnCancel = DialogTheme.MakeButton("キャンセル", isDefault: false);

        bool accepted = false;
        btnAdd.Click += (_, _) =>
        {
            // An empty or whitespace-only URL keeps the dialog open and puts focus back on the URL
            // box.
            if (string.IsNullOrWhiteSpace(urlBox.Text))
            {
                urlBox.Focus();
                return;
            }
            accepted = true;
            win.DialogResult = true;
        };
        btnCancel.Click += (_, _) => win.DialogResult = false;

        var buttonRow = DialogTheme.MakeButtonRow(btnCancel, btnAdd);

        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(DialogTheme.Label("URL（例: https://example.com）"));
        stack.Children.Add(urlBox);
        stack.Children.Add(DialogTheme.Label("表示名（任意・空欄ならホスト名）", topMargin: 12));
        stack.Children.Add(nameBox);
        stack.Children.Add(buttonRow);

        win.Content = stack;
        win.Loaded += (_, _) => urlBox.Focus();

        // The result needs both a true DialogResult and accepted, so only the add button yields a
        // value; both texts are returned untrimmed.
        return (win.ShowDialog() == true && accepted) ? (urlBox.Text, nameBox.Text) : null;
    }
}
