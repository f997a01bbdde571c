/*
 * Concrete gadget view models: a clock with a selectable font weight, a search gadget that adds
 * only its key, and a system monitor that shows CPU and RAM usage as percent text.
 */
using OmniDock.Models;
using System.Windows;

namespace OmniDock.ViewModels;

public class ClockGadgetViewModel : GadgetItemViewModel
{
    private string _fontWeightStr = "Bold";

    public override string Key => "Clock";

    public string ClockFontWeight
    {
        get => _fontWeightStr;
        // Also notifies FontWeightValue, so bindings to the derived weight refresh whenever the
        // string changes.
        set { _fontWeightStr = value; OnPropertyChanged(); OnPropertyChanged(nameof(FontWeightValue)); }
    }

    public FontWeight FontWeightValue
    {
        get
        {
            // The match is case-sensitive, and any other value, including null, maps to Bold; for
            // example "light" gives Bold.
            return ClockFontWeight switch
            {
                "Light" => FontWeights.Light,
                "Normal" => FontWeights.Normal,
                _ => FontWeights.Bold
            };
        }
    }
}

public class SearchGadgetViewModel : GadgetItemViewModel
{
    public override string Key => "Search";
}

public class SystemMonitorGadgetViewModel : GadgetItemViewModel
{
    private float _cpuUsage;
    private float _ramUsage;

    public override string Key => "SystemMonitor";

    public float CpuUsage
    {
        get => _cpuUsage;
        set { _cpuUsage = value; OnPropertyChanged(); OnPropertyChanged(nameof(CpuText)); }
    }

    public float RamUsage
    {
        get => _ramUsage;
        set { _ramUsage = value; OnPropertyChanged(); OnPropertyChanged(nameof(RamText)); }
    }

    /// <summary>
    /// The "0" format rounds to a whole number, so 42.6 shows as "43%". Values are shown as given,
    /// not clamped to 0–100.
    /// </summary>
    public string CpuText => $"{CpuUsage:0}%";
    public string RamText => $"{RamUsage:0}%";
}
