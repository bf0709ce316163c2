/*
 * Window telling the user that no update is needed. The constructor loads the markup, appends the
 * current version in bold to a text block and gives the close button a two-unit coloured border.
 * Clicking close logs the event and then closes the window.
 */
using System.Diagnostics.CodeAnalysis;

namespace BelbeTec.Views;

public partial class UpdateNotRequired : Avalonia.Controls.Window
{
    public UpdateNotRequired()
    {
        InitializeComponent(loadXaml: true);

        // The leading space separates the appended version from any text already in the block.
        textbox_current_version.Inlines.Add(
            new Avalonia.Controls.Documents.Run(
                " " + Controllers.ConfigController.Version)
            {
                FontWeight = Avalonia.Media.FontWeight.Bold,
            }
        );

        btn_close.BorderThickness = new Avalonia.Thickness(
            2d
        );
        btn_close.BorderBrush = new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.FromRgb(
                33, 150, 243
            )
        );
    }

    private void btn_close_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Serilog.Log.ForContext<UpdateNotRequired>()
            .Information("No update available; window closed");
        Close();
    }
}
