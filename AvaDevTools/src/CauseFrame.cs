namespace AvaDevTools;

/// <summary>
/// One frame of a <see cref="DispatcherWatchdog"/> capture's managed call stack, reduced
/// to what the freeze overlay draws: a label, plus whether the frame is YOUR code.
/// </summary>
/// <param name="Display">"File.cs:123 MethodName" (file/line when symbols were embedded), or "Type.Method" without them.</param>
/// <param name="DeclaringType">The frame's type &#x2014; used to find which loaded assembly it came from.</param>
/// <param name="MethodName">The bare method name (no parameters) &#x2014; for matching UI-thread watchdog stacks against capture-time user frames.</param>
/// <param name="IsUserCode">True when the frame's type lives in YOUR assembly (per UserCodeAssembly).</param>
internal sealed record CauseFrame(string Display, Type? DeclaringType, string? MethodName, bool IsUserCode);
