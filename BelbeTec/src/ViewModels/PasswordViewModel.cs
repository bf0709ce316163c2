/*
 * Takes a password and derives a key from it through EncryptionController. It sends that key with
 * the logged-in user's id to the daemon, then mirrors the key on the local user and clears the
 * dashboard's password prompt.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using CommunityToolkit.Mvvm.Messaging;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.IPC;
using BelbeTec.Models;
using BelbeTec.ViewModels;
using BelbeTec.Views;
using Zaldelin.Shared.Models;
using Zaldelin.Shared;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace BelbeTec.ViewModels;

public class PasswordViewModel : BaseViewModel
{
    public void SetEncryptionPassword(string password)
    {
        // Requires AuthController.LoginUser to be set, since both the request and the local copy
        // read from it.
        string encryptedKey = EncryptionController.EncryptKey(password);

        IPCUserPatcEncryptionRequest request = new IPCUserPatcEncryptionRequest()
        {
            EncryptionKey = encryptedKey,
            UserId = AuthController.LoginUser.Id
        };
        DaemonIpcClient.PatchUserPassword(request);
        AuthController.LoginUser.EncryptionKey = encryptedKey;

        if (ViewModelHelper.ViewModel != null) ViewModelHelper.ViewModel.ShowPasswordScreenOnActivities = false;
    }
}
