/*
 * Main application window that stays alive in the tray or dock instead of closing, and owns the
 * real exit path. The constructor wires up the view model, applies the language, adapts the
 * title-bar row on macOS, maximizes on small screens, and installs the tray menu and dock
 * reactivation; these feed into ShowFromBackground or ExitApplicationAsync. OnPropertyChanged
 * watches window state to hide to the tray on minimize, mirror the maximized state into the view
 * model and broadcast visibility. TrueClose is the shared flag: OnClosing cancels each close until
 * ExitApplicationAsync sets it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.IPC;
using BelbeTec.Models;
using BelbeTec.ViewModels;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BelbeTec.Views;

public partial class MainWindow : Window
{
   private static readonly ILogger _log = Log.ForContext<MainWindow>();

   public MainWindow()
   {
      // Starting false means any close request before ExitApplicationAsync is turned into
      // hide-to-tray by OnClosing.
      TrueClose = false;
      DataContext = vm = new();
      vm.ShowWindowRequested += OnShowWindowRequested;
      vm.OwnerWindowProvider = () => this;

      InitializeComponent();

      SetLanguageDictionary();
      if (OperatingSystem.IsMacOS())
      {
         // A fixed 28-unit title row is the fallback; UpdateMacTitleBarHeight replaces it only
         // when the decoration margin reports a positive top inset.
         LayoutGrid.RowDefinitions[0].Height = new GridLength(28);
         WindowDecorations = WindowDecorations.Full;
         RootBorder.Classes.Add("MacChrome");
         UpdateMacTitleBarHeight();
      }
      UpdateMacTitleBar();

      if (Screens.Primary != null)
      {
         var workingArea = Screens.Primary.WorkingArea;
         var scaling = Screens.Primary.Scaling;
         // WorkingArea is in physical pixels, so dividing by scaling gives layout units; for
         // example, 1920x1040 at scaling 1.5 gives 1280x693, which is under 800 high, so the
         // window starts maximized.
         double screenWidth = workingArea.Width / scaling;
         double screenHeight = workingArea.Height / scaling;

         if (screenWidth < 800 || screenHeight < 800)
         {
            WindowState = WindowState.Maximized;
         }
      }

       if (AutostartLaunch.StartMinimized)
       {
	       // Start minimized without taking focus; allow activation again once opened.
	       ShowActivated = false;
	       // Restoring ShowActivated after the first open lets later Show calls, such as the
	       // tray's Open, bring the window to the front again.
	       Opened += (_, _) => ShowActivated = true;
	       WindowState = WindowState.Minimized;
		}

      SetupTrayIcon();
      SetupDockReopen();
   }

	protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
	{
		base.OnApplyTemplate(e);

		if (!OperatingSystem.IsWindows())
		{
			return;
		}

		// Windows: compensate for the ~8px invisible resize frame that
		// extends beyond the visible window edges when maximized.
		var style = new Avalonia.Styling.Style(x =>
			 x.Is<Window>().PropertyEquals(WindowStateProperty, WindowState.Maximized));
		// The 8-unit padding comes from a style matched on WindowState, so it is dropped
		// automatically as soon as the window leaves the maximized state.
		style.Add(new Avalonia.Styling.Setter(
			 Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
			 Avalonia.Thickness.Parse("8")));
		Styles.Add(style);
	}

   public MainWindowViewModel vm { get; set; }

   public bool TrueClose { get; set; }


   public void SetLanguageDictionary()
   {
      // The stored language may be null; after Apply settles on a language, the null is filled
      // with LanguageHelper.CurrentLanguage so later reads see a concrete value.
      LanguageHelper.Apply(AuthController.LoginUser.Language);
      AuthController.LoginUser.Language ??= LanguageHelper.CurrentLanguage;
   }

   private void SetupTrayIcon()
   {
      // The tray icon and its menu are created only under the classic desktop lifetime; in any
      // other lifetime no tray icon is set up.
      if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
      {
         var iconStream = AssetLoader.Open(new Uri("avares://Zaldelin Desktop/Assets/Icons/logo_notifyicon2.ico"));

         var trayIcon = new TrayIcon
         {
            Icon = new WindowIcon(iconStream),
            ToolTipText = "Zaldelin Desktop",
         };

         var nativeMenu = new NativeMenu();

         var openItem = LanguageHelper.MenuItem("Open");
         openItem.Click += (s, e) => Open_Click();
         nativeMenu.Add(openItem);

         var manualInputItem = LanguageHelper.MenuItem("EnterComment");
         manualInputItem.Click += (s, e) => ManualInput_Click();
         nativeMenu.Add(manualInputItem);
            nativeMenu.Add(new NativeMenuItemSeparator());

         var exitItem = LanguageHelper.MenuItem("Exit");
         exitItem.Click += (s, e) => Exit_Click();
         nativeMenu.Add(exitItem);

         trayIcon.Menu = nativeMenu;
         // A plain click on the tray icon does the same as the Open menu item.
         trayIcon.Clicked += (s, e) => Open_Click();

         // The application's tray icon collection is replaced with one holding only this icon.
         Application.Current.SetValue(TrayIcon.IconsProperty, new TrayIcons { trayIcon });
      }
   }

   private void SetupDockReopen()
   {
      // macOS: bringing the app back from the background (dock click / app
      // switcher) shows the window again.
       if (Application.Current?
	       .TryGetFeature(typeof(IActivatableLifetime))
			 is IActivatableLifetime activatable)
	   {
		   activatable.Activated += (s, e) =>
		   {
			   // Only background activation reopens the window; other activation kinds are
			   // ignored.
			   if (e.Kind == ActivationKind.Background)
			   {
				   // Show on the next dispatcher tick, after the current event is dispatched.
				   Dispatcher.UIThread.Post(Open_Click);
			   }
		   };
       }
   }

   protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
   {
      base.OnPropertyChanged(change);

      if (change.Property == WindowStateProperty)
      {
         // On macOS, or when no tray is available, the window simply stays minimized instead of
         // hiding.
         if (WindowState == WindowState.Minimized && !OperatingSystem.IsMacOS() && TrayAvailability.CanHideToTray())
         {
            // On Windows/Linux, hide to system tray when minimized.
            // macOS keeps the minimize-to-dock behavior.
            Hide();
         }

         // Called on every state change, so vm.IsFullScreen is true exactly while the window is
         // Maximized; the FullScreen state leaves it false.
         UpdateFullScreenState();
      }

      if (change.Property == IsActiveProperty)
      {
         UpdateMacTitleBar();
      }

      if (change.Property == WindowDecorationMarginProperty)
      {
         UpdateMacTitleBarHeight();
      }

      if (change.Property == IsVisibleProperty)
      {
         // Both Show and Hide pass through here, so subscribers learn of every visibility change,
         // including hide-to-tray.
         WeakReferenceMessenger.Default.Send(new WindowVisibilityChangedMessage { IsVisible = IsVisible });
      }
   }

   private void UpdateFullScreenState()
   {
      vm.IsFullScreen = WindowState == WindowState.Maximized;
   }

   private void UpdateMacTitleBar()
   {
      if (MacTitleBar is null)
      {
         return;
      }

      // The Inactive class is set while the window is not active and cleared when it regains
      // focus.
      MacTitleBar.Classes.Set("Inactive", IsActive == false);
   }

   private void UpdateMacTitleBarHeight()
   {
      if (!OperatingSystem.IsMacOS() || LayoutGrid is null)
      {
         return;
      }

      var topInset = WindowDecorationMargin.Top;
      // A zero or negative inset leaves the current row height, which on macOS is the 28-unit
      // fallback.
      if (topInset <= 0)
      {
         return;
      }

      LayoutGrid.RowDefinitions[0].Height = new GridLength(topInset);
   }

   private void Open_Click()
   {
      ShowFromBackground();
   }

   private void ShowFromBackground()
   {
      // Show does not change WindowState, so a minimized window is first set to Normal to appear
      // restored.
      if (WindowState == WindowState.Minimized)
      {
         WindowState = WindowState.Normal;
      }

      Show();
   }

   private void Exit_Click()
   {
      _ = ExitApplicationAsync();
	}

	public async Task ExitApplicationAsync()
	{
		// Exiting is marked before any await.
		AppShutdownHelper.MarkExiting();

		_log.Information("Exit requested");

		// Only the primary GUI owns the daemon; a secondary single-instance
		// handoff must leave it running.
		if (SingleInstanceHelper.IsPrimaryInstance)
		{
			await DaemonIpcClient.SendShutdownAsync();
		}
		else
		{
			_log.Information("Secondary instance; leaving the daemon alone");
		}

		// Set before Shutdown or Close so OnClosing lets the close through instead of cancelling
		// it.
		TrueClose = true;

		// Unhook the keyboard hook before tearing down the UI.
		try
		{
			// The hook is disposed and cleared; a failure is only logged so the exit sequence
			// still continues.
			ConfigController.hook?.Dispose();
			ConfigController.hook = null;
		}
		catch (Exception ex)
		{
			_log.Warning(ex, "Disposing the keyboard hook failed");
		}

		// Shut down the classic desktop application pipeline so the Application
		// fully exits.
		if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
		{
			var before = string.Join(", ", lifetime.Windows.Select(w => w.GetType().Name));
			_log.Debug("Windows open before shutdown: {Windows}", before.Length == 0 ? "<none>" : before);

			// The window lists before and after Shutdown are logged only at debug level to show
			// which windows survived it.
			lifetime.Shutdown();

         var after = string.Join(", ", lifetime.Windows.Select(w => w.GetType().Name));
         _log.Debug("Windows still open after shutdown: {Windows}", after.Length == 0 ? "<none>" : after);
      }
      else
      {
         Close();
      }

      // Everything is torn down; force the process to exit.
      _log.Information("Forcing process exit");
      // The process is ended with code 0 whatever the shutdown steps above left running.
      Environment.Exit(0);
   }

   protected override void OnClosing(WindowClosingEventArgs e)
   {
      base.OnClosing(e);

      // Ordinary closes, such as the system close command, are cancelled and become hide-to-tray.
      if (!TrueClose)
      {
         e.Cancel = true;
         TrayAvailability.HideToTray(this);
      }
   }

   private void OnShowWindowRequested()
   {
      ShowFromBackground();
   }

   private void ManualInput_Click()
   {
      ShowManualInput("tray");
   }

   private void ShowManualInput(string caller)
   {
      KeyboardHotKeyConfig.ShowManualInput(caller);
   }

   private void CloseButton_Click(object sender, RoutedEventArgs e)
   {
      TrayAvailability.HideToTray(this);
   }

   private void MinimizeButton_Click(object sender, RoutedEventArgs e)
   {
      WindowState = WindowState.Minimized;
   }

   private void MaximizeButton_Click(object sender, RoutedEventArgs e)
   {
      WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
   }

   /// <summary>
   /// Row 0's height is the draggable band: 28 or the reported inset on macOS, otherwise whatever
   /// the layout defines; a pointer Y from 0 up to that value counts as the title bar.
   /// </summary>
   private double TitleBarHeight => LayoutGrid.RowDefinitions[0].Height.Value;
   private bool IsInTitleBar(double y) => y <= TitleBarHeight;

   private void Window_MouseLeftButtonDown(object? sender, Avalonia.Input.PointerPressedEventArgs e)
   {
      var pos = e.GetPosition(this);
      if (!IsInTitleBar(pos.Y)) return;

      // Drag-to-move starts only for presses inside the title band, so clicks elsewhere reach the
      // content.
      BeginMoveDrag(e);
   }

   private void Window_MouseLeftDoubleClick(object? sender, TappedEventArgs e)
   {
      var pos = e.GetPosition(this);
      if (!IsInTitleBar(pos.Y)) return;

      // A double-click in full-screen mode does nothing; otherwise it toggles between Maximized
      // and Normal.
      if (WindowState == WindowState.FullScreen)
         return;

      if (WindowState == WindowState.Maximized)
      {
         WindowState = WindowState.Normal;
      }
      else
      {
         WindowState = WindowState.Maximized;
      }
   }
}
