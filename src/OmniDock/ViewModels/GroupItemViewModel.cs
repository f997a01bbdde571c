/*
 * Abstract base for dock group view models, holding change-notifying flags for visibility,
 * expansion and scrollbar hiding, plus an abstract group type.
 */
namespace OmniDock.ViewModels;

public abstract class GroupItemViewModel : ViewModelBase
{
    private bool _isVisible = true;
    private bool _isExpanded = true;
    private bool _hideScrollbar;

    public bool IsVisible
    {
        get => _isVisible;
        set { _isVisible = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Subclasses may override this to leave the scroll area on their own terms; by default it
    /// follows IsVisible.
    /// </summary>
    public virtual bool IsVisibleInScrollArea => IsVisible;

    public bool IsExpanded
    {
        get => _isExpanded;
        set { _isExpanded = value; OnPropertyChanged(); }
    }

    public bool HideScrollbar
    {
        get => _hideScrollbar;
        set { _hideScrollbar = value; OnPropertyChanged(); }
    }

    public abstract string GroupType { get; }
}
