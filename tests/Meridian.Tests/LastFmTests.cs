using System;
using System.Linq;
using System.Net;
using LastFmApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meridian.Tests
{
    /// <summary>
    /// Last.fm sign-in, catalogue, tags and scrobbling, and the rules they rest on, through the
    /// library against the stand-in.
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

        /// <summary>
        /// Each use goes back to fixture.Data.Root, so the scrobble and sign-in checks read the
        /// session, now-playing and scrobble entries through it after their calls.
        /// </summary>
        private JObject State
        {
            get { return (JObject)fixture.Data.Root["music"]["lastfm"]; }
        }

        /// <summary>The desktop sign-in: a token, the approval page opened as the browser would, a session.</summary>
        private static LastFm SignIn(LastFm lastFm, string url = null)
        {
            // Fetching the approval page takes the place of a user approving the token in a
            // browser; without it AuthGetSession gets no session, as ServiceErrorsGiveNull checks.
            // A caller that has already called GetAuthUrl passes that URL, so the page opened
            // belongs to the token the client already holds.
            using (var browser = new WebClient()) browser.DownloadString(url ?? lastFm.GetAuthUrl());
            lastFm.AuthGetSession();
            return lastFm;
        }

        [Fact]
        public void SignInGivesASessionForTheApprovedToken()
        {
            var lastFm = new LastFm(Key, Secret);

            var url = lastFm.GetAuthUrl();
            // GetAuthUrl leaves the token in RequestToken and puts it after the key in the
            // approval URL.
            Assert.Equal("http://www.last.fm/api/auth/?api_key=" + Key + "&token=" + lastFm.RequestToken, url);

            SignIn(lastFm, url);
            // The session key the client received must map, in the data's sessions, to the data's
            // own user.
            Assert.Equal((string)State["user"], (string)State["sessions"][lastFm.SessionKey]["user"]);
        }

        [Fact]
        public void ArtistsComeFromTheCatalogue()
        {
            var lastFm = new LastFm(Key, Secret);
            var aurora = fixture.MusicArtist("Aurora Fields");

            // Only Blue Harbor matches "harbor", so Single holds; its listener count must equal
            // the data's.
            var found = lastFm.ArtistSearch("harbor", 10).Single();
            Assert.Equal(("Blue Harbor", (int)fixture.MusicArtist("Blue Harbor")["listeners"]), (found.Name, found.Listeners));
            // A lower-case lookup still returns the catalogue's casing of the name, and the large
            // image is the 126-size URL.
            var info = lastFm.ArtistGetInfo("aurora fields", null, true);
            Assert.Equal("Aurora Fields", info.Name);
            Assert.Equal("http://www.last.fm/serve/126/aurora-fields.png", info.ImageLarge);
            // The data's bio is compared after HTML decoding, so ArtistGetBio must give back the
            // decoded text.
            Assert.Equal(WebUtility.HtmlDecode((string)aurora["bio"]), lastFm.ArtistGetBio("Aurora Fields", null, true));

            // Similar artists by match: the service applies limit, then count random survivors keep their order.
            var similar = new[] { "Cinder Vale", "Delta Rose", "Blue Harbor" };
            // With limit 2 the service keeps the two best matches, and a count of 5 is more than
            // remain, so both come back in match order.
            Assert.Equal(similar.Take(2), lastFm.ArtistGetSimilar("Aurora Fields", null, 2, 5).Select(a => a.Name));
            var survivors = lastFm.ArtistGetSimilar("Aurora Fields", null, 3, 2).Select(a => a.Name).ToList();
            Assert.Equal(2, survivors.Count);
            // With limit 3 and count 2, which two survive is random, so only the number and the
            // match order are checked: keeping the full order's names that are among the survivors
            // must give the survivors themselves.
            Assert.Equal(similar.Where(survivors.Contains), survivors);

            Assert.Equal(new[] { "Polar Nights", "Glass Mountains" }, lastFm.ArtistGetTopAlbums(null, "Aurora Fields", 10).Select(a => a.Title));
            var tracks = lastFm.ArtistGetTopTracks(null, "Aurora Fields", true, 2);
            Assert.Equal(new[] { "Northern Lights", "Glass Mountains" }, tracks.Select(t => t.Title));
            // The data's "tags" object is expected to list the artist's tags top first, since its
            // first two names are the expected answer.
            Assert.Equal(((JObject)aurora["tags"]).Properties().Select(t => t.Name).Take(2), lastFm.ArtistGetTopTags(null, "Aurora Fields", true, 2).Select(t => t.Name));
            // The image is picked at random, so the test only checks that it is the size-500 URL
            // of one of the data's images.
            Assert.Contains(lastFm.ArtistGetRandomImage("Aurora Fields", null, 0, true, false),
                aurora["images"].Select(i => "http://www.last.fm/serve/500/" + i + ".png"));
            // Ranked by plays: Blue Harbor's tracks were played most.
            Assert.Equal(new[] { "Blue Harbor", "Aurora Fields" }, lastFm.ChartGetTopArtists(2).Select(a => a.Name));
        }

        [Fact]
        public void AlbumsAndTracks()
        {
            var lastFm = new LastFm(Key, Secret);

            var album = lastFm.AlbumSearch("harbor", 0).Single();
            Assert.Equal(("Harbor Lights", "Blue Harbor"), (album.Title, album.Artist));
            // The mbid comes from the search; the next assertions show the same album is found
            // with a null mbid, by artist and title alone.
            var info = lastFm.AlbumGetInfo(album.Mbid, album.Artist, album.Title);
            var data = fixture.MusicArtist("Blue Harbor")["albums"][0];
            Assert.Equal(((string)data["mbid"], new DateTime(2011, 6, 4)), (info.Mbid, info.ReleaseDate));
            // Track titles and durations must match the data's first album, in its order.
            Assert.Equal(data["tracks"].Select(t => ((string)t["title"], (int)t["duration"])), info.Tracks.Select(t => (t.Title, t.Duration)));
            Assert.Equal("Harbor Lights", lastFm.AlbumGetInfo(null, "Blue Harbor", "Harbor Lights").Title);

            var track = lastFm.TrackSearch("low", "Blue Harbor", 0).Single();
            Assert.Equal(("Low Tide", "Blue Harbor"), (track.Title, track.Artist.Name));
            var trackInfo = lastFm.TrackGetInfo("Delta Rose", "River Song", true);
            // Track info carries the album that holds the track and the artist's mbid from the
            // data.
            Assert.Equal(("Wild Roses", "Delta Rose", (string)fixture.MusicArtist("Delta Rose")["mbid"]), (trackInfo.Album.Title, trackInfo.Album.Artist, trackInfo.Artist.Mbid));
        }

        [Fact]
        public void TagsListTheirArtistsAlbumsAndTracks()
        {
            var lastFm = new LastFm(Key, Secret);

            // "indie": Blue Harbor (70) before Delta Rose (66); each artist's albums and tracks by plays.
            Assert.Equal(new[] { "Blue Harbor", "Delta Rose" }, lastFm.TagGetTopArtists("indie", 0).Select(a => a.Name));
            // Three albums come back across artists: Blue Harbor's two first, as that artist ranks
            // higher for the tag, then Delta Rose's.
            Assert.Equal(new[] { "Harbor Lights", "Low Tide", "Wild Roses" }, lastFm.TagGetTopAlbums("indie", 3).Select(a => a.Title));
            // Aurora Fields' tracks come before Cinder Vale's, so the last one belongs to Cinder
            // Vale, whose mbid comes from the data.
            var tracks = lastFm.TagGetTopTracks("ambient", 0);
            Assert.Equal(new[] { "Northern Lights", "Glass Mountains", "Snowfall", "Embers", "Smoke Signals", "Ashfall" }, tracks.Select(t => t.Title));
            Assert.Equal((string)fixture.MusicArtist("Cinder Vale")["mbid"], tracks.Last().Artist.Mbid);
        }

        [Fact]
        public void NowPlayingAndScrobbleReachTheSessionsUser()
        {
            var lastFm = SignIn(new LastFm(Key, Secret));
            // The count is taken first because scrobbles already in the shared data may differ
            // from run to run; the test checks that exactly one is added.
            var scrobbles = State["scrobbles"].Count();

            lastFm.TrackUpdateNowPlaying("Low Tide", "Blue Harbor", 187);
            // Now-playing is keyed by the session's user, and the duration is stored as the string
            // "187".
            Assert.Equal(("Low Tide", "187"), ((string)State["nowPlaying"][(string)State["user"]]["track"], (string)State["nowPlaying"][(string)State["user"]]["duration"]));

            lastFm.TrackScrobble("Smoke Signals", "1700000000", "Cinder Vale");
            Assert.Equal(scrobbles + 1, State["scrobbles"].Count());
            // The new scrobble is the last entry, holding the session's user and the timestamp as
            // it was passed.
            Assert.Equal(new JObject { ["user"] = State["user"], ["artist"] = "Cinder Vale", ["track"] = "Smoke Signals", ["timestamp"] = "1700000000" }, State["scrobbles"].Last());
        }

        [Fact]
        public void ServiceErrorsGiveNull()
        {
            var lastFm = new LastFm(Key, Secret);
            // An unknown artist gives null rather than an exception.
            Assert.Null(lastFm.ArtistGetInfo("No Such Band", null, true));

            // A token not approved yet gives no session.
            lastFm.GetAuthUrl();
            // A token is requested, but no page is opened, so it is never approved.
            lastFm.AuthGetSession();
            Assert.Null(lastFm.SessionKey);

            // An unknown key gets no token.
            Assert.Equal("http://www.last.fm/api/auth/?api_key=no-such-key&token=", new LastFm("no-such-key", Secret).GetAuthUrl());
        }
    }
}
