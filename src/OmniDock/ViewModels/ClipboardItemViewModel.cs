/*
 * Base for history entries: pin state plus the label, tooltip, clipboard-write and removal hooks
 * that each kind supplies; the text kind is defined here too.
 */
using System.Windows;

namespace OmniDock.ViewModels;

public abstract class ClipboardItemViewModel : ViewModelBase
{
    public bool IsPinned
    {
        get => _isPinned;
        // PinTooltip depends on IsPinned, so its change is raised too and bound tooltips refresh.
        set { _isPinned = value; OnPropertyChanged(); OnPropertyChanged(nameof(PinTooltip)); }
    }
    private bool _isPinned;

    public string PinTooltip => IsPinned ? "ピン留めを解除" : "ピン留めする";

    public abstract string DisplayText { get; }
    public abstract string TooltipText { get; }
    public abstract bool WriteToClipboard();
    public virtual void OnRemovedFromHistory() { }
}

public class ClipboardTextItemViewModel : ClipboardItemViewModel
{
    public string Text { get; set; } = "";
    /// <summary>
    /// Longer text is cut to its first 60 characters plus an ellipsis, e.g. a 100-character text
    /// shows 60 and "…".
    /// </summary>
    public override string DisplayText => Text.Length > 60 ? Text[..60] + "…" : Text;
    public override string TooltipText => Text;
    public override bool WriteToClipboard()
    {
        if (string.IsNullOrEmpty(Text)) return false;
        System.Windows.Clipboard.SetText(Text);
        return true;
    }
}
