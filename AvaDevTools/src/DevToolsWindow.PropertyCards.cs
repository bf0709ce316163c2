/*
 * Builds the flyout cards the DevTools window shows for a property entry: a general info card, a
 * card for a value inherited from an ancestor, and a card explaining which value frame supplied
 * the current value. It also provides helpers that copy text, element screenshots and bug reports
 * to the clipboard. Each card is a vertical StackPanel of label/value rows made by TypeInfoRow,
 * plus SmallButton actions that copy text, select a visual or open a file in an editor. Source
 * locations come from SourceInfoHelper for XAML elements, or from LocatePropertyDeclaration, which
 * scans the owner type's C# file as plain text. XamlCodeView renders an inline snippet when it
 * can. Reflection and diagnostics lookups sit inside try/catch, so a failed lookup just leaves its
 * row out.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Diagnostics;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaDevTools.Tree;
using AvaDevTools.ViewModels;

namespace AvaDevTools;

public sealed partial class DevToolsWindow : Window
{
    /// <summary>
    /// General card for any property entry: name, kind, types, optional Avalonia metadata rows, a
    /// truncated value, copy buttons, and, for app-defined owners, a jump to the declaration with
    /// an inline snippet.
    /// </summary>
    private Control BuildPropertyInfoCard(PropertyEntryViewModel entry)
    {
        var panel = new StackPanel { Spacing = 3, MaxWidth = 560 };

        panel.Children.Add(new TextBlock { Text = entry.Name, FontSize = 14, FontWeight = FontWeight.SemiBold });
        // A non-editable entry reads as its Kind followed by " · read-only"; editable entries show
        // the Kind alone.
        panel.Children.Add(TypeInfoRow("Kind", entry.Kind + (entry.CanEdit ? "" : " · read-only")));
        // Type.FullName can be null, for example for generic type parameters, so the view-model's
        // TypeName is used in that case.
        panel.Children.Add(TypeInfoRow("Value type", entry.ValueType.FullName ?? entry.TypeName));
        if (entry.OwnerType is { } ownerType)
        {
            panel.Children.Add(TypeInfoRow(
                "Declared by",
                ownerType.FullName + " (" + ownerType.Assembly.GetName().Name + ")"));
        }

        if (entry.AvaloniaPropertyRef is { } property)
        {
            // Avalonia metadata lives on the concrete element class — resolve it from the entry's
            // target.
            try
            {
                var metadata = property.GetMetadata(entry.Target.GetType());
                // DefaultValue is read by reflection on the metadata's runtime type, so the row
                // appears only when that metadata class exposes such a property.
                var type = metadata.GetType();
                if (type.GetProperty("DefaultValue") is { } defaultValueProp)
                {
                    panel.Children.Add(TypeInfoRow("Default", ValueFormatter.Format(defaultValueProp.GetValue(metadata))));
                }
            }
            catch
            {
                // Not every property is registered on every element type; skip quietly.
            }

            // Inherits is also read by reflection; the row is omitted when the property is missing
            // or its value is not a bool.
            if (property.GetType().GetProperty("Inherits")?.GetValue(property) is bool inherits)
            {
                panel.Children.Add(TypeInfoRow("Inherits", inherits ? "yes — flows down to descendants" : "no"));
            }
        }

        // Only the card text is shortened: a 100-character ValueText shows its first 90 characters
        // plus "…", while "Copy value" still copies the full text.
        var shownValue = entry.ValueText.Length > 90 ? entry.ValueText[..90] + "…" : entry.ValueText;
        panel.Children.Add(TypeInfoRow(
            "Value",
            shownValue));
        // An empty Priority string means no value source was recorded, so the row shows "n/a"
        // rather than a blank.
        panel.Children.Add(TypeInfoRow(
            "Source",
            entry.Priority.Length > 0 ? entry.Priority : "n/a"));

        // Where the property is declared — for app-code properties, open its declaration site
        // so you can jump from runtime into the source. (Framework properties are skipped.)
        SourceInfoHelper.SourceLocation? declarationLocation = null;
        if (entry.OwnerType is { } owner)
        {
            // A type in the global namespace has a null Namespace; treating it as empty lets it
            // pass the filter and get looked up.
            var ns = owner.Namespace ?? "";
            // The checks are ordinal prefix matches, so any namespace that merely starts with one
            // of these words is treated as framework code too.
            if (!ns.StartsWith("Avalonia", StringComparison.Ordinal)
                && !ns.StartsWith("System", StringComparison.Ordinal)
                && !ns.StartsWith("Microsoft", StringComparison.Ordinal))
            {
                declarationLocation = LocatePropertyDeclaration(owner, entry.ShortName);
            }
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(SmallButton("Copy name", () => CopyToClipboard(entry.Name)));
        buttons.Children.Add(SmallButton("Copy value", () => CopyToClipboard(entry.ValueText)));
        if (declarationLocation?.FilePath is { } declPath)
        {
            // Declared as null first so the lambda can capture the variable; by the time of a
            // click it holds this button, which EditorLauncher.Open receives.
            Button? jump = null;
            jump = SmallButton("Open in editor ↗", () => EditorLauncher.Open(declPath, declarationLocation.Line, jump));
            buttons.Children.Add(jump);
        }
        panel.Children.Add(buttons);

        // The declaration itself, inline.
        if (declarationLocation is not null
            && XamlCodeView.TryBuild(declarationLocation) is { } declCode)
        {
            declCode.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(declCode);
        }

        return panel;
    }

    /// <summary>
    /// Card for a value inherited from an ancestor: source is the element that holds the value, and
    /// the flyout is passed in so the navigation button can close it.
    /// </summary>
    private Control BuildInheritedCard(PropertyEntryViewModel entry, AvaloniaObject source, Flyout flyout)
    {
        var panel = new StackPanel { Spacing = 3, MaxWidth = 440 };
        panel.Children.Add(new TextBlock { Text = entry.ShortName + " — Inherited", FontSize = 14, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(TypeInfoRow("From element", DescribeElement(source)));

        if (entry.AvaloniaPropertyRef is { } property)
        {
            try
            {
                // Reports the priority the value has on the source element, not on the element
                // being inspected.
                var priority = source.GetDiagnostic(property).Priority.ToString();
                panel.Children.Add(TypeInfoRow("Set there via", priority));
            }
            catch
            {
                // not available for every property on every element
            }
        }

        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        // Only a Visual can be selected in the tree, so other AvaloniaObjects get no select
        // button.
        if (source is Visual sourceVisual)
        {
            nav.Children.Add(SmallButton($"Select {source.GetType().Name} in tree ▸", () =>
            {
                // Closes the flyout before moving the selection to the source visual.
                flyout.Hide();
                SelectVisual(sourceVisual);
            }));
        }

        // The button is labelled with the location's Display text and opens the recorded file at
        // its line.
        if (SourceInfoHelper.Get(source) is { FilePath: { } sourcePath } sourceLoc)
        {
            Button? open = null;
            open = SmallButton(sourceLoc.Display + " ↗", () => EditorLauncher.Open(sourcePath, sourceLoc.Line, open));
            nav.Children.Add(open);
        }

        // The navigation row is added only when it holds at least one button, which avoids an
        // empty margin.
        if (nav.Children.Count > 0)
        {
            panel.Children.Add(nav);
        }

        return panel;
    }

    /// <summary>
    /// Gives a short label for an element. A named element reads as Type "Name". Otherwise a text
    /// preview is used: a TextBlock with "Hello\nworld" gives TextBlock 'Hello world', and a
    /// 25-character text shows its first 20 characters plus "…".
    /// </summary>
    private static string DescribeElement(AvaloniaObject element)
    {
        var name = element.GetType().Name;
        if (element is StyledElement styled && !string.IsNullOrEmpty(styled.Name))
        {
            return name + " \"" + styled.Name + "\"";
        }

        // a text preview is often more recognizable than the type name
        string? text = element switch
        {
            TextBlock tb => tb.Text,
            Avalonia.Controls.Documents.Run run => run.Text,
            ContentControl cc when cc.Content is string s => s,
            _ => null
        };
        if (!string.IsNullOrEmpty(text))
        {
            text = text.Replace('\n', ' ').Replace('\r', ' ');
            return name + " '" + (text.Length > 20 ? text[..20] + "…" : text) + "'";
        }

        return name;
    }

    /// <summary>
    /// Explains where the property's current value comes from. It uses the first active value frame
    /// that names the property, falls back to the XAML attribute on the element, and for compiled
    /// framework themes shows the app theme and a guessed link to the theme file.
    /// </summary>
    private Control BuildValueSourceCard(PropertyEntryViewModel entry)
    {
        var panel = new StackPanel { Spacing = 3, MaxWidth = 640 };
        panel.Children.Add(new TextBlock
        {
            Text = entry.ShortName + " — " + entry.Priority,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        });

        // the value frames the winning value passed through
        StyleDiagnostics.FrameInfo? providingFrame = null;
        StyleDiagnostics.SetterInfo? setter = null;
        try
        {
            // Frames without a value are dropped first. If an inactive frame and then an active
            // one both set Width, the active one is chosen. If that frame sets Width to 10 and
            // later to 20, the setter shown is the 20.
            var frames = StyleDiagnostics.GetFrames(entry.Target).Where(f => f.HasValue).ToList();
            // The frames come highest priority first: the first active one naming this property
            // provides the value. The setter is the last one in that frame naming it.
            providingFrame = frames.FirstOrDefault(f => f.IsActive && f.Values.Any(v => v.Name == entry.ShortName));
            setter = providingFrame?.Values.LastOrDefault(v => v.Name == entry.ShortName);
        }
        catch
        {
            // style diagnostics not available for this element
        }

        // With no frame, the card tries the element's XAML attribute. If that fails, it explains
        // runtime assignment for the "LocalValue" and "Set" priorities and shows a generic message
        // for any other priority.
        if (providingFrame is null)
        {
            // No providing frame was reported. Fall back to identifying the attribute in source
            // using the element's own line info.
            if (!AppendXamlAttributeOrigin(panel, entry))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = entry.Priority is "LocalValue" or "Set"
                        ? "Set at runtime — from code-behind, a binding, or an edit in this DevTools. There is no XAML declaration site for runtime-assigned values."
                        : "The providing value frame could not be identified.",
                    FontSize = 11,
                    Foreground = Palette.TextSecondary,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            return panel;
        }

        panel.Children.Add(TypeInfoRow("From", providingFrame.Type + " · " + DescribeFrameSource(providingFrame.Source)));
        panel.Children.Add(TypeInfoRow("Priority", providingFrame.Priority));
        if (setter is not null)
        {
            panel.Children.Add(TypeInfoRow("Setter", setter.Name + " = " + ValueFormatter.Format(setter.Value)));
        }

        // Adds rows that depend on the frame source's type; sources other than ControlTheme and
        // Style add nothing here.
        AppendFrameSourceDetails(panel, providingFrame);

        // Source location of the providing frame, when one is recorded.
        var frameLocation = SourceInfoHelper.Get(providingFrame.Source);
        // User source is preferred. Only when no snippet can be built does the card fall back to
        // theme details, or, for a sourceless Local frame, to the XAML attribute.
        if (frameLocation is not null && XamlCodeView.TryBuild(frameLocation) is { } frameCode)
        {
            frameCode.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(frameCode);
        }
        else if (providingFrame.Source is not null)
        {
            // No user source to show. For framework XAML (e.g. the Fluent theme template that
            // supplied the value) we can at least show where the theme comes from and offer a
            // best-effort link to its file on GitHub.
            var theme = DetectAppTheme();
            if (theme is not null)
            {
                panel.Children.Add(TypeInfoRow("App theme", theme.Value.Name + " (" + theme.Value.Assembly + ")"));
            }

            panel.Children.Add(new TextBlock
            {
                Text = "Compiled XAML — no source on disk; details above come from reflection.",
                FontSize = 11,
                Foreground = Palette.TextSecondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });

            // The link is offered only for a ControlTheme with a target type while the detected
            // app theme maps to a known project, which is Fluent or Simple.
            if (providingFrame.Source is ControlTheme controlTheme
                && controlTheme.TargetType is { } themedType
                && theme is not null
                && theme.Value.Project is { } themeProject)
            {
                // Avalonia's sources live on GitHub with the release as branch/tag.
                var version = typeof(AvaloniaObject).Assembly.GetName().Version;
                // The tag uses Major.Minor.Build and drops Revision, so a version a.b.c.d gives
                // "a.b.c". If the assembly reports no version, the tag is "master".
                var tag = version is null ? "master" : $"{version.Major}.{version.Minor}.{version.Build}";
                var url = $"https://github.com/AvaloniaUI/Avalonia/blob/{tag}/src/{themeProject}/Controls/{themedType.Name}.xaml";
                var link = SmallButton("View theme XAML on GitHub ↗", () => SourceInfoHelper.OpenUrl(url));
                ToolTip.SetTip(link, url + "\nBest-effort guess for your Avalonia version.");
                link.Margin = new Thickness(0, 6, 0, 0);
                panel.Children.Add(link);
            }
        }
        else if (providingFrame.Type == "Local"
                 && !AppendXamlAttributeOrigin(panel, entry))
        {
            // Local priority on a styleless element is still worth explaining.
            panel.Children.Add(new TextBlock
            {
                Text = "Set at runtime — from code-behind, a binding, or an edit in this DevTools.",
                FontSize = 11,
                Foreground = Palette.TextSecondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }
        return panel;
    }

    // Match the property in the element's starting XAML tag and open that exact line.
    private bool AppendXamlAttributeOrigin(StackPanel panel, PropertyEntryViewModel entry)
    {
        if (SourceInfoHelper.Get(entry.Target) is not { FilePath: { } filePath } location)
        {
            return false;
        }

        string? value = null;
        SourceInfoHelper.SourceLocation? matchedLocation = null;
        try
        {
            var lines = File.ReadAllLines(filePath);
            // Line info is 1-based and the array is 0-based. Math.Max keeps a zero or unset line
            // from going negative.
            var startLine = Math.Max(0, location.Line - 1);
            // The scan covers at most 40 lines from the tag's first line, and fewer at the end of
            // the file.
            for (var i = startLine; i < Math.Min(lines.Length, startLine + 40); i++)
            {
                var needle = entry.ShortName + "=\"";
                var at = lines[i].IndexOf(needle, StringComparison.Ordinal);
                if (at >= 0)
                {
                    var rest = lines[i][(at + needle.Length)..];
                    var end = rest.IndexOf('"');
                    // The value runs up to the next quote on the same line. If there is no closing
                    // quote, the rest of the line is used.
                    value = end >= 0 ? rest[..end] : rest;
                    matchedLocation = location with
                    {
                        Line = i + 1,
                        Display = $"{Path.GetFileName(filePath)}:{i + 1}"
                    };
                    break;
                }

                // The tag's first line is exempt from this check, so scanning stops on the first
                // later line that contains '>' without having matched the attribute.
                if (i > startLine && lines[i].Contains('>'))
                {
                    break; // left the opening tag without the attribute being on it (multi-line?)
                }
            }
        }
        catch
        {
            // A file that cannot be read counts as no match, so the caller's fallback text is
            // shown.
            return false;
        }

        if (value is null)
        {
            return false;
        }

        panel.Children.Add(TypeInfoRow("In XAML", $"{entry.ShortName}=\"{value}\""));
        if (value.Contains("Binding", StringComparison.Ordinal))
        {
            // Captures the path after Binding or CompiledBinding: "{Binding User.Name}" captures
            // "User.Name", and only its first segment, "User", is looked up on the DataContext
            // type.
            var bindingMatch = Regex.Match(value, @"\{(?:Compiled)?Binding\s+([\w\.\[\]]+)");
            // The DataContext row and view-model jump appear only for a StyledElement whose
            // DataContext is non-null.
            var dataContext = (entry.Target as StyledElement)?.DataContext;
            if (dataContext is not null)
            {
                panel.Children.Add(TypeInfoRow("DataContext", dataContext.GetType().Name));
                if (bindingMatch.Success)
                {
                    // Bindings usually point at a view-model property, not something this tree
                    // shows — resolve that member and let it open too.
                    var member = bindingMatch.Groups[1].Value.Split('.')[0];
                    if (LocatePropertyDeclaration(dataContext.GetType(), member) is
                        { FilePath: { } vmPath } vmLocation)
                    {
                        Button? jump = null;
                        jump = SmallButton($"{dataContext.GetType().Name}.{bindingMatch.Groups[1].Value} ↗",
                            () => EditorLauncher.Open(vmPath, vmLocation.Line, jump));
                        ToolTip.SetTip(jump, "Open the bound view-model member (" + vmLocation.Display + ")");
                        jump.Margin = new Thickness(0, 4, 0, 0);
                        panel.Children.Add(jump);
                    }
                }
            }
        }

        // The snippet is built from the matched line, not from the element's tag start.
        if (matchedLocation is not null
            && XamlCodeView.TryBuild(matchedLocation) is { } code)
        {
            code.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(code);
        }

        return true;
    }

    // Target type, style class, and source-specific detail for a value frame.
    private static void AppendFrameSourceDetails(StackPanel panel, StyleDiagnostics.FrameInfo frame)
    {
        try
        {
            switch (frame.Source)
            {
                case ControlTheme theme:
                {
                    if (theme.TargetType is { } target)
                    {
                        panel.Children.Add(TypeInfoRow("Target type", target.FullName + " (" + target.Assembly.GetName().Name + ")"));
                    }

                    if (theme.BasedOn is { } basedOn)
                    {
                        panel.Children.Add(TypeInfoRow(
                            "Based on",
                            "ControlTheme " + (basedOn.TargetType?.Name ?? "?")));
                    }

                    panel.Children.Add(TypeInfoRow(
                        "Contents",
                        $"{theme.Setters.Count} setters · {theme.Children.Count} pseudo-class styles"));
                    break;
                }

                case Style style:
                {
                    panel.Children.Add(TypeInfoRow(
                        "Contents",
                        $"{style.Setters.Count} setters · {style.Children.Count} nested styles"));

                    // A derived style type often tells which file a style came from.
                    var type = style.GetType();
                    // The class row appears only for subclasses of Style, since a plain Style adds
                    // nothing beyond the Contents row.
                    if (type is { } && type != typeof(Style))
                    {
                        panel.Children.Add(TypeInfoRow(
                            "Style class",
                            type.FullName + " (" + type.Assembly.GetName().Name + ")"));
                    }

                    break;
                }
            }
        }
        catch
        {
            // property access differs across versions; skip what isn't available
        }
    }

    /// <summary>
    /// Finds the app theme by looking at Application.Current.Styles and returns null when no
    /// application exists or no style qualifies.
    /// </summary>
    private static (string Name, string Assembly, string? Project)? DetectAppTheme()
    {
        var app = Application.Current;
        if (app is null)
        {
            return null;
        }

        // The first style whose type name ends in "Theme" wins, so with several such styles their
        // order in app.Styles decides the result.
        foreach (var style in app.Styles)
        {
            var type = style.GetType();
            if (!type.Name.EndsWith("Theme", StringComparison.Ordinal))
            {
                continue;
            }

            var assemblyName = type.Assembly.GetName();
            var project = type.Name switch
            {
                "FluentTheme" => "Avalonia.Themes.Fluent",
                "SimpleTheme" => "Avalonia.Themes.Simple",
                _ => null
            };
            // Assembly is the assembly name and version, e.g. "Avalonia.Themes.Fluent 11.0.10";
            // Project is null for themes other than the two mapped above.
            return (type.Name, $"{assemblyName.Name} {assemblyName.Version}", project);
        }

        return null;
    }

    /// <summary>
    /// Short label for a frame source: a Style's selector text, a ControlTheme's target type name,
    /// "(direct)" for no source, otherwise the runtime type name.
    /// </summary>
    private static string DescribeFrameSource(object? source)
    {
        return source switch
        {
            Style style => style.Selector?.ToString() ?? "Style",
            ControlTheme theme => "ControlTheme " + theme.TargetType?.Name,
            null => "(direct)",
            _ => source.GetType().Name
        };
    }

    // Find the declaration of an app property in the source file of its owner type.
    private static SourceInfoHelper.SourceLocation? LocatePropertyDeclaration(Type ownerType, string propertyName)
    {
        // Returns null only when the owner type's file cannot be located; if no line matches or
        // reading fails, the type's own location is returned instead.
        if (CSharpSourceLocator.TryLocate(ownerType) is not { FilePath: { } filePath } location)
        {
            return null;
        }

        try
        {
            var lines = File.ReadAllLines(filePath);
            for (var i = 0; i < lines.Length; i++)
            {
                // property or its backing field declaration
                if (lines[i].Contains(propertyName + "Property", StringComparison.Ordinal)
                    || (lines[i].Contains(" " + propertyName, StringComparison.Ordinal)
                        && (lines[i].Contains("{ get", StringComparison.Ordinal)
                            || lines[i].Contains("=>", StringComparison.Ordinal))))
                {
                    return location with
                    {
                        Line = i + 1,
                        Display = $"{Path.GetFileName(filePath)}:{i + 1}"
                    };
                }
            }
        }
        catch
        {
            // fall back to the type's location
        }

        return location;
    }

    /// <summary>
    /// Creates a compact button whose only Click handler runs the given action.
    /// </summary>
    private Button SmallButton(string text, Action action)
    {
        var button = new Button { Content = text, FontSize = 11, Padding = new Thickness(8, 3) };
        button.Click += (_, _) => action();
        return button;
    }

    private void CopyToClipboard(string text)
    {
        if (Clipboard is null)
        {
            return;
        }

        // The clipboard write is started but not awaited, so failures do not reach the caller.
        _ = Clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// Renders the element to a bitmap and puts it on the clipboard; a non-Visual element or a
    /// missing clipboard does nothing.
    /// </summary>
    private async Task CopyElementScreenshot(AvaloniaObject element)
    {
        if (element is not Visual visual || Clipboard is null)
        {
            return;
        }

        // The adorner is removed before rendering so the highlight stays out of the bitmap. The
        // finally block restores it even when rendering or the copy fails.
        RemoveAdorner();
        try
        {
            if (BugReport.RenderElement(visual) is { } bitmap)
            {
                await Clipboard.SetBitmapAsync(bitmap);
            }
        }
        catch
        {
            // ignore
        }
        finally
        {
            UpdateAdorner();
        }
    }

    private async Task CopyBugReport(AvaDevTools.Tree.TreeLine line)
    {
        var element = line.Element;
        if (element is not Visual visual || Clipboard is null)
        {
            return;
        }

        RemoveAdorner();
        try
        {
            // Keeps only problems whose element is still alive and whose visual anchor is the
            // selected visual or one of its descendants, so the report covers just this subtree.
            var problems = _problemsTab.Collector.Snapshot()
                .Where(p => p.Element is { } wr
                            && wr.TryGetTarget(out var el) && el is not null
                            && TreeStructure.VisualAnchorOf(el) is { } anchor
                            && (anchor == visual || visual.IsVisualAncestorOf(anchor)))
                .ToList();
            await Clipboard.SetDataAsync(BugReport.BuildTransfer(line, problems));
        }
        catch
        {
            // ignore
        }
        finally
        {
            UpdateAdorner();
        }
    }

    /// <summary>
    /// One label/value row. The fixed 74-unit label width lines values up across rows, and long
    /// values wrap at 460.
    /// </summary>
    private static Control TypeInfoRow(string label, string value)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new TextBlock
        {
            Text = label,
            Width = 74,
            FontSize = 10,
            Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 11,
            FontFamily = Palette.Mono,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460
        });
        return row;
    }
}
