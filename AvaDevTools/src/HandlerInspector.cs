using System.Reflection;
using Avalonia.Interactivity;

namespace AvaDevTools;

/// <summary>
/// One listener attached to a control: its display name for the tooltip and, when the source
/// type is resolvable, a type reference the stack highlighter can test against.
/// </summary>
internal sealed record HandlerInfo(
    string Display,
    Type? DeclaringType,
    string MethodName,
    RoutingStrategies? Routes = null);

internal static class HandlerInspector
{
    /// <summary>
    /// Looked up once. If the field is absent, every call returns null.
    /// </summary>
    private static readonly FieldInfo? s_eventHandlers =
        typeof(Interactive).GetField("_eventHandlers", BindingFlags.Instance | BindingFlags.NonPublic);

    private static PropertyInfo? s_handler, s_handledEventsToo, s_routes;
    private static Type? s_subscriptionType;

    /// <summary>
    /// Names every listener attached to <paramref name="element"/> for <paramref name="routedEvent"/>,
    /// or null when the collection cannot be read. Avalonia keeps it in a non-public dictionary.
    /// </summary>
    public static List<HandlerInfo>? TryGetHandlers(Interactive element, RoutedEvent routedEvent)
    {
        try
        {
            // A missing entry, or one that is not enumerable, returns null rather than an empty
            // list.
            if (s_eventHandlers?.GetValue(element) is not System.Collections.IDictionary dict ||
                !dict.Contains(routedEvent) ||
                dict[routedEvent] is not System.Collections.IEnumerable subscriptions)
                return null;

            var result = new List<HandlerInfo>();
            foreach (object? subscription in subscriptions)
            {
                if (subscription is null) continue;
                // Property lookups are cached for the last subscription type seen and re-resolved
                // only when that type changes.
                Resolve(subscription.GetType());

                if (s_handler?.GetValue(subscription) is not Delegate del) continue;
                var method = del.Method;

                var declaring = UserType(method.DeclaringType);
                // A missing or non-bool property reads as false.
                bool handledEventsToo = s_handledEventsToo?.GetValue(subscription) as bool? == true;

                // Null when unreadable. RunsOn then shows the handler on every route.
                var routes = s_routes?.GetValue(subscription) as RoutingStrategies?;
                result.Add(new HandlerInfo(
                    $"{declaring?.Name ?? "?"}.{method.Name}" + (handledEventsToo ? " (handledEventsToo)" : ""),
                    declaring,
                    method.Name,
                    routes));
            }

            // An empty result also returns null, so the caller checks a single "nothing found"
            // value.
            return result.Count > 0 ? result : null;
        }
        catch
        {
            return null;
        }
    }

    private static void Resolve(Type subscriptionType)
    {
        if (s_subscriptionType == subscriptionType) return;
        s_subscriptionType = subscriptionType;

        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        s_handler           = subscriptionType.GetProperty("Handler", flags);
        s_handledEventsToo  = subscriptionType.GetProperty("HandledEventsToo", flags);
        s_routes            = subscriptionType.GetProperty("Routes", flags);
    }

    /// <summary>
    /// Whether <paramref name="handler"/> is invoked for a tunnel raise (<paramref name="tunnel"/> true)
    /// or a bubble or direct raise (false).
    /// </summary>
    public static bool RunsOn(HandlerInfo handler, bool tunnel)
    {
        if (handler.Routes is not { } routes) return true;   // couldn't tell; show it anywhere
        // Direct is grouped with Bubble, so a Direct-only handler is never shown for a tunnel
        // raise.
        return tunnel
            ? (routes & RoutingStrategies.Tunnel) != 0
            : (routes & (RoutingStrategies.Bubble | RoutingStrategies.Direct)) != 0;
    }

    /// <summary>A closure inside <c>OnLoaded</c> reports as <c>Page2.&lt;OnLoaded&gt;b__3_0</c>.</summary>
    private static Type? UserType(Type? type)
    {
        // Climbs out of generated closure types. A lambda in "<>c" reports the class that declares
        // it.
        while (type is not null && type.Name.StartsWith('<'))
            type = type.DeclaringType;
        return type;
    }
}
