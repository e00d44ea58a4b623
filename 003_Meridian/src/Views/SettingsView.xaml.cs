using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Meridian.Enums;

namespace Meridian.Views
{
    /// <summary>
    /// Edits App.Settings in place through bindings; App saves the settings on exit.
    /// </summary>
    public partial class SettingsView
    {
        public event EventHandler Closed;

        public SettingsView()
        {
            InitializeComponent();

            PrivacyBox.ItemsSource = Enum.GetValues(typeof(Privacy));
            DataContext = App.Settings;

            NextHotKeyBox.Text = HotKeyText(App.Settings.NextHotKeyModifier, App.Settings.NextHotKey);
            PrevHotKeyBox.Text = HotKeyText(App.Settings.PrevHotKeyModifier, App.Settings.PrevHotKey);
            PlayPauseHotKeyBox.Text = HotKeyText(App.Settings.PlayPauseHotKeyModifier, App.Settings.PlayPauseHotKey);
            ShowHideHotKeyBox.Text = HotKeyText(App.Settings.ShowHideHotKeyModifier, App.Settings.ShowHideHotKey);
        }

        private static string HotKeyText(ModifierKeys modifier, System.Windows.Forms.Keys key)
        {
            // For example Control | Alt with Right gives "Control + Alt + Right".
            if (modifier == ModifierKeys.None) return key.ToString();
            return modifier.ToString().Replace(", ", " + ") + " + " + key;
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            if (Closed != null) Closed(this, EventArgs.Empty);
        }

        private void TrayIconBoxClick(object sender, RoutedEventArgs e)
        {
            // Minimize hides the window while AddTrayIcon is set, so the icon must be there at once.
            App.UpdateTrayIcon();
            // Without the icon the window needs its taskbar button back; MainView hides it with one.
            Application.Current.MainWindow.ShowInTaskbar = !App.Settings.AddTrayIcon;
        }

        private void ShowBioBoxClick(object sender, RoutedEventArgs e)
        {
            // MainView shows or hides the bio column when the view model raises ShowBio.
            App.ViewModel.RaisePropertyChanged("ShowBio");
        }

        /// <summary>
        /// The pressed key with the modifiers held becomes the hotkey of the box it was pressed in.
        /// </summary>
        private void HotKeyBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A modifier alone is not a hotkey; the box waits for the main key.
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LeftShift || key == Key.RightShift || key == Key.LWin || key == Key.RWin)
                return;

            var formsKey = (System.Windows.Forms.Keys)KeyInterop.VirtualKeyFromKey(key);
            var modifier = Keyboard.Modifiers;

            if (sender == NextHotKeyBox)
            {
                App.Settings.NextHotKey = formsKey;
                App.Settings.NextHotKeyModifier = modifier;
            }
            else if (sender == PrevHotKeyBox)
            {
                App.Settings.PrevHotKey = formsKey;
                App.Settings.PrevHotKeyModifier = modifier;
            }
            else if (sender == PlayPauseHotKeyBox)
            {
                App.Settings.PlayPauseHotKey = formsKey;
                App.Settings.PlayPauseHotKeyModifier = modifier;
            }
            else if (sender == ShowHideHotKeyBox)
            {
                App.Settings.ShowHideHotKey = formsKey;
                App.Settings.ShowHideHotKeyModifier = modifier;
            }
            ((TextBox)sender).Text = HotKeyText(modifier, formsKey);
        }
    }
}
