/*
 * Base for gadget view models, holding a change-notifying visibility flag and an abstract
 * identifying key.
 */
namespace OmniDock.ViewModels;

public abstract class GadgetItemViewModel : ViewModelBase
{
    private bool _isVisible = true;

    public bool IsVisible
    {
        get => _isVisible;
        set { _isVisible = value; OnPropertyChanged(); }
    }

    public abstract string Key { get; }
}
