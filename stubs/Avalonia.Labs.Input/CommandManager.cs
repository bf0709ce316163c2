// Stand-in for Avalonia.Labs.Input's CommandManager: only the
// members Zaldelin Desktop calls. Commands listen to RequerySuggested and re-query CanExecute.
namespace Avalonia.Labs.Input;

public static class CommandManager
{
    public static event EventHandler? RequerySuggested;

    public static void InvalidateRequerySuggested() => RequerySuggested?.Invoke(null, EventArgs.Empty);
}
