/*
 * Converts a recorded session between in-memory steps and indented JSON, and reads and writes that
 * JSON as a file. ToJson walks every step through WriteStep and WriteSelector, and each leaves out
 * fields that are empty, false or at their default. Parse reverses this with ReadStep and
 * ReadSelector, which rely on small typed readers that turn missing or wrongly typed fields into
 * null or false. Parse and Load do not throw on bad input; they return null and put a message in
 * their out parameter.
 */
namespace AvaDevTools;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

/// A recorded sequence of interactions, written as JSON. It stores the meaning of each
/// interaction (which element, what the user typed, with which keys) rather than where it
/// happened to land, and re-resolves the elements when it plays back — so a script written
/// against one run of the app still works against the next.
internal sealed class SessionScript
{
    /// <summary>
    /// Written as the "format" field of every saved script; Parse does not read it back.
    /// </summary>
    public const int CurrentFormat = 1;

    public List<SessionStep> Steps { get; } = new();

    public string? Name { get; set; }
    public string? App { get; set; }
    public string? Recorded { get; set; }

    public string ToJson()
    {
        using var stream = new MemoryStream();
        // The writer sits in its own block so that disposing it flushes the buffered JSON into the
        // stream before stream.ToArray runs; reading the stream inside the block could return
        // truncated output.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", CurrentFormat);
            // Empty and null header strings are both omitted, so after a round trip either one
            // comes back as null.
            if (Name is { Length: > 0 }) writer.WriteString("name", Name);
            if (App is { Length: > 0 }) writer.WriteString("app", App);
            if (Recorded is { Length: > 0 }) writer.WriteString("recorded", Recorded);

            writer.WriteStartArray("steps");
            foreach (var step in Steps)
            {
                WriteStep(writer, step);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static SessionScript? Parse(string json, out string? error)
    {
        // A successful parse leaves the error as an empty string rather than null.
        error = "";
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var script = new SessionScript
            {
                Name = Text(root, "name"),
                App = Text(root, "app"),
                Recorded = Text(root, "recorded"),
            };
            // A missing "steps" field, or one that is not an array, adds no steps, so the
            // empty-script check below rejects the file.
            if (root.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in steps.EnumerateArray())
                {
                    script.Steps.Add(ReadStep(element));
                }
            }
            // A script with no steps is rejected here, even when the JSON itself is well formed.
            if (script.Steps.Count == 0)
            {
                error = "the session has no steps";
                return null;
            }
            return script;
        }
        catch (Exception ex)
        {
            // Any exception from parsing or reading lands here, including a malformed document or
            // a number that GetInt32 cannot represent, and the whole file is rejected.
            error = "not a readable session file: " + ex.Message;
            return null;
        }
    }

    public void Save(string path)
    {
        System.IO.File.WriteAllText(path, ToJson());
    }

    public static SessionScript? Load(string path, out string? error)
    {
        try
        {
            // Only file-system errors reach the catch below; parse failures arrive through Parse's
            // own error message.
            return Parse(System.IO.File.ReadAllText(path), out error);
        }
        catch (Exception ex)
        {
            error = "cannot read " + System.IO.Path.GetFileName(path) + ": " + ex.Message;
            return null;
        }
    }

