using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using BelbeTec.Helpers;
using BelbeTec.ViewModels;
using System;

namespace BelbeTec.Views
{
    public partial class ManualInputWindow : Window
    {
        private DashboardViewModel vm { get; set; }
        private string eventCaller { get; set; }
        public string eventType { get; set; }

        public bool IsEventClose { get; set; }

        public ManualInputWindow()
        {
            InitializeComponent();
        }

        public ManualInputWindow(string eventCaller, string eventType)
        {
            // The view model is assigned before InitializeComponent so that bindings created while
            // loading the markup already see it.
            DataContext = vm = ViewModelHelper.ViewModel;
            this.eventCaller = eventCaller;
            this.eventType = eventType;
            InitializeComponent();

            // Without a primary screen, or for an unknown caller, the CenterOwner placement from
            // the markup stays in effect.
            if (Screens.Primary != null)
            {
                PixelRect screenBounds = Screens.Primary.WorkingArea; 
                double scaling = Screens.Primary.Scaling;

                switch (eventCaller)
                {
                    case "shortcut":
                    case "tray":
                        // Open the dialog near the bottom right corner of the screen.
                        this.WindowStartupLocation = WindowStartupLocation.Manual;
                        // Position is in physical pixels, so the dialog size is multiplied by the
                        // scaling, e.g. a working area 1920 wide at scaling 1.5 gives x = 1920 -
                        // 750 = 1170.
                        this.Position = new PixelPoint((int)(screenBounds.Width - (500 * scaling)), (int)(screenBounds.Height -  (370 * scaling)));
                        break;

                    case "mainwindow":
                        this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        break;
                }
            }

            label_error.IsVisible = false;
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            textbox_comment.Focus();
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            // Set only on explicit close, never after a successful save, so callers can tell a
            // cancel apart.
            IsEventClose = true;            
            this.Close();
        }

        /// <summary>
        /// Store the entered manual input
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_confirm_Click(object sender, RoutedEventArgs e)
        {
            ManualinputInsert();
        }

        private void textbox_comment_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ManualinputInsert();
            }
        }

        /// <summary>
        /// Resolves the display label of the currently opened event type.
        /// </summary>
        /// <remarks>
        /// Looks up the "Phone" or "Comment" key in the current language resource and
        /// falls back to the key itself if the lookup yields an empty string.
        /// </remarks>
        /// <returns>The localised type name.</returns>
        private string ResolveTypeLabel()
        {
            // Any value other than "phone" is treated as a comment.
            string key = eventType == "phone" ? "Phone" : "Comment";
            string resolved = LanguageHelper.Get(key, key);
            return resolved.Length != 0 ? resolved : key;
        }

        /// <summary>
        /// Validate comment field and store the manual entry
        /// </summary>
        private async void ManualinputInsert()
        {
            // Only null or empty text is rejected; whitespace-only text passes and is stored.
            if (string.IsNullOrEmpty(textbox_comment.Text))
            {
                // Comment must be entered an cannot be an empty string
                label_error.IsVisible = true;
                return;
            }

            // Reached when the parameterless constructor was used, since it never assigns vm.
            if (vm == null)
            {
                Serilog.Log.ForContext<ManualInputWindow>().Error("No DashboardViewModel available; the manual entry is not stored");
                label_error.IsVisible = true;
                return;
            }

            // Resolve the localised type label
            string eventTypeLabel = ResolveTypeLabel();

            bool inserted;
            // The tray caller takes precedence over eventType and always reports the comment
            // success message, even when eventType is "phone".
            if (eventCaller == "tray")
            {
                inserted = await vm.ManualInputInsertTray(eventTypeLabel, textbox_comment.Text);
                if (inserted)
                {
                    vm.SetStatusMessage("TheCommentWasSuccessfullyEntered");
                }
            }
            else if (eventType == "phone")
            {
                // event Type phone
                inserted = await vm.ManualInputInsert(eventTypeLabel, textbox_comment.Text, false, true);
                if (inserted)
                {
                    vm.SetStatusMessage("PhoneCallWasSuccessfullyEntered");
                }
            }
            else
            {
                // Default event Type comment
                inserted = await vm.ManualInputInsert(eventTypeLabel, textbox_comment.Text, true, false);
                if (inserted)
                {
                    vm.SetStatusMessage("TheCommentWasSuccessfullyEntered");
                }
            }

            // On failure the dialog stays open and shows the same required-comment label, so the
            // text is kept for another attempt.
            if (!inserted)
            {
                label_error.IsVisible = true;
                return;
            }

            this.Close();
        }
    }
}
