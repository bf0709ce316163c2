using System.Text.Json;

namespace Zaldelin.Shared.IPC;

public class IpcMessage
{
    public IpcCommand Command { get; set; }
    public string? Payload { get; set; }

    /// <summary>
    /// The string is stored as-is, not serialized. GetPayload&lt;T&gt; expects JSON, so pair it
    /// with For&lt;T&gt;.
    /// </summary>
    public static IpcMessage For(IpcCommand command, string? payload = null) => new()
    {
        Command = command,
        Payload = payload
    };

    /// <summary>
    /// Envelopes a payload as its raw JSON, so both ends deserialize the exact model type.
    /// </summary>
    public static IpcMessage For<T>(IpcCommand command, T payload) => new()
    {
        Command = command,
        Payload = JsonSerializer.Serialize(payload)
    };

    public T? GetPayload<T>()
    {
        // A null payload yields default(T) instead of throwing.
        if (Payload is null) return default;
        // Both ends use default serializer options, so property names must match exactly.
        return JsonSerializer.Deserialize<T>(Payload);
    }
}
