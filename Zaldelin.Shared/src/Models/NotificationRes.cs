/*
 * Notification reply with lowercase names: id, text value and numeric type.
 */
namespace Zaldelin.Shared.Models
{
    public class NotificationRes
    {
        public string? idNotification { get; set; }
        public string? value { get; set; }
        public long notificationType { get; set; }
    }
}
