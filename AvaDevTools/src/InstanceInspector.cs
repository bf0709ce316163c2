using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace AvaDevTools;

/// <summary>
/// One reusable surface for looking inside a live object — the single implementation behind "click the magnifier" on tree nodes, dependency
/// targets, issue targets and event sources.
///
/// Two shapes, because "inspect this node" and "inspect this dependency's target" hold objects with very different lifetimes: a node is a strong
/// reference; a dependency is held through an <see cref="ObjectRef"/>. Both produce the same card.
/// </summary>
internal static class InstanceInspector
{
    /// <summary>Magnifier link for a weakly-held object. The card is built lazily on open and reads "the object has been garbage-collected" when the
    /// reference is dead — a dependency's <c>Target</c> is legitimately null more often than not, and "no instance" is the answer, not an error.</summary>
    public static Control CreateLink(ObjectRef reference, Action<INotifyPropertyChanged> observe, string tooltip = "Inspect instance")
    {
        var link = LinkButton("🔍");
        if (reference == null)
        {
            link.IsEnabled = false;
            ToolTip.SetTip(link, "No instance to inspect");
            return link;
        }

        var flyout = new Flyout { Placement = PlacementMode.Bottom };
        flyout.Opening += (_, _) =>
        {
            var target = reference.Get();
            // The card is rebuilt on every open, so the values are read at open time, not at link
            // creation.
            flyout.Content = target != null ? BuildCard(target, observe) : Note("The instance has been garbage-collected.");
        };
        link.Flyout = flyout;
        ToolTip.SetTip(link, tooltip);
        return link;
    }

    /// <summary>Magnifier link for a strongly-held object; the card is built each time the flyout opens.</summary>
    public static Control CreateStrongLink(object value, Action<INotifyPropertyChanged>? observe = null)
    {
        var link = LinkButton("🔍");
        var flyout = new Flyout { Placement = PlacementMode.Bottom };
        flyout.Opening += (_, _) => flyout.Content = BuildCard(value, observe);
        link.Flyout = flyout;
        ToolTip.SetTip(link, $"Inspect {value.GetType().Name}");
        return link;
    }

    /// <summary>Magnifier link for a value that is only read when the flyout opens — "source" columns and the event log's pinned sources, where the
    /// GC interleaved between capture and render makes an eager read meaningless.</summary>
    public static Control CreateLazyLink(Func<object?> read, Action<INotifyPropertyChanged> observe, string tooltip)
    {
        var link = LinkButton("🔍");
        var flyout = new Flyout { Placement = PlacementMode.Bottom };
        flyout.Opening += (_, _) =>
        {
            var target = read();
            flyout.Content = target != null ? BuildCard(target, observe) : Note("No instance — the value is null.");
        };
        link.Flyout = flyout;
        ToolTip.SetTip(link, tooltip);
        return link;
    }

