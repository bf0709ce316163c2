using Avalonia.Media;

namespace AvaDevTools.Tree;

/// <summary>
/// The value-tracking lane's mark for one tree line: the color of the element's value group, and for
/// a line that stands in for other elements up to two more group colors underneath.
/// </summary>
/// <param name="Color">The first (or only) group color.</param>
/// <param name="Second">A second group color under a covering line; null when there is none.</param>
/// <param name="Third">A third group color under a covering line; null when there is none.</param>
/// <param name="HasProperty">
/// True only on an element line whose type has the tracked property: such a line is drawn as a full
/// mark, every other line (closing, covering, or a type without the property) as a lighter one.
/// </param>
internal readonly record struct TrackMark(Color Color, Color? Second, Color? Third, bool HasProperty);
