/*
 * Turns per-user logon autostart on or off through the current user's Run key and reports the
 * result; reads check Explorer's StartupApproved flag before the Run value, all on the thread
 * pool.
 */
using System.Security.Principal;
using Microsoft.Win32;

namespace OmniDock.Services;

public enum StartupState
{
    Enabled, Disabled,
    DisabledByUser, DisabledByPolicy, EnabledByPolicy
}

/// <summary>
/// ログオン時の自動起動（HKCU の Run キー）を管理する。
/// タスク マネージャーで無効にされた状態は Explorer の StartupApproved キーから読む。
/// </summary>
public class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupApprovedKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string ValueName = "OmniDock";

    public Task<StartupState> GetStateAsync() => Task.Run(ReadState);

    public Task<StartupState> SetEnabledAsync(bool enabled) => Task.Run(() =>
    {
        using (var run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
        {
            // Quoting keeps a path with spaces as one command.
            if (enabled)
                run.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
            else
                run.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        // Re-reading means a Task Manager disable still reports DisabledByUser after enabling.
        return ReadState();
    });

    private static StartupState ReadState()
    {
        // StartupApproved の値は先頭バイトが奇数なら「無効」
        using (var approved = Registry.CurrentUser.OpenSubKey(StartupApprovedKeyPath))
        {
            // Flag byte 3 gives 3 & 1 = 1, so DisabledByUser; 2 gives 0 and falls through to the
            // Run key.
            if (approved?.GetValue(ValueName) is byte[] { Length: > 0 } flags && (flags[0] & 1) != 0)
                return StartupState.DisabledByUser;
        }

        using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // A missing key or value reports Disabled.
        return run?.GetValue(ValueName) != null ? StartupState.Enabled : StartupState.Disabled;
    }
}
