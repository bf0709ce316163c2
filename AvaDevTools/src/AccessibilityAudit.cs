using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AvaDevTools.Tree;

namespace AvaDevTools;

/// <summary>
/// One thing that is wrong with the tree as an assistive technology sees it.
/// </summary>
internal sealed record A11yFinding(
    string Key,
    ProblemSeverity Severity,
    string Reason,
    Avalonia.AvaloniaObject Element,
    string? FallbackLabel = null);

/// <summary>
/// Walks the automation tree and reports what is wrong with it.
/// </summary>
/// <remarks>
/// <para>
/// <b>This reads the tree; it does not build it.</b> The peer tree already exists, so an
/// element that yields no peer of its own but whose parent pushes its content down a level
/// turns up here misattributed, or not at all. That is the right trade: the answer is what
/// an assistive technology would be given, and reporting things that are not wrong about
/// the app would be worse than the named ones being attributed a little loosely.
/// </para>
/// </remarks>
internal static class AccessibilityAudit
{
    /// <summary>
    /// Reports everything wrong with the automation trees under the given surfaces.
    /// </summary>
    public static IReadOnlyList<A11yFinding> Run(IReadOnlyList<TopLevel> topLevels)
    {
        var findings = new List<A11yFinding>();

        foreach (var topLevel in topLevels)
        {
            var root = AutomationInspector.PeerFor(topLevel, true);
            // A surface without a root peer is skipped entirely, including its contrast and
            // tab-order checks.
            if (root is null)
                continue;

            // Ordinal, so ids differing only in case count as distinct. A new map is built for
            // each surface, so an id shared across two top levels is not reported.
            var byAutomationId = new Dictionary<string, List<Control>>(StringComparer.Ordinal);
            var headings = new List<(int Level, Control Owner)>();

            Walk(root, 0, findings, byAutomationId, headings);
            // These two need the whole walk finished before they run, because they compare
            // elements against each other.
            ReportDuplicateIds(byAutomationId, findings);
            ReportHeadingGaps(headings, findings);
            ScanContrast(topLevel, findings);
            TabOrder.Audit(topLevel, findings);
        }

        return findings;
    }

    private static void Walk(
        AutomationPeer peer,
        int depth,
        List<A11yFinding> findings,
        Dictionary<string, List<Control>> byAutomationId,
        List<(int, Control)> headings)
    {
        // Caps the recursion at 64 levels so a very deep or self-referencing peer tree cannot
        // exhaust the stack. Nothing below that depth is examined.
        if (depth > 64)
            return;

        foreach (var child in AutomationInspector.ControlViewChildrenOf(peer))
        {
            // A child that has no element of its own is a peer for something the tree
            // pushed down a level, and there is nothing to attribute findings to until the
            // level that actually presents it.
            var owner = AutomationInspector.OwnerOf(child);
            if (owner is not null)
                Examine(child, owner, findings, byAutomationId, headings);

            // Recurses even when the child had no owner, so content pushed down a level is still
            // reached and examined where it is presented.
            Walk(child, depth + 1, findings, byAutomationId, headings);
        }
    }

    private static void Examine(
        AutomationPeer peer,
        Control owner,
        List<A11yFinding> findings,
        Dictionary<string, List<Control>> byAutomationId,
        List<(int, Control)> headings)
    {
        var info = AutomationInspector.Read(peer);
        // An element with a TemplatedParent is part of another control's template, so its name is
        // not held to the same rule as the control it sits in.
        var embedded = owner.TemplatedParent is not null;

        if (AutomationInspector.NeedsName(info.Role) && !embedded)
        {
            if (info.Name.Length == 0)
            {
                findings.Add(new A11yFinding(
                    Key(owner, "noname"),
                    ProblemSeverity.Warning,
                    $"{Article(info.Role)} {info.Role} with no accessible name — a screen "
                        + $"reader announces it as \"{info.Role.ToString().ToLowerInvariant()}\" "
                        + "and nothing else. Give it AutomationProperties.Name, or text "
                        + "content it can borrow from",
                    owner));
            }
            else if (IsTypeNameFallback(owner, info.Name))
            {
                // What it is called and what the reader is given are different things, so
                // they have different severities.
                findings.Add(new A11yFinding(
                    Key(owner, "noname"),
                    ProblemSeverity.Error,
                    $"{Article(info.Role)} {info.Role} announced as \"{info.Name}\" — the "
                        + "class name of its content, which is what is left when there is "
                        + "no text to borrow. The icon button is the usual way to arrive "
                        + "here. Give it AutomationProperties.Name",
                    owner));
            }
        }

        var labeledBy = Avalonia.Automation.AutomationProperties.GetLabeledBy(owner);
        if (labeledBy is not null && AutomationInspector.NameOf(labeledBy).Length == 0)
        {
            findings.Add(new A11yFinding(
                Key(owner, "labeledby"),
                ProblemSeverity.Warning,
                $"LabeledBy points at a {labeledBy.GetType().Name} that has no accessible "
                    + "name of its own, so the label resolves to nothing",
                owner));
        }

        if (info.IsKeyboardFocusable && info.IsOffscreen)
        {
            findings.Add(new A11yFinding(
                Key(owner, "offscreen"),
                ProblemSeverity.Warning,
                "reachable with Tab but off screen — keyboard focus lands somewhere the "
                    + "user cannot see",
                owner));
        }

        // The element offers patterns but is excluded from both the control and content views, so
        // it cannot be found to use them.
        if (info.Providers.Count > 0 && !info.IsControlElement && !info.IsContentElement)
        {
            findings.Add(new A11yFinding(
                Key(owner, "unreachable"),
                ProblemSeverity.Warning,
                "offers the " + string.Join(", ", info.Providers) + " pattern but sits "
                    + "outside the accessibility tree, so nothing can reach it to use it",
                owner));
        }

        if (info.AutomationId.Length > 0)
        {
            var declared = Avalonia.Automation.AutomationProperties.GetAutomationId(owner);
            if (declared is not null && declared.Length > 0)
            {
                if (!byAutomationId.TryGetValue(info.AutomationId, out var sharing))
                    byAutomationId[info.AutomationId] = sharing = [];

                // The ones not declared are skipped.
                sharing.Add(owner);
            }
        }

        if (info.HeadingLevel > 0)
            headings.Add((info.HeadingLevel, owner));
    }

