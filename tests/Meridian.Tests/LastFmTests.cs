using System;
using System.Linq;
using System.Net;
using LastFmApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meridian.Tests
{
    /// <summary>
    /// Last.fm jobs 11-15 and the rules they rest on, through the library against the stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class LastFmTests
    {
        // The player's placeholder key and the secret the data file pairs with it.
        private const string Key = "YOUR_LASTFM_API_KEY";
        private const string Secret = "YOUR_LASTFM_API_SECRET";

        private readonly StandInFixture fixture;

        public LastFmTests(StandInFixture fixture)
        {
            this.fixture = fixture;
        }

        private JObject State
        {
            get { return (JObject)fixture.Data.Root["music"]["lastfm"]; }
        }

        private JToken Artist(string name)
        {
            return fixture.Data.Root["music"]["artists"].First(a => (string)a["name"] == name);
        }

        /// <summary>The desktop sign-in: a token, the approval page opened as the browser would, a session.</summary>
        private static LastFm SignIn(LastFm lastFm)
        {
            using (var browser = new WebClient()) browser.DownloadString(lastFm.GetAuthUrl());
            lastFm.AuthGetSession();
            return lastFm;
        }

        [Fact]
        public void Job11SignInGivesASessionForTheApprovedToken()
        {
            var lastFm = new LastFm(Key, Secret);

            var url = lastFm.GetAuthUrl();
            Assert.Equal("http://www.last.fm/api/auth/?api_key=" + Key + "&token=" + lastFm.RequestToken, url);
            Assert.Null(State["tokens"][lastFm.RequestToken]["user"].Value<string>());

            using (var browser = new WebClient()) browser.DownloadString(url);
            lastFm.AuthGetSession();

            Assert.Equal((string)State["user"], (string)State["sessions"][lastFm.SessionKey]["user"]);
            Assert.Null(State["tokens"][lastFm.RequestToken]);
        }

        [Fact]
        public void Job12ArtistsComeFromTheCatalogue()
        {
            var lastFm = new LastFm(Key, Secret);
            var aurora = Artist("Aurora Fields");

            var found = lastFm.ArtistSearch("harbor", 10).Single();
            Assert.Equal(("Blue Harbor", (int)Artist("Blue Harbor")["listeners"]), (found.Name, found.Listeners));
            var info = lastFm.ArtistGetInfo("aurora fields", null, true);
            Assert.Equal("Aurora Fields", info.Name);
            Assert.Equal("http://www.last.fm/serve/126/aurora-fields.png", info.ImageLarge);
            Assert.Equal(WebUtility.HtmlDecode((string)aurora["bio"]), lastFm.ArtistGetBio("Aurora Fields", null, true));
            Assert.Equal(new[] { "Cinder Vale", "Delta Rose", "Blue Harbor" }, lastFm.ArtistGetSimilar("Aurora Fields", null, 0, 0).Select(a => a.Name));
            Assert.Equal(new[] { "Polar Nights", "Glass Mountains" }, lastFm.ArtistGetTopAlbums(null, "Aurora Fields", 10).Select(a => a.Title));
            var tracks = lastFm.ArtistGetTopTracks((string)aurora["mbid"], null, false, 2);
            Assert.Equal(new[] { "Northern Lights", "Glass Mountains" }, tracks.Select(t => t.Title));
            Assert.Equal(((JObject)aurora["tags"]).Properties().Select(t => t.Name).Take(2), lastFm.ArtistGetTopTags(null, "Aurora Fields", true, 2).Select(t => t.Name));
            Assert.Contains(lastFm.ArtistGetRandomImage("Aurora Fields", null, 0, true, true),
                aurora["images"].Select(i => "http://www.last.fm/serve/126/" + i + ".png"));
            // Ranked by plays: Blue Harbor's tracks were played most.
            Assert.Equal(new[] { "Blue Harbor", "Aurora Fields" }, lastFm.ChartGetTopArtists(2).Select(a => a.Name));

            using (var browser = new WebClient())
            {
                Assert.Equal(126, ImageWidth(browser.DownloadData(info.ImageLarge)));
            }
        }

        [Fact]
        public void Job13AlbumsAndTracks()
        {
            var lastFm = new LastFm(Key, Secret);

            var album = lastFm.AlbumSearch("harbor", 0).Single();
            Assert.Equal(("Harbor Lights", "Blue Harbor"), (album.Title, album.Artist));
            var info = lastFm.AlbumGetInfo(null, "Blue Harbor", "Harbor Lights");
            var data = Artist("Blue Harbor")["albums"][0];
            Assert.Equal(((string)data["mbid"], new DateTime(2011, 6, 4)), (info.Mbid, info.ReleaseDate));
            Assert.Equal(data["tracks"].Select(t => ((string)t["title"], (int)t["duration"])), info.Tracks.Select(t => (t.Title, t.Duration)));
            Assert.Equal("Harbor Lights", lastFm.AlbumGetInfo(album.Mbid, null, null).Title);

            var track = lastFm.TrackSearch("low", "Blue Harbor", 0).Single();
            Assert.Equal(("Low Tide", "Blue Harbor"), (track.Title, track.Artist.Name));
            var trackInfo = lastFm.TrackGetInfo("Delta Rose", "River Song", true);
            Assert.Equal(("Wild Roses", "Delta Rose", (string)Artist("Delta Rose")["mbid"]), (trackInfo.Album.Title, trackInfo.Album.Artist, trackInfo.Artist.Mbid));
        }

        [Fact]
        public void Job14TagsListTheirArtistsAlbumsAndTracks()
        {
            var lastFm = new LastFm(Key, Secret);

            // "indie": Blue Harbor (70) before Delta Rose (66); each artist's albums and tracks by plays.
            Assert.Equal(new[] { "Blue Harbor", "Delta Rose" }, lastFm.TagGetTopArtists("indie", 0).Select(a => a.Name));
            Assert.Equal(new[] { "Harbor Lights", "Low Tide", "Wild Roses" }, lastFm.TagGetTopAlbums("indie", 3).Select(a => a.Title));
            var tracks = lastFm.TagGetTopTracks("ambient", 0);
            Assert.Equal(new[] { "Northern Lights", "Glass Mountains", "Snowfall", "Embers", "Smoke Signals", "Ashfall" }, tracks.Select(t => t.Title));
            Assert.Equal((string)Artist("Cinder Vale")["mbid"], tracks.Last().Artist.Mbid);
        }

        [Fact]
        public void Job15NowPlayingAndScrobbleReachTheSessionsUser()
        {
            var lastFm = SignIn(new LastFm(Key, Secret));
            var scrobbles = State["scrobbles"].Count();

            lastFm.TrackUpdateNowPlaying("Low Tide", "Blue Harbor", 187);
            Assert.Equal(("Low Tide", "187"), ((string)State["nowPlaying"][(string)State["user"]]["track"], (string)State["nowPlaying"][(string)State["user"]]["duration"]));

            lastFm.TrackScrobble("Smoke Signals", "1700000000", "Cinder Vale");
            Assert.Equal(scrobbles + 1, State["scrobbles"].Count());
            Assert.Equal(new JObject { ["user"] = State["user"], ["artist"] = "Cinder Vale", ["track"] = "Smoke Signals", ["timestamp"] = "1700000000" }, State["scrobbles"].Last());
        }

        [Fact]
        public void SessionNeedsAnApprovedTokenAndSignedCallsTheRightSecret()
        {
            // Not approved yet: no session.
            var lastFm = new LastFm(Key, Secret);
            lastFm.GetAuthUrl();
            lastFm.AuthGetSession();
            Assert.Null(lastFm.SessionKey);

            // Approved, but signed with a secret that is not the key's: refused.
            var wrong = SignIn(new LastFm("test-lastfm-key", Secret));
            Assert.Null(wrong.SessionKey);

            // A good session whose scrobble is then signed wrongly changes nothing.
            var good = SignIn(new LastFm("test-lastfm-key", "test-lastfm-secret"));
            Assert.NotNull(good.SessionKey);
            var scrobbles = State["scrobbles"].Count();
            good.ApiSecret = Secret;
            good.TrackScrobble("Embers", "1700000100", "Cinder Vale");
            Assert.Equal(scrobbles, State["scrobbles"].Count());
        }

        [Fact]
        public void ArtistGetSimilarAppliesLimitThenKeepsCountRandomSurvivorsInOrder()
        {
            var lastFm = new LastFm(Key, Secret);
            var order = new[] { "Cinder Vale", "Delta Rose", "Blue Harbor" };

            Assert.Equal(order.Take(2), lastFm.ArtistGetSimilar("Aurora Fields", null, 2, 0).Select(a => a.Name));
            Assert.Equal(order.Take(2), lastFm.ArtistGetSimilar(null, (string)Artist("Aurora Fields")["mbid"], 2, 5).Select(a => a.Name));
            var survivors = lastFm.ArtistGetSimilar("Aurora Fields", null, 3, 2).Select(a => a.Name).ToList();
            Assert.Equal(2, survivors.Count);
            Assert.Equal(order.Where(survivors.Contains), survivors);
        }

        [Fact]
        public void UnknownItemsAndFailedRequestsGiveNull()
        {
            var lastFm = new LastFm(Key, Secret);
            Assert.Null(lastFm.ArtistGetInfo("No Such Band", null, true));
            Assert.Null(lastFm.ArtistGetSimilar("No Such Band", null, 0, 0));
            Assert.Null(lastFm.AlbumGetInfo(null, "Blue Harbor", "No Such Album"));
            Assert.Null(lastFm.TrackGetInfo("Blue Harbor", "No Such Track", false));

            // An unknown key fails every request.
            var unknown = new LastFm("no-such-key", Secret);
            Assert.Null(unknown.ArtistSearch("harbor", 0));
            Assert.Null(unknown.TagGetTopArtists("indie", 0));
            Assert.Equal("http://www.last.fm/api/auth/?api_key=no-such-key&token=", unknown.GetAuthUrl());
        }

        /// <summary>The width a PNG's header names.</summary>
        internal static int ImageWidth(byte[] png)
        {
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4));
            return (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        }
    }
}
