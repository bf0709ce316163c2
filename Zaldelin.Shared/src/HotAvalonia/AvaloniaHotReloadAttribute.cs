/*
 * Marks methods for hot reload. Conditional drops its usages from builds without
 * HOTAVALONIA_ENABLE.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace HotAvalonia;

[Conditional("HOTAVALONIA_ENABLE")]
[AttributeUsage(AttributeTargets.Method)]
[ExcludeFromCodeCoverage]
internal sealed class AvaloniaHotReloadAttribute : Attribute;
