/*
 * Shows the time and date in ja-JP formatting, refreshed by a one-second DispatcherTimer that runs
 * only between Loaded and Unloaded.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Threading;

namespace OmniDock.Controls;

/// <summary>
/// 時計ガジェット。表示中は 1 秒ごとに時刻と日付を更新する。文字の太さは ClockGadgetViewModel.FontWeightValue。
/// </summary>
public partial class ClockGadget : UserControl
{
    private static readonly CultureInfo JapaneseCulture = CultureInfo.GetCultureInfo("ja-JP");

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public ClockGadget()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => UpdateClock();
        Loaded += (_, _) =>
        {
            // Fills the text at once, since the first tick comes a second later.
            UpdateClock();
            _timer.Start();
        };
        Unloaded += (_, _) => _timer.Stop();
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        TimeText.Text = now.ToString("HH:mm:ss", JapaneseCulture);
        // Under ja-JP, ddd gives the abbreviated Japanese day-of-week name.
        DateText.Text = now.ToString("yyyy/MM/dd (ddd)", JapaneseCulture);
    }
}
