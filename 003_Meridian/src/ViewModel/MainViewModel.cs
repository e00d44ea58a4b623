using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LastFmApi;
using Meridian.Enums;
using Meridian.Helpers;
using Meridian.Properties;
using Meridian.Views;
using NLog;
using VkApi;

namespace Meridian.ViewModel
{
    /// <summary>
    /// Sign-in, my music and albums, playback, progress, the VK status and the current artist panel.
    /// The search, friends, groups, radio, recommendations and now playing lists are in
    /// MainViewModel.Lists.cs.
    /// </summary>
    public partial class MainViewModel : INotifyPropertyChanged
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The player service's file holding the number of the latest released version.
        /// </summary>
        private const string LatestVersionUrl = "http://web.playerservice.example/version.txt";

        private readonly Random random = new Random();
        private readonly DispatcherTimer progressTimer;
        private readonly DispatcherTimer similarArtistsTimer;

        // The first three entries of MyAlbums: all my audio, the wall's audio, the news feed's audio.
        private readonly VkAudioAlbum allAlbum = new VkAudioAlbum { Title = Resources.AlbumsAll };
        private readonly VkAudioAlbum wallAlbum = new VkAudioAlbum { Title = Resources.WallAudio };
        private readonly VkAudioAlbum newsAlbum = new VkAudioAlbum { Title = Resources.NewsAudio };

        // Artists counted in App.Settings.ArtistCount since the statistics were last sent.
        private readonly List<string> countedArtists = new List<string>();

        // The MediaElement whose MediaEnded is handled here.
        private MediaElement attachedPlayer;
        private string artistOfPanel;
        // The copy in my music made by liking the current track, so a second click removes it.
        private VkAudio likedCopy;
        // The track that was playing when a queued NextAudio took over; the list goes on after it.
        private VkAudio resumeAfter;

        private string status;
        private bool isLoaded;
        private string userName;
        private string userPhoto;
        private ObservableCollection<VkAudio> myAudio = new ObservableCollection<VkAudio>();
        private ObservableCollection<VkAudioAlbum> myAlbums = new ObservableCollection<VkAudioAlbum>();
        private VkAudioAlbum selectedAlbum;
        private VkAudio currentAudio;
        private VkAudio nextAudio;
        private PlayingSource playingSource;
        private bool isPlaying;
        private bool shuffle;
        private bool repeat;
        private int volume;
        private double position;
        private double duration;
        private string estimatedTime;
        private string leftTime;
        private bool scrobbleToVk;
        private ObservableCollection<LastFmTag> artistTags;
        private ObservableCollection<LastFmAlbum> artistAlbums;
        private readonly ObservableCollection<LastFmArtist> similarArtists = new ObservableCollection<LastFmArtist>();

        public event PropertyChangedEventHandler PropertyChanged;

        public MainViewModel()
        {
            progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            progressTimer.Tick += ProgressTimerTick;
            progressTimer.Start();

            // While the current audio view is open its similar artists are picked again from the
            // Last.fm list every 15 seconds.
            similarArtistsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            similarArtistsTimer.Tick += (s, e) =>
            {
                if (CurrentAudio != null) LastFmGetSimilarArtists(CurrentAudio.Artist, 20, 6);
            };
        }

        public void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #region Properties

        public string Status
        {
            get { return status; }
            set
            {
                status = value;
                RaisePropertyChanged("Status");
            }
        }

        /// <summary>
        /// True once the user is signed in and my audio and albums are loaded.
        /// </summary>
        public bool IsLoaded
        {
            get { return isLoaded; }
            private set
            {
                isLoaded = value;
                RaisePropertyChanged("IsLoaded");
            }
        }

        public string UserName
        {
            get { return userName; }
            private set
            {
                userName = value;
                RaisePropertyChanged("UserName");
            }
        }

        public string UserPhoto
        {
            get { return userPhoto; }
            private set
            {
                userPhoto = value;
                RaisePropertyChanged("UserPhoto");
            }
        }

        public ObservableCollection<VkAudio> MyAudio
        {
            get { return myAudio; }
            set
            {
                myAudio = value;
                RaisePropertyChanged("MyAudio");
            }
        }

