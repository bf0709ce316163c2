/*
 * Avalonia window whose only logic is loading its markup-defined layout.
 */
using Avalonia.Controls;

namespace BelbeTec.Views;

public partial class MainWindow_OLD : Window
{
    public MainWindow_OLD()
    {
        // Builds the controls declared in the paired markup file.
        InitializeComponent();
    }
}
