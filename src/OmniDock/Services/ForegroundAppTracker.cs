/*
 * Reports applications or documents opened after the tracker was created, given the process id of
 * each new foreground window. OnForeground reads the process's start time, image path and command
 * line through a limited-query handle, and skips processes started earlier or already seen,
 * identified by id plus start time. A fully qualified existing file argument on the command line
 * is reported in preference to the executable; otherwise the executable is reported only if it
 * passes the shell and system filters in IsRelaunchableApp.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace OmniDock.Services;

public sealed class ForegroundAppTracker
{
    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>
    /// Caps the seen set; when the cap is reached the set is emptied rather than trimmed.
    /// </summary>
    const int MaxSeenProcesses = 1000;

    const int ProcessCommandLineInformation = 60;

    /// <summary>
    /// File names of shell and system hosts that are never reported as launched apps, matched
    /// ignoring case.
    /// </summary>
    static readonly HashSet<string> ExcludedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe",
        "ApplicationFrameHost.exe",
        "SearchHost.exe",
        "SearchApp.exe",
        "ShellExperienceHost.exe",
        "StartMenuExperienceHost.exe",
        "ShellHost.exe",
        "LockApp.exe",
        "TextInputHost.exe",
        "SystemSettings.exe",
        "consent.exe",
        "dwm.exe",
        "rundll32.exe",
        "dllhost.exe",
        "OpenWith.exe",
        "PickerHost.exe",
        "msiexec.exe",
    };

    readonly Action<string> _onAppLaunched;

    /// <summary>
    /// Construction time as a UTC FILETIME, compared with process creation times so apps already
    /// running are ignored.
    /// </summary>
    readonly long _startedFileTime = DateTime.UtcNow.ToFileTimeUtc();

    /// <summary>
    /// Process ids are reused, so the creation time is part of the key.
    /// </summary>
    readonly HashSet<(uint ProcessId, long CreationTime)> _seen = [];

    readonly string _windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    readonly string _tempDirectory = System.IO.Path.GetTempPath();

    public ForegroundAppTracker(Action<string> onAppLaunched)
    {
        _onAppLaunched = onAppLaunched;
    }

    /// <summary>
    /// The checks and the _seen update run synchronously before the first await, so a repeat call
    /// for the same process is already filtered while the argument scan runs.
    /// </summary>
    public async void OnForeground(uint pid)
    {
        if (pid == 0)
            return;

        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero)
            return;

        string? path;
        string? commandLine;
        long creationTime;
        try
        {
            if (!GetProcessTimes(handle, out creationTime, out _, out _, out _))
                return;

            // Both values are 100-nanosecond FILETIME counts, so a plain comparison orders them.
            if (creationTime < _startedFileTime)
                return;

            if (_seen.Contains((pid, creationTime)))
                return;

            path = GetImagePath(handle);
            commandLine = GetCommandLine(handle);
        }
        finally
        {
            // The handle is closed before the await so it is not held while files are checked.
            CloseHandle(handle);
        }

        if (_seen.Count >= MaxSeenProcesses)
            _seen.Clear();
        _seen.Add((pid, creationTime));

        // Argument checks touch the file system, so they run off the calling thread.
        var document = await Task.Run(() => FindOpenedFile(commandLine));
        if (document != null)
        {
            _onAppLaunched(document);
            return;
        }

        if (path != null && IsRelaunchableApp(path))
            _onAppLaunched(path);
    }

    static string? GetCommandLine(IntPtr handle)
    {
        // The first call with a zero-length buffer only reports the size needed.
        NtQueryInformationProcess(handle, ProcessCommandLineInformation, IntPtr.Zero, 0, out var returnLength);
        if (returnLength <= 0)
            return null;

        var buffer = Marshal.AllocHGlobal(returnLength);
        try
        {
            // A nonzero status means the query failed.
            if (NtQueryInformationProcess(handle, ProcessCommandLineInformation, buffer, returnLength, out _) != 0)
                return null;

            // The buffer starts with a UNICODE_STRING: a 16-bit byte length, then the text pointer
            // at a pointer-size offset; masking makes the length unsigned, e.g. 40 bytes gives 20
            // chars.
            var length = Marshal.ReadInt16(buffer) & 0xFFFF;
            var pointer = Marshal.ReadIntPtr(buffer, IntPtr.Size);
            return pointer == IntPtr.Zero ? null : Marshal.PtrToStringUni(pointer, length / sizeof(char));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    static string? FindOpenedFile(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
            return null;

        var argv = CommandLineToArgvW(commandLine, out var argc);
        if (argv == IntPtr.Zero)
            return null;

        try
        {
            // Index 0 is the program itself, so scanning starts at the first argument; for app.exe
            // C:\Docs\a.txt the result is C:\Docs\a.txt if that file exists.
            for (var i = 1; i < argc; i++)
            {
                var arg = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size));
                // Switches and relative paths are skipped.
                if (string.IsNullOrEmpty(arg) || !System.IO.Path.IsPathFullyQualified(arg))
                    continue;

                var extension = System.IO.Path.GetExtension(arg);
                if (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
                    !System.IO.File.Exists(arg))
                {
                    continue;
                }

                return arg;
            }

            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Frees the argument array allocated by CommandLineToArgvW, also on the early returns.
            LocalFree(argv);
        }
    }

    static string? GetImagePath(IntPtr handle)
    {
        var buffer = new char[1024];
        var size = (uint)buffer.Length;
        // size goes in as the buffer capacity and comes back as the number of characters written,
        // so it bounds the string; a longer path makes the call fail and yields null.
        if (!QueryFullProcessImageName(handle, 0, buffer, ref size))
            return null;

        return new string(buffer, 0, (int)size);
    }

    /// <summary>
    /// Rejects non-exe images, listed shell hosts, packaged apps under WindowsApps or SystemApps,
    /// anything in the temp folder, and the ImmersiveControlPanel folder under the Windows
    /// directory.
    /// </summary>
    bool IsRelaunchableApp(string path)
    {
        if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return false;

        if (ExcludedFileNames.Contains(System.IO.Path.GetFileName(path)))
            return false;

        if (path.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase))
            return false;

        if (path.Contains(@"\SystemApps\", StringComparison.OrdinalIgnoreCase))
            return false;

        if (path.StartsWith(_tempDirectory, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrEmpty(_windowsDirectory) &&
            path.StartsWith(System.IO.Path.Combine(_windowsDirectory, "ImmersiveControlPanel"), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, [Out] char[] lpExeName, ref uint lpdwSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessTimes(
        IntPtr hProcess,
        out long lpCreationTime,
        out long lpExitTime,
        out long lpKernelTime,
        out long lpUserTime);

    [DllImport("ntdll.dll")]
    static extern int NtQueryInformationProcess(
        IntPtr hProcess,
        int processInformationClass,
        IntPtr processInformation,
        int processInformationLength,
        out int returnLength);

    [DllImport("shell32.dll", SetLastError = true)]
    static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr hMem);
}
