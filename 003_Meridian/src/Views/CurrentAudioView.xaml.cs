/*
 * Detail page for the playing track, bound to the shared view model. On load it requests similar
 * artists, fetches the artist bio and top albums in the background, and lists up to three tracks
 * that follow the current one in its playing collection. A view model handler keeps that list in
 * step as the track changes. Close and Search are raised for the host to switch pages or search.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using LastFmApi;
using Meridian.Helpers;
using VkApi;

namespace Meridian.Views
{
	public partial class CurrentAudioView
	{
		public delegate void SearchEventHandler( string query );

		public event EventHandler Close;
		public event SearchEventHandler Search;

		/// <summary>
		/// Collection the current track plays from; set on Loaded and reused by the CurrentAudio
		/// handler.
		/// </summary>
		private ObservableCollection<VkAudio> source;

		public CurrentAudioView() {
			InitializeComponent();
			DataContext = App.ViewModel;

			Loaded += delegate {
				// Getting similar artists
				if( App.ViewModel.SimilarArtists != null )
					App.ViewModel.SimilarArtists.Clear();
				if( App.ViewModel.CurrentAudio != null ) {
					App.ViewModel.LastFmGetSimilarArtists( App.ViewModel.CurrentAudio.Artist, 20, 6 );
					App.ViewModel.StartGettingSimilarArtists();

					// Getting bio
					ThreadHelper.InvokeAsync( delegate {
						// Tags are stripped so the bio shows as plain text; the result is assigned
						// on the UI thread.
						string bio = StringHelper.StripTags( App.LastFm.ArtistGetBio( App.ViewModel.CurrentAudio.Artist, null, true ) );
						BioTextBlock.Dispatcher.Invoke( new Action( delegate { BioTextBlock.Text = bio; } ) );
					} );

					// Getting releases
					ThreadHelper.InvokeAsync( delegate {
						List<LastFmAlbum> albums = App.LastFm.ArtistGetTopAlbums( null, App.ViewModel.CurrentAudio.Artist, 10 );
						ReleasesList.Dispatcher.Invoke( new Action( delegate { ReleasesList.ItemsSource = albums; } ) );
					} );

					// Sources without a case here, such as NowPlaying, leave source unchanged and
					// the queue list stays empty on first load.
					switch( App.ViewModel.PlayingSource ) {
						case Enums.PlayingSource.MyAudio:
							source = App.ViewModel.MyAudio;
							break;
						case Enums.PlayingSource.Search:
							source = App.ViewModel.SearchResults;
							break;
						case Enums.PlayingSource.Friend:
							source = App.ViewModel.FriendAudio;
							break;
						case Enums.PlayingSource.Group:
							source = App.ViewModel.GroupAudio;
							break;
						case Enums.PlayingSource.Recommends:
							source = App.ViewModel.EchonestPlaylist;
							break;
					}

					if( source != null ) {
						// Shows the next three tracks. Example: index 5 of 7 adds only item 6. If
						// the track is missing, IndexOf gives -1 and items 0 to 2 are shown.
						int index = source.IndexOf( App.ViewModel.CurrentAudio );
						for( int i = 1 ; i <= 3 ; i++ ) {
							if( index + i >= source.Count )
								break;
							AudioList.Items.Add( source[ index + i ] );
						}
					}

					AudioList.SelectedIndex = -1;
				}
			};
			// Runs for every view model change but acts only on CurrentAudio, rebuilding the queue
			// from the same source.
			System.ComponentModel.PropertyChangedEventHandler currentAudioChanged = delegate( object s, System.ComponentModel.PropertyChangedEventArgs e ) {
				if( e.PropertyName == "CurrentAudio" ) {
					if( source != null ) {
						AudioList.Items.Clear();
						int index = source.IndexOf( App.ViewModel.CurrentAudio );
						for( int i = 1 ; i <= 3 ; i++ ) {
							if( index + i >= source.Count )
								break;
							AudioList.Items.Add( source[ index + i ] );
						}
					}
				}
			};
			App.ViewModel.PropertyChanged += currentAudioChanged;
			// A closed view is taken out of its host for good, so it stops listening then.
			Unloaded += delegate { App.ViewModel.PropertyChanged -= currentAudioChanged; };
		}

		private void BackButtonClick( object sender, RoutedEventArgs e ) {
			App.ViewModel.StopGettingSimilarArtists();
			Close( this, EventArgs.Empty );
		}

		private void CloseButtonClick( object sender, RoutedEventArgs e ) {
			App.ViewModel.StopGettingSimilarArtists();
			Application.Current.MainWindow.Close();
		}

		private void MinimizeButtonClick( object sender, RoutedEventArgs e ) {
			Application.Current.MainWindow.WindowState = WindowState.Minimized;
		}

		private void PrevButtonClick( object sender, RoutedEventArgs e ) {
			// For NowPlaying and Recommends the buttons are swapped: Prev calls PlayNextAudio and
			// Next calls PlayPrevAudio.
			if( App.ViewModel.PlayingSource == Enums.PlayingSource.NowPlaying || App.ViewModel.PlayingSource == Enums.PlayingSource.Recommends )
				App.ViewModel.PlayNextAudio();
			else
				App.ViewModel.PlayPrevAudio();
		}

		private void PlayPauseButtonClick( object sender, RoutedEventArgs e ) {
			App.ViewModel.PlayPause();
		}

		private void NextButtonClick( object sender, RoutedEventArgs e ) {
			if( App.ViewModel.PlayingSource == Enums.PlayingSource.NowPlaying || App.ViewModel.PlayingSource == Enums.PlayingSource.Recommends )
				App.ViewModel.PlayPrevAudio();
			else
				App.ViewModel.PlayNextAudio();
		}

		private void SimilarArtistListSelectionChanged( object sender, SelectionChangedEventArgs e ) {
			if( SimilarArtistList.SelectedIndex == -1 )
				return;
			// Similar-artist polling is stopped before leaving on every exit path from this page.
			App.ViewModel.StopGettingSimilarArtists();

			Search( ( (LastFmArtist)SimilarArtistList.SelectedItem ).Name );
			Close( this, EventArgs.Empty );
		}

		private void ReleasesListSelectionChanged( object sender, SelectionChangedEventArgs e ) {
			if( ReleasesList.SelectedIndex == -1 )
				return;
			App.ViewModel.StopGettingSimilarArtists();

			// Builds a query of the form "Artist - Title" for the host's search.
			Search( ( (LastFmAlbum)ReleasesList.SelectedItem ).Artist + " - " +
				( (LastFmAlbum)ReleasesList.SelectedItem ).Title );
			Close( this, EventArgs.Empty );
		}

		private void AudioListPreviewMouseLeftButtonDown( object sender, System.Windows.Input.MouseButtonEventArgs e ) {
			// Clicking a queued track only leaves the page; it does not play that track.
			App.ViewModel.StopGettingSimilarArtists();
			Close( this, EventArgs.Empty );
		}
	}
}
