#pragma warning disable CS0169, CS1591, CS0618

namespace AvaDevTools;

/// <summary>
/// One thing that happened, written down.
///
/// A step has to mean something a different build can find again. A raw point
/// does not - the window has been resized - so every step that touches an
/// element carries <see cref="Target"/>, and replay looks the element up by
/// that first. The point stays behind as a fallback for the element that has
/// no identity at all.
/// </summary>
sealed class SessionStep
{
    /// <summary>click · hover · drag · scroll · press_key · type_text · focus ·
    /// wait_for · check</summary>
    public string Kind { get; set; } = "click";

    /// <summary>
    /// Null for a key press with no element, and for checks such as no_new_problems.
    /// </summary>
    public ElementSelector Target { get; set; }

    /// <summary>Drag-only: the element released over, when that was a different
    /// element.</summary>
    public ElementSelector To { get; set; }

    /// <summary>Left by default, so only the other buttons are written down.</summary>
    public string Button { get; set; }

    /// <summary>2 = double, 3 = triple. 1 is not recorded.</summary>
    public int? Count { get; set; }

    /// <summary>
    /// Physical modifiers held while the input happened, as `Ctrl+Shift`.
    /// Recorded because a chord is not the same act without them.
    /// </summary>
    public string Modifiers { get; set; }

    /// <summary>drag only</summary>
    public double? Dx { get; set; }
    public double? Dy { get; set; }

    /// <summary>
    /// Where on the element a press took place, in the element's own
    /// coordinates. They tell apart two presses on different parts of the
    /// same control.
    /// </summary>
    public double? X { get; set; }
    /// <summary>
    /// Like X, it is clamped to the element's bounds and rounded to 0.1.
    /// </summary>
    public double? Y { get; set; }

    /// <summary>scroll only. Positive is down, independent of the platform's sign.</summary>
    public double? Lines { get; set; }
    /// <summary>
    /// Null when the wheel had no sideways movement.
    /// </summary>
    public double? Horizontal { get; set; }

    /// <summary>press_key only — `Ctrl+X`, `Back`, `Tab`.</summary>
    public string Keys { get; set; }
    /// <summary>
    /// Null means the key was pressed once.
    /// </summary>
    public int? Repeat { get; set; }

    /// <summary>type_text only. Never a secret: a password box is recorded as
    /// <see cref="Masked"/> with no text, so the file cannot leak the password.</summary>
    public string Text { get; set; }
    /// <summary>
    /// When true, Text is null.
    /// </summary>
    public bool Masked { get; set; }

    /// wait_for: either a query the way `find` takes one, or the target itself
    /// waiting to disappear.
    public string Query { get; set; }
    public bool Gone { get; set; }

    public int? TimeoutMs { get; set; }

    /// <summary>check only: `exists` · `gone` · `property` · `no_new_problems` ·
    /// `no_binding_errors`.</summary>
    public string Check { get; set; }

    /// <summary>property only.</summary>
    public string Property { get; set; }
    public string Expect { get; set; }

    /// <summary>
    /// What the rest of the app looked like once this step settled.
    ///
    /// This is what makes a recording a regression test rather than a replay.
    /// "The click reached the element" is not the same as "the app reacted".
    /// Deliberately coarse: only counts and the focused element are kept.
    /// </summary>
    public SessionAfter After { get; set; }

    /// <summary>
    /// Milliseconds into the recording when the step was captured.
    /// </summary>
    public int? AtMs { get; set; }

    /// <summary>Whether the app handled the input itself.</summary>
    public bool Handled { get; set; }

    public string Describe()
    {
        string target = Target?.Describe();

        return Kind switch
        {
            "click" => Chord() + Clicks() + " " + target,
            "hover" => "hover " + target,
            "drag" => To == null
                ? $"{Chord()}drag {target} by {Dx.GetValueOrDefault():0.#}, {Dy.GetValueOrDefault():0.#}"
                : $"{Chord()}drag {target} onto {To.Describe()}",
            "scroll" => $"scroll {target} {Lines.GetValueOrDefault():0.#} line(s)",
            "press_key" => Repeat is > 1 ? $"press {Keys} ×{Repeat}" : $"press {Keys}",
            "type_text" => Masked ? "type ●●● into " + target : $"type \"{Text}\" into " + target,
            "focus" => "focus " + target,
            "wait_for" => Gone
                ? "wait until " + (Query ?? target) + " is gone"
                : "wait for " + (Query ?? target),
            "check" => DescribeCheck(target),
            _ => Kind,
        };
    }

    string DescribeCheck(string target)
    {
        return Check switch
        {
            "exists" => "✓ " + target + " exists",
            "gone" => "✓ " + target + " is gone",
            "property" => $"✓ {target}.{Property} is {Expect}",
            "no_new_problems" => "✓ nothing new in Problems",
            "no_binding_errors" => "✓ no new binding error",
            _ => "✓ " + Check,
        };
    }

    /// Words rather than `x1` - two plain clicks and a double click leave the
    /// same recorded target id, so the verb is the only thing that tells a
    /// reader the interaction was a double-click.
    string Clicks() => Count switch
    {
        2 => "double-click",
        3 => "triple-click",
        _ => string.IsNullOrEmpty(Button) || Button == "left"
            ? "click"
            : Button + " click",
    };

    /// <summary>
    /// Modifiers "Ctrl+Shift" give the prefix "Ctrl+Shift+", which is placed directly before the
    /// verb.
    /// </summary>
    string Chord() => string.IsNullOrEmpty(Modifiers) ? "" : Modifiers + "+";
}

/// <summary>What was on screen after a step, as far as a person would say:
/// whether anything is open, what is open, what has the keyboard.</summary>
sealed class SessionAfter
{
    /// <summary>How long the capture waited after the step. Recorded because two
    /// snapshots are only comparable if they were taken at the same point in the
    /// reaction - a popup does not open instantly, and comparing one taken at 90ms
    /// against one taken at 500ms is comparing different moments.</summary>
    public int SettleMs { get; set; }

    /// <summary>Popups and flyouts open in any app window - a ComboBox dropdown,
    /// an open menu or a flyout.</summary>
    public int Popups { get; set; }

    /// <summary>Top-level windows. Counting rather than naming, because names like
    /// "untitled" and "Untitled 1" both occur legitimately and would be noise.</summary>
    public int Windows { get; set; }

    /// <summary>Where the keyboard is now, as the type name and `#Name`.</summary>
    public string Focus { get; set; }
}
