/*
 * Carries a view name, which defaults to "Login" when not set.
 */
namespace BelbeTec.Models;

public class SwitchViewMessage
{
    public string ViewName { get; set; }

    public SwitchViewMessage()
    {
        ViewName = "Login";
    }
}
