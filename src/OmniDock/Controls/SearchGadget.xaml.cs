/*
 * Pressing Enter opens a Google search for the trimmed, URL-encoded text in the default browser,
 * then clears the box; the focus handlers show or hide the placeholder.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace OmniDock.Controls;

/// <summary>
/// Google 自動検索ガジェット。
/// Enterキーで Google 検索を直接実行する。
/// 結果はデフォルトブラウザで開かれる。
/// </summary>
public partial class SearchGadget : UserControl
{
    public SearchGadget()
    {
        InitializeComponent();
    }

    private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        string keyword = SearchBox.Text.Trim();
        if (string.IsNullOrEmpty(keyword)) return;

        string url = $"https://www.google.com/search?q={System.Web.HttpUtility.UrlEncode(keyword)}";
        // UseShellExecute lets the system open the URL in the default browser; the returned
        // process is only disposed, never awaited.
        using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
        {
        }

        SearchBox.Clear();
        // The box is now empty, so the placeholder shows only if focus has already left.
        Placeholder.Visibility = SearchBox.IsFocused ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
    {
        Placeholder.Visibility = Visibility.Collapsed;
    }

    private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(SearchBox.Text))
        {
            Placeholder.Visibility = Visibility.Visible;
        }
    }
}
