// 代替実装（スタブ）: VirtualDesktop ライブラリ（WindowsDesktop 名前空間）の代わり。
// パッケージレジストリから入手できないため、MainWindow.PinToAllVirtualDesktops が呼ぶメンバーだけを持つ。
// 仮想デスクトップへのピン留めは行わない: IsPinned は常に false、Pin と MoveToDesktop は
// NotSupportedException を投げ、CurrentChanged は発生しない（MainWindow はどちらも例外として無視する）。
using System.Windows;

namespace WindowsDesktop;

public class VirtualDesktop
{
    public static event EventHandler<VirtualDesktopChangedEventArgs>? CurrentChanged
    {
        add { }
        remove { }
    }
}

public class VirtualDesktopChangedEventArgs(VirtualDesktop newDesktop) : EventArgs
{
    public VirtualDesktop NewDesktop { get; } = newDesktop;
}

public static class WindowExtensions
{
    public static bool IsPinned(this Window window) => false;

    public static void Pin(this Window window)
        => throw new NotSupportedException("仮想デスクトップへのピン留めは代替実装では使えません。");

    public static void MoveToDesktop(this Window window, VirtualDesktop desktop)
        => throw new NotSupportedException("仮想デスクトップ間の移動は代替実装では使えません。");
}