    private static void ScanContrast(TopLevel topLevel, List<A11yFinding> findings)
    {
        foreach (var element in TreeStructure.DescendantsWithContent(topLevel))
        {
            if (element is not Visual v || !v.IsEffectivelyVisible)
                continue;

            // Disabled text is not held to a contrast grade, so it is not a finding.
            if (element is Control c && !c.IsEffectivelyEnabled)
                continue;

            var contrast = ContrastCheck.For(element);
            // A null result (nothing measured) and a passing one are both skipped.
            if (contrast is not { Passes: false } failing)
                continue;

            findings.Add(new A11yFinding(
                Key(element, "contrast"),
                ProblemSeverity.Warning,
                $"text contrast is {failing.Describe()} — "
                    + $"{Hex(failing.Foreground)} on {Hex(failing.Background)}"
                    + (failing.IsLargeText ? " (large text)" : ""),
                element));
        }
    }

    /// <summary>
    /// Alpha is dropped: 0x80FF0000 prints as #FF0000.
    /// </summary>
    private static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    private static void ReportDuplicateIds(
        Dictionary<string, List<Control>> byAutomationId,
        List<A11yFinding> findings)
    {
        foreach (var (id, owners) in byAutomationId)
        {
            if (owners.Count < 2)
                continue;

            // Keyed by the id rather than by an element, so there is one finding per id. It is
            // attached to whichever owner the walk reached first.
            findings.Add(new A11yFinding(
                "a11y|dupid|" + id,
                ProblemSeverity.Warning,
                $"AutomationId \"{id}\" is on {owners.Count} elements — anything looking "
                    + "an element up by it gets whichever one it happens to find first",
                owners[0],
                FallbackLabel: id));
        }
    }

    /// <summary>
    /// Headings arrive in walk order, which is depth-first document order. The first heading may be
    /// any level, and dropping back is fine. Only a rise of more than one is reported: 1→3 and 2→4
    /// are findings, 3→1 is not.
    /// </summary>
    private static void ReportHeadingGaps(List<(int Level, Control Owner)> headings, List<A11yFinding> findings)
    {
        var previous = 0;

        foreach (var (level, owner) in headings)
        {
            if (previous > 0 && level > previous + 1)
            {
                findings.Add(new A11yFinding(
                    Key(owner, "heading"),
                    ProblemSeverity.Warning,
                    $"heading level {level} follows level {previous} — the levels in between "
                        + "are missing, so skimming by heading skips a section",
                    owner));
            }

            previous = level;
        }
    }

    /// <summary>
    /// Compares against the full type name, namespace included and case-sensitive. A null Content
    /// never matches, so that case falls to the empty-name branch instead.
    /// </summary>
    private static bool IsTypeNameFallback(Control owner, string name) =>
        owner is ContentControl { Content: { } content }
        && string.Equals(name, content.GetType().ToString(), StringComparison.Ordinal);

    /// <summary>
    /// Uses the identity hash, so an overridden GetHashCode cannot merge two elements. The same
    /// instance gets the same key on every run.
    /// </summary>
    private static string Key(Avalonia.AvaloniaObject element, string kind) =>
        "a11y|" + kind + "|" + RuntimeHelpers.GetHashCode(element);

    /// <summary>
    /// Enum names start uppercase, so this gives "an Image" and "a Button".
    /// </summary>
    private static string Article(AutomationControlType role) =>
        role.ToString() is ['A' or 'E' or 'I' or 'O' or 'U', ..] ? "an" : "a";
}
