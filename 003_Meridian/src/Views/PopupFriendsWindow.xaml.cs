using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Meridian.Helpers;
using VkApi;

namespace Meridian.Views
{
    /// <summary>
    /// Posts a track to the wall of a friend chosen from the list.
    /// </summary>
    public partial class PopupFriendsWindow
    {
        private readonly VkAudio audio;

        public PopupFriendsWindow(VkAudio audio)
        {
            InitializeComponent();
            this.audio = audio;
            AudioTextBlock.Text = audio.Artist + " - " + audio.Title;

            ThreadHelper.InvokeAsync(() =>
            {
                // Without fields the service gives bare ids, so the names are asked for.
                List<VkProfile> friends = App.Vkontakte.GetFriends("first_name,last_name");
                Dispatcher.Invoke(new Action(() => FriendsList.ItemsSource = friends));
            });
        }

        private void FriendsListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShareButton.IsEnabled = FriendsList.SelectedIndex != -1;
        }

        private void ShareButtonClick(object sender, RoutedEventArgs e)
        {
            if (FriendsList.SelectedIndex == -1) return;
            // The view model posts the track with an audio attachment in the background and
            // reports the outcome in Status.
            App.ViewModel.Share(((VkProfile)FriendsList.SelectedItem).Uid, audio);
            Close();
        }
    }
}
