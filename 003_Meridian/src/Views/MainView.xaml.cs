/*
 * Code-behind for the player's main window. It connects every track list, the search box, the
 * context menus and the window chrome to the shared App.ViewModel, App.Settings and App.Player,
 * and it reacts to the view model through its PropertyChanged event. The constructor hooks the
 * list events, sets the view model as DataContext, restores the volume and starts sign-in.
 * WindowSourceInitialized runs once the native handle exists, so it registers the global hotkeys,
 * restores the saved size and position and only then subscribes to SizeChanged. Window geometry,
 * search history, shuffle, repeat and volume are written back into App.Settings as the user moves,
 * resizes or closes the window. The window can hand over to a MiniView, take back control when
 * that view asks to restore, and close when that view closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using NLog;
using Meridian.Enums;
using Meridian.Helpers;
using VkApi;
using LastFmApi;
using System.IO;
using Meridian.Properties;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace Meridian.Views
{
    public partial class MainView
    {        
        /// <summary>
        /// NLog logger for this class; only the MediaFailed handler in the constructor writes to
        /// it.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Native window handle, set only in WindowSourceInitialized and passed to the
        /// NativeMethods resize helpers; until that event runs it holds IntPtr.Zero.
        /// </summary>
        private IntPtr handle;

        /// <summary>
        /// Compact window created by MiniModeButtonClick. It is kept so that a second request while
        /// it is visible does nothing, and so that MiniViewRestore can read its position and close
        /// it.
        /// </summary>
        public MiniView MiniView;
        
        /// <summary>
        /// Slider value saved when the mute toggle is checked and put back when it is unchecked; it
        /// starts at 0, so unmuting without an earlier mute leaves the volume at 0.
        /// </summary>
        private double lastVolume; //for mute

        public MainView()
        {
            // Must run first, because every named control used by the handlers below is created
            // from the XAML it loads.
            InitializeComponent();

            DataContext = App.ViewModel;

            // The XAML media element becomes the global player, so view-model playback and
            // WindowClosing act on this same element.
            App.Player = MediaElement;

            // Each track list starts playback on double-click, on selection when SingleClickPlay
            // is on, and (for My Audio and Search) on Return. PlayingSource is set before
            // PlayAudio so that next/previous and the scroll-into-view in CurrentAudio follow the
            // list the track came from.
            MyAudioList.MouseDoubleClick += (s, e) =>
            {
                // SelectedIndex -1 means nothing is selected (for example a double-click on empty
                // space), so there is nothing to play.
                if (MyAudioList.SelectedIndex == -1) return;
                App.ViewModel.PlayingSource = PlayingSource.MyAudio;
                App.ViewModel.PlayAudio(MyAudioList.SelectedItem as VkAudio);
            };

            // With SingleClickPlay on, any selection change plays the track, including one made
            // with the arrow keys; the -1 check skips the change raised when the selection is
            // cleared.
            MyAudioList.SelectionChanged += (s, e) =>
            {
                if (App.Settings.SingleClickPlay && MyAudioList.SelectedIndex != -1)
                {
                    App.ViewModel.PlayingSource = PlayingSource.MyAudio;
                    App.ViewModel.PlayAudio(MyAudioList.SelectedItem as VkAudio);
                }
            };
            
            // Search results follow the same double-click and single-click rules, tagged as
            // PlayingSource.Search.
            SearchList.MouseDoubleClick += (s, e) =>
            {
                if (SearchList.SelectedIndex == -1) return;
                App.ViewModel.PlayingSource = PlayingSource.Search;
                App.ViewModel.PlayAudio(SearchList.SelectedItem as VkAudio);
            };

            SearchList.SelectionChanged += (s, e) =>
            {
                if (App.Settings.SingleClickPlay && SearchList.SelectedIndex != -1)
                {
                    App.ViewModel.PlayingSource = PlayingSource.Search;
                    App.ViewModel.PlayAudio(SearchList.SelectedItem as VkAudio);
                }
            };

            // Friend tracks follow the same pattern with PlayingSource.Friend.
            FriendAudioList.MouseDoubleClick += (s, e) =>
            {
                if (FriendAudioList.SelectedIndex == -1) return;
                App.ViewModel.PlayingSource = PlayingSource.Friend;
                App.ViewModel.PlayAudio(FriendAudioList.SelectedItem as VkAudio);
            };

            FriendAudioList.SelectionChanged += (s, e) =>
            {
                if (App.Settings.SingleClickPlay && FriendAudioList.SelectedIndex != -1)
                {
                    App.ViewModel.PlayingSource = PlayingSource.Friend;
                    App.ViewModel.PlayAudio(FriendAudioList.SelectedItem as VkAudio);
                }
            };

            // Group tracks follow the same pattern with PlayingSource.Group.
            GroupAudioList.MouseDoubleClick += (s, e) =>
            {
                if (GroupAudioList.SelectedIndex == -1) return;
                App.ViewModel.PlayingSource = PlayingSource.Group;
                App.ViewModel.PlayAudio(GroupAudioList.SelectedItem as VkAudio);
            };

            GroupAudioList.SelectionChanged += (s, e) =>
            {
                if (App.Settings.SingleClickPlay && GroupAudioList.SelectedIndex != -1)
                {
                    App.ViewModel.PlayingSource = PlayingSource.Group;
                    App.ViewModel.PlayAudio(GroupAudioList.SelectedItem as VkAudio);
                }
            };
            
            // The now playing list uses PlayingSource.NowPlaying, which also makes PrevButtonClick
            // and NextButtonClick call the opposite view-model methods.
            NowPlayingList.MouseDoubleClick += (s, e) =>
            {
                if (NowPlayingList.SelectedIndex == -1) return;
                App.ViewModel.PlayingSource = PlayingSource.NowPlaying;
                App.ViewModel.PlayAudio(NowPlayingList.SelectedItem as VkAudio);
            };

            NowPlayingList.SelectionChanged += (s, e) =>
            {
                if (App.Settings.SingleClickPlay && NowPlayingList.SelectedIndex != -1)
                {
                    App.ViewModel.PlayingSource = PlayingSource.NowPlaying;
                    App.ViewModel.PlayAudio(NowPlayingList.SelectedItem as VkAudio);
                }
            };

            // A radio station starts on any selection, with no double-click needed and whatever
            // SingleClickPlay says; it goes through PlayRadio instead of PlayAudio.
            RadioList.SelectionChanged += (s, e) =>
            {
                if (RadioList.SelectedIndex == -1) return;
                App.ViewModel.PlayingSource = PlayingSource.Radio;
                App.ViewModel.PlayRadio(RadioList.SelectedItem as MeridianRadio);
            };

            // Changing the recommendation source reloads the list through GetRecommendations,
            // which chooses what to fetch by the source index.
            RecommendsSourceList.SelectionChanged += (s, e) =>
            {
                if (RecommendsSourceList.SelectedIndex == -1) return;
                GetRecommendations();
            };

            // Recommended tracks follow the same double-click and single-click rules with
            // PlayingSource.Recommends.
            RecommendsAudioList.MouseDoubleClick += (s, e) =>
            {
                if (RecommendsAudioList.SelectedIndex == -1) return;
                App.ViewModel.PlayingSource = PlayingSource.Recommends;
                App.ViewModel.PlayAudio(RecommendsAudioList.SelectedItem as VkAudio);
            };

            RecommendsAudioList.SelectionChanged += (s, e) =>
            {
                if (App.Settings.SingleClickPlay && RecommendsAudioList.SelectedIndex != -1)
                {
                    App.ViewModel.PlayingSource = PlayingSource.Recommends;
                    App.ViewModel.PlayAudio(RecommendsAudioList.SelectedItem as VkAudio);
                }
            };

            // Return plays the selected track only in the two lists that have this handler, My
            // Audio and Search.
            MyAudioList.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return && MyAudioList.SelectedIndex != -1)
                {
                    App.ViewModel.PlayingSource = PlayingSource.MyAudio;
                    App.ViewModel.PlayAudio(MyAudioList.SelectedItem as VkAudio);
                }
            };

            SearchList.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return && SearchList.SelectedIndex != -1)
                {
                    App.ViewModel.PlayingSource = PlayingSource.Search;
                    App.ViewModel.PlayAudio(SearchList.SelectedItem as VkAudio);
                }
            };

            // Reacts to view-model notifications by property name. Most branches marshal their
            // work onto the UI dispatcher, and the Application.Current null checks skip that work
            // once the application object is gone.
            App.ViewModel.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case "IsPlaying":
                        // Swaps the taskbar thumbnail button image: the pause image while playing,
                        // the play image otherwise.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            if (App.ViewModel.IsPlaying)
                                ThumbPlayButton.ImageSource = new BitmapImage(new Uri("pack://application:,,,/Meridian;component/Resources/Images/pause_thumb.png", UriKind.Absolute));
                            else ThumbPlayButton.ImageSource = new BitmapImage(new Uri("pack://application:,,,/Meridian;component/Resources/Images/play_thumb.png", UriKind.Absolute));
                        }));
                        break;
                    
                    // Marks the first load as finished. The loading bar is hidden and the shuffle
                    // and repeat toggles take their saved settings, which WindowClosing writes
                    // back.
                    case "IsLoaded":
                        if (Application.Current != null)
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            LoadingProgressBar.Visibility = Visibility.Collapsed;
                            ShuffleButton.IsChecked = App.Settings.Shuffle;
                            RepeatButton.IsChecked = App.Settings.Repeat;
                        }));
                        break;
                    
                    // New art is not shown at once. The fade-out storyboard starts, and
                    // UpdateArtFadeOutAnimCompleted then raises ArtistArt and fades the image in.
                    // An empty ArtistArt starts no animation.
                    case "ArtistArtUpdate":
                        if (!string.IsNullOrEmpty(App.ViewModel.ArtistArt))
                        {
                            if (Application.Current != null)
                                Application.Current.Dispatcher.Invoke(new Action(() => ((Storyboard)Resources["UpdateArtFadeOutAnim"]).Begin()));
                        }
                        break;
                    
                    // The artist results column gets Auto width while there are results and is
                    // collapsed to 0 when the list is empty; a null list leaves the column as it
                    // is.
                    case "ArtistSearchResults":
                        if (Application.Current != null &&
                            App.ViewModel.ArtistSearchResults != null)
                        {
                            if (App.ViewModel.ArtistSearchResults.Count > 0)
                                Application.Current.Dispatcher.Invoke(new Action(
                                    () => ArtistResultsColumn.Width = GridLength.Auto));
                            else Application.Current.Dispatcher.Invoke(new Action(() => ArtistResultsColumn.Width = 
                                new GridLength(0)));
                        }
                        break;
                    
                    // The album results column follows the same rule as the artist column.
                    case "AlbumSearchResults":
                        if (Application.Current != null &&
                            App.ViewModel.AlbumSearchResults != null)
                        {
                            if (App.ViewModel.AlbumSearchResults.Count > 0)
                                Application.Current.Dispatcher.Invoke(new Action(
                                    () => AlbumResultsColumn.Width = GridLength.Auto));
                            else Application.Current.Dispatcher.Invoke(new Action(() =>
                                AlbumResultsColumn.Width = new GridLength(0)));
                        }
                        break;
                    
                    // Scrolls the list the current track came from so the track is visible. The
                    // NowPlaying and Radio sources have no branch and do not scroll, and these
                    // calls run on the calling thread without the dispatcher.
                    case "CurrentAudio":
                        if (App.ViewModel.CurrentAudio == null) break;
                        switch (App.ViewModel.PlayingSource)
                        {
                            case PlayingSource.MyAudio:
                                MyAudioList.ScrollIntoView(App.ViewModel.CurrentAudio);
                                break;
                            
                            case PlayingSource.Search:
                                SearchList.ScrollIntoView(App.ViewModel.CurrentAudio);
                                break;
                            
                            case PlayingSource.Friend:
                                FriendAudioList.ScrollIntoView(App.ViewModel.CurrentAudio);
                                break;
                            
                            case PlayingSource.Group:
                                GroupAudioList.ScrollIntoView(App.ViewModel.CurrentAudio);
                                break;
                            
                            case PlayingSource.Recommends:
                                RecommendsAudioList.ScrollIntoView(App.ViewModel.CurrentAudio);
                                break;
                        }
                        break;
                    // The bio column is hidden when the window is under 800 wide or ShowBio is
                    // off. It gets Auto width only at 800 or wider with ShowBio on and the column
                    // at 0. Example: at width 700 with ShowBio on it is hidden; at width 900 with
                    // the column at 0 it is shown.
                    case "ShowBio":
                        if ((Width < 800 && BioColumn.Width.Value > 0) || !App.Settings.ShowBio)
                            BioColumn.Width = new GridLength(0);
                        else if (Width >= 800 && BioColumn.Width.Value == 0 && App.Settings.ShowBio)
                            BioColumn.Width = GridLength.Auto;
                        break;
                }
            };

            // Settings keep the volume as a 0..1 fraction while the view model uses 0..100. For
            // example 0.35 becomes 35, and the cast truncates, so 0.357 also gives 35.
            App.ViewModel.Volume = (int)(App.Settings.Volume * 100);
            // Starts sign-in with true; the MediaFailed handler below calls it with false after a
            // FileNotFoundException.
            App.ViewModel.Login(true);
            // A failed sign-in loads nothing, so the loading bar stops here.
            if (!Global.IsAuthorized) LoadingProgressBar.Visibility = Visibility.Collapsed;

            // Clears any buffering status text once the media element has its data.
            MediaElement.BufferingEnded += (s, e) => App.ViewModel.Status = string.Empty;
            // On a playback failure, logs the track (artist, title, id and url when a track is
            // current), the token expiry and any VK error, then chooses a response by exception
            // type.
            MediaElement.MediaFailed += (s, e) =>
            {
                logger.Error("Can't play audio");
                if (App.ViewModel.CurrentAudio != null)
                    logger.Error(App.ViewModel.CurrentAudio.Artist + " - " + App.ViewModel.CurrentAudio.Title
                                 + " id = " + App.ViewModel.CurrentAudio.Aid + " url = " + App.ViewModel.CurrentAudio.Url);
                logger.Error(e.ErrorException);
                if (App.Vkontakte.AuthResult != null)
                {
                    logger.Info("Access token expires: " + App.Vkontakte.AuthResult.AccessToken.Expires);
                    if (!string.IsNullOrEmpty(App.Vkontakte.AuthResult.Error))
                    {
                        logger.Info("Vk Error: " + App.Vkontakte.AuthResult.Error);
                        logger.Info("Vk Error description: " + App.Vkontakte.AuthResult.ErrorDescription);
                    }
                }
                // A FileNotFoundException is treated as lost authorization: the user is marked
                // signed out, sign-in restarts and My Audio and the search results are emptied. An
                // InvalidWmpVersionException shows a blocking error box, and any other failure
                // only sets a status message.
                if (e.ErrorException is FileNotFoundException)
                {
                    Global.IsAuthorized = false;
                    App.ViewModel.Login(false);
                    App.ViewModel.MyAudio.Clear();
                    if (App.ViewModel.SearchResults != null)
                        App.ViewModel.SearchResults.Clear();
                }
                else if (e.ErrorException is InvalidWmpVersionException)
                    MessageBox.Show(Properties.Resources.InvalidWmpVersion, 
                        Properties.Resources.ErrorHeader, 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                else App.ViewModel.Status = Properties.Resources.StatusMediaFailed; //Media failed
            };
        }

        /// <summary>
        /// Runs once the native window exists, which the hotkey manager and the resize helpers
        /// need. With the tray icon option on, the window stays off the taskbar.
        /// </summary>
        void WindowSourceInitialized(object sender, EventArgs e)
        {
            if (App.Settings.AddTrayIcon) ShowInTaskbar = false;
            // M11 and M22 of the device transform are the horizontal and vertical scales from
            // device-independent units to pixels, for example 1.25 at 120 DPI. They go into
            // App.DpiX and App.DpiY; without a presentation source those keep their earlier
            // values.
            PresentationSource source = PresentationSource.FromVisual(this);
            if (source != null) {
               App.DpiX = source.CompositionTarget.TransformToDevice.M11;
               App.DpiY = source.CompositionTarget.TransformToDevice.M22;
            }

            // Kept in the field for NativeMethods.SizeWindow and SizeWindowLeft.
            handle = new WindowInteropHelper(this).Handle;

            // Global hotkeys for next, previous, play/pause and show/hide, each built from a
            // modifier and a key stored in settings.
            App.HotKeyManager = new HotKeyManager(handle);
            App.HotKeyManager.RegisterHotkey(App.Settings.NextHotKeyModifier, App.Settings.NextHotKey,
                h => App.ViewModel.PlayNextAudio());

            App.HotKeyManager.RegisterHotkey(App.Settings.PrevHotKeyModifier, App.Settings.PrevHotKey,
                h => App.ViewModel.PlayPrevAudio());

            App.HotKeyManager.RegisterHotkey(App.Settings.PlayPauseHotKeyModifier, App.Settings.PlayPauseHotKey,
                h => App.ViewModel.PlayPause());

            // Show/hide works in three steps: a minimized main window is restored, an active one
            // is minimized, and an inactive or hidden one is shown and brought to the front.
            App.HotKeyManager.RegisterHotkey(App.Settings.ShowHideHotKeyModifier, App.Settings.ShowHideHotKey,
                a =>
                    {
                        if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                            Application.Current.MainWindow.WindowState = WindowState.Normal;
                        else if (Application.Current.MainWindow.IsActive)
                            Application.Current.MainWindow.WindowState = WindowState.Minimized;
                        else
                        {
                            Application.Current.MainWindow.Show();
                            Application.Current.MainWindow.Activate();
                        }
                    }
            );

            // The saved size is applied before the position, because the centring and clamping
            // below use Width and Height.
            Width = App.Settings.Width;
            Height = App.Settings.Height;


            // A saved coordinate of -100 on either axis means there is no saved position, so the
            // window is centred on the primary screen. With a 1920x1080 screen and an 800x600
            // window, Left = 960 - 400 = 560 and Top = 540 - 300 = 240.
            if (App.Settings.Left == -100 || App.Settings.Top == -100)
            {
                Left = SystemParameters.PrimaryScreenWidth/2 - Width/2;
                Top = SystemParameters.PrimaryScreenHeight/2 - Height/2;
            }
            else
            {
                Left = App.Settings.Left;
                Top = App.Settings.Top;
            }
            // Pulls the window back when its right or bottom edge passes the work area. For
            // example, Left 1500 with width 800 and a work-area right of 1920 gives Left 1120.
            // Only the right and bottom edges are checked here.
            if (Left + Width > SystemParameters.WorkArea.Right)
                Left = SystemParameters.WorkArea.Right - Width;
            if (Top + Height > SystemParameters.WorkArea.Bottom)
                Top = SystemParameters.WorkArea.Bottom - Height;

            // The update check runs only when it is turned on in settings.
            if (App.Settings.CheckUpdates)
                App.ViewModel.CheckForUpdates(null, false);

            // From here on, size changes go through WindowSizeChanged, which can switch to mini
            // mode and shows or hides the bio column.
            SizeChanged += WindowSizeChanged;
        }

        /// <summary>
        /// Maps media keys from a HotKey to player actions. MediaStop toggles play/pause and then
        /// stops the media element; any other key is ignored.
        /// </summary>
        void HotKeyHotKeyPressed(HotKey obj)
        {
            switch (obj.Key)
            {
                case System.Windows.Forms.Keys.MediaPlayPause:
                    App.ViewModel.PlayPause();
                    break;
                
                case System.Windows.Forms.Keys.MediaNextTrack:
                    App.ViewModel.PlayNextAudio();
                    break;
                
                case System.Windows.Forms.Keys.MediaPreviousTrack:
                    App.ViewModel.PlayPrevAudio();
                    break;
                
                case System.Windows.Forms.Keys.MediaStop:
                    App.ViewModel.PlayPause();
                    MediaElement.Stop();
                    break;
            }
        }
        
        /// <summary>
        /// Stops playback, releases the global hotkeys and saves shuffle, repeat and volume into
        /// settings; a null (indeterminate) toggle state is saved as false.
        /// </summary>
        void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {            
            App.Player.Stop();
            App.HotKeyManager.Dispose();
            App.Settings.Shuffle = ShuffleButton.IsChecked.GetValueOrDefault() && ShuffleButton.IsChecked != null;
            App.Settings.Repeat = RepeatButton.IsChecked.GetValueOrDefault() && RepeatButton.IsChecked != null;
            App.Settings.Volume = MediaElement.Volume;
        }
        
        /// <summary>
        /// Handles media keys from a key hook with the same mapping as HotKeyHotKeyPressed.
        /// </summary>
        void HookManagerKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            MessageBox.Show(e.KeyCode + " " + e.KeyData + " " + e.KeyValue);
            switch (e.KeyCode)
            {
                case System.Windows.Forms.Keys.MediaPlayPause:
                    App.ViewModel.PlayPause();
                    break;
                
                case System.Windows.Forms.Keys.MediaNextTrack:
                    App.ViewModel.PlayNextAudio();
                    break;
                
                case System.Windows.Forms.Keys.MediaPreviousTrack:
                    App.ViewModel.PlayPrevAudio();
                    break;
                
                case System.Windows.Forms.Keys.MediaStop:
                    App.ViewModel.PlayPause();
                    MediaElement.Stop();
                    break;
            }
        }

        /// <summary>
        /// The top 50 units of the window act as a title bar for dragging. A maximized window is
        /// restored instead, with Top set to minus half the cursor's Y; a cursor at Y 30 gives Top
        /// -15. DragMove returns once the button is released, so the position saved afterwards is
        /// the final one.
        /// </summary>
        void WindowMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed &&
                e.GetPosition(this).Y < 50)
            {
                if (WindowState == WindowState.Maximized)
                {
                    Top = -e.GetPosition(this).Y/2;
                    WindowState = WindowState.Normal;
                }
                else
                {
                    DragMove();
                    App.Settings.Left = Left;
                    App.Settings.Top = Top;
                }
            }
        }

        /// <summary>
        /// With the tray icon option on, minimizing also hides the window.
        /// </summary>
        void MinimizeButtonClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
            if (App.Settings.AddTrayIcon) Hide();
        }

        void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// For the NowPlaying source the two buttons call the opposite methods: Prev calls
        /// PlayNextAudio and Next calls PlayPrevAudio. For other sources they act as named.
        /// </summary>
        void PrevButtonClick(object sender, RoutedEventArgs e)
        {
            if (App.ViewModel.PlayingSource == PlayingSource.NowPlaying) App.ViewModel.PlayNextAudio();
            else App.ViewModel.PlayPrevAudio();
        }

        void PlayPauseButtonClick(object sender, RoutedEventArgs e)
        {
            App.ViewModel.PlayPause();
        }

        void NextButtonClick(object sender, RoutedEventArgs e)
        {
            if (App.ViewModel.PlayingSource == PlayingSource.NowPlaying) App.ViewModel.PlayPrevAudio();
            else App.ViewModel.PlayNextAudio();
        }

        /// <summary>
        /// While the left button is held over the resize grip, the native helper resizes the window
        /// through the handle from WindowSourceInitialized, and the new size is saved into
        /// settings.
        /// </summary>
        void ResizeGripMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                NativeMethods.SizeWindow(handle);
                App.Settings.Width = Width;
                App.Settings.Height = Height;
            }
        }

        /// <summary>
        /// With AutoMinimode on, shrinking either side to 450 or less switches to the mini window.
        /// The bio column then follows the 800-width rule, where hiding does not depend on ShowBio
        /// but showing does.
        /// </summary>
        void WindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (App.Settings.AutoMinimode && (Width <= 450 || Height <= 450))
            {
                MiniModeButtonClick(this, null);
            }

            if (Width < 800 && BioColumn.Width.Value > 0)
                BioColumn.Width = new GridLength(0);
            else if (Width >= 800 && BioColumn.Width.Value == 0 && App.Settings.ShowBio)
                BioColumn.Width = GridLength.Auto;

        }

        /// <summary>
        /// Loads more of My Audio when the bottom of the viewport is within 5 units of the end of
        /// the content, in batches of DynamicLoadItemsCount. Example: offset 995, viewport 300 and
        /// extent 1300 leave a gap of exactly 5, so nothing loads; offset 996 triggers a load. The
        /// check is skipped when an album past index 0 is selected.
        /// </summary>
        void MyAudioListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (MyAlbumsList.SelectedIndex > 0) return;
            // ScrollChanged bubbles up from nested elements; only events whose original source is
            // a ScrollViewer count.
            var scroll = e.OriginalSource as ScrollViewer;
            if (scroll == null) return;
            if (Math.Abs(e.VerticalOffset + e.ViewportHeight - e.ExtentHeight) < 5)
            {
                App.ViewModel.LoadMore(App.Settings.DynamicLoadItemsCount);
            }
        }

        /// <summary>
        /// Group audio uses the same 5-unit rule and also needs a selected group, so nothing loads
        /// before one is chosen.
        /// </summary>
        void GroupAudioListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (GroupAlbumsList.SelectedIndex > 0) return;
            if (GroupsList.SelectedIndex == -1) return;
            var scroll = e.OriginalSource as ScrollViewer;
            if (scroll == null) return;
            if (Math.Abs(e.VerticalOffset + e.ViewportHeight - e.ExtentHeight) < 5)
            {
                App.ViewModel.LoadMoreGroup(App.Settings.DynamicLoadItemsCount);
            }
        }

        /// <summary>
        /// Up and Down are caught before the text box sees them. With the suggestions popup open
        /// they move through the suggestions, and Down from no selection picks the first one. With
        /// the popup closed they step the search option box, stopping at its first and last items.
        /// Handled keeps the caret where it is.
        /// </summary>
        void SearchBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    if (SearchSuggestionsPopup.IsOpen)
                    {
                        if (SearchSuggestionsList.SelectedIndex == -1) SearchSuggestionsList.SelectedIndex = 0;
                        else
                        {
                            SearchSuggestionsList.SelectedIndex += 1;
                        }
                    }
                    else
                    {
                        if (SearchOptionBox.SelectedIndex != SearchOptionBox.Items.Count - 1)
                        {
                            SearchOptionBox.SelectedIndex += 1;
                        }
                    }
                    e.Handled = true;
                    break;

                case Key.Up:
                    if (SearchSuggestionsPopup.IsOpen)
                    {
                        if (SearchSuggestionsList.SelectedIndex > 0)
                        {
                            SearchSuggestionsList.SelectedIndex -= 1;
                        }
                    }
                    else
                    {
                        if (SearchOptionBox.SelectedIndex != 0)
                        {
                            SearchOptionBox.SelectedIndex -= 1;
                        }
                    }
                    e.Handled = true;
                    break;
            }           
        }

        /// <summary>
        /// Return runs a search; if a suggestion is highlighted in the open popup, its text
        /// replaces the box text first.
        /// </summary>
        void SearchBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (SearchSuggestionsPopup.IsOpen && SearchSuggestionsList.SelectedIndex != -1)
                {
                    SearchBox.Text = (string) SearchSuggestionsList.SelectedItem;
                    SearchSuggestionsPopup.IsOpen = false;
                }
                Search();
            }
        }

        /// <summary>
        /// Suggestions are fetched only for option 0, only for non-empty text, and after every key
        /// except Return, Up and Down, which the handlers above deal with.
        /// </summary>
        void SearchBoxKeyUp(object sender, KeyEventArgs e)
        {
            if (SearchOptionBox.SelectedIndex == 0)
            {
                if (e.Key == Key.Return || e.Key == Key.Up || e.Key == Key.Down) return;
                if (!string.IsNullOrEmpty(SearchBox.Text))
                {
                    SearchSuggestionsPopup.IsOpen = true;
                    App.ViewModel.GetSearchSuggestions(SearchBox.Text);
                }
            }
        }

        /// <summary>
        /// Emptying the box closes the suggestions popup.
        /// </summary>
        void SearchBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(SearchBox.Text)) SearchSuggestionsPopup.IsOpen = false;
        }

        /// <summary>
        /// Searches for the trimmed box text by option. Option 0 searches tracks
        /// (FirstLoadItemsCount of them) plus Last.fm artists and albums, option 1 searches Last.fm
        /// artists, albums and tracks by tag, and option 2 calls SearchNewsAudio. All three old
        /// result lists are cleared first, and the search toggle is checked at the end.
        /// </summary>
        void Search()
        {
            if (SearchSuggestionsPopup.IsOpen) SearchSuggestionsPopup.IsOpen = false;

            var query = SearchBox.Text.Trim();

            // History keeps at most 10 distinct queries, oldest first. A query is appended only if
            // it is not already there, and then the oldest entries are dropped. With 10 stored, an
            // 11th removes entry 0; repeating a query leaves the order unchanged.
            if (App.Settings.SearchHistory == null)
                App.Settings.SearchHistory = new List<string>();

            if (!App.Settings.SearchHistory.Contains(query))
                App.Settings.SearchHistory.Add(query);

            while (App.Settings.SearchHistory.Count > 10)
            {
                App.Settings.SearchHistory.RemoveAt(0);
            }

            if (App.ViewModel.SearchResults != null) App.ViewModel.SearchResults.Clear();
            if (App.ViewModel.AlbumSearchResults != null) App.ViewModel.AlbumSearchResults.Clear();
            if (App.ViewModel.ArtistSearchResults != null) App.ViewModel.ArtistSearchResults.Clear();

            switch (SearchOptionBox.SelectedIndex)
            {
                case 0:
                    App.ViewModel.Search(query, App.Settings.FirstLoadItemsCount);
                    App.ViewModel.LastFmSearchArtist(query);
                    App.ViewModel.LastFmSearchAlbum(query);
                    break;

                case 1:
                    App.ViewModel.LastFmSearchArtistsByTag(query);
                    App.ViewModel.LastFmSearchAlbumsByTag(query);
                    App.ViewModel.LastFmSearchTracksByTag(query);
                    break;

                case 2:
                    App.ViewModel.SearchNewsAudio(query);
                    break;
            }
            SearchIcon.IsChecked = true;
        }
        
        /// <summary>
        /// Loads more search results with the same 5-unit rule. It is skipped when there are no
        /// results or option 1 is selected. Option 2 loads through SearchNewsAudioMore with the
        /// untrimmed box text; the others load through SearchMore.
        /// </summary>
        void SearchListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (App.ViewModel.SearchResults == null || 
                App.ViewModel.SearchResults.Count == 0 ||
                SearchOptionBox.SelectedIndex == 1) return;
            var scroll = e.OriginalSource as ScrollViewer;
            if (scroll == null) return;
            if (Math.Abs(e.VerticalOffset + e.ViewportHeight - e.ExtentHeight) < 5)
            {
                if (SearchOptionBox.SelectedIndex != 2)
                    App.ViewModel.SearchMore(App.Settings.DynamicLoadItemsCount);
                else
                {
                    App.ViewModel.SearchNewsAudioMore(SearchBox.Text);
                }
            }
        }

        /// <summary>
        /// The taskbar thumbnail buttons call the view model directly; unlike the main Prev and
        /// Next buttons, they do not swap for NowPlaying.
        /// </summary>
        private void ThumbPrevButtonClick(object sender, EventArgs e)
        {
            App.ViewModel.PlayPrevAudio();
        }

        private void ThumbPlayButtonClick(object sender, EventArgs e)
        {
            App.ViewModel.PlayPause();
        }

        private void ThumbNextButtonClick(object sender, EventArgs e)
        {
            App.ViewModel.PlayNextAudio();
        }

        private void LikeButtonClick(object sender, RoutedEventArgs e)
        {
            App.ViewModel.LikeDislike();
        }

        /// <summary>
        /// Checking the search icon runs a search when there is text. Unchecking it clears all
        /// three result lists and collapses the album and artist columns.
        /// </summary>
        private void SearchIconClick(object sender, RoutedEventArgs e)
        {
            if (SearchIcon.IsChecked.GetValueOrDefault() && SearchIcon.IsChecked != null)
            {
                if (!string.IsNullOrEmpty(SearchBox.Text)) Search();
            }
            else
            {
                if (App.ViewModel.SearchResults != null) App.ViewModel.SearchResults.Clear();
                if (App.ViewModel.AlbumSearchResults != null)
                {
                    App.ViewModel.AlbumSearchResults.Clear();
                    AlbumResultsColumn.Width = new GridLength(0);
                }
                if (App.ViewModel.ArtistSearchResults != null)
                {
                    App.ViewModel.ArtistSearchResults.Clear();
                   ArtistResultsColumn.Width = new GridLength(0);
                }
            }
        }

        /// <summary>
        /// Offers Add for tracks the user has not added and Remove for tracks they have, based on
        /// IsAddedByUser of the selected item; with no selection the items keep their last state.
        /// </summary>
        private void MyAudioListContextMenuOpened(object sender, RoutedEventArgs e)
        {
            if (MyAudioList.SelectedIndex < 0) return;
            if (!((VkAudio)MyAudioList.SelectedItem).IsAddedByUser)
            {
                MyAddItem.Visibility = Visibility.Visible;
                RemoveItem.Visibility = Visibility.Collapsed;
            }
            else
            {
                MyAddItem.Visibility = Visibility.Collapsed;
                RemoveItem.Visibility = Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Adds the selected My Audio track through the view model; with no selection nothing
        /// happens.
        /// </summary>
        private void MyAddItemClick(object sender, RoutedEventArgs e)
        {
            if (MyAudioList.SelectedIndex < 0) return;
            App.ViewModel.AddAudio(MyAudioList.SelectedItem as VkAudio);
        }

        /// <summary>
        /// Deletes the selected My Audio track through the view model.
        /// </summary>
        private void RemoveItemClick(object sender, RoutedEventArgs e)
        {
            if (MyAudioList.SelectedIndex < 0) return;
            App.ViewModel.DeleteAudio(MyAudioList.SelectedItem as VkAudio);
        }
        
        /// <summary>
        /// Adds the selected search result to the user's audio.
        /// </summary>
        private void AddItemClick(object sender, RoutedEventArgs e)
        {
            if (SearchList.SelectedIndex < 0) return;
            App.ViewModel.AddAudio(SearchList.SelectedItem as VkAudio);
        }

        /// <summary>
        /// Adds the selected friend track to the user's audio.
        /// </summary>
        private void FriendAddItemClick(object sender, RoutedEventArgs e)
        {
            if (FriendAudioList.SelectedIndex < 0) return;
            App.ViewModel.AddAudio(FriendAudioList.SelectedItem as VkAudio);
        }

        /// <summary>
        /// Opens the share popup at 300x500, placed 25 to the right of and 150 above the clicked
        /// menu item's top-left screen point; an item at (400, 300) puts the popup at (425, 150).
        /// </summary>
        private void FriendAudioShareItemClick(object sender, RoutedEventArgs e)
        {
            if (FriendAudioList.SelectedItem == null) return;
            var popup = new PopupFriendsWindow((VkAudio)FriendAudioList.SelectedItem);
            popup.Width = 300;
            popup.Height = 500;
            var point = ((MenuItem)sender).PointToScreen(new Point(0, 0));
            popup.Left = point.X + 25;
            popup.Top = point.Y - 150;
            popup.Show();
        }

        /// <summary>
        /// Copies "Artist - Title" to the clipboard as Unicode text.
        /// </summary>
        private void FriendAudioCopyItemClick(object sender, RoutedEventArgs e)
        {
            if (FriendAudioList.SelectedIndex == -1) return;
            Clipboard.SetData(DataFormats.UnicodeText, ((VkAudio)FriendAudioList.SelectedItem).Artist + " - " +
                                                       ((VkAudio)FriendAudioList.SelectedItem).Title);
        }

        /// <summary>
        /// Searches for the artist of the selected track: option 0, tab 1, then Search.
        /// </summary>
        private void FriendAudioFindItemClick(object sender, RoutedEventArgs e)
        {
            if (FriendAudioList.SelectedItem == null) return;
            SearchBox.Text = ((VkAudio)FriendAudioList.SelectedItem).Artist;
            SearchOptionBox.SelectedIndex = 0;
            MainTabControl.SelectedIndex = 1;
            Search();
        }

        /// <summary>
        /// Queues the selected track to play next by setting NextAudio.
        /// </summary>
        private void FriendPlayNextItemClick(object sender, RoutedEventArgs e)
        {
            if (FriendAudioList.SelectedItem == null) return;
            App.ViewModel.NextAudio = (VkAudio) FriendAudioList.SelectedItem;
        }

        /// <summary>
        /// Returns early only when no group is selected, then adds the selected group track.
        /// </summary>
        private void GroupAddItemClick(object sender, RoutedEventArgs e)
        {
            if (GroupsList.SelectedIndex == -1) return;
            App.ViewModel.AddAudio(GroupAudioList.SelectedItem as VkAudio);
        }
        
        /// <summary>
        /// Toggles the settings panel. Opening creates a new SettingsView in the host and hides the
        /// artist art. Closing clears the host, shows the art and replays MainLoadAnim on this
        /// window.
        /// </summary>
        private void MeridianButtonClick(object sender, RoutedEventArgs e)
        {
            if (SettingsHost.Visibility == Visibility.Collapsed)
            {
                SettingsHost.Visibility = Visibility.Visible;
                var settingsView = new SettingsView();
                settingsView.Closed += SettingsViewClosed;
                SettingsHost.Children.Add(settingsView);
                ArtistArtGrid.Visibility = Visibility.Collapsed;
            }
            else
            {
                CloseSettings();
                ArtistArtGrid.Visibility = Visibility.Visible;
                ((Storyboard)Application.Current.Resources["MainLoadAnim"]).Begin(this);
            }
        }

        /// <summary>
        /// Unsubscribes before the host is cleared so the removed view no longer holds this
        /// handler.
        /// </summary>
        private void SettingsViewClosed(object sender, EventArgs e)
        {
            ((SettingsView)sender).Closed -= SettingsViewClosed;
            CloseSettings();
            ArtistArtGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Removes every child of the host, so the next opening always builds a new SettingsView.
        /// </summary>
        private void CloseSettings()
        {
            SettingsHost.Children.Clear();
            SettingsHost.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Switches to mini mode unless a mini window is already visible. The main window hides and
        /// leaves the taskbar, and the mini window is placed so that its bottom-right corner meets
        /// the main window's; main at Left 100 and width 800 with a mini width of 300 gives mini
        /// Left 600.
        /// </summary>
        private void MiniModeButtonClick(object sender, RoutedEventArgs e)
        {
            if (MiniView != null && MiniView.IsVisible) return;
            Hide();
            ShowInTaskbar = false;
            MiniView = new MiniView();
            MiniView.Closed += MiniViewClosed;
            MiniView.Restore += MiniViewRestore;
            MiniView.Left = Left + Width - MiniView.Width;
            MiniView.Top = Top + Height - MiniView.Height;
            MiniView.Show();
        }

        /// <summary>
        /// Restores the main window from mini mode at a size of at least 610x460, with its
        /// bottom-right corner at the mini window's. The handlers are removed before Close so
        /// MiniViewClosed does not also close the main window. The position is clamped to the right
        /// and bottom of the work area first and then to 0 at the top and left, so the top-left
        /// corner stays on screen when the window is larger than the work area.
        /// </summary>
        private void MiniViewRestore(object sender, EventArgs e)
        {
            if (Width < 610) Width = 610;
            if (Height < 460) Height = 460;
            
            Left = MiniView.Left + MiniView.Width - Width;
            Top = MiniView.Top + MiniView.Height - Height;
            MiniView.Closed -= MiniViewClosed;
            MiniView.Restore -= MiniViewRestore;
            MiniView.Close();

            if (Left + Width > SystemParameters.WorkArea.Right)
                Left = SystemParameters.WorkArea.Right - Width;
            if (Top + Height > SystemParameters.WorkArea.Bottom)
                Top = SystemParameters.WorkArea.Bottom - Height;
            if (Top < 0)
                Top = 0;
            if (Left < 0)
                Left = 0;

            ((Storyboard) Application.Current.Resources["MainLoadAnim"]).Begin(this);
            Show();
            if (!App.Settings.AddTrayIcon) ShowInTaskbar = true;
        }
        
        /// <summary>
        /// Closing the mini window on its own closes the main window too.
        /// </summary>
        private void MiniViewClosed(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// When the search list binding updates, the list scrolls back to the top. The list's first
        /// visual child is taken as its ScrollViewer; if that child is something else, nothing
        /// scrolls.
        /// </summary>
        private void SearchListTargetUpdated(object sender, DataTransferEventArgs e)
        {
            if (SearchList.Items.Count > 0)
            {
                var scroll = VisualTreeHelper.GetChild(SearchList, 0) as ScrollViewer;
                if (scroll != null) scroll.ScrollToHome();
            }
        }
        
        /// <summary>
        /// Ctrl+C with no other modifier copies "Artist - Title" of the selected track.
        /// </summary>
        private void MyAudioListKeyDown(object sender, KeyEventArgs e)
        {
            if (MyAudioList.SelectedItem == null) return;
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Clipboard.SetData(DataFormats.UnicodeText, ((VkAudio)MyAudioList.SelectedItem).Artist + " - " +
                                                           ((VkAudio)MyAudioList.SelectedItem).Title);
            }
        }

        /// <summary>
        /// Ctrl+C copy for the search list, with the same rule.
        /// </summary>
        private void SearchListKeyDown(object sender, KeyEventArgs e)
        {
            if (SearchList.SelectedItem == null) return;
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Clipboard.SetData(DataFormats.UnicodeText, ((VkAudio)SearchList.SelectedItem).Artist + " - " +
                                                           ((VkAudio)SearchList.SelectedItem).Title);
            }
        }

        /// <summary>
        /// Ctrl+C copy for friend tracks.
        /// </summary>
        private void FriendAudioListKeyDown(object sender, KeyEventArgs e)
        {
            if (FriendAudioList.SelectedItem == null) return;
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Clipboard.SetData(DataFormats.UnicodeText, ((VkAudio)FriendAudioList.SelectedItem).Artist + " - " +
                                                           ((VkAudio)FriendAudioList.SelectedItem).Title);
            }
        }

        /// <summary>
        /// Ctrl+C copy for group tracks.
        /// </summary>
        private void GroupAudioListKeyDown(object sender, KeyEventArgs e)
        {
            if (GroupAudioList.SelectedItem == null) return;
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Clipboard.SetData(DataFormats.UnicodeText, ((VkAudio)GroupAudioList.SelectedItem).Artist + " - " +
                                                           ((VkAudio)GroupAudioList.SelectedItem).Title);
            }
        }

        /// <summary>
        /// Keeps the mute toggle in step with the slider: reaching 0 checks it, and any value above
        /// 0 unchecks it.
        /// </summary>
        private void VolumeSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (e.NewValue == 0) VolumeButton.IsChecked = true;
            else
            {
                if (VolumeButton.IsChecked.GetValueOrDefault() && VolumeButton.IsChecked != null && e.NewValue > 0)
                {
                    VolumeButton.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Mute stores the slider value in lastVolume and sets the slider to 0; unmute puts the
        /// stored value back. Each change also passes through VolumeSliderValueChanged.
        /// </summary>
        private void VolumeButtonClick(object sender, RoutedEventArgs e)
        {
            if (VolumeButton.IsChecked.GetValueOrDefault() && VolumeButton.IsChecked != null)
            {
                lastVolume = VolumeSlider.Value;
                VolumeSlider.Value = 0;
            }
            else
            {
                VolumeSlider.Value = lastVolume;
            }
        }

        /// <summary>
        /// Puts focus back in the search box after the option changes, so typing can continue.
        /// </summary>
        private void SearchOptionBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SearchBox.Focus();
        }

        /// <summary>
        /// Ctrl+F with no other modifier opens tab 1 and focuses the search box.
        /// </summary>
        private void WindowPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                MainTabControl.SelectedIndex = 1;
                SearchBox.Focus();
            }
        }

        /// <summary>
        /// Checking the toggle shows the now playing list and starts the stream; unchecking hides
        /// the list and stops the stream.
        /// </summary>
        private void NowPlayingButtonChecked(object sender, RoutedEventArgs e)
        {
            NowPlayingList.Visibility = Visibility.Visible;
            App.ViewModel.NowPlayingStart();
        }

        private void NowPlayingButtonUnchecked(object sender, RoutedEventArgs e)
        {
            NowPlayingList.Visibility = Visibility.Collapsed;
            App.ViewModel.NowPlayingStop();
        }

        /// <summary>
        /// Adds the selected now playing track to the user's audio.
        /// </summary>
        private void NowPlayingLikeItemClick(object sender, RoutedEventArgs e)
        {
            if (NowPlayingList.SelectedItem == null) return;
            App.ViewModel.AddAudio(NowPlayingList.SelectedItem as VkAudio);
        }

        /// <summary>
        /// Opens the VK profile page of the user playing the selected track, built from Player.Uid.
        /// </summary>
        private void NowPlayingProfileItemClick(object sender, RoutedEventArgs e)
        {
            if (NowPlayingList.SelectedItem == null) return;
            Process.Start("http://vk.com/id" + ((VkAudio) NowPlayingList.SelectedItem).Player.Uid);
        }

        private void NowPlayingFindItemClick(object sender, RoutedEventArgs e)
        {
            if (NowPlayingList.SelectedItem == null) return;
            SearchBox.Text = ((VkAudio) NowPlayingList.SelectedItem).Artist;
            SearchOptionBox.SelectedIndex = 0;
            MainTabControl.SelectedIndex = 1;
            Search();
        }

        /// <summary>
        /// Enables the profile, user audio and user stream items only when the selected track has a
        /// Player; the three handlers below read Player directly and rely on this.
        /// </summary>
        private void NowPlayingMenuOpened(object sender, RoutedEventArgs e)
        {
            if (NowPlayingList.SelectedItem != null && ((VkAudio)NowPlayingList.SelectedItem).Player != null)
            {
                NowPlayingProfileItem.IsEnabled = true;
                NowPlayingUsersAudioItem.IsEnabled = true;
                NowPlayingUserStreamItem.IsEnabled = true;
            }
            else
            {
                NowPlayingProfileItem.IsEnabled = false;
                NowPlayingUsersAudioItem.IsEnabled = false;
                NowPlayingUserStreamItem.IsEnabled = false;
            }
        }

        /// <summary>
        /// Hands the track's player to the view model as SelectedFriend.
        /// </summary>
        private void NowPlayingUsersAudioItemClick(object sender, RoutedEventArgs e)
        {
            App.ViewModel.SelectedFriend = ((VkAudio) NowPlayingList.SelectedItem).Player;
        }

        /// <summary>
        /// Points the now playing source at "#id" plus the player's id, then shows and selects the
        /// user item with the same text; NowPlayingUserItemSelected reads the source back from that
        /// Content.
        /// </summary>
        private void NowPlayingUserStreamItemClick(object sender, RoutedEventArgs e)
        {
            App.MeridianApi.Source = "#id" + ((VkAudio) NowPlayingList.SelectedItem).Player.Uid;
            NowPlayingUserItem.Content = "#id" + ((VkAudio) NowPlayingList.SelectedItem).Player.Uid;
            NowPlayingUserItem.Visibility = Visibility.Visible;
            NowPlayingUserItem.IsSelected = true;
        }

        /// <summary>
        /// Runs tab-specific work only when signed in (an AuthResult exists). Tab 1 focuses search,
        /// tab 2 loads the radio list once, and tab 3 fetches recommendations. The index comes from
        /// the added item, so a selection change bubbling up from a nested control gives -1 and
        /// does nothing.
        /// </summary>
        private void MainTabControlSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (App.Vkontakte == null || App.Vkontakte.AuthResult == null) return;
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                switch (MainTabControl.Items.IndexOf(e.AddedItems[0]))
                {
                    case 0:
                        break;

                    case 1:
                        SearchBox.Focus();
                        break;

                    case 2:
                        if (App.ViewModel.Radio == null) App.ViewModel.GetRadio();
                        break;

                    case 3:
                        GetRecommendations();
                        break;
                }
            }
        }

        /// <summary>
        /// Fetches recommendations for the selected source, but only after the view model has
        /// loaded. Sources 2 and 3 show their mood or genre panel and hide the other, and source 3
        /// passes the genre box text.
        /// </summary>
        private void GetRecommendations()
        {
            if (!App.ViewModel.IsLoaded) return;
            switch (RecommendsSourceList.SelectedIndex)
            {
                case 0:
                    MoodPanel.Visibility = Visibility.Collapsed;
                    GenrePanel.Visibility = Visibility.Collapsed;
                    App.ViewModel.GetRecommendations();
                    break;

                case 1:
                    MoodPanel.Visibility = Visibility.Collapsed;
                    GenrePanel.Visibility = Visibility.Collapsed;
                    App.ViewModel.EchoGetBasicPlaylist(15);
                    break;

                case 2:
                    MoodPanel.Visibility = Visibility.Visible;
                    GenrePanel.Visibility = Visibility.Collapsed;
                    App.ViewModel.EchoGetPlaylistByMood(15);
                    break;
                
                case 3:
                    MoodPanel.Visibility = Visibility.Collapsed;
                    GenrePanel.Visibility = Visibility.Visible;
                    App.ViewModel.EchoGetPlaylistByGenre(15, GenreComboBox.Text);
                    break;
            }
        }

        /// <summary>
        /// A mood change fetches again, but only after the first load.
        /// </summary>
        private void MoodBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!App.ViewModel.IsLoaded) return;
                App.ViewModel.EchoGetPlaylistByMood(15);
        }

        /// <summary>
        /// Takes the genre from the newly added item's Content, because ComboBox.Text still holds
        /// the previous value while SelectionChanged runs.
        /// </summary>
        private void GenreComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!App.ViewModel.IsLoaded || e.AddedItems.Count == 0) return;
            App.ViewModel.EchoGetPlaylistByGenre(15,
                                                 ((ComboBoxItem) e.AddedItems[0]).Content.ToString());
        }

        /// <summary>
        /// Friend audio loads more with the same 5-unit rule, and not while an album past index 0
        /// is selected.
        /// </summary>
        private void FriendAudioListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (FriendAlbumsList.SelectedIndex > 0) return;
            var scroll = e.OriginalSource as ScrollViewer;
            if (scroll == null) return;
            if (Math.Abs(e.VerticalOffset + e.ViewportHeight - e.ExtentHeight) < 5)
            {
                App.ViewModel.LoadMoreFriend(App.Settings.DynamicLoadItemsCount);
            }
        }

        /// <summary>
        /// Second half of the art swap: the fade-in starts and ArtistArt is raised so the binding
        /// picks up the new image. When ArtistArtIsFromZune is true the image has no width limit
        /// and full opacity; otherwise it is capped at 500 wide and 0.7 opacity.
        /// </summary>
        private void UpdateArtFadeOutAnimCompleted(object sender, EventArgs e)
        {
            ((Storyboard)Resources["UpdateArtFadeInAnim"]).Begin();
            App.ViewModel.RaisePropertyChanged("ArtistArt");
            if (App.ViewModel.ArtistArtIsFromZune)
            {
                ArtistArt.MaxWidth = double.PositiveInfinity;
                ArtistArt.Opacity = 1;
            }
            else
            {
                ArtistArt.MaxWidth = 500;
                ArtistArt.Opacity = 0.7;
            }
        }

        /// <summary>
        /// Selecting a now playing filter sets the source. A running stream is stopped and started
        /// again so the new source applies at once; without a stream, the source waits for the next
        /// start.
        /// </summary>
        private void NowPlayingAllItemSelected(object sender, RoutedEventArgs e)
        {
            App.MeridianApi.Source = "#nowplaying";
            if (App.ViewModel.NowPlayingStream != null)
            {
                App.ViewModel.NowPlayingStop();
                App.ViewModel.NowPlayingStart();
            }
        }

        private void NowPlayingFriendsItemSelected(object sender, RoutedEventArgs e)
        {
            App.MeridianApi.Source = "#friends";
            if (App.ViewModel.NowPlayingStream != null)
            {
                App.ViewModel.NowPlayingStop();
                App.ViewModel.NowPlayingStart();
            }
        }

        /// <summary>
        /// The source comes from the user item's Content, set by NowPlayingUserStreamItemClick.
        /// </summary>
        private void NowPlayingUserItemSelected(object sender, RoutedEventArgs e)
        {
            App.MeridianApi.Source = NowPlayingUserItem.Content.ToString();
            if (App.ViewModel.NowPlayingStream != null)
            {
                App.ViewModel.NowPlayingStop();
                App.ViewModel.NowPlayingStart();
            }
        }

        /// <summary>
        /// Sign-out clears the token in memory and in settings, deletes the .txt files in the
        /// user's Cookies folder (any that cannot be deleted are skipped), then starts a new copy
        /// of the application and shuts this one down.
        /// </summary>
        private void SignOutMenuItemClick(object sender, RoutedEventArgs e)
        {
            Global.IsAuthorized = false;
            App.Vkontakte.AuthResult = new VkAuthResult(null, DateTime.MinValue, null);
            App.Settings.AccessToken = null;
            App.Settings.ExpirationDate = DateTime.MinValue;

            var files = Directory.GetFiles(System.Environment.GetFolderPath(Environment.SpecialFolder.Cookies), "*.txt");

            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // ignored
                }
            }

            Process.Start(Application.ResourceAssembly.Location);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Empties the artist results and collapses their column.
        /// </summary>
        private void ClearArtistListButtonClick(object sender, RoutedEventArgs e)
        {
            App.ViewModel.ArtistSearchResults.Clear();
            ArtistResultsColumn.Width = new GridLength(0);
        }
        
        /// <summary>
        /// Empties the album results and collapses their column.
        /// </summary>
        private void ClearAlbumsListButtonClick(object sender, RoutedEventArgs e)
        {
            App.ViewModel.AlbumSearchResults.Clear();
            AlbumResultsColumn.Width = new GridLength(0);
        }

        /// <summary>
        /// Adds the selected recommended track to the user's audio.
        /// </summary>
        private void RecommendsLikeItemClick(object sender, RoutedEventArgs e)
        {
            if (RecommendsAudioList.SelectedItem == null) return;
            App.ViewModel.AddAudio(RecommendsAudioList.SelectedItem as VkAudio);
        }

        /// <summary>
        /// Searches for the selected recommended track's artist with option 0 on tab 1.
        /// </summary>
        private void RecommendsFindItemClick(object sender, RoutedEventArgs e)
        {
            if (RecommendsAudioList.SelectedItem == null) return;
            SearchBox.Text = ((VkAudio) RecommendsAudioList.SelectedItem).Artist;
            SearchOptionBox.SelectedIndex = 0;
            MainTabControl.SelectedIndex = 1;
            Search();
        }

        /// <summary>
        /// Share popup for My Audio, with the same size and placement as the friend share popup.
        /// </summary>
        private void MyAudioShareItemClick(object sender, RoutedEventArgs e)
        {
            if (MyAudioList.SelectedItem == null) return;
            var popup = new PopupFriendsWindow((VkAudio) MyAudioList.SelectedItem);
            popup.Width = 300;
            popup.Height = 500;
            var point = ((MenuItem)sender).PointToScreen(new Point(0, 0));
            popup.Left = point.X + 25;
            popup.Top = point.Y - 150;
            popup.Show();
        }

        /// <summary>
        /// Copies "Artist - Title" of the selected My Audio track.
        /// </summary>
        private void MyAudioCopyItemClick(object sender, RoutedEventArgs e)
        {
            if (MyAudioList.SelectedIndex == -1) return;
            Clipboard.SetData(DataFormats.UnicodeText, ((VkAudio)MyAudioList.SelectedItem).Artist + " - " +
                                                       ((VkAudio)MyAudioList.SelectedItem).Title);
        }

        /// <summary>
        /// Share popup for search results, with the same placement rule.
        /// </summary>
        private void SearchShareItemClick(object sender, RoutedEventArgs e)
        {
            if (SearchList.SelectedItem == null) return;
            var popup = new PopupFriendsWindow((VkAudio) SearchList.SelectedItem);
            popup.Width = 300;
            popup.Height = 500;
            var point = ((MenuItem)sender).PointToScreen(new Point(0, 0));
            popup.Left = point.X + 25;
            popup.Top = point.Y - 150;
            popup.Show();
        }

        /// <summary>
        /// Share popup for group tracks.
        /// </summary>
        private void GroupAudioShareItemClick(object sender, RoutedEventArgs e)
        {
            if (GroupAudioList.SelectedItem == null) return;
            var popup = new PopupFriendsWindow((VkAudio)GroupAudioList.SelectedItem);
            popup.Width = 300;
            popup.Height = 500;
            var point = ((MenuItem)sender).PointToScreen(new Point(0, 0));
            popup.Left = point.X + 25;
            popup.Top = point.Y - 150;
            popup.Show();
        }

        /// <summary>
        /// Share popup for recommended tracks.
        /// </summary>
        private void RecommendsAudioShareItemClick(object sender, RoutedEventArgs e)
        {
            if (RecommendsAudioList.SelectedItem == null) return;
            var popup = new PopupFriendsWindow((VkAudio)RecommendsAudioList.SelectedItem);
            popup.Width = 300;
            popup.Height = 500;
            var point = ((MenuItem)sender).PointToScreen(new Point(0, 0));
            popup.Left = point.X + 25;
            popup.Top = point.Y - 150;
            popup.Show();
        }
        
        /// <summary>
        /// Searches for the selected My Audio track's artist.
        /// </summary>
        private void MyAudioFindItemClick(object sender, RoutedEventArgs e)
        {
            if (MyAudioList.SelectedItem == null) return;
            SearchBox.Text = ((VkAudio) MyAudioList.SelectedItem).Artist;
            SearchOptionBox.SelectedIndex = 0;
            MainTabControl.SelectedIndex = 1;
            Search();
        }

        /// <summary>
        /// Searches for the selected group track's artist.
        /// </summary>
        private void GroupAudioFindItemClick(object sender, RoutedEventArgs e)
        {
            if (GroupAudioList.SelectedItem == null) return;
            SearchBox.Text = ((VkAudio)GroupAudioList.SelectedItem).Artist;
            SearchOptionBox.SelectedIndex = 0;
            MainTabControl.SelectedIndex = 1;
            Search();
        }

        private void GroupAudioCopyItemClick(object sender, RoutedEventArgs e)
        {
            if (GroupAudioList.SelectedIndex == -1) return;
            Clipboard.SetData(DataFormats.UnicodeText, ((VkAudio)GroupAudioList.SelectedItem).Artist + " - " +
                                                       ((VkAudio)GroupAudioList.SelectedItem).Title);
        }

        /// <summary>
        /// Queues the selected group track to play next.
        /// </summary>
        private void GroupPlayNextItemClick(object sender, RoutedEventArgs e)
        {
            if (GroupAudioList.SelectedItem == null) return;
            App.ViewModel.NextAudio = (VkAudio) GroupAudioList.SelectedItem;
        }

        /// <summary>
        /// Opens a new current-audio view over the artist art. Its Search event runs searches here,
        /// and its Close event removes it.
        /// </summary>
        private void ImageMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CurrentAudioHost.Visibility = Visibility.Visible;
            var currentAudioView = new CurrentAudioView();
            currentAudioView.Close += CurrentAudioViewClosed;
            currentAudioView.Search += CurrentAudioViewSearch;
            CurrentAudioHost.Children.Add(currentAudioView);
            ArtistArtGrid.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs a search from the current-audio view with whatever search option is selected.
        /// </summary>
        private void CurrentAudioViewSearch(string query)
        {
            SearchBox.Text = query;
            MainTabControl.SelectedIndex = 1;
            Search();
        }
        
        /// <summary>
        /// Unhooks both events before the host is cleared, then shows the artist art again.
        /// </summary>
        private void CurrentAudioViewClosed(object sender, EventArgs e)
        {
            ((CurrentAudioView) sender).Close -= CurrentAudioViewClosed;
            ((CurrentAudioView)sender).Search -= CurrentAudioViewSearch;
            CurrentAudioHost.Visibility = Visibility.Collapsed;
            ArtistArtGrid.Visibility = Visibility.Visible;
            CurrentAudioHost.Children.Clear();
        }

        /// <summary>
        /// Queues the selected My Audio track to play next.
        /// </summary>
        private void PlayNextItemClick(object sender, RoutedEventArgs e)
        {
            if (MyAudioList.SelectedItem == null) return;
            App.ViewModel.NextAudio = (VkAudio) MyAudioList.SelectedItem;
        }

        /// <summary>
        /// Opens the local search popup at 350x500, centred on the button and 30 below its top, and
        /// moves it left if it would pass the working-area width. Example: a 40-wide button at X
        /// 1700 gives Left 1700 - 175 + 20 = 1545, and 1545 + 350 = 1895 fits a 1920 working width.
        /// </summary>
        private void SearchListButtonClick(object sender, RoutedEventArgs e)
        {
            var popup = new PopupLocalSearchWindow();
            popup.Width = 350;
            popup.Height = 500;
            var point = ((Button)sender).PointToScreen(new Point(0, 0));
            popup.Left = point.X - popup.Width/2 + ((Button) sender).Width/2;
            popup.Top = point.Y + 30;
            if (popup.Left + popup.Width > System.Windows.Forms.SystemInformation.WorkingArea.Width)
                popup.Left = System.Windows.Forms.SystemInformation.WorkingArea.Width - popup.Width;
            popup.Show();
        }

        /// <summary>
        /// Clicking the playing title searches for "Artist - Title" on tab 1 with the selected
        /// option.
        /// </summary>
        private void PlayingTitleMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (App.ViewModel.CurrentAudio != null)
            {
                SearchBox.Text = App.ViewModel.CurrentAudio.Artist + " - " + App.ViewModel.CurrentAudio.Title;
                MainTabControl.SelectedIndex = 1;
                Search();
            }
        }

        /// <summary>
        /// Hands album saving to the view model.
        /// </summary>
        private void SaveAlbumItemClick(object sender, RoutedEventArgs e)
        {
            App.ViewModel.SaveAlbum();
        }

        /// <summary>
        /// Searches for the clicked similar artist with option 0, then clears the selection so the
        /// same artist can be clicked again; that reset re-enters this handler and returns at the
        /// -1 check.
        /// </summary>
        private void SimilarArtistListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SimilarArtistList.SelectedIndex == -1) return;
            SearchBox.Text = ((LastFmArtist) SimilarArtistList.SelectedItem).Name;
            MainTabControl.SelectedIndex = 1;
            SearchOptionBox.SelectedIndex = 0;
            Search();
            SimilarArtistList.SelectedIndex = -1;
        }

        /// <summary>
        /// Picking an album sets SelectedSearchAlbum, clears and collapses the artist and album
        /// results and puts "Artist - Title" in the box. Unlike the other picks, it calls no Search
        /// here.
        /// </summary>
        private void ArtistAlbumsListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ArtistAlbumsList.SelectedIndex == -1) return;
            MainTabControl.SelectedIndex = 1;
            SearchOptionBox.SelectedIndex = 0;
            App.ViewModel.SelectedSearchAlbum = (LastFmAlbum) ArtistAlbumsList.SelectedItem;
            if (App.ViewModel.AlbumSearchResults != null) App.ViewModel.AlbumSearchResults.Clear();
            if (App.ViewModel.ArtistSearchResults != null)
                App.ViewModel.ArtistSearchResults.Clear();
            AlbumResultsColumn.Width = new GridLength(0);
            ArtistResultsColumn.Width = new GridLength(0);
            SearchBox.Text = App.ViewModel.SelectedSearchAlbum.Artist + " - " + App.ViewModel.SelectedSearchAlbum.Title;
            ArtistAlbumsList.SelectedIndex = -1;
        }

        /// <summary>
        /// Picking a tag runs a tag search (option 1), then clears the selection the same way as
        /// the similar artist list.
        /// </summary>
        private void ArtistTagListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ArtistTagList.SelectedIndex == -1) return;
            SearchBox.Text = ((LastFmTag) ArtistTagList.SelectedItem).Name;
            MainTabControl.SelectedIndex = 1;
            SearchOptionBox.SelectedIndex = 1;
            Search();
            ArtistTagList.SelectedIndex = -1;
        }

        /// <summary>
        /// Clicking the artist name loads the artist's top tracks through the view model instead of
        /// Search, collapses the side results and puts the name in the box.
        /// </summary>
        private void CurrentArtistTextBlockMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MainTabControl.SelectedIndex = 1;
            SearchOptionBox.SelectedIndex = 0;
            App.ViewModel.LastFmGetArtistTopTracks(CurrentArtistTextBlock.Text);
            if (App.ViewModel.AlbumSearchResults != null) App.ViewModel.AlbumSearchResults.Clear();
            if (App.ViewModel.ArtistSearchResults != null)
                App.ViewModel.ArtistSearchResults.Clear();
            AlbumResultsColumn.Width = new GridLength(0);
            ArtistResultsColumn.Width = new GridLength(0);
            SearchBox.Text = CurrentArtistTextBlock.Text;
        }

        private void RecommendsRefreshItemClick(object sender, RoutedEventArgs e)
        {
            GetRecommendations();
        }

        /// <summary>
        /// The lyrics popup opens in GetLyricsCallback once the view model hands over the text.
        /// </summary>
        private void LyricsButtonClick(object sender, RoutedEventArgs e)
        {
            App.ViewModel.GetLyrics(GetLyricsCallback);
        }

        /// <summary>
        /// Centres the 300x500 lyrics popup on the button and places its bottom at the button's
        /// top: a 40-wide button at (800, 900) gives Left 670 and Top 400.
        /// </summary>
        private void GetLyricsCallback(string lyrics)
        {
            var popup = new PopupLyricsWindow();
            popup.Width = 300;
            popup.Height = 500;
            var point = LyricsButton.PointToScreen(new Point(0, 0));
            popup.Left = point.X + LyricsButton.Width/2 - popup.Width/2;
            popup.Top = point.Y - popup.Height;
            popup.LyricsTextBox.Text = lyrics;
            popup.Show();
        }

        /// <summary>
        /// Opens the signed-in user's VK profile page, built from AuthResult.UserId.
        /// </summary>
        private void UserPicMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Process.Start("http://vk.com/id" + App.Vkontakte.AuthResult.UserId);
        }

        /// <summary>
        /// Keeps the highlighted suggestion visible while the arrow keys move through the list.
        /// </summary>
        private void SearchSuggestionsListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SearchSuggestionsList.SelectedIndex == -1) return;
            SearchSuggestionsList.ScrollIntoView(SearchSuggestionsList.SelectedItem);
        }

        /// <summary>
        /// Clicking a suggestion fills the box, closes the popup and searches.
        /// </summary>
        private void SearchSuggestionsListMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (SearchSuggestionsList.SelectedIndex == -1) return;
            SearchBox.Text = (string) SearchSuggestionsList.SelectedItem;
            SearchSuggestionsPopup.IsOpen = false;
            Search();
        }

        /// <summary>
        /// The mouse wheel steps the volume by 5 within 0..100: 97 up gives 102, clamped to 100; 3
        /// down gives -2, clamped to 0.
        /// </summary>
        private void ControlsGridMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta < 0)
            {
                App.ViewModel.Volume -= 5;
                if (App.ViewModel.Volume < 0) App.ViewModel.Volume = 0;
            }
            else
            {
                App.ViewModel.Volume += 5;
                if (App.ViewModel.Volume > 100) App.ViewModel.Volume = 100;
            }
        }

        /// <summary>
        /// Reloads friends each time the tab is selected.
        /// </summary>
        private void FriendsTabSelected(object sender, RoutedEventArgs e)
        {
            App.ViewModel.GetFriends();
        }

        /// <summary>
        /// Reloads groups with false each time the tab is selected; unpinning calls the same method
        /// with true.
        /// </summary>
        private void GroupsTabSelected(object sender, RoutedEventArgs e)
        {
            App.ViewModel.GetGroups(false);
        }

        /// <summary>
        /// A maximized window gets a 7-unit margin on all sides of RootGrid. Leaving maximized
        /// resets the margin to 0 only when the left margin is 7, so other margins set elsewhere
        /// stay as they are.
        /// </summary>
        private void WindowStateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                const int offset = 7;
                RootGrid.Margin = new Thickness(offset);
            }
            else if (RootGrid.Margin.Left == 7)
            {
                RootGrid.Margin = new Thickness(0);
            }
        }

        /// <summary>
        /// While the left button is held on the left border, the native helper resizes from that
        /// side; unlike the grip, this does not save the size.
        /// </summary>
        private void LeftSizeBorderMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) 
                NativeMethods.SizeWindowLeft(handle);
        }

        /// <summary>
        /// Shares the current track, passing null as the first argument.
        /// </summary>
        private void PostButtonClick(object sender, RoutedEventArgs e)
        {
            App.ViewModel.Share(null, App.ViewModel.CurrentAudio);
        }

        private void ScrobbleButtonClick(object sender, RoutedEventArgs e)
        {
            if (App.ViewModel.ScrobbleToVk)
            {
                // With the status toggle on, the status is set to the current track between ♫
                // marks (with none yet, PlayAudio sets it for the first one). Turning it off sets
                // an empty status.
                if (App.ViewModel.CurrentAudio != null) App.ViewModel.UpdateVkStatus("♫ " + App.ViewModel.CurrentAudio.Artist + " - " + App.ViewModel.CurrentAudio.Title + " ♫");
            }
            else App.ViewModel.UpdateVkStatus("");
        }

        private void EditItemClick(object sender, RoutedEventArgs e)
        {
            if (MyAudioList.SelectedIndex == -1) return;
            var audio = (VkAudio)MyAudioList.SelectedItem;
            var audioEditView = new AudioEditView(audio);
            // Only Save changes the track, in the list as well as on VK.
            audioEditView.ShowDialog();
        }

        /// <summary>
        /// After OK, the title is copied from the editor's text box. SelectedAlbum is then set to
        /// null and back, so it changes twice instead of being set to the object it already holds.
        /// </summary>
        private void EditAlbumButtonClick(object sender, RoutedEventArgs e)
        {
            var selectedAlbum = App.ViewModel.SelectedAlbum;
            var albumEditView = new AlbumEditView(selectedAlbum);
            var result = albumEditView.ShowDialog();
            if (result.GetValueOrDefault())
            {
                App.ViewModel.SelectedAlbum.Title = albumEditView.TitleTextBox.Text;
                App.ViewModel.SelectedAlbum = null;
                App.ViewModel.SelectedAlbum = selectedAlbum;
            }
        }

        /// <summary>
        /// Creates an album on VK with the default title, builds it locally with the returned id
        /// and the user's id, inserts it at index 3 of MyAlbums and selects it before the editor
        /// opens. Cancelling keeps the default title.
        /// </summary>
        private void AddAlbumButtonClick(object sender, RoutedEventArgs e)
        {
            var newId = App.Vkontakte.AddAlbum(Properties.Resources.NewAlbumTitle);
            var newAlbum = new VkAudioAlbum
                {
                    AlbumId = newId,
                    OwnerId = App.Vkontakte.AuthResult.UserId,
                    Title = Properties.Resources.NewAlbumTitle
                };
            App.ViewModel.MyAlbums.Insert(3, newAlbum);
            App.ViewModel.SelectedAlbum = newAlbum;
            
            var albumEditView = new AlbumEditView(newAlbum);
            var result = albumEditView.ShowDialog();
            if (result.GetValueOrDefault())
            {
                App.ViewModel.SelectedAlbum.Title = albumEditView.TitleTextBox.Text;
                App.ViewModel.SelectedAlbum = null;
                App.ViewModel.SelectedAlbum = newAlbum;
            }
        }

        private void DeleteAlbumButtonClick(object sender, RoutedEventArgs e)
        {
            var selectedAlbum = App.ViewModel.SelectedAlbum;
            if (selectedAlbum == null) return;
            // The album is deleted on VK before the local list changes.
            App.Vkontakte.AudioDeleteAlbum(selectedAlbum.AlbumId);
            // The selection moves to the following album (the one before for the last) before the
            // removal, so the list still has a selected album once the current one is gone.
            MyAlbumsList.SelectedIndex += MyAlbumsList.SelectedIndex < MyAlbumsList.Items.Count - 1 ? 1 : -1;
            // Example: with 5 albums, deleting index 2 first selects index 3, and deleting index 4
            // selects index 3; the removal then shifts the later items down by one.
            App.ViewModel.MyAlbums.Remove(selectedAlbum);
        }

        /// <summary>
        /// Pinning puts the group id at the front of PinnedGroups and moves the group to the top of
        /// the list in place, without a reload.
        /// </summary>
        private void GroupContextMenuPinClick(object sender, RoutedEventArgs e)
        {
            if (GroupsList.SelectedIndex == -1) return;
            var group = (VkGroup) GroupsList.SelectedItem;
            App.Settings.PinnedGroups.Insert(0, group.Gid);
            App.ViewModel.Groups.Move(GroupsList.SelectedIndex, 0);
        }

        /// <summary>
        /// Unpinning removes the id and reloads the groups with true so the order is rebuilt.
        /// </summary>
        private void GroupContextMenuUnpinClick(object sender, RoutedEventArgs e)
        {
            if (GroupsList.SelectedIndex == -1) return;
            var group = (VkGroup) GroupsList.SelectedItem;
            App.Settings.PinnedGroups.Remove(group.Gid);
            App.ViewModel.GetGroups(true);
        }

        /// <summary>
        /// Shows Pin or Unpin depending on whether the group id is in PinnedGroups; with no
        /// selection the items keep their last state.
        /// </summary>
        private void GroupContextMenuOpened(object sender, RoutedEventArgs e)
        {
            if (GroupsList.SelectedIndex == -1) return;
            var group = (VkGroup) GroupsList.SelectedItem;
            if (App.Settings.PinnedGroups.Contains(group.Gid))
            {
                GroupContextMenuPin.Visibility = Visibility.Collapsed;
                GroupContextMenuUnpin.Visibility = Visibility.Visible;
            }
            else
            {
                GroupContextMenuPin.Visibility = Visibility.Visible;
                GroupContextMenuUnpin.Visibility = Visibility.Collapsed;
            }
        }
        
    }
} 