    /// <summary>The popup card: type name, a <c>source</c> link, an <c>observe</c> button that pins this exact instance on the timeline,
    /// then every property and field — see <see cref="BuildSection"/> for the per-type pins, member search and 100/300-row boundedness.</summary>
    public static Control BuildCard(object target, Action<INotifyPropertyChanged>? observe)
    {
        var type = target.GetType();
        var pins = PinsFor(type);
        // The snapshot decides, for the life of this card, whether sections open in pinned-only
        // mode. Toggling the first pin on an open card does not switch modes until it is reopened.
        var hadPins = pins.Count > 0;
        var panel = new StackPanel { Spacing = 4, MaxWidth = 520 };

        // "source" opens the inspected instance's class declaration.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new TextBlock { Text = type.Name, FontSize = 13, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        if (target is INotifyPropertyChanged notify && observe != null)
        {
            var observeButton = LinkButton("👁 observe");
            ToolTip.SetTip(observeButton, "Show this instance's PropertyChanged notifies on the timeline");
            observeButton.Click += (_, _) =>
            {
                observe(notify);
                // The button is disabled after one click, so this card cannot hand the same
                // instance to `observe` twice.
                observeButton.Content = "👁 watching";
                observeButton.IsEnabled = false;
            };
            header.Children.Add(observeButton);
        }
        var sourceLocation = CSharpSourceLocator.TryLocate(type);
        if (sourceLocation?.FilePath is { } filePath)
        {
            var sourceButton = LinkButton("C# source");
            ToolTip.SetTip(sourceButton, $"Open {type.Name} in the editor — {sourceLocation.Display}");
            sourceButton.Click += (_, _) => EditorLauncher.Open(filePath, sourceLocation.Line, sourceButton);
            header.Children.Add(sourceButton);
        }
        panel.Children.Add(header);
        panel.Children.Add(Note(type.FullName ?? type.Name));

        // If ToString is more than the type name it is worth showing — tooling objects often override it with something useful.
        var asString = SafeToString(target);
        // Object.ToString returns the full type name, so an equal string means the type adds
        // nothing beyond the line above.
        if (asString != null && asString != type.FullName)
        {
            panel.Children.Add(Note(Truncate(asString)));
        }

        var properties = PropertyMembers(target);
        var fields = FieldMembers(target);
        // The filter box exists only where bounding makes it necessary: a small grid shows every row anyway, and a box that filters nothing reads
        // as broken. Create it before the sections so it sits above them.
        TextBox? search = null;
        // Above 10 members in total the box is shown. At 10 or fewer, no search box is created and
        // every row is governed by the 100 cap alone.
        if (properties.Count + fields.Count > 10)
        {
            search = new TextBox
            {
                Name = "InspectorSearch",
                Watermark = "Search members",
                FontSize = 11,
                MinHeight = 0,
                Padding = new Thickness(6, 3),
                Margin = new Thickness(0, 4, 0, 0)
            };
            panel.Children.Add(search);
        }

        // `apply` is reassigned after the sections exist (it needs them), so the `onChanged` callbacks read it through the closure at call time.
        Action apply = () => { };
        var sections = new[]
        {
            BuildSection(panel, "Properties", "properties", target, properties, pins, hadPins, observe, () => apply()),
            BuildSection(panel, "Fields", "fields", target, fields, pins, hadPins, observe, () => apply())
        };

        apply = () =>
        {
            var query = search?.Text?.Trim() ?? "";
            foreach (var section in sections)
            {
                section.Apply(query);
            }
        };

        if (search != null)
        {
            search.TextChanged += (_, _) => apply();
        }
        // This first pass builds the initially visible rows. Until it runs, each section has only
        // its heading, note and link.
        apply();

        // The scroll viewer caps the card at 440 pixels tall, and horizontal scrolling is disabled
        // so long values trim instead of widening it.
        return new ScrollViewer { Content = panel, MaxHeight = 440, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Every readable, non-indexer public property, ordinal-sorted by name — the ordering is stable across opens and search-query edits: the
    /// search hides and shows these rows, never inserts or removes them.
    /// Read only when a row is built; a getter that throws is caught at read time in <see cref="MemberRow"/>, not here.
    /// </summary>
    internal static List<(string Name, Func<object?> Read)> PropertyMembers(object target)
    {
        // Indexers are excluded because GetValue without index arguments cannot read them.
        return target.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => (p.Name, Read: (Func<object?>)(() => p.GetValue(target))))
            .ToList();
    }

    /// <summary>The Fields rows: public and non-public instance fields from the type through its non-object base chain, with compiler backing
    /// fields for auto-properties excluded — those are the same data as the property row — and delegate-typed fields excluded too.
    /// Ordinal-sorted by name overall, stable like the Properties ordering.</summary>
    internal static List<(string Name, Func<object?> Read)> FieldMembers(object target)
    {
        var fields = new List<FieldInfo>();
        // Each level is read with DeclaredOnly because GetFields on a derived type does not return
        // a base type's private fields. Walking the chain picks each declaring level up once.
        // Stopping before object skips a type that has no instance fields.
        for (Type current = target.GetType(); current != null && current != typeof(object); current = current.BaseType!)
        {
            fields.AddRange(current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => !f.Name.Contains("k__BackingField", StringComparison.Ordinal)
                            && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
        }

        // The sort runs over the combined list, so base and derived fields interleave by name
        // instead of grouping by declaring type.
        fields.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return fields.Select(f => (f.Name, Read: (Func<object?>)(() => f.GetValue(target)))).ToList();
    }

    /// <summary>Adds one section's heading, overflow note and "show more" link to the card. Rows are not built here — the section materializes
    /// them on demand in <see cref="MemberSection.Apply(string)"/>. With pins present, pinned members are ordered first.</summary>
    private static MemberSection BuildSection(StackPanel panel, string title, string unit, object target,
        List<(string Name, Func<object?> Read)> members, HashSet<string> pins, bool hadPins,
        Action<INotifyPropertyChanged>? observe, Action onChanged)
    {
        var section = new MemberSection { Unit = unit, HadPins = hadPins, Pins = pins, Host = panel };
        // An empty member list yields a section with no heading or links, and its Apply returns at
        // once.
        if (members.Count == 0)
        {
            return section;
        }

        section.Title = new TextBlock
        {
            Text = title,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.TextSecondary,
            Margin = new Thickness(0, 6, 0, 1)
        };
        panel.Children.Add(section.Title);

        // OrderBy is a stable sort, so pinned members come first and both groups keep the ordinal
        // name order. The order is fixed when the card is built; pins toggled afterwards reorder
        // only on the next open.
        var ordered = hadPins ? members.OrderBy(m => pins.Contains(m.Name) ? 0 : 1).ToList() : members;
        section.Members = ordered;
        section.MaterializeRow = index =>
        {
            var (name, read) = ordered[index];
            return MemberRow(target, name, read, observe, pins);
        };

        // The overflow note and the link start empty. Apply sets their text and visibility from
        // the counts.
        section.OverflowNote = Note("");
        section.OverflowNote.IsVisible = false;
        panel.Children.Add(section.OverflowNote);

        var moreLink = LinkButton("");
        moreLink.Name = "ShowAll" + title;
        moreLink.Click += (_, _) =>
        {
            section.Expanded = true;
            onChanged();
        };
        section.MoreLink = moreLink;
        panel.Children.Add(moreLink);
        return section;
    }

    // ---- bounded, searchable, pinnable member grid

    // Nothing is built at card open: a row is materialized only when the visible 100 needs it, and the 300 cap bounds what a search or
    // "show all" can build. Rows are inserted in document order directly after their section's heading.
    private static readonly IBrush s_warnBrush = new SolidColorBrush(Color.FromRgb(232, 168, 92));

    // Process-lifetime per-type pins, keyed by full type name; member names compare ordinally.
    private static readonly Dictionary<string, HashSet<string>> s_pinsByType = new();

    private const int VisibleCap = 100;
    private const int MaterializeCap = 300;
    private const int ValueTextLimit = 90;

    /// <summary>The pin set for a type, created empty on first use.</summary>
    private static HashSet<string> PinsFor(Type type)
    {
        var key = type.FullName ?? type.Name;
        if (!s_pinsByType.TryGetValue(key, out var pins))
        {
            // Pin sets compare names ordinally, matching the ordinal member sort.
            s_pinsByType[key] = pins = new HashSet<string>(StringComparer.Ordinal);
        }

        return pins;
    }

    internal static bool IsPinned(Type type, string member)
    {
        return s_pinsByType.TryGetValue(type.FullName ?? type.Name, out var pins) && pins.Contains(member);
    }

    /// <summary>A row gets the drill button when its value is an object someone would open: not null, not text, not a primitive (numeric, bool,
    /// char) or enum, and not an AvaloniaProperty unset marker.</summary>
    private static bool IsDrillable(object? value)
    {
        return value is { } v and not string
               && !ReferenceEquals(v, AvaloniaProperty.UnsetValue)
               && !v.GetType().IsPrimitive
               && !v.GetType().IsEnum;
    }

    /// <summary>Whether a Set action from this viewer may mutate the value. Reference drill-ins write through them — the same object is live
    /// under the app. A struct drill-in is a <i>copy</i>: the write changes the copy, so acting on it would silently not affect the app.</summary>
    internal static bool IsReferenceDrillable(object? value)
    {
        // IsDrillable has already ruled out null, so the null-forgiving access cannot fail.
        return IsDrillable(value) && !value!.GetType().IsValueType;
    }

    /// <summary>Value text for a member row: the <see cref="ValueFormatter"/> output, plus the <c>Count</c> suffix for any <see cref="ICollection"/>
    /// so the type's most-read fact stays on the row rather than behind the drill-in.</summary>
    private static string FormatValue(object? value)
    {
        // Example: a three-item list reads as its formatted value followed by "  (Count = 3)".
        return value is ICollection collection
            ? $"{ValueFormatter.Format(value)}  (Count = {collection.Count})"
            : ValueFormatter.Format(value);
    }

    private static string? SafeToString(object target)
    {
        // A throwing ToString returns null here, and the caller then omits the summary line.
        try { return target.ToString(); } catch { return null; }
    }

    private static Button LinkButton(string content)
    {
        return new Button
        {
            Content = content,
            FontSize = 11,
            Foreground = Palette.AccentSoft,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 1),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
    }

    private static TextBlock Note(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 10,
            Foreground = Palette.TextSecondary,
            TextWrapping = TextWrapping.Wrap
        };
    }

    // Value text is capped: an unbounded ToString or a giant collection string is how an inspector row stops being a row.

    private static string Truncate(string text)
    {
        // Example: a 200-character string becomes its first 90 characters plus "…", 91 in all.
        return text.Length > ValueTextLimit ? text[..ValueTextLimit] + "…" : text;
    }

    /// <summary>State for one bounded, searchable grid of lazily built rows. Each keystroke is a visibility sweep over already-built rows plus
    /// materialization of newly needed ones, never a rebuild.</summary>
    private sealed class MemberSection
    {
        public StackPanel Host = null!;
        public TextBlock Title = null!;
        public Button? MoreLink;
        public TextBlock? OverflowNote;
        public string Unit = "";
        public bool Expanded;
        public bool HadPins;
        public HashSet<string> Pins = new(StringComparer.Ordinal);
        public List<(string Name, Func<object?> Read)> Members = new();
        public Func<int, (Control Row, string Tip)>? MaterializeRow;

        /// <summary>Materializes the rows passing the filter up to <see cref="MaterializeCap"/>. Without a filter it shows the pinned members when
        /// the type has pins, otherwise the first <see cref="VisibleCap"/>, or everything once expanded. The row cache (and each row's name+value
        /// tip string) survives filter retyping, so rows already built reappear without re-reading values.</summary>
        public void Apply(string filter)
        {
            if (Members.Count == 0 || Host == null || Title == null || MaterializeRow == null)
            {
                return;
            }

            // Members is assigned once per section, so this allocates the row cache on the first
            // Apply and keeps it afterwards. A slot stays null until its row is built.
            if (_rows.Length != Members.Count)
            {
                _rows = new (Control Row, string Tip)?[Members.Count];
            }

            var hasFilter = filter.Length > 0;
            int shown = 0;
            int skipped = 0;
            for (int i = 0; i < Members.Count; i++)
            {
                var name = Members[i].Name;
                bool show;
                if (hasFilter)
                {
                    // A built row matches on its name-plus-value tip, but an unbuilt row matches
                    // on its name only. So a query can find a value only in rows that have already
                    // been read. Reading every row just to search would defeat the 300 cap.
                    var tip = _rows[i]?.Tip ?? name;
                    show = tip.Contains(filter, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // Without a query, a type with pins shows only its pinned members, and a type
                    // without pins shows the first 100. "show all" lifts both limits. Pins is the
                    // live set, so a pin toggled since the card opened takes effect on the next
                    // pass.
                    show = Expanded || (HadPins ? Pins.Contains(name) : i < VisibleCap);
                }

                // The cap counts rows actually shown, not indexes. A row that would pass beyond
                // 300 is counted as skipped and never built.
                if (show && shown >= MaterializeCap)
                {
                    skipped++;
                    show = false;
                }

                if (show && _rows[i] == null)
                {
                    Materialize(i);
                }

                if (_rows[i] is { } r)
                {
                    r.Row.IsVisible = show;
                }

                if (show)
                {
                    shown++;
                }
            }

            // Worked example: 250 members, no pins, no query gives shown 100, skipped 0, more 150,
            // so the link reads "show 150 more". A query or an expanded section leaves nothing for
            // the link to offer.
            int more = hasFilter || Expanded ? 0 : Members.Count - shown - skipped;
            if (MoreLink != null)
            {
                MoreLink.IsVisible = more > 0;
                if (MoreLink.IsVisible)
                {
                    // With pins the hidden rows are not a tail but scattered, so the link offers
                    // the whole count instead of "N more".
                    MoreLink.Content = HadPins ? $"show all {Members.Count} {Unit}" : $"show {more} more {Unit}";
                }
            }
            if (OverflowNote != null)
            {
                OverflowNote.IsVisible = skipped > 0;
                if (skipped > 0)
                {
                    OverflowNote.Text = hasFilter
                        ? $"… and {skipped} more matching {Unit} not shown"
                        : $"… and {skipped} more {Unit} not shown";
                }
            }
            // The heading is hidden when the section has nothing visible under it, such as when a
            // query matches no member here.
            Title.IsVisible = shown > 0 || (MoreLink?.IsVisible ?? false) || (OverflowNote?.IsVisible ?? false);
        }

        /// <summary>Inserts the row after the section heading and after any already-built rows before it (document order). The
        /// subsequent <see cref="Apply(string)"/> pass sets the correct final visibility for that row.</summary>
        private void Materialize(int index)
        {
            var built = MaterializeRow!(index);
            // Rows sit between the heading and the overflow note in member order. The insert point
            // is therefore the heading plus one for each already-built row with a lower index.
            // Example: rows 0 and 2 built, inserting 5 gives heading index + 3.
            int at = Host.Children.IndexOf(Title) + 1;
            for (int k = 0; k < index; k++)
            {
                if (_rows[k] != null)
                {
                    at++;
                }
            }
            _rows[index] = built;
            Host.Children.Insert(at, built.Row);
        }

        private (Control Row, string Tip)?[] _rows = Array.Empty<(Control, string)?>();
    }

    /// <summary>
    /// Materializes one member row. Reading happens once, here — never on search retype. The pin toggle sits in its own fixed leading column, so
    /// the pin state never shifts the row layout.
    /// </summary>
    private static (Control Row, string Tip) MemberRow(object target, string name, Func<object?> read,
        Action<INotifyPropertyChanged>? observe, HashSet<string> pins)
    {
        // The columns are pin 16, name 150, value taking the rest, and drill button sized to
        // content.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("16,150,*,Auto"), Background = Brushes.Transparent };

        var nameBlock = new TextBlock
        {
            Text = name,
            FontSize = 11,
            FontFamily = Palette.Mono,
            Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        ToolTip.SetTip(nameBlock, name);
        Grid.SetColumn(nameBlock, 1);
        row.Children.Add(nameBlock);

        object? value = null;
        Exception? thrown = null;
        try
        {
            value = read();
        }
        catch (Exception ex)
        {
            // A getter that throws marks that one row — the card and the other rows are untouched, and the exception is shown, not re-raised.
            thrown = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
        }

        string tip;
        Control valueControl;
        if (thrown != null)
        {
            tip = $"{thrown.GetType().Name}: {thrown.Message}";
            valueControl = new TextBlock
            {
                Text = $"⚠ {thrown.GetType().Name}: {Truncate(thrown.Message)}",
                FontSize = 11,
                Foreground = s_warnBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }
        else
        {
            tip = FormatValue(value);
            // ValueChip gets the first chance at the value; other values use the capped text so a large value cannot flood the card.
            valueControl = ValueChip.TryCreate(target as AvaloniaObject, value)
                ?? new TextBlock
                {
                    Text = Truncate(tip),
                    FontSize = 11,
                    FontFamily = Palette.Mono,
                    Foreground = Palette.TextPrimary,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
            if (valueControl is TextBlock block)
            {
                ToolTip.SetTip(block, tip);
            }
        }

        Grid.SetColumn(valueControl, 2);
        row.Children.Add(valueControl);

        // A row whose read threw has no value to open, so it gets no drill button.
        if (thrown == null && IsDrillable(value))
        {
            var peek = CreateStrongLink(value, observe);
            Grid.SetColumn(peek, 3);
            row.Children.Add(peek);
        }

        var pinned = pins.Contains(name);
        // Hidden at rest unless already pinned; the row's Background=Transparent makes the whole strip hit-testable so PointerEntered/Exited
        // fire across it.
        var pin = LinkButton("");
        pin.Tag = $"pin:{name}";
        pin.Padding = new Thickness(2, 1);
        StylePin(pin, pinned);
        pin.IsVisible = pinned;
        ToolTip.SetTip(pin, $"Pin {name} for {target.GetType().Name} — a type with pins opens showing only pinned members");
        pin.Click += (_, _) =>
        {
            // The pin works as a toggle: Add returns false when the name is already pinned, and
            // that case removes it instead.
            if (!pins.Add(name))
            {
                pins.Remove(name);
            }
            pinned = pins.Contains(name);
            StylePin(pin, pinned);
            // The pin stays visible while the pointer is still on the row, so unpinning does not
            // make the button vanish under the cursor.
            pin.IsVisible = pinned || row.IsPointerOver;
        };
        row.PointerEntered += (_, _) => pin.IsVisible = true;
        row.PointerExited += (_, _) => pin.IsVisible = pinned;
        Grid.SetColumn(pin, 0);
        row.Children.Add(pin);

        // The tip joins name and value text so a search can match either one. The value part is
        // the untruncated text.
        return (row, $"{name}\n{tip}");
    }

    private static void StylePin(Button pin, bool pinned)
    {
        pin.Content = Icons.Get("pin", pinned ? Palette.AccentSoft : Palette.TextSecondary, 11);
    }
}
