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
        Assert.Equal("Starting Daemon service ...", window.vm.LoadingState);
        window.Show();

        await Desk.Until(() => window.vm.CurrentViewModel is LoginViewModel);
        Assert.False(window.vm.IsLoading);
        window.TrueClose = true;
        window.Close();
    }
}
