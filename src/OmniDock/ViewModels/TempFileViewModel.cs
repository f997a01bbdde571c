/*
 * Holds a list of files and folders dropped into a group that is hidden from the scroll area, and
 * loads their icons. Each entry can be moved or copied into another folder, and entries are unique
 * by exact path string.
 */
using System.Collections.ObjectModel;
using System.IO;
using OmniDock.Helpers;

namespace OmniDock.ViewModels;

public class TempFileItemViewModel : ViewModelBase
{
    public string FilePath { get; set; } = "";

    public string FileName => Path.GetFileName(FilePath);

    private System.Windows.Media.ImageSource? _icon;
    public System.Windows.Media.ImageSource? Icon
    {
        get => _icon;
        set { _icon = value; OnPropertyChanged(); }
    }
}

public class TempFileViewModel : GroupItemViewModel
{
    public override string GroupType => "TempFile";
    public override bool IsVisibleInScrollArea => false;

    public ObservableCollection<TempFileItemViewModel> Items { get; } = new();

    public void AddFile(string path)
    {
        // Paths that no longer exist are ignored.
        if (string.IsNullOrEmpty(path)) return;
        if (!File.Exists(path) && !Directory.Exists(path)) return;

        // 重複チェック
        foreach (var existing in Items)
            if (existing.FilePath == path) return;

        var vm = new TempFileItemViewModel { FilePath = path };
        Items.Add(vm);

        _ = LoadItemIconAsync(vm);
    }

    private static async Task LoadItemIconAsync(TempFileItemViewModel item)
    {
        item.Icon = await IconHelper.GetIconAsync(item.FilePath);
    }


    public void RemoveFile(TempFileItemViewModel item)
    {
        Items.Remove(item);
    }

    /// <summary>
    /// The destination keeps the item's name, and overwriting is off, so an existing target throws.
    /// The item is removed only after a successful move.
    /// </summary>
    public void MoveFileTo(TempFileItemViewModel item, string destFolder)
    {
        var fileName = item.FileName;
        string destPath = Path.Combine(destFolder, fileName);

        if (Directory.Exists(item.FilePath))
            Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(item.FilePath, destPath, false);
        else
            File.Move(item.FilePath, destPath, false);
        Items.Remove(item);
    }

    /// <summary>
    /// The item stays in the list after copying, and a name conflict at the destination throws.
    /// </summary>
    public void CopyFileTo(TempFileItemViewModel item, string destFolder)
    {
        var fileName = item.FileName;
        string destPath = Path.Combine(destFolder, fileName);
        if (Directory.Exists(item.FilePath))
            Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(item.FilePath, destPath, false);
        else
            File.Copy(item.FilePath, destPath, false);
    }
}
