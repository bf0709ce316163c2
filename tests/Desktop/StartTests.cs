using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BelbeTec.Helpers;
using BelbeTec.ViewModels;
using BelbeTec.Views;

namespace Zaldelin.Tests.Desktop;

public class StartTests
{
    [AvaloniaFact]
    public async Task StartShowsSplashThenSignInScreen()
    {
        await Desk.SignOut();
        var window = new MainWindow();
        // The splash text is set before the window is shown.
        Assert.Equal("Starting Daemon service ...", window.vm.LoadingState);
        window.Show();

        await Desk.Until(() => window.vm.CurrentViewModel is LoginViewModel);
        Assert.False(window.vm.IsLoading);
        Assert.Equal(["Open", "Enter a comment", "Exit"], new[] { "Open", "EnterComment", "Exit" }.Select(k => LanguageHelper.MenuItem(k).Header));
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public void AutostartStartsMinimisedAndOpenShowsTheWindow()
    {
        // Init switches the process to autostart mode, and End in finally keeps later windows from
        // starting minimised.
        AutostartLaunch.Init(["--autostart"]);
        try
        {
            var window = new MainWindow();
            Assert.Equal(WindowState.Minimized, window.WindowState);
            Assert.False(window.ShowActivated);
            // The private handler is called by reflection; a renamed method makes GetMethod return
            // null and Invoke throw.
            typeof(MainWindow).GetMethod("Open_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(window, null);
            Assert.Equal(WindowState.Normal, window.WindowState);
            Assert.True(window.IsVisible);
            SignInTests.Close(window);
        }
        finally
        {
            AutostartLaunch.End();
        }
    }

    [AvaloniaFact]
    public void EveryTextKeyResolvesInEnglishAndSlovenian()
    {
        var source = Path.Combine(Services.RepoRoot, "BelbeTec", "src");
        // Only literal keys are collected: DynamicResource names in axaml and the first string
        // argument of Get, MenuItem and SetStatusMessage.
        var keys = Directory.GetFiles(source, "*.axaml", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"DynamicResource ([\w-]+)").Select(m => m.Groups[1].Value))
            .Concat(Directory.GetFiles(source, "*.cs", SearchOption.AllDirectories)
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"(?:LanguageHelper\.(?:Get|MenuItem)|SetStatusMessage)\(""(\w+)""").Select(m => m.Groups[1].Value)))
            .Distinct().ToList();
        // Guards against the patterns matching nothing and the test passing with no keys checked.
        Assert.True(keys.Count > 50);
        try
        {
            foreach (var language in new[] { "en", "sl" })
            {
                LanguageHelper.Apply(language);
                // An empty string counts as a missing text.
                Assert.Empty(keys.Where(k => !Application.Current!.TryGetResource(k, null, out var value) || value is not string { Length: > 0 }));
            }
            // The loop ends on Slovenian, so "Open" must no longer give the English word.
            Assert.NotEqual("Open", LanguageHelper.Get("Open", "?"));
        }
        finally
        {
            LanguageHelper.Apply("en");
        }
    }
}