        public ObservableCollection<VkAudioAlbum> MyAlbums
        {
            get { return myAlbums; }
            set
            {
                myAlbums = value;
                RaisePropertyChanged("MyAlbums");
            }
        }

        /// <summary>
        /// Selecting an album loads its audio into MyAudio.
        /// </summary>
        public VkAudioAlbum SelectedAlbum
        {
            get { return selectedAlbum; }
            set
            {
                if (selectedAlbum == value) return;
                selectedAlbum = value;
                RaisePropertyChanged("SelectedAlbum");
                if (value != null) LoadAlbumAudio(value);
            }
        }

        public VkAudio CurrentAudio
        {
            get { return currentAudio; }
            set
            {
                if (currentAudio == value) return;
                currentAudio = value;
                likedCopy = null;
                RaisePropertyChanged("CurrentAudio");
                // A new artist brings new tags, albums, similar artists and art.
                if (value != null && !string.IsNullOrEmpty(value.Artist) && value.Artist != artistOfPanel)
                {
                    artistOfPanel = value.Artist;
                    LoadArtistPanel(value.Artist);
                }
            }
        }

        /// <summary>
        /// A track chosen with "Play next"; PlayNextAudio plays it before going on in the list.
        /// </summary>
        public VkAudio NextAudio
        {
            get { return nextAudio; }
            set
            {
                nextAudio = value;
                RaisePropertyChanged("NextAudio");
            }
        }

        /// <summary>
        /// The list that PlayNextAudio and PlayPrevAudio step through.
        /// </summary>
        public PlayingSource PlayingSource
        {
            get { return playingSource; }
            set
            {
                playingSource = value;
                RaisePropertyChanged("PlayingSource");
            }
        }

        public bool IsPlaying
        {
            get { return isPlaying; }
            private set
            {
                isPlaying = value;
                RaisePropertyChanged("IsPlaying");
            }
        }

        public bool Shuffle
        {
            get { return shuffle; }
            set
            {
                shuffle = value;
                RaisePropertyChanged("Shuffle");
            }
        }

        /// <summary>
        /// The list starts again after its last track (and PlayPrevAudio goes from the first to the
        /// last).
        /// </summary>
        public bool Repeat
        {
            get { return repeat; }
            set
            {
                repeat = value;
                RaisePropertyChanged("Repeat");
            }
        }

        /// <summary>
        /// 0..100, the player's volume times 100.
        /// </summary>
        public int Volume
        {
            get { return volume; }
            set
            {
                volume = value;
                if (App.Player != null) App.Player.Volume = value / 100.0;
                RaisePropertyChanged("Volume");
            }
        }

        /// <summary>
        /// Seconds played; setting it seeks.
        /// </summary>
        public double Position
        {
            get { return position; }
            set
            {
                position = value;
                if (App.Player != null && App.Player.NaturalDuration.HasTimeSpan)
                    App.Player.Position = TimeSpan.FromSeconds(value);
                RaisePropertyChanged("Position");
            }
        }

        /// <summary>
        /// Length of the playing track in seconds, 0 while unknown (a stream).
        /// </summary>
        public double Duration
        {
            get { return duration; }
            private set
            {
                duration = value;
                RaisePropertyChanged("Duration");
            }
        }

        /// <summary>
        /// Time played, as "m:ss".
        /// </summary>
        public string EstimatedTime
        {
            get { return estimatedTime; }
            private set
            {
                estimatedTime = value;
                RaisePropertyChanged("EstimatedTime");
            }
        }

        /// <summary>
        /// Time left, as "-m:ss".
        /// </summary>
        public string LeftTime
        {
            get { return leftTime; }
            private set
            {
                leftTime = value;
                RaisePropertyChanged("LeftTime");
            }
        }

        /// <summary>
        /// When set, every new track is put in the VK status.
        /// </summary>
        public bool ScrobbleToVk
        {
            get { return scrobbleToVk; }
            set
            {
                scrobbleToVk = value;
                RaisePropertyChanged("ScrobbleToVk");
            }
        }

        public ObservableCollection<LastFmTag> ArtistTags
        {
            get { return artistTags; }
            private set
            {
                artistTags = value;
                RaisePropertyChanged("ArtistTags");
            }
        }

