/*
 * Dialog that renames an audio album and adds or removes tracks in it. Two background loads fill
 * the album's own list and the user's full audio list. Add and Remove call the API at once rather
 * than waiting for Save. Save and Cancel set DialogResult and start the closing animation; its
 * Completed handler closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Meridian.Helpers;
using VkApi;

namespace Meridian.Views
{
	public partial class AlbumEditView
	{
		private readonly VkAudioAlbum album;
		private List<VkAudio> allAudios;
		/// <summary>
		/// Native window handle captured in WindowSourceInitialized; the resize grip needs it.
		/// </summary>
		private IntPtr handle;

		public AlbumEditView( VkAudioAlbum album ) {
			InitializeComponent();
			this.album = album;
			TitleTextBox.Text = album.Title;

			// Both loads run off the UI thread, so either list may fill first, and user actions
			// can happen before loading finishes.
			ThreadHelper.InvokeAsync( delegate {
				List<VkAudio> audios = App.Vkontakte.GetAudio( null, null, album.AlbumId, 0, 0, null );
				if( audios != null ) {
					foreach( VkAudio vkAudio in audios ) {
						// Each track is marshalled to the UI thread separately, so the list fills
						// one item at a time.
						Dispatcher.Invoke( new Action( () => AudioList.Items.Add( vkAudio ) ) );
					}
				}
			} );
			ThreadHelper.InvokeAsync( delegate {
				allAudios = App.Vkontakte.GetAudio( null );
				Dispatcher.Invoke( new Action( () => AllAudioList.ItemsSource = allAudios ) );
			} );
		}

		private void WindowSourceInitialized( object sender, EventArgs e ) {
			handle = new System.Windows.Interop.WindowInteropHelper( this ).Handle;
		}

		private void SaveButtonClick( object sender, RoutedEventArgs e ) {
			// Setting DialogResult here, before the animation, is what the caller reads once Close
			// runs.
			DialogResult = true;
			App.Vkontakte.AudioEditAlbumTitle( TitleTextBox.Text, album.AlbumId );
			( (System.Windows.Media.Animation.Storyboard)Resources[ "ClosingAnim" ] ).Begin( this );
		}

		private void CancelButtonClick( object sender, RoutedEventArgs e ) {
			DialogResult = false;
			( (System.Windows.Media.Animation.Storyboard)Resources[ "ClosingAnim" ] ).Begin( this );
		}

		private void WindowMouseMove( object sender, System.Windows.Input.MouseEventArgs e ) {
			// Dragging is only allowed from the top 68 pixels, the title area.
			if( e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && e.GetPosition( this ).Y < 68 )
				DragMove();
		}

		private void ClosingAnimCompleted( object sender, EventArgs e ) {
			Close();
		}

		private void AddButtonClick( object sender, RoutedEventArgs e ) {
			if( AllAudioList.SelectedIndex == -1 )
				return;

			var vkAudio = (VkAudio)AllAudioList.SelectedItem;

			App.Vkontakte.AudioMoveToAlbum( vkAudio.Aid, album.AlbumId );
			// Inserted at the top so the new track is visible without scrolling.
			AudioList.Items.Insert( 0, vkAudio );

			// Disabled so the same track cannot be added twice before the selection changes.
			AddButton.IsEnabled = false;
		}

		private void RemoveButtonClick( object sender, RoutedEventArgs e ) {
			if( AudioList.SelectedIndex == -1 )
				return;

			var vkAudio = (VkAudio)AudioList.SelectedItem;

			// A null album id takes the track out of any album.
			App.Vkontakte.AudioMoveToAlbum( vkAudio.Aid, null );
			AudioList.Items.Remove( vkAudio );
		}

		private void AudioListSelectionChanged( object sender, SelectionChangedEventArgs e ) {
			if( AudioList.SelectedIndex == -1 ) {
				RemoveButton.IsEnabled = false;
				return;
			}

			// Selecting in one list clears the other, which fires that list's handler with -1 and
			// disables its button, so only one button is enabled at a time.
			AllAudioList.SelectedIndex = -1;
			RemoveButton.IsEnabled = true;
		}

		private void AllAudioListSelectionChanged( object sender, SelectionChangedEventArgs e ) {
			if( AllAudioList.SelectedIndex == -1 ) {
				AddButton.IsEnabled = false;
				return;
			}

			AddButton.IsEnabled = true;
			AudioList.SelectedIndex = -1;

			var vkAudio = (VkAudio)AllAudioList.SelectedItem;
			// Adding is refused when a track with the same Aid is already in the album, compared
			// by id rather than by reference.
			foreach( VkAudio audio in AudioList.Items ) {
				if( audio.Aid == vkAudio.Aid ) {
					AddButton.IsEnabled = false;
					break;
				}
			}
		}

		private void ResizeGripMouseMove( object sender, System.Windows.Input.MouseEventArgs e ) {
			if( e.LeftButton == System.Windows.Input.MouseButtonState.Pressed ) {
				NativeMethods.SizeWindow( handle );
			}
		}
	}
}
