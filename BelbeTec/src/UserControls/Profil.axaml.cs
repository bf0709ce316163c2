/*
 * A profile panel whose buttons either run commands on the DashboardViewModel held in its
 * DataContext or act on the control's top-level window, mostly by opening modal dialogs it owns.
 * The user's full name comes from AuthController.LoginUser whenever the DataContext changes. After
 * the password dialog, activities are reloaded and tracking starts only if the user now has an
 * encryption key.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.ViewModels;
using BelbeTec.Views;

namespace BelbeTec.UserControls;

public partial class Profil : UserControl
{
    /// <summary>
    /// Null when the DataContext is not a DashboardViewModel, so the handlers below skip their
    /// view-model steps.
    /// </summary>
    private DashboardViewModel? ViewModel => DataContext as DashboardViewModel;

    public Profil()
    {
        InitializeComponent();

        // If no user is logged in, the label keeps its previous text.
        DataContextChanged += delegate
        {
            if (AuthController.LoginUser != null) label_user.Text = $"{AuthController.LoginUser.Name} {AuthController.LoginUser.Lastname}";
        };
    }

    private void btn_logoff_Click(object sender, RoutedEventArgs e)
    {
        // Logoff runs before navigating to the first view.
        ViewModel?.LogoffUser();

        // Comparing with true also covers a null ViewModel, which then skips the command.
        if (ViewModel?.ChangeToFirstViewCommand.CanExecute(null) == true) ViewModel.ChangeToFirstViewCommand.Execute(null);
    }

    private async void btn_exit_Click(object sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is MainWindow mainWindow) await mainWindow.ExitApplicationAsync();
    }

    private async void btn_set_password_Click(object sender, RoutedEventArgs e)
    {
        var mainWindow = TopLevel.GetTopLevel(this) as Window;
        if (mainWindow == null) return;

        // Awaiting ShowDialog holds the steps below until the dialog closes.
        await new PasswordWindow().ShowDialog(mainWindow);

        if (ViewModel != null) await ViewModel.UpdateActivitiesContent(true);

        // A null or empty key after the dialog closes means no password was set, so the user is
        // warned and tracking stays stopped.
        if (string.IsNullOrEmpty(AuthController.LoginUser.EncryptionKey))
            await new PasswordNotSetWindow().ShowDialog(mainWindow);
        else
            ViewModel?.StartTrackingAfterPasswordSet();
    }

    private async void btn_card_Click(object sender, RoutedEventArgs e)
    {
        // Without a hosting Window, no dialog can be shown, so the click does nothing.
        if (TopLevel.GetTopLevel(this) is not Window mainWindow) return;

        await new CardWindow().ShowDialog(mainWindow);
    }

    private async void btn_check_update_Click(object sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window mainWindow) return;
        await UpdatePrompt.CheckNowAsync(mainWindow);
    }

    private void btn_settings_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.ChangeToThirdViewCommand.CanExecute(null) == true) ViewModel.ChangeToThirdViewCommand.Execute(null);
    }

    private void btn_manual_data_synchronization_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.ManualDataSynchronizationCommand.CanExecute(null) == true) ViewModel.ManualDataSynchronizationCommand.Execute(null);
    }

    private void btn_minimize_Click(object sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window window) window.WindowState = WindowState.Minimized;
    }
}
