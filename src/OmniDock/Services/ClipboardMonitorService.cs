/*
 * Raises ClipboardChanged whenever the system reports a clipboard update to a window: Initialize
 * hooks the window's message loop and registers it as a clipboard listener, and Dispose undoes
 * both.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace OmniDock.Services;

public class ClipboardMonitorService : IDisposable
{
    [DllImport("user32.dll")]
    private static extern bool AddClipboardFormatListener(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool RemoveClipboardFormatListener(nint hwnd);

    private const int WM_CLIPBOARDUPDATE = 0x031D;

    private HwndSource? _source;

    public event Action? ClipboardChanged;

    public void Initialize(Window window)
    {
        // The window's handle must already exist; before that it is zero and no hook can be
        // installed.
        var helper = new WindowInteropHelper(window);
        _source = HwndSource.FromHwnd(helper.Handle);
        _source?.AddHook(WndProc);
        AddClipboardFormatListener(helper.Handle);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
        {
            ClipboardChanged?.Invoke();
            // Left unhandled so other hooks and default processing still receive the message.
            handled = false;
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_source != null)
        {
            RemoveClipboardFormatListener(_source.Handle);
            _source.RemoveHook(WndProc);
        }
    }
}
