/*
 * Avalonia user control that switches the activities area between a data grid, a password-entry
 * grid and a set-password grid. On load it takes the DashboardViewModel from DataContext,
 * subscribes to its PropertyChanged, and sets ShowPasswordScreenOnActivities from whether the
 * logged-in user has an encryption key. Passwords typed here are stored on the view model, which
 * then runs ShowDecryptContent. Whenever LockContent turns true, the data grid is shown again. The
 * subscription is removed when the control leaves the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelbeTec.Controllers;
using BelbeTec.ViewModels;
using Serilog;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace BelbeTec.UserControls;

public partial class Activities : UserControl
{
    /// <summary>
    /// Remembers which view model holds the handler, so it can be unsubscribed from that same
    /// instance later.
    /// </summary>
    private DashboardViewModel? _observedViewModel;

    public DashboardViewModel vm { get; set; }

    public Activities()
    {
        InitializeComponent();

    }
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        vm = (DashboardViewModel)DataContext!;
        ObserveLockContent(vm);

        // A null key and an empty key both count as no password set.
        if (AuthController.LoginUser.EncryptionKey == null || AuthController.LoginUser.EncryptionKey == "")
        {
            vm.ShowPasswordScreenOnActivities = true;
            return;
        }
        vm.ShowPasswordScreenOnActivities = false;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        ObserveLockContent(null);
    }

    /// <summary>
    /// Unsubscribes the old view model before subscribing the new one, so repeated loads never
    /// attach the handler twice. Passing null only unsubscribes.
    /// </summary>
    private void ObserveLockContent(DashboardViewModel? viewModel)
    {
        if (_observedViewModel != null)
        {
            _observedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        _observedViewModel = viewModel;

        if (_observedViewModel != null)
        {
            _observedViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DashboardViewModel.LockContent))
        {
            return;
        }

        // Only a change to true is handled here. A false value after a decryption attempt is
        // handled at the end of CheckDecryptPassword.
        if (_observedViewModel?.LockContent == true)
        {
            ShowDescriptionScreen();
        }
    }

    private void ShowDescriptionScreen()
    {
        grid_screen_show_data.IsVisible = true;
        grid_screen_enter_password.IsVisible = false;
        textBox_password.Text = "";
    }

    private void btn_enter_password_Click(object sender, RoutedEventArgs e)
    {
        grid_screen_show_data.IsVisible = false;
        grid_screen_enter_password.IsVisible = true;
        textBox_password.Focus();
    }
    private void btn_continue_Click(object sender, RoutedEventArgs e)
    {
        // Fire-and-forget. IsLoading is reset by the method's own finally block.
        _ = CheckDecryptPassword();
    }

    private void textBox_password_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _ = CheckDecryptPassword();
        }
    }
    private void textBox_password_TextChanged(object? sender, TextChangedEventArgs e)
    {
        btn_continue.IsEnabled = !string.IsNullOrWhiteSpace(textBox_password.Text);
    }

    private async Task CheckDecryptPassword()
    {
        // Checked again here because the Enter key reaches this method even while btn_continue is
        // disabled.
        if (string.IsNullOrWhiteSpace(textBox_password.Text))
        {
            textBox_password.Focus();
            return;
        }

        vm.IsLoading = true;

        try
        {
            await Task.Delay(1000);
            // The password is copied to the view model before the box is cleared, so
            // ShowDecryptContent can read it.
            vm._lastInsertedPassword = textBox_password.Text;
            textBox_password.Text = "";
            await vm.ShowDecryptContent();
        }
        finally
        {
            // Runs even if ShowDecryptContent throws, so the loading state cannot stay on.
            vm.IsLoading = false;
        }

        if (!vm.LockContent)
        {
            ShowDescriptionScreen();
        }
    }

    /// <summary>
    /// async void because it is an event handler. The content is reloaded only after the modal
    /// dialog closes, and the key is checked after that.
    /// </summary>
    private async void btn_show_dialog_Click(object sender, RoutedEventArgs e)
    {
        var parent = TopLevel.GetTopLevel(this) as Window;
        await new Views.PasswordWindow().ShowDialog(parent);
        await vm.UpdateActivitiesContent(true);

        if (!string.IsNullOrEmpty(AuthController.LoginUser.EncryptionKey))//password screen hide and start tracking.
        {
            vm.StartTrackingAfterPasswordSet();
            grid_screen_show_password.IsVisible = false;
            grid_screen_show_data.IsVisible = true;
        }

        else //screen shot password not set.
        {
            await new Views.PasswordNotSetWindow().ShowDialog(parent);
        }
    }
}
