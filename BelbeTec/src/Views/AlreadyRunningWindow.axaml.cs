/*
 * Notice window shown to a second running copy of the program; its close button only closes the
 * window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelbeTec.Helpers;

namespace BelbeTec.Views;

public partial class AlreadyRunningWindow : Window
{
    public AlreadyRunningWindow()
    {
        InitializeComponent();
    }

    private void btn_close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
