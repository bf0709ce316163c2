using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;

namespace AvaDevTools.Variants
{
    /// <summary>
    /// How large the theme makes the application's text. A point here hands the application's own font-size resources a scale, and the finding is
    /// <b>what fails to get bigger when the rest of the text does</b>: a size hard-coded on the element, or a size bound to a resource that does not
    /// exist.
    /// </summary>
    internal sealed class TextScaleAxis : VariantAxis
    {
        public override string Id => "text";
        public override string Name => "Text scale";

        public override string Varies =>
            "the size of every piece of text the theme hands out, the way the operating system's text-size setting does — "
            + "and what stays put is the finding";

        // 125% to 300%; 200% is the default, the scale that makes unmeasured text visible on a screenshot.
        public override IReadOnlyList<VariantChoice> Suggested { get; } =
            [Percent(125), Percent(150), Percent(200), Percent(300)];

        /// <summary>
        /// Index 2 is 200%, so this depends on the order of Suggested.
        /// </summary>
        public override IReadOnlyList<VariantChoice> Default => [Suggested[2]];
        public override string TypedHint => "175";

        public override bool TryParse(string typed, out VariantChoice? choice, out string? why)
        {
            choice = null;
            // Trailing percent signs and spaces are stripped, so "175", "175%" and "175 %" all
            // read as 175.
            var trimmed = typed.Trim().TrimEnd('%', ' ');
            // Invariant culture makes "112.5" parse the same way in every locale.
            if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
            {
                why = $"“{typed}” is not a percentage. Text scale takes a number: 175, or 175%.";
                return false;
            }

            // 25–800. Outside that range a pass measures a layout nothing could be read in.
            if (percent is < VariantLimits.MinScalePercent or > VariantLimits.MaxScalePercent)
            {
                why = $"{percent:0.#}% is outside {VariantLimits.MinScalePercent:0}–{VariantLimits.MaxScalePercent:0}% — beyond that a pass measures a layout nothing could be read in.";
                return false;
            }

            choice = Percent(percent);
            why = null;
            return true;
        }

        /// <summary>
        /// The token and label round to one decimal, while the factor keeps full precision. For
        /// example, 112.5 gives token "112.5", label "112.5%" and factor 1.125.
        /// </summary>
        private static VariantChoice Percent(double percent) =>
            new(percent.ToString("0.#", CultureInfo.InvariantCulture),
                percent.ToString("0.#", CultureInfo.InvariantCulture) + "%",
                () => new Point(percent / 100d));

        internal sealed class Point : Variant
        {
            private readonly double _factor;
            public Point(double factor) => _factor = factor;

            public double Factor => _factor;

            public override string Axis => "Text scale";
            public override string Label => (_factor * 100d).ToString("0.#", CultureInfo.InvariantCulture) + "%";
            public override string Token => (_factor * 100d).ToString("0.#", CultureInfo.InvariantCulture);
            public override bool ExpectsTextToScale => true;

            // Two places are scaled, both through the ledger so a restore puts them back:
            //
            //   • every font-size resource found in the tree, overridden in the top level's own dictionary at its resolved size times the factor;
            //   • the top level's own FontSize, which text without a size resource inherits.
            //
            // A point that finds no font-size resource to scale refuses.
            public override bool TryApply(IReadOnlyList<TopLevel> roots, RestoreLedger ledger, out string? refusal)
            {
                var scaled = 0;
                foreach (var root in roots)
                {
                    // Taken before anything is scaled, so the root's FontSize is multiplied once,
                    // from its original value.
                    var rootSize = root.FontSize;
                    foreach (var key in FontSizeKeys(root))
                    {
                        // The key is resolved for the root's actual theme variant. A key that
                        // resolves to something other than a double is skipped.
                        if (!root.TryFindResource(key, root.ActualThemeVariant, out var found) || found is not double size) continue;

                        // Whether the top level's own dictionary held the key decides the restore: put the old value back, or remove the one added here.
                        var hadLocal = root.Resources.TryGetValue(key, out var own);
                        ledger.Record(() =>
                        {
                            if (hadLocal) root.Resources[key] = own;
                            else root.Resources.Remove(key);
                        });
                        // The override is based on the resolved size, not the dictionary entry
                        // that was found. For example, a resource resolving to 14 at 200% becomes
                        // 28.
                        root.Resources[key] = size * _factor;
                        scaled++;
                    }

                    ledger.Set(root, TemplatedControl.FontSizeProperty, rootSize * _factor);
                }

                // The count is per root per key, and only whether it is zero matters.
                refusal = scaled == 0 ? "no font-size resources to scale — every size in this app is written on the element" : null;
                return scaled > 0;
            }

            /// <summary>
            /// Keys ending in "FontSize", matched case-sensitively, whose value is a double in any
            /// dictionary in the tree. Distinct means a key defined in several dictionaries is
            /// scaled once per root.
            /// </summary>
            private static IEnumerable<object> FontSizeKeys(TopLevel root) =>
                ResourceWalker.EnumerateTree(root)
                    .Where(d => d.Value is double && d.Key is string k && k.EndsWith("FontSize", StringComparison.Ordinal))
                    .Select(d => d.Key)
                    .Distinct();
        }
    }
}
