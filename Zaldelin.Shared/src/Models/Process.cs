/*
 * KillSwitch defaults to true and DbIntervalMs to 30000, that is 30 seconds.
 */
namespace Zaldelin.Shared.Models;

public class Process
{
    public bool KillSwitch { get; set; } = true;

    public int DbIntervalMs { get; set; } = 30000;
}
