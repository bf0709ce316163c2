/*
 * Code-behind for a dialog reporting that updates could not be checked: it shows the current
 * version in bold, gives the close button a blue border, and logs before closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BelbeTec.Controllers;
using Serilog;

namespace BelbeTec.Views;

public partial class UpdateCantCheckWindow : Window
{
    public UpdateCantCheckWindow()
    {
        InitializeComponent();
        
        // The Run is appended after the label's existing inlines, so the leading space keeps the
        // version apart from that text.
        textbox_current_version.Inlines.Add(new Avalonia.Controls.Documents.Run(" " + ConfigController.Version) { FontWeight = Avalonia.Media.FontWeight.Bold });

        btn_close.BorderThickness = new Avalonia.Thickness(2);
        btn_close.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(33, 150, 243));
    }

    private void btn_close_Click(object sender, RoutedEventArgs e)
    {
        Log.ForContext<UpdateCantCheckWindow>().Information("Could not check for updates; window closed");
        this.Close();
    }
}
