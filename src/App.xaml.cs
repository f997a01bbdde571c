/*
 * Decides at startup whether the app may run. OnStartup reads the first-run time from HKCU through
 * GetFirstRunDate, which writes the current time on the very first start. It then derives the days
 * left in the trial. A negative result shows only the expiry window and creates no main window;
 * any other result builds and shows MainWindow.
 */
using System.Windows;
using Microsoft.Win32;

namespace OmniDock;

/// <summary>
/// アプリケーションの起動。試用期間（初回起動から 30 日）を確認してからメインウィンドウを開く。
/// </summary>
public partial class App : Application
{
    private const int TrialDays = 30;
    private const string RegistryKeyPath = @"Software\OmniDock";
    private const string FirstRunValueName = "FirstRunDate";

    /// <summary>試用期間の残り日数。0 未満なら期限切れ。</summary>
    public static int TrialRemainingDays { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A first-run time in the future gives negative elapsed days, which are clamped to 0 so
        // they cannot add to the trial. Example: 31 days elapsed gives 30 - 31 = -1 (expired), and
        // 30 days gives 0 (still allowed). An unreadable stored value comes back as
        // DateTime.MinValue, so remaining days are far below zero.
        int elapsedDays = (DateTime.Now - GetFirstRunDate()).Days;
        TrialRemainingDays = TrialDays - Math.Max(0, elapsedDays);

        if (TrialRemainingDays < 0)
        {
            // MainWindow は作らない。このウィンドウを閉じるとアプリは終了する。
            new TrialExpiredWindow($"OmniDock の試用期間（{TrialDays} 日間）は終了しました。\n引き続きご利用いただくには、製品をご購入ください。").Show();
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    /// <summary>
    /// 初回起動日時をレジストリ（HKCU\Software\OmniDock）から読む。未記録なら現在日時を一度だけ記録する。
    /// 記録済みの値は書き換えない。読めない値は期限切れとして扱う。
    /// </summary>
    private static DateTime GetFirstRunDate()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
        var value = key.GetValue(FirstRunValueName);
        if (value == null)
        {
            var now = DateTime.Now;
            // The value is stored as a QWORD of ToBinary so the read below gets a long and can
            // restore it with FromBinary.
            key.SetValue(FirstRunValueName, now.ToBinary(), RegistryValueKind.QWord);
            return now;
        }
        return value is long binary ? DateTime.FromBinary(binary) : DateTime.MinValue;
    }
}
