using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Data;

namespace AvaDevTools;

/// <summary>
/// Dissects a live binding expression into its anatomy &#x2014; the parsed path, the chain
/// of nodes/converters/sources and the value at each stage &#x2014; everything the
/// BindingTracePanel shows, gathered in one place.
/// </summary>
/// <remarks>
/// <para>
/// Avalonia (11.x, this tree) does not expose a binding expression's IMMEDIATE source, its
/// path NODES, or a multi-binding's INNER expressions through any public API. They live on
/// internal types &#x2014; <c>UntypedBindingExpressionBase</c>, <c>BindingExpression._nodes</c>,
/// <c>ExpressionNode.Source/Value</c>, <c>MultiBindingExpression.Expressions</c> &#x2014;
/// reached here through cached reflection (mirroring <see cref="ElementInspector"/>'s
/// code-behind probe). Everything degrades to null rather than throwing.
/// </para>
/// <para>
/// The chain — the expression, its nodes and (for a multi-binding) its inner expressions —
/// is what Avalonia actually evaluates, so reading exactly that shows what IS bound, where
/// a fresh <c>AvaloniaObject.GetObservable(property)</c> observation may differ.
/// </para>
/// </remarks>
internal static class BindingInspector
{
    /// <summary>
    /// The anatomy of one binding. <see cref="Steps"/> are the parsed path FROM the binding's
    /// own source on — the same chain <c>BindingExpression</c> walks to find its immediate
    /// source. <see cref="Inner"/> is populated for a multi-binding, one per inner expression.
    /// </summary>
    internal sealed record BindingDetails(
        string Description,
        string Priority,
        string? Mode,
        string? ErrorType,
        object? CurrentValue,
        object? Converter,
        object? ConverterParameter,
        object? FallbackValue,
        object? TargetNullValue,
        string? StringFormat,
        IReadOnlyList<BindingStep> Steps,
        IReadOnlyList<BindingDetails> Inner);

    /// <summary>
    /// One path step: <see cref="Label"/> is the parsed node, <see cref="Source"/> the object
    /// it read from and <see cref="Value"/> the value it resolved to.
    /// </summary>
    internal sealed record BindingStep(string Label, object? Source, object? Value);

    /// <summary>
    /// The members sought are internal or public on internal types, so both visibilities are
    /// searched.
    /// </summary>
    private const BindingFlags AnyInstance = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

    // Each member is looked up once, on the internal type that declares it, so a same-named
    // member on a derived type can't shadow it.
    private static readonly Assembly s_base = typeof(AvaloniaObject).Assembly;

    /// <summary>
    /// Assembly.GetType returns null when the type is absent. Every member below then stays null,
    /// and each reader degrades to null or an empty list.
    /// </summary>
    private static readonly Type? s_untypedType = s_base.GetType("Avalonia.Data.Core.UntypedBindingExpressionBase");
    private static readonly PropertyInfo? s_description = s_untypedType?.GetProperty("Description", AnyInstance);
    private static readonly PropertyInfo? s_priority = s_untypedType?.GetProperty("Priority", AnyInstance);
    private static readonly PropertyInfo? s_errorType = s_untypedType?.GetProperty("ErrorType", AnyInstance);
    /// <summary>
    /// Passing Type.EmptyTypes selects the parameterless overload, which avoids an ambiguous match
    /// if GetValue is overloaded.
    /// </summary>
    private static readonly MethodInfo? s_getValue = s_untypedType?.GetMethod("GetValue", AnyInstance, Type.EmptyTypes);

    private static readonly Type? s_exprType = s_base.GetType("Avalonia.Data.Core.BindingExpression");
    private static readonly FieldInfo? s_exprNodes = s_exprType?.GetField("_nodes", AnyInstance);
    private static readonly FieldInfo? s_exprMode = s_exprType?.GetField("_mode", AnyInstance);
    private static readonly PropertyInfo? s_exprConverter = s_exprType?.GetProperty("Converter", AnyInstance);
    private static readonly PropertyInfo? s_exprConverterParameter = s_exprType?.GetProperty("ConverterParameter", AnyInstance);
    private static readonly PropertyInfo? s_exprFallback = s_exprType?.GetProperty("FallbackValue", AnyInstance);
    private static readonly PropertyInfo? s_exprTargetNull = s_exprType?.GetProperty("TargetNullValue", AnyInstance);
    private static readonly PropertyInfo? s_exprStringFormat = s_exprType?.GetProperty("StringFormat", AnyInstance);

