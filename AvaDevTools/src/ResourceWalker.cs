using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace AvaDevTools;

/// <summary>
/// Every resource definition visible from the inspected windows, in resolution order: the innermost
/// element's dictionaries first, then outwards, then the application's. Within one dictionary the
/// lookup order is kept too — own entries, then the theme dictionaries, then the merged dictionaries
/// last-added first; resources of an element come before those of its styles.
/// </summary>
internal static class ResourceWalker
{
    /// <summary>All the windows of the scope, then the application's definitions once.</summary>
    public static IEnumerable<ResourceDefinition> EnumerateScope(IReadOnlyList<TopLevel> roots)
    {
        foreach (var root in roots)
            foreach (var definition in EnumerateElements(root))
                yield return definition;
        foreach (var definition in EnumerateApplication())
            yield return definition;
    }

    /// <summary>One window's definitions, then the application's, which reach it too.</summary>
    public static IEnumerable<ResourceDefinition> EnumerateTree(TopLevel root)
        => EnumerateElements(root).Concat(EnumerateApplication());

    private static IEnumerable<ResourceDefinition> EnumerateElements(TopLevel root)
    {
        // Deeper elements resolve first; OrderByDescending is stable, so elements at one depth keep
        // their tree order.
        var hosts = root.GetSelfAndVisualDescendants()
            .OfType<StyledElement>()
            .Where(e => ((IResourceNode)e).HasResources)
            .OrderByDescending(e => e is Visual v ? v.CalculateDistanceFromAncestor(root) : 0)
            .ToList();
        foreach (var host in hosts)
        {
            var name = Describe(host);
            foreach (var definition in FromDictionary(host.Resources, name, null, host))
                yield return definition;
            foreach (var definition in FromStyles(host.Styles, name + " styles", host))
                yield return definition;
        }
    }

    private static IEnumerable<ResourceDefinition> EnumerateApplication()
    {
        if (Application.Current is not { } app)
            yield break;
        foreach (var definition in FromDictionary(app.Resources, "Application", null, null))
            yield return definition;
        foreach (var definition in FromStyles(app.Styles, "Application styles", null))
            yield return definition;
    }

    private static IEnumerable<ResourceDefinition> FromDictionary(IResourceProvider? provider, string scope,
        string? variant, StyledElement? host)
    {
        // Includes stand for the dictionary they load.
        var dictionary = provider switch
        {
            IResourceDictionary d => d,
            ResourceInclude include => include.Loaded,
            _ => null,
        };
        if (dictionary is null)
            yield break;
        // Keys are copied first: reading a deferred value replaces it in the dictionary.
        foreach (var key in dictionary.Keys.ToList())
        {
            // TryGetValue builds a deferred entry, so the value is the one consumers get.
            dictionary.TryGetValue(key, out var value);
            yield return new ResourceDefinition(key, value, scope, variant, dictionary, host);
        }
        foreach (var (themeKey, themeProvider) in dictionary.ThemeDictionaries.ToList())
            foreach (var definition in FromDictionary(themeProvider, scope, themeKey.ToString(), host))
                yield return definition;
        for (var i = dictionary.MergedDictionaries.Count - 1; i >= 0; i--)
            foreach (var definition in FromDictionary(dictionary.MergedDictionaries[i], scope, variant, host))
                yield return definition;
    }

    private static IEnumerable<ResourceDefinition> FromStyles(IStyle? style, string scope, StyledElement? host)
    {
        switch (style)
        {
            case Styles styles:
                foreach (var definition in FromDictionary(styles.Resources, scope, null, host))
                    yield return definition;
                // Later styles win, so they are read first.
                for (var i = styles.Count - 1; i >= 0; i--)
                    foreach (var definition in FromStyles(styles[i], scope, host))
                        yield return definition;
                break;
            case StyleBase styleBase:
                foreach (var definition in FromDictionary(styleBase.Resources, scope, null, host))
                    yield return definition;
                for (var i = styleBase.Children.Count - 1; i >= 0; i--)
                    foreach (var definition in FromStyles(styleBase.Children[i], scope, host))
                        yield return definition;
                break;
            case StyleInclude include:
                foreach (var definition in FromStyles(include.Loaded, scope, host))
                    yield return definition;
                break;
        }
    }

    /// <summary>The host as the explainer names it — its type, and its name when it has one.</summary>
    private static string Describe(StyledElement element)
        => string.IsNullOrEmpty(element.Name) ? element.GetType().Name : element.GetType().Name + "#" + element.Name;
}
