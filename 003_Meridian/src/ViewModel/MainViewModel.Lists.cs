using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using EchonestApi;
using LastFmApi;
using Meridian.Enums;
using Meridian.Helpers;
using Meridian.Properties;
using VkApi;

namespace Meridian.ViewModel
{
    /// <summary>
    /// The lists besides my music: search, friends, groups, radio, recommendations and now playing.
    /// Every list is filled in the background and changed on the UI thread. A list that gets new
    /// content is replaced by a new collection first, so late results of an earlier request land
    /// in the old collection and never mix with the new ones.
    /// </summary>
    public partial class MainViewModel
    {
        /// <summary>
        /// How many Last.fm artists, albums and tracks a search asks for.
        /// </summary>
        private const int LastFmResultsLimit = 20;

        /// <summary>
        /// Echonest mood terms, in the order of the mood names in Moods.
        /// </summary>
        private static readonly string[] moodTerms =
            {
                "aggressive", "angry", "cold", "dreamy", "energetic", "fun", "happy", "melancholia",
                "peaceful", "relax", "romantic", "sad", "sentimental"
            };

        private ObservableCollection<VkAudio> searchResults = new ObservableCollection<VkAudio>();
        private ObservableCollection<LastFmArtist> artistSearchResults = new ObservableCollection<LastFmArtist>();
        private ObservableCollection<LastFmAlbum> albumSearchResults = new ObservableCollection<LastFmAlbum>();
        private ObservableCollection<string> searchSuggestions = new ObservableCollection<string>();
        private LastFmAlbum selectedSearchAlbum;
        private ObservableCollection<VkProfile> friends;
        private VkProfile selectedFriend;
        private ObservableCollection<VkAudio> friendAudio = new ObservableCollection<VkAudio>();
        private ObservableCollection<VkAudioAlbum> friendAlbums = new ObservableCollection<VkAudioAlbum>();
        private VkAudioAlbum selectedFriendAlbum;
        private ObservableCollection<VkGroup> groups;
        private VkGroup selectedGroup;
        private ObservableCollection<VkAudio> groupAudio = new ObservableCollection<VkAudio>();
        private ObservableCollection<VkAudioAlbum> groupAlbums = new ObservableCollection<VkAudioAlbum>();
        private VkAudioAlbum selectedGroupAlbum;
        private List<MeridianRadio> radio;
        private ObservableCollection<VkAudio> echonestPlaylist = new ObservableCollection<VkAudio>();
        private string mood;

        /// <summary>
        /// The mood names for the mood box, in the order of moodTerms.
        /// </summary>
        private readonly List<string> moods = new List<string>
            {
                Resources.MoodAggressive, Resources.MoodAngry, Resources.MoodCold, Resources.MoodDreamy,
                Resources.MoodEnergetic, Resources.MoodFun, Resources.MoodHappy, Resources.MoodMelancholia,
                Resources.MoodPeaceful, Resources.MoodRelax, Resources.MoodRomantic, Resources.MoodSad,
                Resources.MoodSentimental
            };
        private ObservableCollection<VkAudio> nowPlayingAudio = new ObservableCollection<VkAudio>();

        /// <summary>
        /// The query SearchMore pages; null when the search list holds anything but a music search.
        /// </summary>
        private string musicSearchQuery;

        /// <summary>
        /// Whether the search list holds a hashtag search, which SearchNewsAudioMore pages.
        /// </summary>
        private bool newsSearchShown;

        /// <summary>
        /// How many posts of the hashtag search have been read, the offset of the next page.
        /// </summary>
        private int newsSearchOffset;

        /// <summary>
        /// The tracks of SelectedSearchAlbum found on VK, which SaveAlbum saves.
        /// </summary>
        private ObservableCollection<VkAudio> searchAlbumAudio;

        /// <summary>
        /// The lists that have a next page on its way, so a scroll at the bottom asks only once.
        /// </summary>
        private readonly HashSet<object> pagesLoading = new HashSet<object>();

