/*
 * Dialog for editing a track's artist, title and lyrics. It sends the edit to the API on Save and
 * copies the values back into the passed track. Both buttons start the closing animation, whose
 * completion closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Meridian.Helpers;
using VkApi;

namespace Meridian.Views
{
	public partial class AudioEditView
	{
		private readonly VkAudio audio;

		public AudioEditView( VkAudio audio ) {
			InitializeComponent();
			this.audio = audio;
			TitleTextBox.Text = audio.Title;
			ArtistTextBox.Text = audio.Artist;
			TitleTextBox.SelectAll();
			TitleTextBox.Focus();
			// Lyrics come through a callback that fills LyricsTextBox, so Save before it arrives
			// sends whatever the box holds.
			App.ViewModel.GetLyrics( audio, GetLyricsCallback );
		}

		private void SaveButtonClick( object sender, RoutedEventArgs e ) {
			App.Vkontakte.EditAudio( audio.Aid, audio.OwnerId, ArtistTextBox.Text, TitleTextBox.Text, LyricsTextBox.Text );
			// The shared track object is updated locally so other views showing it see the new
			// names.
			audio.Title = TitleTextBox.Text;
			audio.Artist = ArtistTextBox.Text;
			( (System.Windows.Media.Animation.Storyboard)Resources[ "ClosingAnim" ] ).Begin( this );
		}

		private void CancelButtonClick( object sender, RoutedEventArgs e ) {
			( (System.Windows.Media.Animation.Storyboard)Resources[ "ClosingAnim" ] ).Begin( this );
		}

		private void WindowMouseMove( object sender, System.Windows.Input.MouseEventArgs e ) {
			if( e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && e.GetPosition( this ).Y < 68 )
				DragMove();
		}

		private void ClosingAnimCompleted( object sender, EventArgs e ) {
			Close();
		}

		private void GetLyricsCallback(string lyrics) {
			LyricsTextBox.Text = lyrics;
		}
	}
}
