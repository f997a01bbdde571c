/*
 * Shows CPU and RAM usage from a SystemMonitorService: after AttachService subscribes to its
 * Updated event, each reading sets two progress bars and their percentage texts on the UI thread.
 * If the DataContext is a SystemMonitorGadgetViewModel, the reading is copied there too. The
 * release button asks the attached service to release memory.
 */
using System.Windows;
using System.Windows.Controls;
using OmniDock.Services;
using OmniDock.ViewModels;

namespace OmniDock.Controls;

public partial class SystemMonitorGadget : UserControl
{
    private SystemMonitorService _service;
    private SystemMonitorGadgetViewModel? _vm;

    public SystemMonitorGadget()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        _vm = DataContext as SystemMonitorGadgetViewModel;
    }

    public void AttachService(SystemMonitorService service)
    {
        // Attaching the same instance again returns early, so Updated is not subscribed twice and
        // a reading is not applied twice.
        if (_service == service) return;
        _service = service;
        _service.Updated += OnUpdated;
    }

    private void OnUpdated(float cpu, float ram)
    {
        // Dispatcher.Invoke runs the update on the control's UI thread, so Updated may be raised
        // from any thread; the "0" format rounds, so 42.6 shows as "43%".
        Dispatcher.Invoke(() =>
        {
            CpuBar.Value = cpu;
            CpuText.Text = $"{cpu:0}%";
            RamBar.Value = ram;
            RamText.Text = $"{ram:0}%";
            if (_vm != null)
            {
                _vm.CpuUsage = cpu;
                _vm.RamUsage = ram;
            }
        });
    }

    private void ReleaseBtn_Click(object sender, RoutedEventArgs e)
    {
        _service?.ReleaseMemory();
    }
}
