using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Styling;

namespace AvaDevTools.Variants
{
    /// <summary>
    /// The theme variant the application asks its own resources about. <c>ThemeVariantScope.RequestedThemeVariant</c> is what theme resources and
    /// dynamic resource references resolve against, so the app's own resource pipeline gets asked "light, then dark".
    /// </summary>
    internal sealed class ThemeAxis : VariantAxis
    {
        /// <summary>
        /// Read each time Default is built, so Default follows the theme in force at that moment,
        /// not the theme at construction.
        /// </summary>
        private readonly Func<ThemeVariant> _current;

        public ThemeAxis(Func<ThemeVariant> current) => _current = current;

        public override string Id => "theme";
        public override string Name => "Theme";

        public override string Varies =>
            "the theme variant the application is asked to draw itself in — where the white-on-white text nobody has ever seen has been waiting";

        // Light and dark, and nothing else.
        public override IReadOnlyList<VariantChoice> Suggested { get; } =
            [
                new ("light", "Light", () => new Point(ThemeVariant.Light)),
                new ("dark", "Dark", () => new Point(ThemeVariant.Dark)),
            ];

        // Default is Dark when the app is in Light, else Light: inspecting an app should show what its other variant does.
        public override IReadOnlyList<VariantChoice> Default => [_current() == ThemeVariant.Light ? Suggested[1] : Suggested[0]];

        /// <summary>
        /// One theme variant, applied as a requested variant on every top level.
        /// </summary>
        internal sealed class Point : Variant
        {
            private readonly ThemeVariant _variant;
            public Point(ThemeVariant variant) => _variant = variant;

            public override string Axis => "Theme";

            // The variant's key, or "Default" for a variant without one.
            public override string Label => _variant.Key?.ToString() ?? "Default";

            /// <summary>
            /// For example, "Dark" gives "dark". A variant without a key gives "default".
            /// </summary>
            public override string Token => Label.ToLowerInvariant();

            // Requests the variant on every top level through the ledger, so a dialog or menu the application raised while this point is in force
            // resolves the same resources the main tree does, and the session restores it.
            public override bool TryApply(IReadOnlyList<TopLevel> roots, RestoreLedger ledger, out string? refusal)
            {
                refusal = null;
                foreach (var root in roots) ledger.Set(root, ThemeVariantScope.RequestedThemeVariantProperty, _variant);
                return true;
            }

            // Confirmed when at least one top level actually resolves to the requested variant.
            public override bool TryConfirm(IReadOnlyList<TopLevel> roots, out string? refusal)
            {
                var honoured = roots.Any(root => Equals(root.ActualThemeVariant, _variant));
                // The message names the first root's actual variant. With no roots, nothing can be
                // honoured, so an empty list is always refused.
                refusal = honoured ? null : $"the application stayed in {roots.FirstOrDefault()?.ActualThemeVariant.Key ?? "its own theme"} "
                                            + "— nothing here resolves against the theme variant, so there is no other theme to read it in";
                return honoured;
            }
        }
    }
}
