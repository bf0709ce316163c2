/*
 * Builds the window announcing a new version: it uses a fresh UpdateViewModel as its data context,
 * closes when that view model raises UpdateClose, then fills in the version texts and release
 * notes from ConfigController once InitializeComponent has created the named controls.
 */
using Avalonia.Controls;
using Avalonia.Media;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.ViewModels;

namespace BelbeTec.Views;

public partial class UpdateAvailableWindow : Window
{
    public UpdateViewModel vm { get; set; }

    public UpdateAvailableWindow()
    {
        DataContext =
            vm =
                new UpdateViewModel();

        vm.UpdateClose += () => Close();

        InitializeComponent();

        // Added as a bold Run after any text the markup already holds, with a leading space to
        // separate the two.
        textbox_current_version.Inlines!.Add(new Avalonia.Controls.Documents.Run
        {
            Text = " " + ConfigController.Version,
            FontWeight = FontWeight.Bold
        });

        ReleaseNotesHelper
            .ShowNewVersion(
                textbox_new_version,
                ConfigController.DaemonLatest);

        ReleaseNotesHelper
            .Show(
                window: this,
                releaseNotesPanel: release_notes,
                textblock: textbox_release_notes,
                text: ConfigController.DaemonLatest.ReleaseNotes);

        btn_close.BorderThickness = new(2d);
        btn_close.BorderBrush = new SolidColorBrush(Color.FromRgb(
            33, 150, 243));
    }
}