        private MeridianRadio playingRadio;
        private DispatcherTimer radioSongTimer;
        private DispatcherTimer nowPlayingPolled;
        private readonly Random artistsRandom = new Random();

        #region Search

        public ObservableCollection<VkAudio> SearchResults
        {
            get { return searchResults; }
            set
            {
                searchResults = value;
                RaisePropertyChanged("SearchResults");
            }
        }

        public ObservableCollection<LastFmArtist> ArtistSearchResults
        {
            get { return artistSearchResults; }
            set
            {
                artistSearchResults = value;
                RaisePropertyChanged("ArtistSearchResults");
            }
        }

        public ObservableCollection<LastFmAlbum> AlbumSearchResults
        {
            get { return albumSearchResults; }
            set
            {
                albumSearchResults = value;
                RaisePropertyChanged("AlbumSearchResults");
            }
        }

        public ObservableCollection<string> SearchSuggestions
        {
            get { return searchSuggestions; }
            set
            {
                searchSuggestions = value;
                RaisePropertyChanged("SearchSuggestions");
            }
        }

        /// <summary>
        /// Choosing an album finds its Last.fm track list on VK into SearchResults. A null value
        /// (the album list cleared under its selection) keeps the last album for SaveAlbum.
        /// </summary>
        public LastFmAlbum SelectedSearchAlbum
        {
            get { return selectedSearchAlbum; }
            set
            {
                if (value == null) return;
                selectedSearchAlbum = value;
                RaisePropertyChanged("SelectedSearchAlbum");

                var album = value;
                var results = NewSearchResults();
                searchAlbumAudio = results;
                FindOnVk(results, () =>
                    {
                        var info = App.LastFm.AlbumGetInfo(album.Mbid, album.Artist, album.Title);
                        return info == null ? null : TrackQueries(info.Tracks);
                    });
            }
        }

        /// <summary>
        /// Music search: the first count tracks VK finds for the query.
        /// </summary>
        public void Search(string query, int count)
        {
            var results = NewSearchResults();
            musicSearchQuery = query;
            AddInBackground(results, () => SearchVkAudio(query, count, 0));
        }

        /// <summary>
        /// The next count tracks of the last music search.
        /// </summary>
        public void SearchMore(int count)
        {
            var query = musicSearchQuery;
            if (query == null) return;
            LoadPage(SearchResults, offset => SearchVkAudio(query, count, offset));
        }

        public void LastFmSearchArtist(string query)
        {
            FillArtistResults(() => App.LastFm.ArtistSearch(query, LastFmResultsLimit));
        }

        public void LastFmSearchAlbum(string query)
        {
            FillAlbumResults(() => App.LastFm.AlbumSearch(query, LastFmResultsLimit));
        }

        public void LastFmSearchArtistsByTag(string tag)
        {
            FillArtistResults(() => App.LastFm.TagGetTopArtists(tag, LastFmResultsLimit));
        }

        public void LastFmSearchAlbumsByTag(string tag)
        {
            FillAlbumResults(() => App.LastFm.TagGetTopAlbums(tag, LastFmResultsLimit));
        }

        /// <summary>
        /// The tag's top tracks on Last.fm, each found on VK into SearchResults.
        /// </summary>
        public void LastFmSearchTracksByTag(string tag)
        {
            FindOnVk(NewSearchResults(), () => TrackQueries(App.LastFm.TagGetTopTracks(tag, LastFmResultsLimit)));
        }

        /// <summary>
        /// The artist's top tracks on Last.fm, each found on VK into SearchResults.
        /// </summary>
        public void LastFmGetArtistTopTracks(string artist)
        {
            FindOnVk(NewSearchResults(), () => TrackQueries(App.LastFm.ArtistGetTopTracks(null, artist, true, LastFmResultsLimit)));
        }

