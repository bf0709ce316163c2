/*
 * Holds shared identifiers: string constants for check kinds and step kinds, the tool's version
 * string, and small enums for layout deciders, performance kinds, problem origin and severity,
 * tab-order source, timeline lanes and 3D tree modes.
 */
namespace AvaDevTools;

static class CheckKinds
{
    public const string Exists = "exists";
    public const string Gone = "gone";
    public const string Property = "property";
    public const string NoNewProblems = "no_new_problems";
    public const string NoBindingErrors = "no_binding_errors";
}

static class DevToolsVersion
{
    public const string Current = "12.1.8";
}

enum LayoutDecider { Explicit, Max, Min, ParentSlot, Content }

enum PerfKind { Frame, Layout }

enum ProblemOrigin { Logged, Scan, Variant }
enum ProblemSeverity { Warning, Error }

/// <summary>
/// Step kinds use the same lowercase, underscore-separated spelling as CheckKinds, so both sets
/// read alike as text.
/// </summary>
static class StepKinds
{
    public const string Click = "click";
    public const string Hover = "hover";
    public const string Drag = "drag";
    public const string Scroll = "scroll";
    public const string PressKey = "press_key";
    public const string TypeText = "type_text";
    public const string Focus = "focus";
    public const string WaitFor = "wait_for";
    public const string Check = "check";
}

enum TabOrderSource { Framework, Computed }

enum TimelineLane { Event, Property, Notify, Focus, Error, Perf, Input }

enum View3DTreeMode { VisualMerged, VisualAll, Logical }
