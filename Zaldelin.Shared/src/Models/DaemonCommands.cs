/*
 * Request bodies that each pair a user id with one per-user value to change: AutoLog, language,
 * skipped version or encryption key.
 */
namespace Zaldelin.Shared.Models;

public class IPCUserLogRequest
{
    public int UserId { get; set; }
    public int AutoLog { get; set; }
}

public class IPCUserLanguageRequest
{
    public int UserId { get; set; }
    public string Language { get; set; } = "";
}

public class IPCUserSkipVersionRequest
{
    public int UserId { get; set; }
    public string Version { get; set; } = "";
}

public class IPCUserPatcEncryptionRequest
{
    public int UserId { get; set; }
    public string? EncryptionKey { get; set; }
}