        /// <summary>
        /// Suggestions while typing: the search history entries holding the text, newest first,
        /// then the artist names Echonest suggests.
        /// </summary>
        public void GetSearchSuggestions(string query)
        {
            var history = App.Settings.SearchHistory ?? new List<string>();
            var suggestions = new ObservableCollection<string>(history
                .Where(h => h.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).Reverse());
            SearchSuggestions = suggestions;

            ThreadHelper.InvokeAsync(() =>
                {
                    var names = App.Echonest.ArtistSuggest(query, 10);
                    if (names == null) return;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            foreach (var name in names)
                            {
                                if (!suggestions.Contains(name, StringComparer.OrdinalIgnoreCase))
                                    suggestions.Add(name);
                            }
                        }));
                });
        }

        /// <summary>
        /// Hashtag search: the audio attached to the first posts that match.
        /// </summary>
        public void SearchNewsAudio(string query)
        {
            var results = NewSearchResults();
            newsSearchShown = true;
            newsSearchOffset = 0;
            AddInBackground(results, () => SearchNewsAudioPage(query, App.Settings.FirstLoadItemsCount));
        }

        /// <summary>
        /// The audio of the next posts of the hashtag search.
        /// </summary>
        public void SearchNewsAudioMore(string query)
        {
            if (!newsSearchShown) return;
            LoadPage(SearchResults, offset => SearchNewsAudioPage(query, App.Settings.DynamicLoadItemsCount));
        }

        /// <summary>
        /// Saves the chosen search album as a VK album of its title: the found tracks are added to
        /// my music (mine are taken as they are) and moved into the new album.
        /// </summary>
        public void SaveAlbum()
        {
            var album = selectedSearchAlbum;
            var audios = searchAlbumAudio;
            if (album == null || audios == null || audios.Count == 0) return;
            var tracks = audios.ToList();

            ThreadHelper.InvokeAsync(() =>
                {
                    var albumId = App.Vkontakte.AddAlbum(album.Title);
                    if (albumId == null)
                    {
                        Status = Resources.StatusSaveAlbumFailed;
                        return;
                    }

                    var userId = App.Vkontakte.AuthResult.UserId;
                    foreach (var audio in tracks)
                    {
                        var aid = audio.OwnerId == userId ? audio.Aid : App.Vkontakte.AddAudio(audio.Aid, audio.OwnerId);
                        if (aid != null) App.Vkontakte.AudioMoveToAlbum(aid, albumId);
                    }

                    var newAlbum = new VkAudioAlbum { AlbumId = albumId, OwnerId = userId, Title = album.Title };
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            // After "all", the wall and the news feed, like a new album of AddAlbumButtonClick.
                            if (MyAlbums != null) MyAlbums.Insert(Math.Min(3, MyAlbums.Count), newAlbum);
                        }));
                });
        }

        /// <summary>
        /// Gives SearchResults a new, empty collection; what it held before (a search to page, an
        /// album to save) no longer applies.
        /// </summary>
        private ObservableCollection<VkAudio> NewSearchResults()
        {
            musicSearchQuery = null;
            newsSearchShown = false;
            searchAlbumAudio = null;
            var results = new ObservableCollection<VkAudio>();
            SearchResults = results;
            return results;
        }

        private static List<VkAudio> SearchVkAudio(string query, int count, int offset)
        {
            return App.Vkontakte.SearchAudio(query, true, VkAudioSortType.Popularity, false, count, offset);
        }

        /// <summary>
        /// Reads count posts of the hashtag search from newsSearchOffset on and returns the audio
        /// attached to them.
        /// </summary>
        private List<VkAudio> SearchNewsAudioPage(string query, int count)
        {
            var news = App.Vkontakte.SearchNews(query, null, null, null, count, newsSearchOffset);
            if (news == null) return null;
            newsSearchOffset += count;
            return GetAttachedAudio(news.Select(n => n.Attachments));
        }

        private void FillArtistResults(Func<List<LastFmArtist>> load)
        {
            ThreadHelper.InvokeAsync(() =>
                {
                    var artists = load() ?? new List<LastFmArtist>();
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        ArtistSearchResults = new ObservableCollection<LastFmArtist>(artists)));
                });
        }

        private void FillAlbumResults(Func<List<LastFmAlbum>> load)
        {
            ThreadHelper.InvokeAsync(() =>
                {
                    var albums = load() ?? new List<LastFmAlbum>();
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        AlbumSearchResults = new ObservableCollection<LastFmAlbum>(albums)));
                });
        }

        #endregion

        #region Friends

        public ObservableCollection<VkProfile> Friends
        {
            get { return friends; }
            set
            {
                friends = value;
                RaisePropertyChanged("Friends");
            }
        }

        /// <summary>
        /// Choosing a friend loads the first FirstLoadItemsCount of their tracks and their albums.
        /// </summary>
        public VkProfile SelectedFriend
        {
            get { return selectedFriend; }
            set
            {
                selectedFriend = value;
                RaisePropertyChanged("SelectedFriend");
                if (value == null) return;

                var uid = value.Uid;
                var audio = new ObservableCollection<VkAudio>();
                FriendAudio = audio;
                AddInBackground(audio, () => App.Vkontakte.GetAudio(uid, App.Settings.FirstLoadItemsCount, 0, PlayingAid()));

                var albums = new ObservableCollection<VkAudioAlbum> { new VkAudioAlbum { OwnerId = uid, Title = Resources.AlbumsAll } };
                FriendAlbums = albums;
                AddInBackground(albums, () => App.Vkontakte.GetAlbums(uid, null, 0, 0));
            }
        }

        public ObservableCollection<VkAudio> FriendAudio
        {
            get { return friendAudio; }
            set
            {
                friendAudio = value;
                RaisePropertyChanged("FriendAudio");
            }
        }

        /// <summary>
        /// The friend's albums after a first "all" entry, which brings back the paged list.
        /// </summary>
        public ObservableCollection<VkAudioAlbum> FriendAlbums
        {
            get { return friendAlbums; }
            set
            {
                friendAlbums = value;
                RaisePropertyChanged("FriendAlbums");
            }
        }

        public VkAudioAlbum SelectedFriendAlbum
        {
            get { return selectedFriendAlbum; }
            set
            {
                selectedFriendAlbum = value;
                RaisePropertyChanged("SelectedFriendAlbum");
                if (value == null || selectedFriend == null) return;

                var uid = selectedFriend.Uid;
                var audio = new ObservableCollection<VkAudio>();
                FriendAudio = audio;
                if (value.AlbumId == null)
                    AddInBackground(audio, () => App.Vkontakte.GetAudio(uid, App.Settings.FirstLoadItemsCount, 0, PlayingAid()));
                else AddInBackground(audio, () => App.Vkontakte.GetAudio(uid, null, value.AlbumId, 0, 0, PlayingAid()));
            }
        }

        /// <summary>
        /// Loads the friends once; the tab calls it on every selection inside it.
        /// </summary>
        public void GetFriends()
        {
            if (Friends != null) return;
            ThreadHelper.InvokeAsync(() =>
                {
                    var profiles = App.Vkontakte.GetFriends("photo");
                    if (profiles == null) return;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        Friends = new ObservableCollection<VkProfile>(profiles)));
                });
        }

        public void LoadMoreFriend(int count)
        {
            if (selectedFriend == null) return;
            var uid = selectedFriend.Uid;
            LoadPage(FriendAudio, offset => App.Vkontakte.GetAudio(uid, count, offset, PlayingAid()));
        }

        #endregion

        #region Groups

        public ObservableCollection<VkGroup> Groups
        {
            get { return groups; }
            set
            {
                groups = value;
                RaisePropertyChanged("Groups");
            }
        }

        /// <summary>
        /// Choosing a group loads the first FirstLoadItemsCount of its tracks and its albums. VK
        /// takes a group by its gid, apart from the user id.
        /// </summary>
        public VkGroup SelectedGroup
        {
            get { return selectedGroup; }
            set
            {
                selectedGroup = value;
                RaisePropertyChanged("SelectedGroup");
                if (value == null) return;

                var gid = value.Gid;
                var audio = new ObservableCollection<VkAudio>();
                GroupAudio = audio;
                AddInBackground(audio, () => App.Vkontakte.GetAudio(null, gid, null, App.Settings.FirstLoadItemsCount, 0, PlayingAid()));

                var albums = new ObservableCollection<VkAudioAlbum> { new VkAudioAlbum { OwnerId = "-" + gid, Title = Resources.AlbumsAll } };
                GroupAlbums = albums;
                AddInBackground(albums, () => App.Vkontakte.GetAlbums(null, gid, 0, 0));
            }
        }

        public ObservableCollection<VkAudio> GroupAudio
        {
            get { return groupAudio; }
            set
            {
                groupAudio = value;
                RaisePropertyChanged("GroupAudio");
            }
        }

        /// <summary>
        /// The group's albums after a first "all" entry, which brings back the paged list.
        /// </summary>
        public ObservableCollection<VkAudioAlbum> GroupAlbums
        {
            get { return groupAlbums; }
            set
            {
                groupAlbums = value;
                RaisePropertyChanged("GroupAlbums");
            }
        }

        public VkAudioAlbum SelectedGroupAlbum
        {
            get { return selectedGroupAlbum; }
            set
            {
                selectedGroupAlbum = value;
                RaisePropertyChanged("SelectedGroupAlbum");
                if (value == null || selectedGroup == null) return;

                var gid = selectedGroup.Gid;
                var audio = new ObservableCollection<VkAudio>();
                GroupAudio = audio;
                if (value.AlbumId == null)
                    AddInBackground(audio, () => App.Vkontakte.GetAudio(null, gid, null, App.Settings.FirstLoadItemsCount, 0, PlayingAid()));
                else AddInBackground(audio, () => App.Vkontakte.GetAudio(null, gid, value.AlbumId, 0, 0, PlayingAid()));
            }
        }

        /// <summary>
        /// Loads my groups, the pinned ones first in the order of PinnedGroups. Without refresh a
        /// loaded list is kept; the tab calls it on every selection inside it.
        /// </summary>
        public void GetGroups(bool refresh)
        {
            if (Groups != null && !refresh) return;
            var pinned = App.Settings.PinnedGroups.ToList();
            ThreadHelper.InvokeAsync(() =>
                {
                    var list = App.Vkontakte.GetGroups(null, 1);
                    if (list == null) return;
                    var ordered = list.Where(g => pinned.Contains(g.Gid)).OrderBy(g => pinned.IndexOf(g.Gid))
                        .Concat(list.Where(g => !pinned.Contains(g.Gid)));
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        Groups = new ObservableCollection<VkGroup>(ordered)));
                });
        }

        public void LoadMoreGroup(int count)
        {
            if (selectedGroup == null) return;
            var gid = selectedGroup.Gid;
            LoadPage(GroupAudio, offset => App.Vkontakte.GetAudio(null, gid, null, count, offset, PlayingAid()));
        }

        #endregion

        #region Radio

        /// <summary>
        /// The player service's stations; null until GetRadio has loaded them.
        /// </summary>
        public List<MeridianRadio> Radio
        {
            get { return radio; }
            set
            {
                radio = value;
                RaisePropertyChanged("Radio");
            }
        }

        public void GetRadio()
        {
            Status = Resources.StatusRadioLoading;
            ThreadHelper.InvokeAsync(() =>
                {
                    var stations = App.MeridianApi.GetRadioStations();
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            Radio = stations;
                            Status = string.Empty;
                        }));
                });
        }

        /// <summary>
        /// Streams the station and shows its current song as CurrentAudio (the station's name when
        /// it publishes none), asking again every 20 seconds while the radio plays.
        /// </summary>
        public void PlayRadio(MeridianRadio station)
        {
            if (station == null) return;
            playingRadio = station;
            if (CurrentAudio != null) CurrentAudio.IsPlaying = false;
            CurrentAudio = new VkAudio { Title = station.Name };
            PlayUri(new Uri(station.StreamUrl));
            UpdateRadioSong(station);

            if (radioSongTimer == null)
            {
                radioSongTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
                radioSongTimer.Tick += (s, e) =>
                    {
                        if (PlayingSource != PlayingSource.Radio)
                        {
                            radioSongTimer.Stop();
                            return;
                        }
                        if (IsPlaying) UpdateRadioSong(playingRadio);
                    };
            }
            radioSongTimer.Start();
        }

        private void UpdateRadioSong(MeridianRadio station)
        {
            ThreadHelper.InvokeAsync(() =>
                {
                    var song = App.MeridianApi.GetCurrentRadioSongInfo(station);
                    if (song == null) return;
                    if (string.IsNullOrEmpty(song.Title)) song.Title = station.Name;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            if (station != playingRadio || PlayingSource != PlayingSource.Radio) return;
                            if (CurrentAudio != null && CurrentAudio.Artist == song.Artist && CurrentAudio.Title == song.Title) return;
                            CurrentAudio = song;
                        }));
                });
        }

        #endregion

        #region Recommendations

        /// <summary>
        /// The recommendations list, whichever source filled it last.
        /// </summary>
        public ObservableCollection<VkAudio> EchonestPlaylist
        {
            get { return echonestPlaylist; }
            set
            {
                echonestPlaylist = value;
                RaisePropertyChanged("EchonestPlaylist");
            }
        }

        public List<string> Moods
        {
            get { return moods; }
        }

        /// <summary>
        /// The mood chosen in the mood box, one of Moods; the first until one is chosen.
        /// </summary>
        public string Mood
        {
            get { return mood ?? moods[0]; }
            set
            {
                mood = value;
                RaisePropertyChanged("Mood");
            }
        }

        /// <summary>
        /// VK's recommendations for me.
        /// </summary>
        public void GetRecommendations()
        {
            var playlist = NewEchonestPlaylist();
            AddInBackground(playlist, () => App.Vkontakte.GetAudioRecommendations(App.Settings.FirstLoadItemsCount, 0));
        }

        /// <summary>
        /// An Echonest playlist seeded with up to five artists picked at random from my music.
        /// </summary>
        public void EchoGetBasicPlaylist(int count)
        {
            var playlist = NewEchonestPlaylist();
            var artists = (MyAudio ?? new ObservableCollection<VkAudio>())
                .Select(a => a.Artist).Where(a => !string.IsNullOrEmpty(a)).Distinct()
                .OrderBy(a => artistsRandom.Next()).Take(5).ToList();
            if (artists.Count == 0) return;
            var seeds = string.Join(";", artists);
            FindOnVk(playlist, () => SongQueries(
                App.Echonest.PlaylistBasic(EchoPlaylistType.ArtistRadio, null, seeds, null, null, count)));
        }

        public void EchoGetPlaylistByMood(int count)
        {
            var index = moods.IndexOf(Mood);
            var term = moodTerms[index < 0 ? 0 : index];
            FindOnVk(NewEchonestPlaylist(), () => SongQueries(
                App.Echonest.PlaylistStatic(EchoPlaylistType.ArtistDescription, null, null, null, term, null, null, 0, 0, 0, count)));
        }

        public void EchoGetPlaylistByGenre(int count, string genre)
        {
            FindOnVk(NewEchonestPlaylist(), () => SongQueries(
                App.Echonest.PlaylistStatic(EchoPlaylistType.ArtistDescription, null, null, null, null, null, genre, 0, 0, 0, count)));
        }

        private ObservableCollection<VkAudio> NewEchonestPlaylist()
        {
            var playlist = new ObservableCollection<VkAudio>();
            EchonestPlaylist = playlist;
            return playlist;
        }

        private static IEnumerable<string> SongQueries(List<EchoSong> songs)
        {
            return songs == null ? null : songs.Select(s => s.ArtistName + " - " + s.Title);
        }

        private static IEnumerable<string> TrackQueries(List<LastFmTrack> tracks)
        {
            return tracks == null ? null : tracks.Select(t => t.Artist.Name + " - " + t.Title);
        }

        #endregion

        #region Now playing

        public ObservableCollection<VkAudio> NowPlayingAudio
        {
            get { return nowPlayingAudio; }
            set
            {
                nowPlayingAudio = value;
                RaisePropertyChanged("NowPlayingAudio");
            }
        }

        /// <summary>
        /// The running poll of the now playing feed; null while the feed is off.
        /// </summary>
        public DispatcherTimer NowPlayingStream { get; private set; }

        /// <summary>
        /// Starts polling the now playing feed of App.MeridianApi.Source every 15 seconds. Tracks
        /// new since the last poll come on top.
        /// </summary>
        public void NowPlayingStart()
        {
            if (NowPlayingStream != null) return;
            var stream = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            NowPlayingStream = stream;
            NowPlayingAudio = new ObservableCollection<VkAudio>();
            stream.Tick += (s, e) => PollNowPlaying(stream);
            stream.Start();
            PollNowPlaying(stream);
        }

        public void NowPlayingStop()
        {
            if (NowPlayingStream == null) return;
            NowPlayingStream.Stop();
            NowPlayingStream = null;
        }

        private void PollNowPlaying(DispatcherTimer stream)
        {
            // One poll of a stream at a time; a restarted stream polls at once.
            if (nowPlayingPolled == stream) return;
            nowPlayingPolled = stream;
            var list = NowPlayingAudio;
            ThreadHelper.InvokeAsync(() =>
                {
                    List<VkAudio> audios = null;
                    try
                    {
                        audios = App.MeridianApi.GetPlayNow(App.Vkontakte.AuthResult.UserId, 0);
                    }
                    finally
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                if (nowPlayingPolled == stream) nowPlayingPolled = null;
                                if (audios == null || stream != NowPlayingStream) return;
                                var fresh = audios.Where(a => !list.Any(l => SameNowPlaying(l, a))).ToList();
                                for (var i = fresh.Count - 1; i >= 0; i--) list.Insert(0, fresh[i]);
                            }));
                    }
                });
        }

        private static bool SameNowPlaying(VkAudio a, VkAudio b)
        {
            return a.OwnerId == b.OwnerId && a.Aid == b.Aid &&
                   (a.Player == null ? null : a.Player.Uid) == (b.Player == null ? null : b.Player.Uid);
        }

        #endregion

        #region Loading

        /// <summary>
        /// The aid of the playing track, which the VK lists mark as playing.
        /// </summary>
        private string PlayingAid()
        {
            var current = CurrentAudio;
            return current == null ? null : current.Aid;
        }

        /// <summary>
        /// Runs load in the background and adds what it returns to list on the UI thread.
        /// </summary>
        private static void AddInBackground<T>(ObservableCollection<T> list, Func<IEnumerable<T>> load)
        {
            ThreadHelper.InvokeAsync(() =>
                {
                    var items = load();
                    if (items == null) return;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            foreach (var item in items) list.Add(item);
                        }));
                });
        }

        /// <summary>
        /// Appends the next page of list, loaded from its current count on, unless a page for it is
        /// already on its way. An empty list has nothing to page from yet.
        /// </summary>
        private void LoadPage(ObservableCollection<VkAudio> list, Func<int, List<VkAudio>> load)
        {
            if (list == null || list.Count == 0 || !pagesLoading.Add(list)) return;
            var offset = list.Count;
            ThreadHelper.InvokeAsync(() =>
                {
                    List<VkAudio> page = null;
                    try
                    {
                        page = load(offset);
                    }
                    finally
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                if (page != null) foreach (var audio in page) list.Add(audio);
                                pagesLoading.Remove(list);
                            }));
                    }
                });
        }

        /// <summary>
        /// Finds each "artist - title" of getQueries on VK, one after another, and adds the first
        /// match of each to list as soon as it is found.
        /// </summary>
        private static void FindOnVk(ObservableCollection<VkAudio> list, Func<IEnumerable<string>> getQueries)
        {
            ThreadHelper.InvokeAsync(() =>
                {
                    var queries = getQueries();
                    if (queries == null) return;
                    foreach (var query in queries.ToList())
                    {
                        var found = App.Vkontakte.SearchAudio(query, 3, true);
                        if (found == null || found.Count == 0) continue;
                        var audio = found[0];
                        Application.Current.Dispatcher.Invoke(new Action(() => list.Add(audio)));
                    }
                });
        }

        #endregion
    }
}
