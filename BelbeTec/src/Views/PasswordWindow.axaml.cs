/*
 * Collects a new encryption password typed twice and applies it only when both entries are
 * non-empty and equal. Enter in the first box moves focus to the second, and Enter there or the
 * confirm button runs the same check. On a match the password goes to the view model, is logged
 * and reported, and the window closes; on a mismatch an error label appears.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BelbeTec.Helpers;
using BelbeTec.ViewModels;
using Serilog;

namespace BelbeTec.Views;

public partial class PasswordWindow : Window
{
    public PasswordViewModel vm { get; set; }
    public PasswordWindow()
    {
        // The same instance serves as the data context and receives the password in
        // SetEncryptPassword.
        DataContext = vm = new PasswordViewModel();
        InitializeComponent();
        label_change_password_error.IsVisible = false;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        textbox_password.Focus();
    }

    private void btn_confirm_Click(object sender, RoutedEventArgs e)
    {
        SetEncryptPassword();
    }

    private void textbox_password_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            textbox_password2.Focus();
        }
    }

    private void textbox_password2_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SetEncryptPassword();
        }
    }

    private void SetEncryptPassword()
    {
        // Empty input in either box returns silently, without showing the error label.
        if (!string.IsNullOrEmpty(textbox_password.Text) && !string.IsNullOrEmpty(textbox_password2.Text))
        {
            if (textbox_password.Text == textbox_password2.Text)
            {
                vm.SetEncryptionPassword(textbox_password2.Text);

                Log.ForContext<PasswordWindow>().Information("Encryption password changed");

                ViewModelHelper.ViewModel.SetStatusMessage("SuccessfullyChangedEncryptedPassword");
                Close();
            }
            else
            {
                label_change_password_error.IsVisible = true;
            }
        }

    }

    private void btn_close_Click(object sender, RoutedEventArgs e)
    {
        // Hide keeps this window instance for reuse, unlike the confirm path, which closes it.
        Hide();
    }
}
