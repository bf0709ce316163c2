namespace AvaDevTools.Mcp;

/// <summary>A piece of a tool result.</summary>
internal sealed record McpContent(string Kind, string Text, string? MimeType = null);
