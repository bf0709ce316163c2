/*
 * Build copies the source brush's stops into mutable StopModel objects and its geometry into local
 * variables, and the nested functions share them. RebuildStops creates one row per stop, and the
 * geometry and spread rows are created once. Every edit changes a model or a local and then calls
 * Commit. Commit composes a fresh brush through BuildGradient, paints the preview with it and
 * passes it to the caller's apply callback. The first preview is painted without calling apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace AvaDevTools
{
    /// <summary>
    /// Inline editor for <see cref="IGradientBrush"/> values: build a gradient by editing stops (color + offset)
    /// and the brush geometry – start/end points for a linear brush, center/origin/radii for a radial one,
    /// angle for a conic one – and apply the composed brush on every change.
    /// </summary>
    internal static class GradientBrushEditor
    {
        /// <summary>
        /// Returns the editor panel. The callback receives a new brush object on each committed
        /// edit. The source brush itself is never changed.
        /// </summary>
        public static Control Build(IGradientBrush source, Action<IBrush> apply)
        {
            // The stops are copied so edits never touch the source's collection. A source with no
            // stops gets one white stop at offset 0, so the list is never empty.
            var stops = source.GradientStops.Select(s => new StopModel { Color = s.Color, Offset = s.Offset }).ToList();
            if (stops.Count == 0)
                stops.Add(new StopModel { Color = Colors.White, Offset = 0 });

            var linear = source as ILinearGradientBrush;
            var radial = source as IRadialGradientBrush;
            var conic = source as IConicGradientBrush;
            // Geometry the source brush doesn't carry starts from defaults.
            var startPoint = linear?.StartPoint ?? RelativePoint.TopLeft;
            var endPoint = linear?.EndPoint ?? RelativePoint.BottomRight;
            // A radial source supplies the center first, then a conic one. Any other source gets
            // the middle of the box.
            var center = radial?.Center ?? conic?.Center ?? RelativePoint.Center;
            var gradientOrigin = radial?.GradientOrigin ?? RelativePoint.Center;
            var radiusX = radial?.RadiusX ?? RelativeScalar.Middle;
            var radiusY = radial?.RadiusY ?? RelativeScalar.Middle;
            var angle = conic?.Angle ?? 0;
            var spread = source.SpreadMethod;

            var preview = new Border
            {
                Height = 26,
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                BorderBrush = Palette.PanelBorder,
            };
            var stopsPanel = new StackPanel { Spacing = 3 };

            // The brush kind follows the source: radial, conic, or linear for everything else.
            // Opacity and transform are copied from the source on every build. Stops are added
            // sorted by offset, but the stops list itself keeps its order. For example, models at
            // 0.8 and 0.2 become stops 0.2 and 0.8, while the rows still show 0.8 first.
            IBrush BuildGradient()
            {
                GradientBrush built = source switch
                {
                    IRadialGradientBrush _ => new RadialGradientBrush { Center = center, GradientOrigin = gradientOrigin, RadiusX = radiusX, RadiusY = radiusY },
                    IConicGradientBrush _ => new ConicGradientBrush { Center = center, Angle = angle },
                    _ => new LinearGradientBrush { StartPoint = startPoint, EndPoint = endPoint },
                };
                built.Opacity = source.Opacity;
                built.SpreadMethod = spread;
                built.Transform = source.Transform;
                built.TransformOrigin = source.TransformOrigin;
                foreach (var s in stops.OrderBy(s => s.Offset))
                    built.GradientStops.Add(new GradientStop(s.Color, s.Offset));
                return built;
            }

            // The preview is repainted before apply runs, so it still shows the edit if the
            // callback throws.
            void Commit()
            {
                var gradient = BuildGradient();
                preview.Background = gradient;
                apply(gradient);
            }

            // Clears and recreates every row. Each row's removal rule depends on the stop count,
            // so this must run again after any add or remove. Each row's handlers capture that
            // row's own StopModel.
            void RebuildStops()
            {
                stopsPanel.Children.Clear();
                for (var i = 0; i < stops.Count; i++)
                {
                    var model = stops[i];
                    var swatch = new Border
                    {
                        Width = 16,
                        Height = 16,
                        CornerRadius = new CornerRadius(3),
                        Background = new SolidColorBrush(model.Color),
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    var flyout = new Flyout();
                    // A new ColorView is made each time the flyout opens, seeded with the stop's
                    // current color. Its handler is attached only to that new instance. Each color
                    // change commits immediately.
                    flyout.Opening += (_, _) =>
                    {
                        flyout.Content = new ColorView
                        {
                            Color = model.Color,
                        };
                        if (flyout.Content is ColorView cv)
                        {
                            cv.ColorChanged += (_, e) =>
                            {
                                model.Color = e.NewColor;
                                swatch.Background = new SolidColorBrush(e.NewColor);
                                Commit();
                            };
                        }
                    };
                    var colorButton = new Button
                    {
                        Padding = new Thickness(2),
                        MinHeight = 0,
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        Content = swatch,
                        Flyout = flyout,
                        Cursor = new Cursor(StandardCursorType.Hand),
                    };
                    ToolTip.SetTip(colorButton, "Pick stop color");

                    // The offset is shown with up to three decimals in invariant form, so 0.33333
                    // appears as "0.333".
                    var offsetBox = new TextBox { Text = model.Offset.ToString("0.###", CultureInfo.InvariantCulture), Width = 56, FontSize = 11, FontFamily = Palette.Mono, MinHeight = 22, Padding = new Thickness(4, 2), VerticalAlignment = VerticalAlignment.Center };
                    ToolTip.SetTip(offsetBox, "Stop offset 0…1 — Enter applies");
                    offsetBox.KeyDown += (_, e) =>
                    {
                        if (e.Key != Avalonia.Input.Key.Enter) return;
                        // The invariant parse comes first. If it fails, the current culture is
                        // tried, so "0,5" still reads as 0.5 in a culture whose decimal separator
                        // is a comma.
                        if (double.TryParse(offsetBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
                            double.TryParse(offsetBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                        {
                            // Out-of-range input is clamped rather than rejected, so 1.7 becomes 1
                            // and -0.2 becomes 0. The box is then rewritten with the stored value,
                            // and any earlier error tooltip is replaced.
                            model.Offset = Math.Clamp(value, 0, 1);
                            offsetBox.Text = model.Offset.ToString("0.###", CultureInfo.InvariantCulture);
                            ToolTip.SetTip(offsetBox, "Stop offset 0…1 — Enter applies");
                            Commit();
                        }
                        else
                        {
                            ToolTip.SetTip(offsetBox, $"'{offsetBox.Text}' is not a number");
                        }
                        // Enter is marked handled whether or not the parse succeeded.
                        e.Handled = true;
                    };

                    // Removing is disabled at two stops or fewer. An editor that started from one
                    // stop can only grow.
                    var canRemove = stops.Count > 2;
                    var removeButton = new Button
                    {
                        Content = "✕",
                        FontSize = 10,
                        Padding = new Thickness(4, 1),
                        MinHeight = 0,
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        Foreground = Palette.TextSecondary,
                        IsEnabled = canRemove,
                        Cursor = new Cursor(StandardCursorType.Hand),
                    };
                    ToolTip.SetTip(removeButton, canRemove ? "Remove stop" : "A gradient keeps at least two stops");
                    removeButton.Click += (_, _) =>
                    {
                        // The model is removed by reference. The rebuild then refreshes every
                        // row's removal state.
                        stops.Remove(model);
                        RebuildStops();
                        Commit();
                    };

                    stopsPanel.Children.Add(new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 5,
                        Children = { colorButton, offsetBox, removeButton },
                    });
                }
            }

            var addStopButton = new Button { Content = "+ Add stop", FontSize = 11, Padding = new Thickness(6, 2), MinHeight = 0, HorizontalAlignment = HorizontalAlignment.Left };
            addStopButton.Click += (_, _) =>
            {
                // The new stop takes the color of the last stop in list order, which is not
                // necessarily the highest offset, and sits at 0.5. The list is never empty here,
                // because removal stops at two.
                stops.Add(new StopModel { Color = stops[^1].Color, Offset = 0.5 });
                RebuildStops();
                Commit();
            };

            var panel = new StackPanel
            {
                Name = "GradientEditor",
                Spacing = 6,
                MinWidth = 240,
                MaxWidth = 320,
                Children =
                {
                    preview,
                    stopsPanel,
                    addStopButton,
                },
            };

            // These rows match the brush kinds chosen in BuildGradient. Each setter updates the
            // captured local before committing, so later builds see the new value.
            if (source is IRadialGradientBrush)
            {
                panel.Children.Add(RelativePointRow("Center", center, v => { center = v; Commit(); }));
                panel.Children.Add(RelativePointRow("Origin", gradientOrigin, v => { gradientOrigin = v; Commit(); }));
                panel.Children.Add(ScalarRow("Radius X", radiusX, v => { radiusX = v; Commit(); }));
                panel.Children.Add(ScalarRow("Radius Y", radiusY, v => { radiusY = v; Commit(); }));
            }
            else if (source is IConicGradientBrush)
            {
                panel.Children.Add(RelativePointRow("Center", center, v => { center = v; Commit(); }));
                panel.Children.Add(DoubleRow("Angle", angle, v => { angle = v; Commit(); }));
            }
            else
            {
                panel.Children.Add(RelativePointRow("Start", startPoint, v => { startPoint = v; Commit(); }));
                panel.Children.Add(RelativePointRow("End", endPoint, v => { endPoint = v; Commit(); }));
            }

            var spreadCombo = new ComboBox
            {
                ItemsSource = Enum.GetValues<GradientSpreadMethod>(),
                SelectedItem = spread,
                FontSize = 11,
                MinHeight = 22,
            };
            // The handler is attached after SelectedItem is set, so building the combo does not
            // trigger a commit.
            spreadCombo.SelectionChanged += (_, _) =>
            {
                if (spreadCombo.SelectedItem is GradientSpreadMethod method)
                {
                    spread = method;
                    Commit();
                }
            };
            panel.Children.Add(LabeledRow("Spread", spreadCombo));

            // This first build paints only the preview. It does not call apply, so opening the
            // editor leaves the target unchanged.
            RebuildStops();
            preview.Background = BuildGradient();
            return panel;
        }

        /// <summary>
        /// Any parse exception from RelativePoint.Parse is caught in TextRow and shown as the box's
        /// tooltip.
        /// </summary>
        private static Control RelativePointRow(string label, RelativePoint current, Action<RelativePoint> apply) =>
            TextRow(label, current.ToString(), text => apply(RelativePoint.Parse(text)));

        /// <summary>
        /// Unlike the stop offset box, only the invariant culture is accepted here, so "0,5" fails.
        /// </summary>
        private static Control DoubleRow(string label, double current, Action<double> apply) =>
            TextRow(label, current.ToString("0.##", CultureInfo.InvariantCulture), text => apply(double.Parse(text, CultureInfo.InvariantCulture)));

        private static Control ScalarRow(string label, RelativeScalar current, Action<RelativeScalar> apply) =>
            TextRow(label, FormatScalar(current), text => apply(ParseScalar(text)));

        /// <summary>Parses "50%" as a relative scalar or "0.5" as an absolute one.</summary>
        private static RelativeScalar ParseScalar(string text)
        {
            // For example, " 50% " trims to "50%" and becomes 0.5 Relative, while "12" becomes 12
            // Absolute.
            text = text.Trim();
            return text.EndsWith('%')
                ? new RelativeScalar(double.Parse(text[..^1], CultureInfo.InvariantCulture) / 100.0, RelativeUnit.Relative)
                : new RelativeScalar(double.Parse(text, CultureInfo.InvariantCulture), RelativeUnit.Absolute);
        }

        /// <summary>
        /// This is the inverse of ParseScalar, with up to two decimals: 0.5 Relative shows as "50%"
        /// and 3 Absolute shows as "3".
        /// </summary>
        private static string FormatScalar(RelativeScalar scalar) =>
            scalar.Unit == RelativeUnit.Relative
                ? (scalar.Scalar * 100.0).ToString("0.##", CultureInfo.InvariantCulture) + "%"
                : scalar.Scalar.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// The value is applied only on Enter. An exception from parsing or from apply is shown as
        /// the tooltip, and success clears it. Null text is passed on as an empty string.
        /// </summary>
        private static Control TextRow(string label, string current, Action<string> apply)
        {
            var box = new TextBox { Text = current, FontSize = 11, FontFamily = Palette.Mono, MinHeight = 22, Padding = new Thickness(4, 2), VerticalAlignment = VerticalAlignment.Center };
            box.KeyDown += (_, e) =>
            {
                if (e.Key != Avalonia.Input.Key.Enter) return;
                try { apply(box.Text ?? ""); ToolTip.SetTip(box, null); }
                catch (Exception ex) { ToolTip.SetTip(box, ex.Message); }
                e.Handled = true;
            };
            return LabeledRow(label, box);
        }

        private static Control LabeledRow(string label, Control editor)
        {
            // The label column is fixed at 64 pixels, and the editor takes the rest.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("64,*") };
            var text = new TextBlock { Text = label, FontSize = 11, Foreground = Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(text, 0);
            Grid.SetColumn(editor, 1);
            row.Children.Add(text);
            row.Children.Add(editor);
            return row;
        }

        /// <summary>
        /// This is a class with fields, so every closure holding the same reference sees edits.
        /// Reference identity is what List.Remove matches.
        /// </summary>
        private sealed class StopModel
        {
            public Color Color;
            public double Offset;
        }
    }
}
