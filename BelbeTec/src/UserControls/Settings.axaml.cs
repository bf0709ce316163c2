using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.IPC;
using BelbeTec.ViewModels;
using Zaldelin.Shared.Models;
using SharpHook;
using System;
using System.Linq;



namespace BelbeTec.UserControls;

public partial class Settings : UserControl
{
    public SettingsViewModel? vm { get; set; }
    public Settings()
    {
        // The view model is assigned before InitializeComponent so that bindings in the markup see
        // it from the start.
        DataContext = vm = new SettingsViewModel();

        InitializeComponent();

        // Collect language tags of the combo items
        var comboItems = combobox_language.Items.Cast<ComboBoxItem>().Select(item => item.Tag!.ToString());

        //Select apropriate language
        combobox_language.SelectedIndex = comboItems.ToList().FindIndex(a => a.Equals(AuthController.LoginUser.Language));

        // Fill hot key options and set up initial state from saved settings
        PopulateHotKeyOptions();
        // SetUpSetting is async void and returns at its first await, so the controls keep their
        // markup defaults until the saved settings have loaded.
        SetUpSetting();
    }



    /// <summary>
    /// This can run again when the control is re-attached. The IsVisible check stops the hot key
    /// panels' height from being subtracted a second time.
    /// </summary>
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);

        // Global hot key isn't available everywhere, so we hide it on platform
        // the client can't honour with it instead of leaving a dead control.
        if (!HotKeyHelper.IsSupported && panel_hotKey.IsVisible)
            HideHotKeySettings();
    }

    // Hides and hot key panels and shrinks grid since they would have blank line in between
    private void HideHotKeySettings() {
        // Each panel is measured while it is still visible, because a hidden control measures to
        // zero. For example, two 60-pixel panels shrink the 340-pixel row to 220.
        var removedHeight = 0.0;
        foreach (var panel in new[] { panel_hotKey, panel_hotKeyShortcut }) {
            // Measure panel and take its full height, then hide it and substract from grid.
            panel.Measure(Avalonia.Size.Infinity);
            removedHeight += panel.DesiredSize.Height;
            panel.IsVisible = false;
        }

        // Row 1 is a fixed pixel row, so Value is its height in pixels.
        var row = grid_settingsContent.RowDefinitions[1];
        row.Height = new GridLength(row.Height.Value - removedHeight);
    }

    private void PopulateHotKeyOptions() {
        // Adds modifier option in comboboxes
        foreach (var modifiers in HotKeyHelper.ModifierOptions)
            combobox_hotKeyModifiers.Items.Add(new ComboBoxItem { Content = HotKeyHelper.DescribeModifiers(modifiers), Tag = (int)modifiers });

        // Adds key options in comboboxes
        foreach (var (keyCode, label) in HotKeyHelper.KeyOptions)
            combobox_hotKeyKey.Items.Add(new ComboBoxItem { Content = label, Tag = keyCode });
    }

    // Modifiers from selected combo and or default
    private HotKeyModifiers SelectedHotKeyModifiers =>
        combobox_hotKeyModifiers.SelectedItem is ComboBoxItem item
            ? (HotKeyModifiers)(int)item.Tag!
            : HotKeyModifiers.Ctrl | HotKeyModifiers.Shift;

    // Key from selected combo or F12
    private string SelectedHotKeyCode =>
        combobox_hotKeyKey.SelectedItem is ComboBoxItem item ? (string)item.Tag! : KeyCode.VcF12.ToString();

    // Select wanted or default options in combobox
    private void SelectHotKey(HotKeyModifiers modifiers, string? keyCode) {

        // If not found it defaults to Ctrl+Shift, F12
        var modifierIndex = HotKeyHelper.ModifierOptions.ToList().IndexOf(HotKeyHelper.NormaliseModifiers(modifiers));
        // If the saved modifiers are not offered, Ctrl+Shift is selected instead. If that is
        // missing too, nothing is selected, and SelectedHotKeyModifiers still returns Ctrl+Shift.
        combobox_hotKeyModifiers.SelectedIndex = modifierIndex >= 0
            ? modifierIndex
            : HotKeyHelper.ModifierOptions.ToList().IndexOf(HotKeyModifiers.Ctrl | HotKeyModifiers.Shift);

        // A null or empty saved key code means F12.
        var wanted = string.IsNullOrEmpty(keyCode) ? KeyCode.VcF12.ToString() : keyCode;
        var keyIndex = HotKeyHelper.KeyOptions.ToList().FindIndex(k => k.KeyCode == wanted);
        combobox_hotKeyKey.SelectedIndex = keyIndex >= 0
            ? keyIndex
            : HotKeyHelper.KeyOptions.ToList().FindIndex(k => k.KeyCode == KeyCode.VcF12.ToString());
    }

    // Hotkey can only be changed when checkbox is checked, so its state is being checked here
    private void cbx_hotKey_IsCheckedChanged(object? sender, RoutedEventArgs? e) {
        // An unset (null) check state counts as disabled.
        var enabled = cbx_hotKey.IsChecked ?? false;
        // These guards cover calls made before the named fields have been assigned.
        if (combobox_hotKeyModifiers != null) combobox_hotKeyModifiers.IsEnabled = enabled;
        if (combobox_hotKeyKey != null) combobox_hotKeyKey.IsEnabled = enabled;
        if (label_hotKeyShortcut != null) label_hotKeyShortcut.IsEnabled = enabled;
    }

    private void btn_close_Click(object? sender, RoutedEventArgs e) {
        redirectBackToDashboard();
    }

    private void redirectBackToDashboard() {
        if (vm != null && vm.ChangeToSecondViewCommand.CanExecute(null))
            vm.ChangeToSecondViewCommand.Execute(null);
    }

    private void btn_confirm_Click(object? sender, RoutedEventArgs e) {

        //Adds all settings in one model

        var settings = new Setting {
            AutoStart = cbx_autoStart.IsChecked ?? false,
            UseHotKeyForComment = cbx_hotKey.IsChecked ?? false,
            MinTimeDurationDisplay = int.Parse((combobox_time.SelectedItem as ComboBoxItem)!.Tag!.ToString()!),
            UseTodayNotification = cbx_notificationToday.IsChecked ?? false,
            UseEnteredDataNotification = cbx_notificationNoEneterdData.IsChecked ?? false,
            CommentHotKeyModifiers = SelectedHotKeyModifiers,
            CommentHotKeyCode = SelectedHotKeyCode,
        };

        // vm is set in the constructor and never cleared.
        vm!.SaveSettings(settings);

        ViewModelHelper.ViewModel.SetStatusMessage("SettingsHaveBeenSuccessfullySaved");
    }

    //Sets appropriate settings with clickable text action
    private void label_autoStart_MouseLeftButtonUp(object? sender, Avalonia.Input.PointerReleasedEventArgs e) {
        // Negating a null bool? gives null, so an unset box stays unset.
        cbx_autoStart.IsChecked = !cbx_autoStart.IsChecked;
    }

    private void label_hotKey_MouseLeftButtonUp(object? sender, Avalonia.Input.PointerReleasedEventArgs e) {
        cbx_hotKey.IsChecked = !cbx_hotKey.IsChecked;
    }

    /// <summary>
    /// LoginUser must already hold the Id and Email before the load.
    /// </summary>
    private async void SetUpSetting() {

        // Before this, AuthController must be synced with Id and Email set, but we are sure it is avalable
        await UserSettingsController.LoadAsync(AuthController.LoginUser.Id, AuthController.LoginUser.Email, false);


        cbx_autoStart.IsChecked = ConfigController.AutoStartup;
        cbx_hotKey.IsChecked = ConfigController.UseHotKeyForComment;
        cbx_notificationToday.IsChecked = ConfigController.ShowNotificationToday;
        cbx_notificationNoEneterdData.IsChecked = ConfigController.ShowNotificationNotEnteredData;
        // The combos are filled before the enabled state is applied below.
        SelectHotKey(ConfigController.CommentHotKeyModifiers, ConfigController.CommentHotKeyCode);

        // Apply hotkey checkbox state
        cbx_hotKey_IsCheckedChanged(null, null);

        //Sets setting selection depending on saved data
        if (ConfigController.MinTimeDurationDisplay == 0)
            combobox_time.SelectedIndex = 0;
        else if (ConfigController.MinTimeDurationDisplay == 15)
            combobox_time.SelectedIndex = 1;
        else if (ConfigController.MinTimeDurationDisplay == 30)
            combobox_time.SelectedIndex = 2;
        else if (ConfigController.MinTimeDurationDisplay == 60)
            combobox_time.SelectedIndex = 3;
        else if (ConfigController.MinTimeDurationDisplay == 90)
            combobox_time.SelectedIndex = 4;

    }
    private void label_notificationToday_MouseLeftButtonUp(object? sender, Avalonia.Input.PointerReleasedEventArgs e) {
        cbx_notificationToday.IsChecked = !cbx_notificationToday.IsChecked;
    }

    private void label_notificationNoEneterdData_MouseLeftButtonUp(object? sender, Avalonia.Input.PointerReleasedEventArgs e) {

        cbx_notificationNoEneterdData.IsChecked = !cbx_notificationNoEneterdData.IsChecked;
    }

    private void combobox_language_SelectionChanged(object? sender, SelectionChangedEventArgs e) {
        //Avoid events when initializing setting up comobobox
        if (e.AddedItems.Count == 0)
            return;
        var language = (string)((ComboBoxItem)((ComboBox)sender!).SelectedItem!).Tag!;
        // The constructor selects the language the user already has, so this check keeps that
        // first selection from patching the daemon or showing a status message.
        if (AuthController.LoginUser.Language != language) {
            AuthController.LoginUser.Language = language;
            // The language is applied locally first, then the stored user language is patched
            // through the daemon.
            LanguageHelper.Apply(language);
            DaemonIpcClient.PatchUserLanguage(AuthController.LoginUser.Id, language);
            ViewModelHelper.ViewModel.SetStatusMessage("SuccessfulLanguageChange");
        }
    }
}
