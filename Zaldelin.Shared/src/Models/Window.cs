/*
 * One tracked window with names, icon, a duration and its start and stop times.
 */
namespace Zaldelin.Shared.Models;

public class Window
{
    public string? ProcessName { get; set; }
    public string? WindowName { get; set; }
    public string? Icon { get; set; }
    public int Duration { get; set; }
    public DateTime StartTracking { get; set; }
    public DateTime StopTracking { get; set; }
}
