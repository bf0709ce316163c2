/*
 * Immutable notification data: required title and body, optional icon, type and click callback.
 */
namespace BelbeTec.Models;
public class NativeNotification
{
    public required string Title { get; init; }
    public required string Body { get; init; }
    public string? IconPath { get; init; }
    public NativeNotificationType Type { get; init; }
    public Action? OnClick { get; init; }
}
