/*
 * Request and reply for manually inserting an activity window, optionally flagged as a comment or
 * phone call.
 */
namespace Zaldelin.Shared.Models
{
    public class ManualLogRequest
    {
        public Window Window { get; set; } = new();
        public bool IsComment { get; set; }
        public bool IsPhoneCall { get; set; }
    }
    public class ManualLogResponse
    {
        public ManualLogResult Result { get; set; }
        public string? Message { get; set; }

        /// <summary>
        /// Ok sets the Inserted result and leaves Message null.
        /// </summary>
        public static ManualLogResponse Ok() => new() { Result = ManualLogResult.Inserted };
        public static ManualLogResponse Fail(ManualLogResult result, string message) =>
            new() { Result = result, Message = message };
    }
}
