/*
 * Clipboard history entry for one or more file or folder paths; it labels itself by path count and
 * puts the paths that still exist back on the clipboard as a file drop list.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace OmniDock.ViewModels;

public class ClipboardFileItemViewModel : ClipboardItemViewModel
{
    public List<string> FilePaths { get; set; } = new();

    private ImageSource? _icon;
    public ImageSource? Icon
    {
        get => _icon;
        set { _icon = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// With one path the label is just its file name; with two or more it shows the count.
    /// </summary>
    public override string DisplayText => FilePaths.Count switch
    {
        0 => "ファイル",
        1 => System.IO.Path.GetFileName(FilePaths[0]),
        _ => $"📁 {FilePaths.Count}個のファイル"
    };

    public override string TooltipText => string.Join(System.Environment.NewLine, FilePaths);

    public override bool WriteToClipboard()
    {
        var sc = new System.Collections.Specialized.StringCollection();
        // Paths deleted since capture are skipped, e.g. three paths with one gone puts two on the
        // clipboard; if none remain it returns false and leaves the clipboard untouched.
        foreach (var p in FilePaths)
            if (File.Exists(p) || Directory.Exists(p)) sc.Add(p);
        if (sc.Count == 0) return false;
        System.Windows.Clipboard.SetFileDropList(sc);
        return true;
    }
}
