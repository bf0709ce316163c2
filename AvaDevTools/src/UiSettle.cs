using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace AvaDevTools;

/// <summary>
/// Lets the UI catch up with what was just done to it: layout runs, bindings land, the frame is
/// rendered, and whatever was posted in reaction gets its turn — before anything is read back.
/// </summary>
internal static class UiSettle
{
    /// <summary>
    /// Two passes: the work done in the first pass (a layout that changed a size, a handler that
    /// posted more work) settles in the second.
    /// </summary>
    private const int Passes = 2;

    /// <summary>Settles one top level.</summary>
    public static Task SettleAsync(TopLevel? root) => SettleAllAsync(root is null ? [] : [root]);

    /// <summary>Settles every top level; the dispatcher is shared, so each pass waits once for all of them.</summary>
    public static async Task SettleAllAsync(IReadOnlyList<TopLevel> roots)
    {
        for (var pass = 0; pass < Passes; pass++)
        {
            // Layout first, so the jobs below run against the sizes the next frame will show.
            foreach (var root in roots)
                root.UpdateLayout();
            // Each wait returns only after every job of a higher priority queued before it has run:
            // render-priority work first, then the background work that follows a frame.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        }
    }
}
