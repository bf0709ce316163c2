using Avalonia;

namespace AvaDevTools;

/// <summary>
/// One deciding step of a layout verdict, in the engine's natural vocabulary.
/// Every detail is a ready formatted line.
/// </summary>
internal sealed class LayoutExplainStep
{
    /// <summary>
    /// The empty defaults keep every formatted line non-null.
    /// </summary>
    public string Title = "";
    public string Detail = "";
    public bool IsDeciding;
}

internal sealed class LayoutAxisVerdict
{
    public string Axis = ""; // "Width"/"Height" (flat text) or "X"/"Y" (structured)
    public string Text = "";
    // The deciding step of this axis: its final value, decider, property, element and index.
    public double Final;
    public LayoutDecider Decider;
    public AvaloniaProperty? Property;
    public Avalonia.Visual? Element;
    public int StepIndex;
}

internal sealed class LayoutExplanation
{
    public LayoutAxisVerdict Width = new();
    public LayoutAxisVerdict Height = new();
    /// <summary>
    /// Signature joins only Steps' Detail values and Notes. A change to Title or IsDeciding alone
    /// does not change the identity.
    /// </summary>
    public IReadOnlyList<LayoutExplainStep> Steps = [];
    public IReadOnlyList<string> Notes = [];

    // Identity of the explanation for the re-render guard.
    public string Signature()
        => Width.Text + "|" + Height.Text + "|"
           + string.Join("|", Steps.Select(s => s.Detail))
           + "|" + string.Join("|", Notes);
}
