/*
 * Shows a notice that no encryption password is set; both the close button and the window's own
 * close hide it rather than destroying it, except during app shutdown.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelbeTec.Helpers;
using Serilog;

namespace BelbeTec.Views;

public partial class PasswordNotSetWindow : Window
{

    public PasswordNotSetWindow()
    {
        InitializeComponent();
    }

    private void btn_close_Click(object sender, RoutedEventArgs e)
    {
        Log.ForContext<PasswordNotSetWindow>().Information("Encryption password not set; window closed");
        Hide();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        Log.ForContext<PasswordNotSetWindow>().Debug("Closing without an encryption password set");

        // While exiting, the close goes ahead so shutdown is not blocked; otherwise cancelling
        // keeps this instance alive to show again.
        if (AppShutdownHelper.IsExiting) { return; }

        e.Cancel = true;

        Hide();
    }
}