    private static readonly Type? s_multiType = s_base.GetType("Avalonia.Data.Core.MultiBindingExpression");
    private static readonly PropertyInfo? s_multiExpressions = s_multiType?.GetProperty("Expressions", AnyInstance);
    private static readonly PropertyInfo? s_multiConverter = s_multiType?.GetProperty("Converter", AnyInstance);
    private static readonly PropertyInfo? s_multiConverterParameter = s_multiType?.GetProperty("ConverterParameter", AnyInstance);
    private static readonly PropertyInfo? s_multiFallback = s_multiType?.GetProperty("FallbackValue", AnyInstance);
    private static readonly PropertyInfo? s_multiTargetNull = s_multiType?.GetProperty("TargetNullValue", AnyInstance);

    private static readonly Type? s_nodeType = s_base.GetType("Avalonia.Data.Core.ExpressionNodes.ExpressionNode");
    private static readonly PropertyInfo? s_nodeSource = s_nodeType?.GetProperty("Source", AnyInstance);
    private static readonly PropertyInfo? s_nodeValue = s_nodeType?.GetProperty("Value", AnyInstance);

    // Per node type, its PropertyName property (null for nodes that read no property).
    private static readonly ConcurrentDictionary<Type, PropertyInfo?> s_nodePropertyNames = new();

    /// <summary>The binding expression behind the target's property, or null when there is none.</summary>
    public static object? TryGetExpression(AvaloniaObject target, AvaloniaProperty property)
    {
        // Any exception from the lookup is reported the same way as "no binding".
        try { return BindingOperations.GetBindingExpressionBase(target, property); }
        catch { return null; }
    }

    /// <summary>
    /// Every property a binding path reads, as (source object, property name) pairs &#x2014;
    /// for a multi-binding, those of its inner expressions too. Whatever was read before a
    /// failure is still returned.
    /// </summary>
    public static List<(object Source, string PropertyName)> CollectPropertySteps(object expression)
    {
        var result = new List<(object Source, string PropertyName)>();
        // The list is shared with the recursive walk, so pairs gathered before an exception are
        // still returned.
        try { CollectPropertyStepsCore(expression, result, depth: 0); }
        catch { }
        return result;
    }

    private static void CollectPropertyStepsCore(object expression, List<(object Source, string PropertyName)> result, int depth)
    {
        // Comparing with true makes a missing type (null) count as "not this kind of expression".
        if (s_exprType?.IsInstanceOfType(expression) == true && s_exprNodes?.GetValue(expression) is IEnumerable nodes)
        {
            foreach (object? node in nodes)
            {
                if (node is null) continue;
                // Caches per runtime node type, including a null result, so node types without
                // PropertyName are not probed again on every call. Being concurrent, it tolerates
                // calls from several threads.
                PropertyInfo? nameProperty = s_nodePropertyNames.GetOrAdd(
                    node.GetType(), type => type.GetProperty("PropertyName", AnyInstance));
                // A pair is added only when the node has a string PropertyName and an
                // already-resolved non-null source. Nodes that have not yet reached a source are
                // skipped, not recorded with a null source.
                if (nameProperty?.GetValue(node) is string name && Get(s_nodeSource, node) is { } source)
                    result.Add((source, name));
            }
        }

        // Depth-bounded: a multi-binding's inner could in principle be another multi-binding.
        if (depth < 3 && s_multiType?.IsInstanceOfType(expression) == true
            && s_multiExpressions?.GetValue(expression) is IEnumerable exprs)
            foreach (object? e in exprs)
                if (e is not null)
                    CollectPropertyStepsCore(e, result, depth + 1);
    }

    /// <summary>The binding's error type, or null when it has none.</summary>
    public static string? TryGetErrorType(object expression)
    {
        string? errorType = Get(s_errorType, expression)?.ToString();
        // The error type is stringified from an enum, and "None" means no error, so it is reported
        // as null.
        return errorType is null or "None" ? null : errorType;
    }

