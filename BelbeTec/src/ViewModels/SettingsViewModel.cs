using System;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.IPC;
using BelbeTec.Models;
using Zaldelin.Shared;
using Zaldelin.Shared.Models;

namespace BelbeTec.ViewModels;

public class SettingsViewModel : BaseViewModel
{

    /// <summary>
    /// Gets changechildviewusercontrol command.
    /// </summary>
    public System.Windows.Input.ICommand ChangeToSecondViewCommand
    {
        get {
            // Each get builds a new RelayCommand with no predicate, so CanExecute is always true
            // and the check and execute below use separate instances.
            return new RelayCommand(() => {
                WeakReferenceMessenger.Default.Send<SwitchViewMessage>(new SwitchViewMessage() { ViewName = "Dashboard" });  
            });
        }
    }

    /// <summary>
    /// Save to settings.
    /// </summary>
    /// <param name="setting">Setting to save.</param>
    public async void SaveSettings(Setting setting) {

        // Toggle the live hotkey listener when the setting changes.
        if (ConfigController.UseHotKeyForComment != setting.UseHotKeyForComment) {
            // The stored value is read before Apply, so the listener changes only when the setting
            // actually differs.
            if (setting.UseHotKeyForComment)
                KeyboardHotKeyConfig.SetHotKey();
            else
                KeyboardHotKeyConfig.UnsetHotKey();
        }

        // Apply the settings locally, then persist them through the daemon.
        UserSettingsController.Apply(setting);
        await DaemonIpcClient.SetLoggedUserSettings(setting);
        // The dashboard's list is read again under the saved settings (minimum duration).
        if (ViewModelHelper.ViewModel != null) await ViewModelHelper.ViewModel.OnChangeSettings();

        // Returns to the dashboard only after the daemon save has completed.
        if (ChangeToSecondViewCommand.CanExecute(null))
        {
            ChangeToSecondViewCommand.Execute(null);
        }
    }
}
