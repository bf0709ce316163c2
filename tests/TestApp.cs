using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Zaldelin.Tests.TestApp))]
[assembly: AssemblyFixture(typeof(Zaldelin.Tests.Services))]

namespace Zaldelin.Tests;

/// <summary>
/// The desktop's own App, on Avalonia's headless platform with Skia drawing.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<BelbeTec.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
