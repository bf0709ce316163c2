using System;
using System.Collections.Generic;
using System.Linq;
using Zaldelin.Shared.Models;

namespace BelbeTec.Helpers;

/// <summary>
/// The choices the settings screen offers for the comment shortcut.
/// </summary>
public static class HotKeyHelper
{
    /// <summary>
    /// The global hook needs Windows, macOS or an X11 display.
    /// </summary>
    public static bool IsSupported => !OperatingSystem.IsLinux() || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));

    public static IReadOnlyList<HotKeyModifiers> ModifierOptions { get; } =
    [
        HotKeyModifiers.Ctrl | HotKeyModifiers.Alt,
        HotKeyModifiers.Ctrl | HotKeyModifiers.Shift,
        HotKeyModifiers.Alt | HotKeyModifiers.Shift,
        HotKeyModifiers.Ctrl | HotKeyModifiers.Alt | HotKeyModifiers.Shift,
    ];

    public static IReadOnlyList<(string KeyCode, string Label)> KeyOptions { get; } =
        Enumerable.Range(1, 12).Select(n => ($"VcF{n}", $"F{n}"))
            .Concat(Enumerable.Range('A', 26).Select(c => ($"Vc{(char)c}", ((char)c).ToString())))
            .ToList();

    /// <summary>
    /// The output order is always Ctrl, Alt, Shift: Shift|Ctrl gives "Ctrl + Shift", and no flags
    /// give "".
    /// </summary>
    public static string DescribeModifiers(HotKeyModifiers modifiers) =>
        string.Join(" + ", new[] { HotKeyModifiers.Ctrl, HotKeyModifiers.Alt, HotKeyModifiers.Shift }
            .Where(m => modifiers.HasFlag(m)).Select(m => m.ToString()));

    /// <summary>
    /// Every flag other than Ctrl, Alt and Shift is dropped.
    /// </summary>
    public static HotKeyModifiers NormaliseModifiers(HotKeyModifiers modifiers) =>
        modifiers & (HotKeyModifiers.Ctrl | HotKeyModifiers.Alt | HotKeyModifiers.Shift);
}
