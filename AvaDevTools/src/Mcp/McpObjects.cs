/*
 * Walks a dotted path of member names and `[n]` indexes from one element to a live object, then
 * prints a bounded text report of it. TryWalk and Split turn the path into steps and read each one
 * through InstanceInspector. Inspect then writes the type, source location and value, followed by
 * either the items (for any non-string sequence) or the properties and optional fields. Each
 * drillable entry carries a ready-made path, built with Join, that can be passed back in to go one
 * level deeper.
 */
using System.Text;
using Avalonia;

namespace AvaDevTools.Mcp;

// Answers what one element of a running app holds right now: what is its
// `Items`, and can `Items.Count` be read.
//
// It is asked of a *living* object. A run of `.`-separated names walks through
// the instances, as in `items.[10].id`, and each step is resolved against the
// member as it is at that moment. The answer also names the C# file that
// declared the type, when it can be found.
internal static class McpObjects
{
    /// <summary>
    /// Caps on the report: at most 200 members per section, 50 items per sequence, and 160
    /// characters per value.
    /// </summary>
    const int MaxMembers = 200;
    const int MaxItems = 50;
    const int ValueLimit = 160;

    // Describes the object reached by walking `path` from the element: its type,
    // where it was declared, its value, and then its items or its members.
    public static string Inspect(AvaloniaObject element, string path, bool fields)
    {
        // An empty or whitespace path leaves target as the element itself.
        if (!TryWalk(element, path, out var target, out var walked, out var error))
            return error;

        if (target is null)
            return $"{Display(element, walked)} is null.";

        var type = target.GetType();
        var builder = new StringBuilder();
        builder.Append(Display(element, walked)).Append("  →  ").AppendLine(type.FullName ?? type.Name);

        var source = CSharpSourceLocator.TryLocate(type);
        if (source is not null && !string.IsNullOrEmpty(source.FilePath))
            builder.Append("declared at: ").AppendLine(source.Display);

        // For types that do not override ToString the result equals FullName, so the value line is
        // skipped and only overridden or meaningful values appear.
        var value = SafeToString(target);
        if (!string.IsNullOrEmpty(value) && value != type.FullName)
            builder.Append("value: ").AppendLine(Truncate(value));

        // A sequence shows only its items, never its properties; strings are excluded so text is
        // not listed character by character.
        if (target is System.Collections.IEnumerable sequence and not string)
        {
            builder.AppendLine();
            AppendItems(builder, sequence, walked);
            return builder.ToString().TrimEnd();
        }

        builder.AppendLine();
        AppendMembers(builder, "properties", InstanceInspector.PropertyMembers(target), walked);
        if (fields)
        {
            builder.AppendLine();
            AppendMembers(builder, "fields", InstanceInspector.FieldMembers(target), walked);
        }
        // TrimEnd drops the trailing newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    static void AppendItems(StringBuilder builder, System.Collections.IEnumerable sequence, string walked)
    {
        var shown = 0;
        var overflow = false;
        builder.AppendLine("items:");
        // The loop stops on the 51st item, so at most 51 items are ever pulled from the sequence,
        // and an endless one still ends.
        foreach (var item in sequence)
        {
            if (shown >= MaxItems)
            {
                overflow = true;
                break;
            }
            builder.Append("  [").Append(shown).Append("] ").Append(Truncate(ValueFormatter.Format(item)));
            if (Drillable(item))
                builder.Append("   → path \"").Append(Join(walked, $"[{shown}]")).Append('"');
            builder.AppendLine();
            shown++;
        }
        if (shown == 0)
            builder.AppendLine("  (empty)");
        else if (overflow)
            builder.Append("  … more items — index past [").Append(MaxItems - 1).AppendLine("] to reach them.");
    }

    static void AppendMembers(
        StringBuilder builder, string title, List<(string Name, System.Func<object?> Read)> members, string walked)
    {
        builder.Append(title).AppendLine(":");
        if (members.Count == 0)
        {
            builder.AppendLine("  (none)");
            return;
        }

        // Each read runs its own getter; a throwing getter prints its exception type with ⚠ and
        // the listing goes on.
        foreach (var (name, read) in members.Take(MaxMembers))
        {
            object? value;
            try
            {
                value = read();
            }
            catch (Exception error)
            {
                builder.Append("  ").Append(name).Append(" ⚠ ").AppendLine(error.GetType().Name);
                continue;
            }

            builder.Append("  ").Append(name).Append(" = ").Append(Truncate(ValueFormatter.Format(value)));
            if (Drillable(value))
                builder.Append("   → path \"").Append(Join(walked, name)).Append('"');
            builder.AppendLine();
        }
        if (members.Count > MaxMembers)
            builder.Append("  … ").Append(members.Count - MaxMembers).AppendLine(" more.");
    }

    // `[n]` applies to whatever the previous step produced — an element's
    // `Children`, or a member that happens to be enumerable.
    static bool TryWalk(AvaloniaObject element, string path, out object? target, out string walked, out string error)
    {
        target = element;
        walked = "";
        error = "";
        if (string.IsNullOrWhiteSpace(path))
            return true;

        foreach (var step in Split(path))
        {
            if (target is null)
            {
                error = $"{Display(element, walked)} is null — cannot read \"{step}\" from it.";
                return false;
            }

            var current = target;
            if (step.StartsWith('[') && step.EndsWith(']'))
            {
                // Parsed with the invariant culture, so the digits mean the same whatever the
                // app's culture settings.
                if (!int.TryParse(step[1..^1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var index))
                {
                    error = $"\"{step}\" is not an index.";
                    return false;
                }
                // The enumeration below only moves forward, so an index counted
                // from the end has nothing to answer with.
                if (index < 0)
                {
                    error = $"\"{step}\" counts backwards; indexes here start at [0] and count forward. "
                        + "Inspect the collection to see how many items it has.";
                    return false;
                }
                if (current is not System.Collections.IEnumerable sequence || current is string)
                {
                    error = $"{Display(element, walked)} is not a collection — \"{step}\" has nothing to index.";
                    return false;
                }

                // FirstOrDefault returns null both for a null item and for an index past the end,
                // so a second full enumeration counts the items to tell the two apart; the
                // sequence is therefore walked twice.
                target = sequence.Cast<object?>().Skip(index).FirstOrDefault();
                if (target is null && sequence.Cast<object?>().Count() <= index)
                {
                    error = $"{Display(element, walked)} has no item at {index}.";
                    return false;
                }
            }
            else
            {
                // Properties come before fields, and matching ignores case, so the first name that
                // matches wins: a property hides a field that differs only in case.
                var members = InstanceInspector.PropertyMembers(current)
                    .Concat(InstanceInspector.FieldMembers(current));
                var found = members.FirstOrDefault(
                    m => string.Equals(m.Name, step, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault on the tuple list yields a default tuple when nothing matches,
                // whose Read is null.
                if (found.Read is null)
                {
                    error = $"{current.GetType().Name} has no member \"{step}\". "
                        + $"Inspect {(walked.Length == 0 ? "the element" : "\"" + walked + "\"")} to see what it does have.";
                    return false;
                }

                try
                {
                    target = found.Read();
                }
                catch (Exception caught)
                {
                    error = $"Reading \"{step}\" threw {caught.GetType().Name}: {caught.Message}";
                    return false;
                }
            }

            // walked only grows after a step succeeds, so error messages name the deepest part
            // that was reached.
            walked = Join(walked, step);
        }
        return true;
    }

    // `Content.Children[1].Value` → ["Content", "Children", "[1]", "Value"].
    static IEnumerable<string> Split(string path)
    {
        // "items.[10].id" yields "items", "[10]", "id": the dot before '[' closes "items", and '['
        // on an empty buffer just starts "[10]". Repeated dots give no empty steps.
        var current = new StringBuilder();
        foreach (var character in path)
        {
            if (character == '.')
            {
                if (current.Length > 0)
                    yield return current.ToString();
                current.Clear();
                continue;
            }
            // A '[' that follows a name, as in "Children[1]", ends that name and starts an index
            // step without needing a dot.
            if (character == '[' && current.Length > 0)
            {
                yield return current.ToString();
                current.Clear();
                current.Append('[');
                continue;
            }
            current.Append(character);
        }
        if (current.Length > 0)
            yield return current.ToString();
    }

    /// <summary>
    /// Index steps attach directly and names take a dot: ("", "Name") gives "Name", ("Items",
    /// "[3]") gives "Items[3]", ("Items[3]", "Name") gives "Items[3].Name".
    /// </summary>
    static string Join(string walked, string step)
    {
        if (step.StartsWith('['))
            return walked + step;
        return walked.Length == 0 ? step : walked + "." + step;
    }

    /// <summary>
    /// With nothing walked it shows "#" plus the ElementHandles handle and the type name; otherwise
    /// "#" plus the handle, a dot and the walked path.
    /// </summary>
    static string Display(AvaloniaObject element, string walked)
        => walked.Length == 0 ? $"#{ElementHandles.For(element)} {element.GetType().Name}"
            : $"#{ElementHandles.For(element)}.{walked}";

    /// <summary>
    /// Only values that have members worth opening get a path hint: null, strings, primitives,
    /// enums and the listed value types are shown as final values.
    /// </summary>
    static bool Drillable(object? value)
        => value is not null
            && value is not string
            && !value.GetType().IsPrimitive
            && !value.GetType().IsEnum
            && value is not (decimal or DateTime or TimeSpan or Guid);

    /// <summary>
    /// A ToString that throws gives null, so Inspect leaves out the value line.
    /// </summary>
    static string? SafeToString(object target)
    {
        try
        {
            return target.ToString();
        }
        catch
        {
            return null;
        }
    }

    static string Truncate(string text)
    {
        // Line endings become spaces so each entry stays on one line of the report; longer text is
        // cut to 160 characters plus "…".
        text = text.ReplaceLineEndings(" ");
        return text.Length <= ValueLimit ? text : text[..ValueLimit] + "…";
    }
}