        public ObservableCollection<LastFmAlbum> ArtistAlbums
        {
            get { return artistAlbums; }
            private set
            {
                artistAlbums = value;
                RaisePropertyChanged("ArtistAlbums");
            }
        }

        public ObservableCollection<LastFmArtist> SimilarArtists
        {
            get { return similarArtists; }
        }

        /// <summary>
        /// Path of the cached art of the current artist. Its change is announced as
        /// "ArtistArtUpdate": the view fades the old art out and then rebinds "ArtistArt".
        /// </summary>
        public string ArtistArt { get; private set; }

        public bool ArtistArtIsFromZune { get; private set; }

        #endregion

        #region Sign-in and my music

        /// <summary>
        /// Signs in to VK: with useSavedToken a saved, unexpired token is reused, otherwise the
        /// sign-in window is shown. Then the profile, my audio and albums are loaded.
        /// </summary>
        public void Login(bool useSavedToken)
        {
            if (useSavedToken && !string.IsNullOrEmpty(App.Settings.AccessToken) &&
                !string.IsNullOrEmpty(App.Settings.UserId) && App.Settings.ExpirationDate > DateTime.Now)
            {
                App.Vkontakte.AuthResult = new VkAuthResult(App.Settings.AccessToken, App.Settings.ExpirationDate,
                                                            App.Settings.UserId);
            }
            else
            {
                var loginView = new LoginView(App.Vkontakte.GetAuthUrl(new[] { "audio", "friends", "wall", "status", "groups" }));
                loginView.ShowDialog();
                var result = loginView.AuthResult;
                if (result == null || !result.IsSuccess)
                {
                    Global.IsAuthorized = false;
                    Status = Resources.AuthFailed;
                    return;
                }
                App.Vkontakte.AuthResult = result;
                App.Settings.AccessToken = result.AccessToken.Token;
                App.Settings.ExpirationDate = result.AccessToken.Expires;
                App.Settings.UserId = result.UserId;
            }
            Global.IsAuthorized = true;

            Status = Resources.StatusProfile;
            ThreadHelper.InvokeAsync(() =>
            {
                var profile = App.Vkontakte.GetUserProfile();
                if (profile != null)
                {
                    UserName = profile.Name;
                    UserPhoto = profile.PhotoUrl;
                }

                ShowLoginProgress(Resources.StatusAudio);
                var audios = App.Vkontakte.GetAudio(App.Settings.FirstLoadItemsCount, null);
                ShowLoginProgress(Resources.StatusAlbums);
                var albums = App.Vkontakte.GetAlbums(null, null, 0, 0);

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MyAudio = new ObservableCollection<VkAudio>(audios ?? new List<VkAudio>());
                    var list = new ObservableCollection<VkAudioAlbum> { allAlbum, wallAlbum, newsAlbum };
                    if (albums != null)
                        foreach (var album in albums) list.Add(album);
                    MyAlbums = list;
                    // "All" is shown as selected without loading the audio again.
                    selectedAlbum = allAlbum;
                    RaisePropertyChanged("SelectedAlbum");
                }));
                ShowLoginProgress(string.Empty);
                IsLoaded = true;
            });
        }

        /// <summary>
        /// Login's progress texts replace only each other, so a message shown meanwhile (a newer
        /// version found, buffering) stays.
        /// </summary>
        private void ShowLoginProgress(string text)
        {
            if (string.IsNullOrEmpty(Status) || Status == Resources.StatusProfile ||
                Status == Resources.StatusAudio || Status == Resources.StatusAlbums)
                Status = text;
        }

        /// <summary>
        /// Appends the next count tracks of my audio.
        /// </summary>
        public void LoadMore(int count)
        {
            LoadPage(MyAudio, offset => App.Vkontakte.GetAudio(count, offset, PlayingAid()));
        }

        private void LoadAlbumAudio(VkAudioAlbum album)
        {
            var playingAid = PlayingAid();
            ThreadHelper.InvokeAsync(() =>
            {
                List<VkAudio> audios;
                if (album == allAlbum)
                    audios = App.Vkontakte.GetAudio(App.Settings.FirstLoadItemsCount, playingAid);
                else if (album == wallAlbum)
                {
                    var posts = App.Vkontakte.WallGet(null, 0, 100, VkWallPostFilter.All, false, false);
                    audios = posts == null ? null : GetAttachedAudio(posts.Select(p => p.Attachments));
                }
                else if (album == newsAlbum)
                {
                    var news = App.Vkontakte.GetNews(null, "post", null, null, 100);
                    audios = news == null ? null : GetAttachedAudio(news.Select(n => n.Attachments));
                }
                else audios = App.Vkontakte.GetAudio(null, null, album.AlbumId, 0, 0, playingAid);

                if (audios == null) return;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // A later selection wins over a slower earlier load.
                    if (selectedAlbum == album) MyAudio = new ObservableCollection<VkAudio>(audios);
                }));
            });
        }

        /// <summary>
        /// The audio attached to posts, read from VK by "owner:aid" ids. Tracks owned by the user
        /// count as added by the user.
        /// </summary>
        private static List<VkAudio> GetAttachedAudio(IEnumerable<List<VkAttachment>> attachmentLists)
        {
            var ids = new List<string>();
            foreach (var attachments in attachmentLists.Where(a => a != null))
                foreach (var attachment in attachments.Where(a => a.Type == VkAttachmentType.Audio))
                {
                    var audio = (VkAudioAttachment) attachment.AttachmentObject;
                    var id = audio.OwnerId + ":" + audio.Id;
                    if (!ids.Contains(id)) ids.Add(id);
                }
            if (ids.Count == 0) return new List<VkAudio>();
            var audios = App.Vkontakte.GetAudioById(ids);
            if (audios != null)
                foreach (var audio in audios)
                    audio.IsAddedByUser = audio.OwnerId == App.Vkontakte.AuthResult.UserId;
            return audios;
        }

        /// <summary>
        /// Adds the track to my audio; the new copy goes to the top of the "all" list.
        /// </summary>
        public void AddAudio(VkAudio audio)
        {
            if (audio == null) return;
            ThreadHelper.InvokeAsync(() =>
            {
                var newAid = App.Vkontakte.AddAudio(audio.Aid, audio.OwnerId);
                if (string.IsNullOrEmpty(newAid)) return;
                var copy = new VkAudio
                    {
                        Aid = newAid,
                        OwnerId = App.Vkontakte.AuthResult.UserId,
                        Artist = audio.Artist,
                        Title = audio.Title,
                        Duration = audio.Duration,
                        Url = audio.Url,
                        LyricsId = audio.LyricsId,
                        IsAddedByUser = true
                    };
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (audio == CurrentAudio) likedCopy = copy;
                    if (selectedAlbum == null || selectedAlbum == allAlbum) MyAudio.Insert(0, copy);
                }));
                Status = Resources.StatusAudioAdd;
            });
        }

        /// <summary>
        /// Removes the track from my audio.
        /// </summary>
        public void DeleteAudio(VkAudio audio)
        {
            if (audio == null) return;
            ThreadHelper.InvokeAsync(() =>
            {
                App.Vkontakte.DeleteAudio(audio.Aid, audio.OwnerId);
                if (App.Vkontakte.LastError != null) return;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (audio == likedCopy) likedCopy = null;
                    MyAudio.Remove(audio);
                }));
                Status = Resources.StatusAudioDelete;
            });
        }

        /// <summary>
        /// Like adds the current track to my audio, a second click (or a track already mine)
        /// removes it.
        /// </summary>
        public void LikeDislike()
        {
            if (CurrentAudio == null) return;
            if (likedCopy != null) DeleteAudio(likedCopy);
            else if (CurrentAudio.IsAddedByUser) DeleteAudio(CurrentAudio);
            else AddAudio(CurrentAudio);
        }

        #endregion

        #region Playback

        /// <summary>
        /// Plays the track and reports it: the playing mark, statistics, the player service's now
        /// playing and, with ScrobbleToVk, the VK status.
        /// </summary>
        public void PlayAudio(VkAudio audio)
        {
            if (audio == null || string.IsNullOrEmpty(audio.Url)) return;
            resumeAfter = null;
            if (CurrentAudio != null) CurrentAudio.IsPlaying = false;
            audio.IsPlaying = true;
            CurrentAudio = audio;
            PlayUri(new Uri(audio.Url));

            App.Settings.TrackCount++;
            // ArtistCount is reset to 0 when the statistics are sent, and counting starts over.
            if (App.Settings.ArtistCount == 0) countedArtists.Clear();
            if (!countedArtists.Contains(audio.Artist))
            {
                countedArtists.Add(audio.Artist);
                App.Settings.ArtistCount++;
            }

            App.MeridianApi.SetPlayNow(App.Vkontakte.AuthResult.UserId, audio.Aid, audio.OwnerId);

            if (ScrobbleToVk)
                UpdateVkStatus("♫ " + audio.Artist + " - " + audio.Title + " ♫");
        }

        /// <summary>
        /// Plays an address (a track or a radio stream) in App.Player.
        /// </summary>
        internal void PlayUri(Uri source)
        {
            if (attachedPlayer != App.Player)
            {
                App.Player.MediaEnded += PlayerMediaEnded;
                attachedPlayer = App.Player;
            }
            // The progress starts from 0 before the new length is known, so a shorter track never
            // gets the old position.
            position = 0;
            RaisePropertyChanged("Position");
            Duration = 0;
            App.Player.Source = source;
            App.Player.Play();
            IsPlaying = true;
            // MainView clears the status when buffering ends.
            Status = Resources.StatusBuffering;
        }

        private void PlayerMediaEnded(object sender, RoutedEventArgs e)
        {
            IsPlaying = false;
            PlayNextAudio();
        }

        /// <summary>
        /// Pauses or resumes; with nothing loaded yet it starts the first track of the playing list
        /// (my audio if that list is empty).
        /// </summary>
        public void PlayPause()
        {
            if (App.Player.Source == null)
            {
                var list = GetPlayingList();
                if (list == null || list.Count == 0)
                {
                    PlayingSource = PlayingSource.MyAudio;
                    list = MyAudio;
                }
                if (list.Count > 0) PlayAudio(list[0]);
                return;
            }
            if (IsPlaying)
            {
                App.Player.Pause();
                IsPlaying = false;
            }
            else
            {
                App.Player.Play();
                IsPlaying = true;
            }
        }

        public void Stop()
        {
            App.Player.Stop();
            IsPlaying = false;
        }

        /// <summary>
        /// Plays NextAudio if one is chosen, else the next track of the playing list (after a queued
        /// track, the one after the track it interrupted): a random one with Shuffle, the first one
        /// after the last with Repeat.
        /// </summary>
        public void PlayNextAudio()
        {
            if (NextAudio != null)
            {
                var next = NextAudio;
                NextAudio = null;
                // Queued tracks in a row all go back to the track the first one interrupted.
                var interrupted = resumeAfter ?? CurrentAudio;
                PlayAudio(next);
                resumeAfter = interrupted;
                return;
            }
            var list = GetPlayingList();
            if (list == null || list.Count == 0) return;
            var index = IndexOfAudio(list, resumeAfter ?? CurrentAudio);
            if (Shuffle) index = RandomIndex(list.Count, index);
            else if (index + 1 < list.Count) index++;
            else if (Repeat) index = 0;
            else return;
            PlayAudio(list[index]);
        }

        /// <summary>
        /// Plays the previous track of the playing list: a random one with Shuffle, the last one
        /// before the first with Repeat.
        /// </summary>
        public void PlayPrevAudio()
        {
            var list = GetPlayingList();
            if (list == null || list.Count == 0) return;
            var index = IndexOfAudio(list, CurrentAudio);
            if (Shuffle) index = RandomIndex(list.Count, index);
            else if (index > 0) index--;
            else if (Repeat) index = list.Count - 1;
            else return;
            PlayAudio(list[index]);
        }

        private int RandomIndex(int count, int current)
        {
            if (count == 1) return 0;
            int index;
            do index = random.Next(count);
            while (index == current);
            return index;
        }

        /// <summary>
        /// Where the track is in the list; a reloaded list holds a new object for it, found by its
        /// ids. -1 if it is not there.
        /// </summary>
        private static int IndexOfAudio(IList<VkAudio> list, VkAudio audio)
        {
            if (audio == null) return -1;
            var index = list.IndexOf(audio);
            if (index != -1) return index;
            for (var i = 0; i < list.Count; i++)
                if (list[i].Aid == audio.Aid && list[i].OwnerId == audio.OwnerId) return i;
            return -1;
        }

        /// <summary>
        /// The list of the current PlayingSource; null for sources without a track list (radio).
        /// The local search popup searches it too.
        /// </summary>
        internal IList<VkAudio> GetPlayingList()
        {
            switch (PlayingSource)
            {
                case PlayingSource.MyAudio:
                    return MyAudio;
                case PlayingSource.Search:
                    return SearchResults;
                case PlayingSource.Friend:
                    return FriendAudio;
                case PlayingSource.Group:
                    return GroupAudio;
                case PlayingSource.NowPlaying:
                    return NowPlayingAudio;
                case PlayingSource.Recommends:
                    return EchonestPlaylist;
            }
            return null;
        }

        private void ProgressTimerTick(object sender, EventArgs e)
        {
            if (App.Player == null || App.Player.Source == null) return;
            var played = App.Player.Position;
            // The slider's maximum is set before its value.
            if (App.Player.NaturalDuration.HasTimeSpan)
            {
                var total = App.Player.NaturalDuration.TimeSpan;
                Duration = total.TotalSeconds;
                LeftTime = "-" + FormatTime(total - played);
            }
            else
            {
                Duration = 0;
                LeftTime = string.Empty;
            }
            position = played.TotalSeconds;
            RaisePropertyChanged("Position");
            EstimatedTime = FormatTime(played);
        }

        private static string FormatTime(TimeSpan time)
        {
            if (time < TimeSpan.Zero) time = TimeSpan.Zero;
            return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
        }

        #endregion

        #region Lyrics, sharing, status, updates

        /// <summary>
        /// Lyrics of the current track.
        /// </summary>
        public void GetLyrics(Action<string> callback)
        {
            if (CurrentAudio == null) return;
            GetLyrics(CurrentAudio, callback);
        }

        /// <summary>
        /// Lyrics of the track, handed to callback on the UI thread (empty when it has none).
        /// </summary>
        public void GetLyrics(VkAudio audio, Action<string> callback)
        {
            if (!audio.HasLyrics)
            {
                callback(string.Empty);
                return;
            }
            ThreadHelper.InvokeAsync(() =>
            {
                var lyrics = App.Vkontakte.GetAudioLyrics(audio.LyricsId);
                Application.Current.Dispatcher.Invoke(new Action(() => callback(lyrics ?? string.Empty)));
            });
        }

        /// <summary>
        /// Posts the track to the wall of uid (my own wall when null).
        /// </summary>
        public void Share(string uid, VkAudio audio)
        {
            if (audio == null) return;
            var attachment = new VkAttachment
                {
                    Type = VkAttachmentType.Audio,
                    AttachmentObject = new VkAudioAttachment
                        {
                            Id = audio.Aid,
                            OwnerId = audio.OwnerId,
                            Performer = audio.Artist,
                            Title = audio.Title
                        }
                };
            ThreadHelper.InvokeAsync(() =>
            {
                App.Vkontakte.WallPost(uid, null, new List<VkAttachment> { attachment });
                Status = App.Vkontakte.LastError == null ? Resources.StatusShared : Resources.StatusShareFailed;
            });
        }

        /// <summary>
        /// Sets the VK status to text, with the current track attached; an empty text clears it.
        /// </summary>
        public void UpdateVkStatus(string text)
        {
            var audio = string.IsNullOrEmpty(text) ? null : CurrentAudio;
            ThreadHelper.InvokeAsync(() =>
            {
                App.Vkontakte.StatusSet(text, audio);
                if (App.Vkontakte.LastError == null) Status = Resources.StatusUpdated;
            });
        }

        /// <summary>
        /// Compares the version the player service publishes with the running one and reports a
        /// newer one in Status; a silent check (not reportNoUpdates) writes nothing else there, so
        /// it keeps any message already shown. callback, if any, gets whether a newer version exists.
        /// </summary>
        public void CheckForUpdates(Action<bool> callback, bool reportNoUpdates)
        {
            if (reportNoUpdates) Status = Resources.StatusCheckUpdates;
            ThreadHelper.InvokeAsync(() =>
            {
                Version latest;
                try
                {
                    using (var client = new WebClient())
                        Version.TryParse(client.DownloadString(LatestVersionUrl).Trim(), out latest);
                }
                catch (WebException ex)
                {
                    logger.Warn(ex);
                    if (reportNoUpdates) Status = string.Empty;
                    return;
                }
                var running = Assembly.GetExecutingAssembly().GetName().Version;
                var available = latest != null && latest > running;
                if (available) Status = Resources.StatusNewUpdatesAvailable + ": " + latest;
                else if (reportNoUpdates) Status = Resources.StatusNoUpdates;
                if (callback != null)
                    Application.Current.Dispatcher.Invoke(new Action(() => callback(available)));
            });
        }

        #endregion

        #region Current artist

        private bool IsCurrentArtist(string artist)
        {
            return CurrentAudio != null && CurrentAudio.Artist == artist;
        }

        /// <summary>
        /// The side panel of a new artist: Last.fm tags, top albums and similar artists, and art.
        /// </summary>
        private void LoadArtistPanel(string artist)
        {
            ThreadHelper.InvokeAsync(() =>
            {
                var tags = App.LastFm.ArtistGetTopTags(null, artist, true, 10);
                if (!IsCurrentArtist(artist)) return;
                // An artist Last.fm does not know gets empty lists, not the last artist's.
                Application.Current.Dispatcher.Invoke(new Action(() => ArtistTags = new ObservableCollection<LastFmTag>(tags ?? new List<LastFmTag>())));
            });
            ThreadHelper.InvokeAsync(() =>
            {
                var albums = App.LastFm.ArtistGetTopAlbums(null, artist, 10);
                if (!IsCurrentArtist(artist)) return;
                Application.Current.Dispatcher.Invoke(new Action(() => ArtistAlbums = new ObservableCollection<LastFmAlbum>(albums ?? new List<LastFmAlbum>())));
            });
            LastFmGetSimilarArtists(artist, 20, 6);
            ThreadHelper.InvokeAsync(() => LoadArtistArt(artist));
        }

        /// <summary>
        /// The Zune background image of the artist if there is one, else a Last.fm image; the file
        /// is cached and then announced with "ArtistArtUpdate".
        /// </summary>
        private void LoadArtistArt(string artist)
        {
            string url = null;
            var fromZune = false;
            try
            {
                var found = App.Zune.SearchArtist(artist);
                var zuneArtist = found == null ? null
                    : found.Find(a => string.Equals(a.Name, artist, StringComparison.OrdinalIgnoreCase));
                if (zuneArtist != null)
                {
                    var info = App.Zune.GetArtistInfo(zuneArtist.Id);
                    if (info != null && !string.IsNullOrEmpty(info.BackgroundImageId))
                    {
                        url = App.Zune.GetImageUrl(info.BackgroundImageId, 1920, 1080);
                        fromZune = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Zune not answering leaves the Last.fm image.
                logger.Warn(ex);
            }
            if (url == null) url = App.LastFm.ArtistGetRandomImage(artist, null, 0, true, false);
            if (!IsCurrentArtist(artist)) return;

            if (string.IsNullOrEmpty(url))
            {
                ArtistArt = null;
                RaisePropertyChanged("ArtistArt");
                return;
            }

            var uri = new Uri(url);
            Action<string> show = path =>
            {
                if (!IsCurrentArtist(artist)) return;
                ArtistArt = path;
                ArtistArtIsFromZune = fromZune;
                RaisePropertyChanged("ArtistArtUpdate");
            };
            if (App.CacheHelper.IsCached(uri)) show(App.CacheHelper.GetCachedImageUri(uri));
            else App.CacheHelper.CacheFile(uri, show);
        }

        /// <summary>
        /// Fills SimilarArtists with count artists picked from the first limit similar ones.
        /// </summary>
        public void LastFmGetSimilarArtists(string artist, int limit, int count)
        {
            ThreadHelper.InvokeAsync(() =>
            {
                var artists = App.LastFm.ArtistGetSimilar(artist, null, limit, count);
                if (!IsCurrentArtist(artist)) return;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    SimilarArtists.Clear();
                    if (artists != null)
                        foreach (var similar in artists) SimilarArtists.Add(similar);
                }));
            });
        }

        public void StartGettingSimilarArtists()
        {
            similarArtistsTimer.Start();
        }

        public void StopGettingSimilarArtists()
        {
            similarArtistsTimer.Stop();
        }

        #endregion
    }
}
