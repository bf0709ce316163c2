/*
 * Adds nothing to the shared ViewModelBase; it only re-exposes it in this namespace.
 */
namespace BelbeTec.ViewModels;

public abstract class ViewModelBase : Zaldelin.Shared.ViewModels.ViewModelBase
{
}
