using Avalonia.Controls;
using BelbeTec.ViewModels;

namespace BelbeTec.Helpers;

public static class ViewModelHelper
{
    /// <summary>
    /// The one dashboard; kept while the user stays signed in.
    /// </summary>
    public static DashboardViewModel? ViewModel { get; set; }

    /// <summary>
    /// The strings of the current language (set by LanguageHelper.Apply).
    /// </summary>
    public static IResourceDictionary? ResourceDictionary { get; set; }
}
