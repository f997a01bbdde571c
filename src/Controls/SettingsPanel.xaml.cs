/*
 * Code-behind for the settings panel: the constructor fills a trial banner with the remaining days
 * and a purchase link, the link opens through the shell, accent swatches forward their color to
 * the MainViewModel set as DataContext, and the exit button shuts the app down.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using OmniDock.ViewModels;

namespace OmniDock.Controls;

/// <summary>
/// 設定パネルコントロール。アクセント色・件数の設定UIを含む。
/// </summary>
public partial class SettingsPanel : UserControl
{
    public SettingsPanel()
    {
        InitializeComponent();
        ShowTrialBanner();
    }

    private void ShowTrialBanner()
    {
        // A negative day count skips the banner and leaves its XAML visibility untouched; zero
        // still shows it.
        if (App.TrialRemainingDays < 0)
        {
            return;
        }

        TrialInfoTextBlock.Inlines.Clear();
        TrialInfoTextBlock.Inlines.Add(new Run($"【Trial】使用期限まで残り {App.TrialRemainingDays} 日　"));
        var link = new Hyperlink(new Run("購入はこちら")) { NavigateUri = new Uri("https://store.example/items/purchase") };
        link.RequestNavigate += PurchaseLink_RequestNavigate;
        TrialInfoTextBlock.Inlines.Add(link);
        TrialInfoTextBlock.Visibility = Visibility.Visible;
    }

    private void PurchaseLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the system's default handler open the URI, and the returned Process
        // is disposed at once; Handled stops further routing.
        using (Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }))
        {
        }
        e.Handled = true;
    }

    private void AccentSwatch_Click(object sender, RoutedEventArgs e)
    {
        // Each swatch carries its hex color in Tag; a non-string Tag or another DataContext makes
        // the click do nothing.
        if (sender is Button btn && btn.Tag is string hex && DataContext is MainViewModel vm)
        {
            vm.SetAccentColor(hex);
        }
    }

    /// <summary>
    /// 終了ボタン: アプリケーションをシャットダウンする。
    /// </summary>
    private void ExitBtn_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }
}
