using CommunityToolkit.Mvvm.ComponentModel;

namespace Zaldelin.Shared.ViewModels;

// Base class for observable view models.
public abstract class ViewModelBase : ObservableObject
{
}
