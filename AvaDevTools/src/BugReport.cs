using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Diagnostics;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Reactive;
using AvaDevTools.Tree;

namespace AvaDevTools;

/// <summary>
/// Cross-platform bug-report clipboard payload: an HTML representation (CF_HTML on Windows,
/// public.html on macOS, text/html elsewhere), which most rich-text editors paste with the
/// picture, plus Markdown text for chat / issue trackers / plain editors, plus the native bitmap.
/// </summary>
internal static class BugReport
{
    /// <summary>
    /// Renders an element to a 96 dpi bitmap for the report's picture formats. Returns null
    /// whenever the size is unusable or the renderer throws.
    /// </summary>
    public static RenderTargetBitmap? RenderElement(Visual visual)
    {
        // Any renderer exception ends up in the catch below, so a failed capture gives a report
        // without a picture instead of no report at all.
        try
        {
            var size = visual.Bounds.Size;
            // NaN fails both "< 1" comparisons, so the IsFinite checks are what reject NaN and
            // infinite bounds before they reach the pixel-size conversion.
            if (size.Width < 1 || size.Height < 1 || !double.IsFinite(size.Width) || !double.IsFinite(size.Height))
                return null;
            // A scale of 1 at 96 dpi gives one bitmap pixel per layout unit.
            var bmp = new RenderTargetBitmap(PixelSize.FromSize(size, 1), new Vector(96, 96));
            bmp.Render(visual);
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The element's full clipboard payload: the picture embedded in the HTML fragment AND as the
    /// clipboard's native bitmap, plus Markdown text. Built eagerly (render + PNG encode happen
    /// here), so a paste can land long after the user's next selection.
    /// </summary>
    public static DataTransfer BuildTransfer(TreeLine line, IReadOnlyList<Problem>? problems = null)
    {
        var item = new DataTransferItem();

        // Only a Visual can be rendered, so any other element gets HTML and Markdown with no
        // image.
        var shot = line.Element is Visual v ? RenderElement(v) : null;
        AddHtml(item, BuildHtml(line, shot, problems));
        item.SetText(BuildMarkdown(line, problems));
        // The native bitmap is added only when a render succeeded, because a paste target may take
        // that format alone.
        if (shot is not null)
            item.SetBitmap(shot);

        var transfer = new DataTransfer();
        transfer.Add(item);
        return transfer;
    }

    /// <summary>
    /// Adds the HTML under the platform's native media type.
    ///
    /// Windows: CF_HTML bytes under "HTML Format".
    /// macOS: "public.html".
    /// Others: "text/html".
    /// </summary>
    internal static void AddHtml(DataTransferItem item, string html)
    {
        // Only one HTML format is set per platform, using the name that platform's clipboard uses
        // for HTML.
        if (OperatingSystem.IsWindows())
        {
            item.Set(DataFormat.CreateBytesPlatformFormat("HTML Format"), WrapCfHtml(html));
            return;
        }

        if (OperatingSystem.IsMacOS())
        {
            item.Set(DataFormat.CreateStringPlatformFormat("public.html"), html);
            return;
        }

        item.Set(DataFormat.CreateStringPlatformFormat("text/html"), html);
    }

    /// <summary>Wraps an HTML fragment in the CF_HTML header with UTF-8 byte offsets.</summary>
    internal static byte[] WrapCfHtml(string html)
    {
        // D10 keeps every offset exactly ten digits wide, so the header's length never depends on
        // the values written into it.
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        const string prefix = "<html><body>\r\n<!--StartFragment-->";
        const string suffix = "<!--EndFragment-->\r\n</body></html>";
        var utf8 = Encoding.UTF8;
        // Formatting with zeros gives the final header length (105), and because the header is
        // ASCII, that character count is also its byte count. The prefix adds 34 bytes, so the
        // fragment starts at byte 139.
        int startHtml = string.Format(header, 0, 0, 0, 0).Length;
        int startFragment = startHtml + utf8.GetByteCount(prefix);
        // Offsets are UTF-8 byte positions, not character positions, so "é" moves EndFragment by
        // 2, not 1.
        int endFragment = startFragment + utf8.GetByteCount(html);
        int endHtml = endFragment + utf8.GetByteCount(suffix);
        // The arguments follow the header's field order, which is StartHTML, EndHTML,
        // StartFragment, EndFragment, not the order in which they were computed.
        return utf8.GetBytes(string.Format(header, startHtml, endHtml, startFragment, endFragment) + prefix + html + suffix);
    }

    /// <summary>
    /// Plain-text report. All inspector chrome (tree / panel / highlight echo) is excluded; only the
    /// target element is described.
    /// </summary>
    public static string BuildMarkdown(TreeLine line, IReadOnlyList<Problem>? problems = null)
    {
        var element = line.Element;
        var sb = new StringBuilder();
        sb.Append("### ").Append(TagLabel(element)).Append(BoundsSuffix(element));
        sb.AppendLine().AppendLine();
        sb.Append("**Path:** `").Append(TreeDocument.PathOf(line)).AppendLine("`");
        var type = element.GetType();
        sb.Append("**Type:** `").Append(type.FullName).Append("` (").Append(type.Assembly.GetName().Name).AppendLine(")");
        // Classes starting with ':' are the pseudo-classes, and the line is written only when
        // there is at least one.
        if (element is StyledElement info && string.Join(" ", info.Classes.Where(c => c.StartsWith(':')).Select(c => $"`{c}`")) is { Length: > 0 } states)
            sb.Append("**Pseudo-classes:** ").AppendLine(states);

        var props = CollectNonDefault(element);
        if (props.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("| Property | Value | Source |");
            sb.AppendLine("|---|---|---|");
            // The table is capped at 24 rows, and a count of the omitted rows follows it.
            foreach (var (name, value, source) in props.Take(24))
                sb.AppendLine($"| {Cell(name)} | {Cell(value)} | {Cell(source)} |");
            // The leading newline leaves a blank line after the table, so the note is not read as
            // another table row.
            if (props.Count > 24) sb.AppendLine($"\n_… and {props.Count - 24} more non-default properties_");
        }

        if (problems is { Count: > 0 })
        {
            sb.AppendLine();
            sb.AppendLine("**Problems:**");
            foreach (var problem in problems)
                sb.AppendLine($"- {ProblemLabel(problem)}: {problem.Reason}");
        }

        sb.AppendLine().Append("_Captured with ").Append(CapturedWith()).AppendLine("_");
        return sb.ToString();
    }

    private static string ProblemLabel(Problem problem) =>
        $"{(problem.Severity == ProblemSeverity.Error ? "error" : "warning")} on `{problem.ElementLabel}{(problem.PropertyName is { } p ? $".{p}" : "")}`";

    /// <summary>
    /// CF_HTML fragment: the element's picture followed by a readable description. Most
    /// rich-text editors render the image; browsers render the whole document.
    /// </summary>
    public static string BuildHtml(TreeLine line, RenderTargetBitmap? shot, IReadOnlyList<Problem>? problems = null)
    {
        var element = line.Element;
        var sb = new StringBuilder("<div>");
        if (shot is not null)
        {
            using var png = new MemoryStream();
            shot.Save(png);
            // This gives the width in CSS pixels at 96 dpi: a 200 px bitmap at 192 dpi displays
            // 100 wide. Bitmaps from RenderElement keep their pixel width.
            int htmlWidth = (int)Math.Round(shot.PixelSize.Width * 96d / shot.Dpi.X);
            sb.Append("<img src=\"data:image/png;base64,").Append(Convert.ToBase64String(png.ToArray()))
                .Append($"\" width=\"{htmlWidth}\" alt=\"screenshot\"/><br/>");
        }

        sb.Append("<h3>").Append(Html(TagLabel(element) + BoundsSuffix(element))).Append("</h3>");
        sb.Append("<p><b>Path:</b> <code>").Append(Html(TreeDocument.PathOf(line))).Append("</code><br/>");
        var type = element.GetType();
        sb.Append("<b>Type:</b> <code>").Append(Html(type.FullName ?? type.Name)).Append("</code> (").Append(Html(type.Assembly.GetName().Name ?? "")).Append(')');
        if (element is StyledElement info && string.Join(" ", info.Classes.Where(c => c.StartsWith(':'))) is { Length: > 0 } pseudo)
            sb.Append("<br/><b>Pseudo-classes:</b> <code>").Append(Html(pseudo)).Append("</code>");
        sb.Append("</p>");

        var props = CollectNonDefault(element);
        if (props.Count > 0)
        {
            sb.Append("<table style=\"border-collapse:collapse;font-size:13px\">");
            sb.Append("<tr><th style=\"border:1px solid #999;padding:3px 8px;text-align:left\">Property</th><th style=\"border:1px solid #999;padding:3px 8px;text-align:left\">Value</th><th style=\"border:1px solid #999;padding:3px 8px;text-align:left\">Source</th></tr>");
            foreach (var (name, value, source) in props.Take(24))
                sb.Append($"<tr><td{" style=\"border:1px solid #999;padding:3px 8px;text-align:left\""}>{Html(Shorten(name))}</td><td{" style=\"border:1px solid #999;padding:3px 8px;text-align:left\""}><code>{Html(Shorten(value))}</code></td><td{" style=\"border:1px solid #999;padding:3px 8px;text-align:left\""}>{Html(Shorten(source))}</td></tr>");
            sb.Append("</table>");
            if (props.Count > 24) sb.Append($"<p><i>… and {props.Count - 24} more non-default properties</i></p>");
        }

        if (problems is { Count: > 0 })
        {
            sb.Append("<p><b>Problems:</b></p><ul>");
            foreach (var problem in problems)
                sb.Append("<li>").Append(Html(ProblemLabel(problem).Replace("`", "") + ": " + problem.Reason)).Append("</li>");
            sb.Append("</ul>");
        }

        sb.Append("<p><i>Captured with ").Append(Html(CapturedWith())).Append("</i></p>");
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>Element tag label: type + name + non-pseudo classes. Pure formatting.</summary>
    private static string TagLabel(AvaloniaObject element)
    {
        var label = element.GetType().Name;
        if (element is StyledElement { Name.Length: > 0 } named) label += " #" + named.Name;
        // Plain classes get a "." prefix, giving for example "Button #ok .primary .big".
        if (element is StyledElement info && string.Join(" ", info.Classes.Where(c => !c.StartsWith(':')).Select(c => "." + c)) is { Length: > 0 } cls)
            label += " " + cls;
        return label;
    }

    private static string BoundsSuffix(AvaloniaObject element)
    {
        if (element is not Visual visual) return "";
        var b = visual.Bounds;
        // The "0.#" format shows at most one decimal, so 120.0 prints as "120" and 33.5 as "33.5".
        var s = $" — {b.Width:0.#}×{b.Height:0.#}";
        // The position is added only when the element is attached to a TopLevel and the point
        // translation succeeds; otherwise only the size is shown.
        if (TopLevel.GetTopLevel(visual) is { } topLevel &&
            visual.TranslatePoint(default, topLevel) is { } o)
            s += $" at {o.X:0.#},{o.Y:0.#}";
        return s;
    }

    /// <summary>Tool name + version, so pasted reports identify the build.</summary>
    private static string CapturedWith() => "AvaDevTools " + DevToolsVersion.Current;

    /// <summary>
    /// "&amp;" has to be replaced first, or the "&amp;" in the entities added by the later
    /// replacements would be escaped a second time.
    /// </summary>
    private static string Html(string text) => text
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Every settable property that is neither unset nor inherited, with its display text and a
    /// source precedence: 0 = set locally, 1 = animation, 2 = style trigger, 3 = anything else.
    /// Sorted by that precedence (local wins), then name.
    /// </summary>
    private static List<(string Name, string Value, string Source)> CollectNonDefault(AvaloniaObject element)
    {
        var registry = AvaloniaPropertyRegistry.Instance;
        List<(string Name, string Value, string Source, int Rank)> entries = [];
        IEnumerable<AvaloniaProperty> properties;
        // If the property lookup fails, the report is built without a property table.
        try
        {
            properties = registry.GetRegistered(element)
                .Concat(registry.GetRegisteredAttached(element.GetType()))
                .Distinct();
        }
        catch
        {
            return [];
        }
        foreach (var property in properties)
        {
            try
            {
                if (property.IsReadOnly) continue;
                // The value's priority is compared by its enum name, so the string checks below
                // must match those names exactly.
                var source = element.GetDiagnostic(property).Priority.ToString();
                if (source is "Unset" or "Inherited") continue;
                var value = ValueFormatter.Format(element.GetValue(property));
                int rank = source is "LocalValue" or "Set" ? 0 : source == "Animation" ? 1 : source == "StyleTrigger" ? 2 : 3;
                entries.Add((property.Name, value, source, rank));
            }
            catch
            { } // unreadable property: skip rather than abort the whole report
        }
        // Ties in rank are ordered by name, ignoring case.
        return entries.OrderBy(r => r.Rank).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r => (r.Name, r.Value, r.Source)).ToList();
    }

    /// <summary>
    /// Escaping "|" keeps a value from splitting its Markdown cell.
    /// </summary>
    private static string Cell(string text) => Shorten(text.Replace("|", "\\|"));

    private static string Shorten(string text)
    {
        // Line breaks become spaces, so each table row stays on a single line. A 100-character
        // value is cut to 80 characters plus "…".
        text = text.Replace("\r", " ").Replace("\n", " ");
        return text.Length > 80 ? text[..80] + "…" : text;
    }
}
