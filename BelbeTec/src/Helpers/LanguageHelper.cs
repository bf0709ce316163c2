using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BelbeTec.Helpers;

/// <summary>
/// Swaps the string dictionary (Resources/Strings.en.axaml or Strings.sl.axaml) merged first into
/// the application's resources; DynamicResource texts follow at once.
/// </summary>
public static class LanguageHelper
{
    public static string CurrentLanguage { get; private set; } =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "sl" ? "sl" : "en";

    /// <summary>
    /// A null or unknown language keeps the current one.
    /// </summary>
    public static void Apply(string? language)
    {
        if (language is "en" or "sl") CurrentLanguage = language;
        var app = Application.Current;
        if (app is null) return;

        // The string dictionary is merged first (App.axaml).
        var merged = app.Resources.MergedDictionaries;
        var strings = (ResourceDictionary)AvaloniaXamlLoader.Load(new Uri($"avares://Zaldelin Desktop/Resources/Strings.{CurrentLanguage}.axaml"));
        if (merged.Count > 0) merged[0] = strings;
        else merged.Add(strings);
        ViewModelHelper.ResourceDictionary = strings;
    }

    public static string Get(string key, string fallback) =>
        Application.Current?.TryGetResource(key, null, out var value) == true && value is string text ? text : fallback;

    /// <summary>
    /// A tray menu item whose text follows the language.
    /// </summary>
    public static NativeMenuItem MenuItem(string key)
    {
        var item = new NativeMenuItem(Get(key, key));
        if (Application.Current is { } app)
            item.Bind(NativeMenuItem.HeaderProperty, app.GetResourceObservable(key));
        return item;
    }
}
