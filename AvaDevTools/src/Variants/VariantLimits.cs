/*
 * Fixed bounds for variants: scale from 25 to 800 percent, and width and height each from 120 to
 * 8000.
 */
namespace AvaDevTools.Variants;

static class VariantLimits
{
    public const double MinScalePercent = 25d;
    public const double MaxScalePercent = 800d;
    public const double NarrowestWidth = 120d;
    public const double WidestWidth = 8000d;
    public const double ShortestHeight = 120d;
    public const double TallestHeight = 8000d;
}
