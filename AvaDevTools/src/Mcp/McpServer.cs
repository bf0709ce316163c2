using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia.Logging;

namespace AvaDevTools.Mcp;

// Starts a Model Context Protocol server *inside the app*, so an assistant can
// drive the real, running UI instead of inferring it from source.
//
// Transport is Streamable HTTP at `POST /`, bound to 127.0.0.1. It is
// deliberately spare — one endpoint, request/response, no SSE, because nothing
// here needs server push.
//
// Protocol notes:
//  * an `Origin` header that is not a local address is rejected — the DNS
//    rebinding guard the spec requires of HTTP servers;
//  * a body with no JSON-RPC `id` member (or a null one) is a notification and
//    gets 202 with no body;
//  * `content` blocks carry a `type`, which is what makes an image block
//    expressible at all.
internal static class McpServer
{
    /// <summary>
    /// Sent back on initialize only when the client names no protocol version.
    /// </summary>
    const string DefaultProtocolVersion = "2025-06-18";
    /// <summary>
    /// Used when the options give a port of zero or less.
    /// </summary>
    const int DefaultPort = 5171;
    const int BodyTimeoutSeconds = 30;

    /// <summary>
    /// Set together in Start and cleared together in Stop; a null listener reads as not running.
    /// </summary>
    static HttpListener? s_listener;
    static CancellationTokenSource? s_stopping;

    public static bool IsRunning => s_listener?.IsListening == true;

    public static string? Endpoint { get; private set; }

    // What this server announces on `initialize`. Taking the entry assembly's
    // name keeps two applications that run at once apart.
    public static string ServerName { get; } = ResolveServerName();

    // Category under which the server's own failures are logged.
    const string Category = "AvaDevTools";

    static string ResolveServerName()
    {
        // An entry assembly named "Demo" gives "Demo-avadevtools"; no entry assembly or an empty
        // name gives plain "avadevtools".
        var name = Assembly.GetEntryAssembly()?.GetName().Name;
        return string.IsNullOrEmpty(name) ? "avadevtools" : name + "-avadevtools";
    }

    // Starts only when the options ask for it, after applying the hold, input
    // and variant permissions they carry.
    public static void StartIfRequested(DevToolsOptions options)
    {
        // An already running server returns here, so permission changes in options are not applied
        // until it is stopped.
        if (IsRunning || !options.EffectiveMcpServer)
            return;

        // The permissions are set before Start, so the startup line already reports whether input
        // is allowed.
        McpHold.Allowed = options.EffectiveMcpAllowHold;
        McpInput.Allowed = options.EffectiveMcpAllowInput;
        McpVariants.Allowed = options.EffectiveMcpAllowVariants;
        var requested = options.EffectiveMcpPort;
        Start(requested > 0 ? requested : DefaultPort);
    }

    public static string? LastError { get; private set; }
    public static int CallsServed { get; private set; }

    // Per-tool tallies: how often each tool was called, how often it failed,
    // and when it was last used.
    static readonly object s_statsGate = new();
    static readonly Dictionary<string, ToolStat> s_toolStats = new(StringComparer.Ordinal);

    public static string? LastTool { get; private set; }
    public static DateTime? LastCallUtc { get; private set; }

    internal static Dictionary<string, ToolStat> ToolStats()
    {
        // Returns a copy taken under the lock, so callers can enumerate it while requests keep
        // updating the original; ToolStat is a struct, so the entries are copied too.
        lock (s_statsGate)
            return new Dictionary<string, ToolStat>(s_toolStats, StringComparer.Ordinal);
    }

    public static event Action? Changed;

    internal static void NoteCall(string tool, bool failed = false)
    {
        lock (s_statsGate)
        {
            CallsServed++;
            // On a tool's first call previous is the default (0, 0), so the entry becomes one call
            // and zero or one failure.
            s_toolStats.TryGetValue(tool, out var previous);
            s_toolStats[tool] = new ToolStat(previous.Calls + 1, previous.Failed + (failed ? 1 : 0), DateTime.UtcNow);
        }
        // These two are set outside the lock, and Changed runs on whichever thread made the call,
        // so subscribers cannot assume the UI thread.
        LastTool = tool;
        LastCallUtc = DateTime.UtcNow;
        Changed?.Invoke();
    }

    internal readonly record struct ToolStat(int Calls, int Failed, DateTime LastUtc);