    /// <summary>
    /// Reads a binding directly off the expression Avalonia holds &#x2014; its description, error,
    /// current value, parsed path (with each step's source and value) and, for a
    /// multi-binding, every inner expression too. Null when reading it fails.
    /// </summary>
    public static BindingDetails? Inspect(object expression)
    {
        try { return InspectCore(expression, depth: 0); }
        catch { return null; }
    }

    private static BindingDetails? InspectCore(object expression, int depth)
    {
        // A multi-binding is not a path expression, so it has no steps; its chain comes from its
        // inner expressions.
        bool isPath = s_exprType?.IsInstanceOfType(expression) == true;
        bool isMulti = s_multiType?.IsInstanceOfType(expression) == true;
        var steps = new List<BindingStep>();
        if (isPath)
        {
            // _nodes enumerates the path's nodes in order.
            if (s_exprNodes?.GetValue(expression) is IEnumerable nodes)
            {
                foreach (object? node in nodes)
                {
                    if (node is null) continue;
                    steps.Add(new BindingStep(NodeLabel(node), Get(s_nodeSource, node), Get(s_nodeValue, node)));
                }
            }
        }

        var inner = new List<BindingDetails>();

        // Depth-bounded: a multi-binding's inner could in principle be another multi-binding.
        if (isMulti && depth < 3 && s_multiExpressions?.GetValue(expression) is IEnumerable exprs)
            foreach (object? e in exprs)
                if (e is not null)
                    inner.Add(InspectCore(e, depth + 1)!);

        string? errorType = Get(s_errorType, expression)?.ToString();
        // Falls back to the runtime type name so the panel always has some heading.
        string? description = Get(s_description, expression) as string ?? expression.GetType().Name;
        // Priority is a non-null string in the record, so a missing value becomes "" rather than
        // null.
        string? priority = Get(s_priority, expression)?.ToString() ?? "";
        // Only path expressions have a _mode field; for anything else the mode is reported as
        // null.
        string? mode = isPath ? Get(s_exprMode, expression)?.ToString() : null;
        // When the expression is neither a path nor a multi-binding, the path-type getters run
        // against an instance of another type; PropertyInfo.GetValue throws for that, and Get
        // turns it into null.
        return new BindingDetails(
            description, priority, mode,
            errorType is null or "None" ? null : errorType,
            Invoke(s_getValue, expression),
            Get(isMulti ? s_multiConverter : s_exprConverter, expression),
            Get(isMulti ? s_multiConverterParameter : s_exprConverterParameter, expression),
            Get(isMulti ? s_multiFallback : s_exprFallback, expression),
            Get(isMulti ? s_multiTargetNull : s_exprTargetNull, expression),
            isPath ? Get(s_exprStringFormat, expression) as string : null,
            steps, inner);
    }

    /// <summary>
    /// A path node as readable text. Nodes format themselves via their internal BuildString;
    /// when that isn't found or writes nothing, the node type's name (without a trailing
    /// "Node") is the next-best label.
    /// </summary>
    private static string NodeLabel(object node)
    {
        try
        {
            // Looked up on each node's runtime type and not cached. Only the overload taking a
            // single StringBuilder matches.
            MethodInfo? build = node.GetType().GetMethod(
                "BuildString", AnyInstance, new[] { typeof(StringBuilder) });
            if (build is not null)
            {
                var sb = new StringBuilder();
                build.Invoke(node, new object[] { sb });
                // An empty builder falls through to the type-name label instead of showing a blank
                // step.
                if (sb.Length > 0) return sb.ToString();
            }
        }
        catch { }

        string type = node.GetType().Name;
        // Drops the four characters of the "Node" suffix, e.g. "PropertyAccessorNode" becomes
        // "PropertyAccessor". A type named just "Node" yields an empty label.
        return type.EndsWith("Node", StringComparison.Ordinal) ? type[..^4] : type;
    }

    /// <summary>
    /// Returns null both for a member that was not found and for one whose getter threw, so callers
    /// cannot tell the two apart.
    /// </summary>
    private static object? Get(PropertyInfo? property, object instance)
    { try { return property?.GetValue(instance); } catch { return null; } }

    private static object? Get(FieldInfo? field, object instance)
    { try { return field?.GetValue(instance); } catch { return null; } }

    private static object? Invoke(MethodInfo? method, object instance)
    { try { return method?.Invoke(instance, null); } catch { return null; } }
}
