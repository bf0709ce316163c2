using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AvaDevTools.Variants;

/// <summary>
/// Whether the intended reading direction still comes through when the layout runs the other way.
/// A screen that hard-codes positions rather than leaning on the flow direction looks right only in
/// the direction it was designed in.
/// </summary>
/// <remarks>
/// The flow direction is set on every root together, so a multi-window application does not end up with
/// one window flipped and another not. Setting the flow does not change the culture: visible strings
/// stay as they are and only the layout turns. Restoration puts back a root's own local value where it
/// had one and otherwise returns it to inheritance.
/// </remarks>
internal sealed class TextDirectionAxis : VariantAxis
{
    public override string Id => "direction";
    public override string Name => "Text direction";

    public override string Varies =>
        $"the direction text and layout run in — the half an application mirrors for free, and the half it does not";

    public override IReadOnlyList<VariantChoice> Default => new[] { Suggested[0] };   // right-to-left — the direction that finds the fixed coordinate

    // The only orders text is written in.
    public override IReadOnlyList<VariantChoice> Suggested { get; } = new VariantChoice[]
    {
        new("rtl", "Right to left", () => new Point(FlowDirection.RightToLeft)),
        new("ltr", "Left to right", () => new Point(FlowDirection.LeftToRight)),
    };

    internal sealed class Point(FlowDirection direction) : Variant
    {
        private bool _alreadyThere;      // derived in TryApply, where the roots are first available

        public override string Axis => "Text direction";
        /// <summary>
        /// Any direction other than RightToLeft is labelled left to right.
        /// </summary>
        public override string Label => direction == FlowDirection.RightToLeft ? "Right to left" : "Left to right";
        public override string Token => direction == FlowDirection.RightToLeft ? "rtl" : "ltr";

        public override bool TryApply(IReadOnlyList<TopLevel> roots, RestoreLedger ledger, out string refusal)
        {
            refusal = null;
            // Read before the loop below sets the property, since afterwards every root would
            // match. With no roots this stays false, so TryConfirm does not refuse.
            _alreadyThere = roots.Count > 0 && roots.All(root => root.FlowDirection == direction);
            foreach (var root in roots)
                ledger.Set(root, Visual.FlowDirectionProperty, direction);
            return true;
        }

        public override bool TryConfirm(IReadOnlyList<TopLevel> roots, out string refusal)
        {
            refusal = _alreadyThere
                ? $"the application already runs {Label.ToLowerInvariant()} — there is no other direction here to read it in"
                : null;
            return !_alreadyThere;
        }
    }
}
