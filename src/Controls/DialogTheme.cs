/*
 * Builds WPF dialog parts in code: a window, small secondary-color labels, text boxes and a
 * right-aligned row of buttons. A caller makes the window with MakeWindow, fills it with Label and
 * MakeTextBox controls, and ends with MakeButtonRow holding MakeButton results. Every brush is
 * looked up again each time a control is built, so each control takes the brush defined at that
 * moment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OmniDock.Controls;

/// <summary>
/// OmniDock 各所で使っている小さな専用ダイアログの共通テーマ。
/// アプリケーションリソースのブラシを使い、未定義のキーはフォールバック色を使う。
/// DynamicResource ではないため、テーマ切替は次にダイアログを開いたときに反映される。
/// </summary>
internal static class DialogTheme
{
    // リソースに無いキーはフォールバック色を使う。
    public static SolidColorBrush Brush(string key, Color fallback)
        => Application.Current?.Resources[key] as SolidColorBrush ?? new SolidColorBrush(fallback);

    /// <summary>
    /// Each read calls Brush again. A resource that exists but is not a SolidColorBrush also falls
    /// back, and every fallback read makes a new brush instance.
    /// </summary>
    public static SolidColorBrush Surface      => Brush("SidebarSurface",        Color.FromRgb(0x2C, 0x2C, 0x3A));
    public static SolidColorBrush SurfaceAlt   => Brush("SidebarSurfaceAlt",     Color.FromRgb(0x37, 0x37, 0x45));
    public static SolidColorBrush TextPrimary  => Brush("SidebarTextPrimary",    Color.FromRgb(0xF3, 0xF3, 0xF3));
    public static SolidColorBrush TextSecondary => Brush("SidebarTextSecondary", Color.FromRgb(0x9C, 0x9C, 0xAA));
    public static SolidColorBrush BorderLine   => Brush("SidebarBorderBrush",    Color.FromRgb(0x4B, 0x4B, 0x58));


    public static System.Windows.Window MakeWindow(string title, Window owner)
    {
        // Owner ties the dialog to the given window in WPF, but placement is centered on the
        // screen rather than on the owner.
        var win = new System.Windows.Window
        {
            Title                 = title,
            ResizeMode            = ResizeMode.NoResize,
            WindowStyle           = WindowStyle.SingleBorderWindow,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar         = false,
            // ダイアログが背面へ沈んで見えなくなるのを防ぐため常に Topmost にする。
            Topmost               = true,
            Owner                 = owner,
        };
        win.Background = Surface;
        win.Foreground = TextPrimary;
        return win;
    }

    /// <summary>
    /// topMargin sets the gap above a label. The bottom margin is fixed at 4 to separate it from
    /// the control below.
    /// </summary>
    public static TextBlock Label(string text, double topMargin = 0)
    {
        return new TextBlock
        {
            Text       = text,
            FontSize   = 11,
            Margin     = new Thickness(0, topMargin, 0, 4),
            Foreground = TextSecondary,
        };
    }

    public static TextBox MakeTextBox()
    {
        return new TextBox
        {
            FontSize        = 12,
            Padding         = new Thickness(6, 4, 6, 4),
            Background      = SurfaceAlt,
            Foreground      = TextPrimary,
            BorderBrush     = BorderLine,
            BorderThickness = new Thickness(1),
            CaretBrush      = TextPrimary,
        };
    }

    /// <summary>
    /// Each button is either Enter's target (IsDefault) or Esc's target (IsCancel), never both. For
    /// example, ("OK", true) answers Enter and ("Cancel", false) answers Esc.
    /// </summary>
    public static Button MakeButton(string content, bool isDefault)
    {
        return new Button
        {
            Content = content,
            IsDefault = isDefault,
            IsCancel = !isDefault,
            MinWidth = 80,
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(8, 0, 0, 0),
        };
    }

    public static StackPanel MakeButtonRow(params Button[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        // Buttons appear left to right in argument order, and each one's 8-unit left margin spaces
        // it from its neighbor.
        foreach (var b in buttons) row.Children.Add(b);
        return row;
    }
}