    private static void WriteStep(Utf8JsonWriter writer, SessionStep step)
    {
        writer.WriteStartObject();
        writer.WriteString("kind", step.Kind);
        if (step.Check is { Length: > 0 }) writer.WriteString("check", step.Check);

        WriteSelector(writer, "target", step.Target);
        WriteSelector(writer, "to", step.To);

        if (step.Button is { Length: > 0 }) writer.WriteString("button", step.Button);
        // A count or repeat of 1 or less is not written, so it reads back as null. For example, a
        // count of 1 is saved as nothing and loaded as null.
        if (step.Count is { } count && count > 1) writer.WriteNumber("count", count);
        if (step.Modifiers is { Length: > 0 }) writer.WriteString("modifiers", step.Modifiers);
        if (step.X is { } x) writer.WriteNumber("x", x);
        if (step.Y is { } y) writer.WriteNumber("y", y);
        if (step.Dx is { } dx) writer.WriteNumber("dx", dx);
        if (step.Dy is { } dy) writer.WriteNumber("dy", dy);
        if (step.Lines is { } lines) writer.WriteNumber("lines", lines);
        if (step.Horizontal is { } horizontal) writer.WriteNumber("horizontal", horizontal);
        if (step.Keys is { Length: > 0 }) writer.WriteString("keys", step.Keys);
        if (step.Repeat is { } repeat && repeat > 1) writer.WriteNumber("repeat", repeat);
        // Unlike most strings here, text and expect are written even when empty, so an empty
        // string survives a round trip as distinct from null.
        if (step.Text != null) writer.WriteString("text", step.Text);
        if (step.Masked) writer.WriteBoolean("masked", true);
        if (step.Query is { Length: > 0 }) writer.WriteString("query", step.Query);
        if (step.Gone) writer.WriteBoolean("gone", true);
        if (step.TimeoutMs is { } timeout) writer.WriteNumber("timeoutMs", timeout);
        if (step.Property is { Length: > 0 }) writer.WriteString("property", step.Property);
        if (step.Expect != null) writer.WriteString("expect", step.Expect);
        if (step.AtMs is { } atMs) writer.WriteNumber("atMs", atMs);
        if (step.Handled) writer.WriteBoolean("handled", true);
        // settleMs and windows are always written, while popups is written only when positive;
        // ReadStep turns any missing field back into 0, so these values round-trip.
        if (step.After is { } after)
        {
            writer.WriteStartObject("after");
            writer.WriteNumber("settleMs", after.SettleMs);
            if (after.Popups > 0) writer.WriteNumber("popups", after.Popups);
            writer.WriteNumber("windows", after.Windows);
            if (after.Focus is { Length: > 0 }) writer.WriteString("focus", after.Focus);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    private static void WriteSelector(Utf8JsonWriter writer, string field, ElementSelector? selector)
    {
        // A null selector leaves the field out entirely, and ReadSelector then returns null for
        // it.
        if (selector is null) return;
        writer.WriteStartObject(field);
        if (selector.Window is { Length: > 0 }) writer.WriteString("window", selector.Window);
        if (selector.WindowTitle is { Length: > 0 }) writer.WriteString("windowTitle", selector.WindowTitle);
        // The type is written even when empty, while the optional parts are skipped when empty.
        writer.WriteString("type", selector.Type);
        if (selector.Name is { Length: > 0 }) writer.WriteString("name", selector.Name);
        if (selector.Text is { Length: > 0 }) writer.WriteString("text", selector.Text);
        if (selector.Anchor is { Length: > 0 }) writer.WriteString("anchor", selector.Anchor);
        if (selector.Path is { Length: > 0 }) writer.WriteString("path", selector.Path);
        writer.WriteEndObject();
    }

    private static SessionStep ReadStep(JsonElement element)
    {
        // A step with no string "kind" reads as a click; every other missing field stays null or
        // false.
        var step = new SessionStep
        {
            Kind = Text(element, "kind") ?? "click",
            Check = Text(element, "check"),
            Target = ReadSelector(element, "target"),
            To = ReadSelector(element, "to"),
            Button = Text(element, "button"),
            Count = Int(element, "count"),
            Modifiers = Text(element, "modifiers"),
            Dx = Double(element, "dx"),
            Dy = Double(element, "dy"),
            X = Double(element, "x"),
            Y = Double(element, "y"),
            Handled = Bool(element, "handled"),
            Lines = Double(element, "lines"),
            Horizontal = Double(element, "horizontal"),
            Keys = Text(element, "keys"),
            Repeat = Int(element, "repeat"),
            Text = Text(element, "text"),
            Masked = Bool(element, "masked"),
            Query = Text(element, "query"),
            Gone = Bool(element, "gone"),
            TimeoutMs = Int(element, "timeoutMs"),
            AtMs = Int(element, "atMs"),
            Property = Text(element, "property"),
            Expect = Text(element, "expect"),
        };
        if (element.TryGetProperty("after", out var after) && after.ValueKind == JsonValueKind.Object)
        {
            step.After = new SessionAfter
            {
                SettleMs = Int(after, "settleMs") ?? 0,
                Popups = Int(after, "popups") ?? 0,
                Windows = Int(after, "windows") ?? 0,
                Focus = Text(after, "focus"),
            };
        }
        return step;
    }

    private static ElementSelector? ReadSelector(JsonElement parent, string field)
    {
        if (!parent.TryGetProperty(field, out var element) || element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // Window and Type are never null after reading, because a missing field becomes an empty
        // string; the other parts stay null.
        return new ElementSelector
        {
            Window = Text(element, "window") ?? "",
            WindowTitle = Text(element, "windowTitle"),
            Type = Text(element, "type") ?? "",
            Name = Text(element, "name"),
            Text = Text(element, "text"),
            Anchor = Text(element, "anchor"),
            Path = Text(element, "path"),
        };
    }

    /// <summary>
    /// A field that is present but not a string, such as a number, reads as null rather than
    /// failing.
    /// </summary>
    private static string? Text(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
    }

    private static int? Int(JsonElement element, string name)
    {
        // GetInt32 throws on a fraction like 2.5 or on a value outside the int range, and Parse's
        // catch then rejects the whole file.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetInt32() : null;
    }

    private static double? Double(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble() : null;
    }

    private static bool Bool(JsonElement element, string name)
    {
        // Only a JSON true counts; the string "true", false, or a missing field all give false.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Local time with minute precision in the invariant culture, so the text is the same on every
    /// system locale.
    /// </summary>
    private static string Iso(DateTime moment) =>
        moment.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    public static string Now() => Iso(DateTime.Now);

    /// A file name for the current app. The timestamp keeps sessions from overwriting one
    /// another, which a plain "session.json" would do silently.
    public static string SuggestFileName(string? app)
    {
        // Characters other than letters, digits, '-' and '_' become '-', and dashes at either end
        // are trimmed. For example, " My App! " trims to "My App!", maps to "My-App-" and ends as
        // "My-App".
        var stem = new string((app ?? "session").Trim().Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray()).Trim('-');
        // A name made only of replaced characters, such as "!!!", trims to nothing and falls back
        // to "session".
        if (stem.Length == 0) stem = "session";
        // The stamp has one-second resolution, so two names suggested within the same second are
        // identical.
        return $"{stem}-{DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}.json";
    }
}
