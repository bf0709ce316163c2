/*
 * Backs the login view: login goes through AuthController using a browser supplied by the caller,
 * and a command switches to the dashboard view through the messenger.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BelbeTec.ViewModels;

public class LoginViewModel : BaseViewModel
{
    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            SetProperty(ref _isLoading, value);
        }
    }

    private bool _hiddenPassword;
    public bool HiddenPassword
    {
        get => _hiddenPassword;
        set
        {
            SetProperty(ref _hiddenPassword, value);
        }
    }

    #region Command

    /// <summary>
    /// Each read builds a new RelayCommand that asks for the "Dashboard" view.
    /// </summary>
    public ICommand ChangeToSecondViewCommand => new RelayCommand(() => WeakReferenceMessenger.Default.Send(new SwitchViewMessage { ViewName = "Dashboard" }));

    public DelegateCommandHelper ViewHidePasswordCommand { get; private set; }
    #endregion

    public LoginViewModel()
    {
        // Starts with the password masked.
        HiddenPassword = true;
        ViewHidePasswordCommand = new DelegateCommandHelper(ViewHidePassword);
    }

    public async Task<bool> LoginWithKeycloak(Duende.IdentityModel.OidcClient.Browser.IBrowser browser)
    {
        return await AuthController.LoginWithKeycloak(browser);
    }

    public List<string> GetUsersEmail()
    {
        // Always returns a list holding one empty string.
        return new List<string> { "" };
    }

    public void ViewHidePassword(object action)
    {
        // Each call flips the masking of the password field.
        HiddenPassword = !HiddenPassword;
    }
}
