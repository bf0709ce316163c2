/*
 * Avalonia window code-behind that shows the configured version, opens a web page in the default
 * browser on label press, and closes on button click.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Diagnostics;
using BelbeTec.Controllers;

namespace BelbeTec.Views;

public partial class CardWindow : Window
{
    public CardWindow()
    {
        InitializeComponent();
        label_version.Text = ConfigController.Version;
    }

    private void Label_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Shell execution hands the address to the default browser instead of trying to run it as
        // a program.
        Process.Start(
            new ProcessStartInfo
            { FileName = "https://app.tracker-online.example/", UseShellExecute = true }
            );
    }

    private void btn_close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