    public static void Start(int port)
    {
        if (IsRunning)
            return;

        try
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            s_listener = listener;
            s_stopping = new CancellationTokenSource();
            Endpoint = $"http://127.0.0.1:{port}/";
            LastError = null;

            _ = Task.Run(() => AcceptLoopAsync(listener, s_stopping.Token));
            Console.WriteLine(
                $"MCP server {ServerName} ({(McpInput.Allowed ? "input allowed" : "read-only")})" +
                $" listening on {Endpoint}");
        }
        catch (Exception error)
        {
            // On failure s_listener stays null, so IsRunning remains false and LastError tells
            // why; Changed is still raised below.
            LastError = $"port {port}: {error.Message}";
            LogCapture.Publish(LogEventLevel.Error, Category, $"MCP server could not start on port {port}: {error.Message}", null, null);
        }
        Changed?.Invoke();
    }

    public static void Stop()
    {
        // Cancelling first and then stopping the listener makes the pending GetContextAsync throw,
        // which ends the accept loop.
        s_stopping?.Cancel();
        try
        {
            // Failures while closing are ignored so the fields below are always cleared and
            // Changed always fires; with nothing running the null-conditional calls do nothing.
            s_listener?.Stop();
            s_listener?.Close();
        }
        catch
        {
        }
        s_listener = null;
        s_stopping = null;
        Endpoint = null;
        Changed?.Invoke();
    }

    public static void Restart(int port)
    {
        var wasRunning = IsRunning;
        Stop();
        // A server that was stopped stays stopped; only a running one moves to the new port.
        if (wasRunning)
            Start(port);
    }

    // -- transport ---------------------------------------------------------

    static async Task AcceptLoopAsync(HttpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Any exception here, including the one that follows Stop, ends the loop rather
                // than retrying.
                context = await listener.GetContextAsync();
            }
            catch
            {
                break;
            }
            // Each request gets its own task, so a slow request does not hold up accepting the
            // next connection.
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    static async Task ServeAsync(HttpListenerContext context)
    {
        try
        {
            // The request task is discarded by the caller, so this catch is what logs failures and
            // answers them with 500.
            await HandleAsync(context);
        }
        catch (Exception error)
        {
            LogCapture.Publish(LogEventLevel.Warning, Category, "MCP request failed: " + error.Message, null, null);
            TryClose(context);
        }
    }

    static async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;

        // The check runs only when an Origin header is present; clients that send none are let
        // through.
        if (request.Headers["Origin"] is { Length: > 0 } origin && !IsLocalOrigin(origin))
        {
            response.StatusCode = 403;
            Write(response, "text/plain", Encoding.UTF8.GetBytes("Origin not allowed"));
            return;
        }

        if (request.HttpMethod == "GET")
        {
            // No SSE stream here, and the spec allows answering that. Saying so
            // plainly is better than leaving the client to wait on one.
            response.StatusCode = 405;
            response.AddHeader("Allow", "POST");
            Write(response, "text/plain", Encoding.UTF8.GetBytes("POST JSON-RPC to this endpoint"));
            return;
        }

        if (request.HttpMethod != "POST")
        {
            response.StatusCode = 405;
            Write(response, "text/plain", []);
            return;
        }

        // A peer that opens the connection and never writes would otherwise
        // park a request task for the whole session. Short-lived clients send
        // at once, so the limit is generous.
        using var reading = new CancellationTokenSource(TimeSpan.FromSeconds(BodyTimeoutSeconds));
        string text;
        try
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
            // The token limits only the wait for the body; a cancelled read is answered with 408.
            text = await reader.ReadToEndAsync(reading.Token);
        }
        catch (OperationCanceledException)
        {
            response.StatusCode = 408;
            Write(response, "text/plain", Encoding.UTF8.GetBytes(
                $"Request body did not arrive within {BodyTimeoutSeconds}s"));
            return;
        }
        JsonDocument parsed;
        try
        {
            parsed = JsonDocument.Parse(text);
        }
        catch (JsonException error)
        {
            response.StatusCode = 400;
            // The id cannot be read from unparseable text, so the error carries "id": null. -32700
            // is the JSON-RPC parse-error code.
            Write(response, "application/json", Error(null, -32700, "Parse error: " + error.Message));
            return;
        }
        // The document stays alive until the response has been written, since dispatch reads
        // elements from it.
        using var document = parsed;
        var root = document.RootElement;

        // A client may batch, even though 2025-06-18 removed it as a *required*
        // capability. Refusing it would break a deliberate caller; a single
        // message is answered without an array wrapper.
        if (root.ValueKind == JsonValueKind.Array)
        {
            var replies = new List<byte[]>();
            // Messages are dispatched one after another in array order, and notifications drop
            // out, so the reply array can be shorter than the request.
            foreach (var message in root.EnumerateArray())
            {
                var reply = await DispatchAsync(message);
                if (reply is not null)
                    replies.Add(reply);
            }

            // A batch made only of notifications is answered like a single one: 202 and an empty
            // body.
            if (replies.Count == 0)
            {
                response.StatusCode = 202;
                Write(response, "application/json", []);
                return;
            }
            Write(response, "application/json", JoinArray(replies));
            return;
        }

        var single = await DispatchAsync(root);
        if (single is null)
        {
            response.StatusCode = 202;
            Write(response, "application/json", []);
            return;
        }
        Write(response, "application/json", single);
    }

    // Returns null for a notification, which is answered with 202 and no body.
    static async Task<byte[]?> DispatchAsync(JsonElement message)
    {
        // A missing method becomes "", which ends up as Method not found, but only for messages
        // that carry an id.
        var method = message.TryGetProperty("method", out var methodElement)
            ? methodElement.GetString() ?? ""
            : "";

        message.TryGetProperty("id", out var idElement);
        var hasId = idElement.ValueKind != JsonValueKind.Undefined
            && idElement.ValueKind != JsonValueKind.Null;
        // Clone detaches the id from the parsed document so the reply does not depend on it.
        var id = hasId ? idElement.Clone() : default;

        // Notifications return before method lookup, so even an unknown method sent without an id
        // gets no reply.
        if (!hasId)
            return null;

        return method switch
        {
            "initialize" => Initialize(id, message),
            "ping" => Result(id, writer => writer.WriteStartObject()),
            "tools/list" => ToolsList(id),
            "tools/call" => await ToolsCallAsync(id, message),
            _ => Error(id, -32601, $"Method not found: {method}"),
        };
    }

    static byte[] Initialize(JsonElement id, JsonElement message)
    {
        // Echo the version the client asks for; offer ours when it names none.
        var version = DefaultProtocolVersion;
        if (message.TryGetProperty("params", out var parameters)
            && parameters.TryGetProperty("protocolVersion", out var requested)
            && requested.ValueKind == JsonValueKind.String
            && requested.GetString() is { Length: > 0 } requestedVersion)
        {
            // The requested version is echoed as given, without checking it against versions this
            // server knows.
            version = requestedVersion;
        }

        return Result(id, writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("protocolVersion", version);
            writer.WriteStartObject("capabilities");
            writer.WriteStartObject("tools");
            // listChanged false tells the client the tool list will not be announced as changing
            // during the session.
            writer.WriteBoolean("listChanged", false);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteStartObject("serverInfo");
            writer.WriteString("name", ServerName);
            writer.WriteString("version", DevToolsVersion.Current);
            writer.WriteEndObject();
            writer.WriteString("instructions",
                "Inspect a running Avalonia application. Call list_windows first: everything else takes "
                + "an element id, and ids stay valid while the element lives. "
                + (McpInput.Allowed
                    ? "This application also allows input: click, hover, drag, scroll, press_key, type_text "
                      + "and focus_element inject real platform events, so treat them as a person's hands on "
                      + "it — they run the application's handlers. wait_for tells you when it has finished "
                      + "reacting."
                    : "Every tool here only looks; input into this application is off, and the tools that "
                      + "would change something say how to turn it on if you call them."));
        });
    }

    static byte[] ToolsList(JsonElement id)
    {
        return Result(id, writer =>
        {
            writer.WriteStartObject();
            writer.WriteStartArray("tools");
            foreach (var tool in McpTools.All)
            {
                writer.WriteStartObject();
                writer.WriteString("name", tool.Name);
                writer.WriteString("description", tool.Description);
                writer.WritePropertyName("inputSchema");
                // Each tool's schema string is parsed and written as nested JSON rather than a
                // quoted string. A malformed schema throws here, and ServeAsync then answers the
                // whole request with 500.
                using (var schema = JsonDocument.Parse(tool.InputSchema))
                    schema.RootElement.WriteTo(writer);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        });
    }

    static async Task<byte[]> ToolsCallAsync(JsonElement id, JsonElement message)
    {
        if (!message.TryGetProperty("params", out var parameters)
            || !parameters.TryGetProperty("name", out var nameElement)
            || nameElement.GetString() is not { Length: > 0 } name)
        {
            // -32602 is the JSON-RPC invalid-params code; a missing or empty name is rejected
            // before any tool runs or any call is counted.
            return Error(id, -32602, "params.name is required");
        }

        // Without arguments the tool receives a default JsonElement whose ValueKind is Undefined.
        var arguments = parameters.TryGetProperty("arguments", out var argumentsElement)
            ? argumentsElement.Clone()
            : default;

        var (content, isError) = await McpTools.CallAsync(name, arguments);
        // The call is counted after the tool returns, so its failure flag reflects the tool's own
        // isError.
        NoteCall(name, isError);
        return Result(id, writer =>
        {
            writer.WriteStartObject();
            writer.WriteStartArray("content");
            foreach (var item in content)
            {
                writer.WriteStartObject();
                writer.WriteString("type", item.Kind);
                if (item.Kind == "image")
                {
                    // For an image block, Text carries the data, and the MIME type falls back to
                    // image/png.
                    writer.WriteString("data", item.Text);
                    writer.WriteString("mimeType", item.MimeType ?? "image/png");
                }
                else
                {
                    writer.WriteString("text", item.Text);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteBoolean("isError", isError);
        });
    }

    // -- json-rpc envelopes ------------------------------------------------

    static byte[] Result(JsonElement id, Action<Utf8JsonWriter> body)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("jsonrpc", "2.0");
        WriteId(writer, id);
        writer.WritePropertyName("result");
        // The body must open exactly one JSON value and leave an object open: Result closes it
        // with the first WriteEndObject and the envelope with the second. ToolsList, for instance,
        // opens an object and closes only its array.
        body(writer);
        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }

    static byte[] Error(JsonElement? id, int code, string messageText)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("jsonrpc", "2.0");
        // A null id, as after a parse error, is written as "id": null.
        if (id is { } known)
            WriteId(writer, known);
        else
            writer.WriteNull("id");
        writer.WriteStartObject("error");
        writer.WriteNumber("code", code);
        writer.WriteString("message", messageText);
        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }

    static void WriteId(Utf8JsonWriter writer, JsonElement id)
    {
        writer.WritePropertyName("id");
        // An Undefined id is written as null, so the id member is always present.
        if (id.ValueKind == JsonValueKind.Undefined)
            writer.WriteNullValue();
        else
            id.WriteTo(writer);
    }

    static byte[] JoinArray(List<byte[]> replies)
    {
        using var stream = new MemoryStream();
        // Each reply is already a complete JSON object, so joining the bytes with commas inside
        // brackets forms a valid array without parsing them again.
        stream.WriteByte((byte)'[');
        for (var index = 0; index < replies.Count; index++)
        {
            if (index > 0)
                stream.WriteByte((byte)',');
            stream.Write(replies[index]);
        }
        stream.WriteByte((byte)']');
        return stream.ToArray();
    }

    static void Write(HttpListenerResponse response, string contentType, byte[] payload)
    {
        try
        {
            // Status codes must be set before this runs, since headers go out with the first write
            // or the close.
            response.ContentType = contentType;
            // The content length is set even for an empty payload, so a 202 is sent with
            // Content-Length 0.
            response.ContentLength64 = payload.Length;
            if (payload.Length > 0)
                response.OutputStream.Write(payload, 0, payload.Length);
        }
        catch
        {
        }
        finally
        {
            try
            {
                // Closing in finally ends the response even when the write failed, for instance
                // because the client had already gone.
                response.OutputStream.Close();
            }
            catch
            {
            }
        }
    }

    static void TryClose(HttpListenerContext context)
    {
        try
        {
            context.Response.StatusCode = 500;
            // Any failure here, such as a response already closed by Write, is ignored.
            context.Response.Close();
        }
        catch
        {
        }
    }

    static bool IsLocalOrigin(string origin)
    {
        return Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            && (uri.IsLoopback || uri.Host.Length == 0);
    }

    // Seam used by tests, which cannot bind a socket in every environment but
    // must still exercise the protocol.
    internal static async Task<string> HandleForTestAsync(string requestJson)
    {
        using var document = JsonDocument.Parse(requestJson);
        // This calls DispatchAsync directly, so the Origin check, HTTP method handling and
        // batching are not exercised; a notification returns "".
        var reply = await DispatchAsync(document.RootElement);
        return reply is null ? "" : Encoding.UTF8.GetString(reply);
    }
}
