/*
 * Samples system-wide CPU and memory load once a second on a thread-pool timer and reports both as
 * percentages through Updated. Start records a baseline of idle, kernel and user times. Each
 * Measure compares against the previous sample and then replaces it, so CPU usage is the non-idle
 * share of the last interval. Handlers run on the timer thread, not the UI thread. ReleaseMemory
 * does not use the timer.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace OmniDock.Services;

/// <summary>
/// CPU 使用率とメモリ使用率を 1 秒ごとに計測し、Updated（%）を計測スレッドから発火する。
/// </summary>
public sealed class SystemMonitorService : IDisposable
{
    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    const uint PROCESS_SET_QUOTA = 0x0100;

    private Timer? _timer;
    /// <summary>
    /// Cumulative times from the previous sample; only Start and Measure write them.
    /// </summary>
    private long _prevIdle, _prevKernel, _prevUser;

    public event Action<float, float>? Updated;

    public void Start()
    {
        // A second Start while running is ignored, which keeps one timer and the current baseline.
        if (_timer != null) return;
        GetSystemTimes(out _prevIdle, out _prevKernel, out _prevUser);
        // The first callback comes after a full second, so the first delta spans a whole interval
        // from the baseline.
        _timer = new Timer(_ => Measure(), null, 1000, 1000);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();

    private void Measure()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return;

        // カーネル時間にはアイドル時間が含まれる
        long total = (kernel - _prevKernel) + (user - _prevUser);
        // Example: kernel +8, user +2 and idle +6 give a total of 10 and busy 4, so CPU is 40%.
        long busy = total - (idle - _prevIdle);
        _prevIdle = idle;
        _prevKernel = kernel;
        _prevUser = user;
        // A zero interval would divide by zero, so it reports 0; the clamp keeps odd counter
        // deltas within 0 to 100.
        float cpu = total > 0 ? Math.Clamp(busy * 100f / total, 0f, 100f) : 0f;

        // dwLength must hold the struct size before the call.
        var memory = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // dwMemoryLoad is already the percentage of physical memory in use; a failed call reports
        // 0.
        float ram = GlobalMemoryStatusEx(ref memory) ? memory.dwMemoryLoad : 0f;

        Updated?.Invoke(cpu, ram);
    }

    /// <summary>開けるすべてのプロセスのワーキングセットを縮小する（バックグラウンドで実行）。</summary>
    public void ReleaseMemory()
    {
        _ = Task.Run(() =>
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    // Processes that cannot be opened with these rights are skipped. Each opened
                    // handle is closed after trimming, and each Process object is disposed.
                    var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_SET_QUOTA, false, (uint)process.Id);
                    if (handle == IntPtr.Zero)
                        continue;
                    EmptyWorkingSet(handle);
                    CloseHandle(handle);
                }
            }
        });
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetSystemTimes(out long lpIdleTime, out long lpKernelTime, out long lpUserTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr hObject);

    [DllImport("psapi.dll", SetLastError = true)]
    static extern bool EmptyWorkingSet(IntPtr hProcess);
}
