/*
 * A compact player window whose buttons forward previous, play/pause and next commands to the
 * shared App.ViewModel; it can be dragged by its body, and the restore button raises Restore so
 * its owner can close it.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Meridian.Views
{
    public partial class MiniView
    {
        /// <summary>
        /// Raised when the user asks for the main window back. The owner closes this view.
        /// </summary>
        public event EventHandler Restore;

        public MiniView()
        {
            InitializeComponent();

            // The XAML bindings read playback state from App.ViewModel.
            DataContext = App.ViewModel;
        }

        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, which this handler's event guarantees.
            DragMove();
        }

        private void RestoreButtonClick(object sender, RoutedEventArgs e)
        {
            // With no subscriber, the restore click does nothing.
            if (Restore != null) Restore(this, EventArgs.Empty);
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void PrevButtonClick(object sender, RoutedEventArgs e)
        {
            App.ViewModel.PlayPrevAudio();
        }

        private void PlayPauseButtonClick(object sender, RoutedEventArgs e)
        {
            App.ViewModel.PlayPause();
        }

        private void NextButtonClick(object sender, RoutedEventArgs e)
        {
            App.ViewModel.PlayNextAudio();
        }
    }
}
