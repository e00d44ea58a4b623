using System.Linq;
using EchonestApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meridian.Tests
{
    /// <summary>
    /// Echonest job 16 and the rules it rests on, through the library against the stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class EchonestTests
    {
        private readonly StandInFixture fixture;

        public EchonestTests(StandInFixture fixture)
        {
            this.fixture = fixture;
        }

        private string EchoId(string name)
        {
            return (string)fixture.Data.Root["music"]["artists"].First(a => (string)a["name"] == name)["echoId"];
        }

        [Fact]
        public void Job16SearchSuggestAndPlaylists()
        {
            var echonest = new Echonest("YOUR_ECHONEST_API_KEY");

            var artist = echonest.ArtistSearch("harbor", 1);
            Assert.Equal(("Blue Harbor", EchoId("Blue Harbor")), (artist.Name, artist.Id));
            Assert.Equal(new[] { "Delta Rose" }, echonest.ArtistSuggest("del", 10));

            // Artist radio: the seed and its closest similar artist (Cinder Vale, 0.91) in turn, most played first.
            var basic = echonest.PlaylistBasic(EchoPlaylistType.ArtistRadio, null, "Aurora Fields", null, null, 4);
            Assert.Equal(new[] { ("Aurora Fields", "Northern Lights"), ("Cinder Vale", "Embers"), ("Aurora Fields", "Glass Mountains"), ("Cinder Vale", "Smoke Signals") },
                basic.Select(s => (s.ArtistName, s.Title)));
            Assert.Equal(EchoId("Cinder Vale"), basic[1].ArtistId);

            // By mood: the "happy" artists, the more familiar (Delta Rose) first.
            var byMood = echonest.PlaylistStatic(EchoPlaylistType.ArtistDescription, null, null, null, "happy", null, null, 0, 0, 0, 20);
            Assert.Equal(new[] { "Wild Roses", "Harbor Lights", "River Song", "Low Tide", "Midnight Ferry", "Lighthouse" }, byMood.Select(s => s.Title));
            // By style with a minimum familiarity: of the "indie" artists only Delta Rose (0.63) is familiar enough.
            var byStyle = echonest.PlaylistStatic(EchoPlaylistType.ArtistDescription, null, null, null, null, null, "indie", 0.5, 0.5, 0.6, 2);
            Assert.Equal(new[] { "Wild Roses", "River Song" }, byStyle.Select(s => s.Title));
            Assert.All(byStyle, s => Assert.Equal("Delta Rose", s.ArtistName));
        }

        [Fact]
        public void PlaylistsResolveEachSemicolonSeparatedArtistBySearch()
        {
            var echonest = new Echonest("YOUR_ECHONEST_API_KEY");

            // Both seeds open the playlist in the order given; the name with no match is dropped.
            var songs = echonest.PlaylistBasic(EchoPlaylistType.ArtistRadio, null, "Delta Rose;No Such Band;;Cinder Vale", null, null, 4);
            Assert.Equal(new[] { EchoId("Delta Rose"), EchoId("Cinder Vale") }, songs.Take(2).Select(s => s.ArtistId));
            var radio = echonest.PlaylistStatic(EchoPlaylistType.ArtistRadio, null, "Cinder Vale;Blue Harbor", null, null, null, null, 0, 0.9, 0, 2);
            Assert.Equal(new[] { "Cinder Vale", "Blue Harbor" }, radio.Select(s => s.ArtistName));
        }

        [Fact]
        public void UnknownItemsAndFailedRequestsGiveNull()
        {
            var echonest = new Echonest("YOUR_ECHONEST_API_KEY");
            Assert.Null(echonest.ArtistSearch("No Such Band", 1));
            Assert.Null(echonest.PlaylistBasic(EchoPlaylistType.ArtistRadio, "ARNOSUCHARTIST0001", null, null, null, 10));

            var unknownKey = new Echonest("NOSUCHKEY");
            Assert.Null(unknownKey.ArtistSuggest("del", 10));
            Assert.Null(unknownKey.PlaylistStatic(EchoPlaylistType.ArtistDescription, null, null, null, "happy", null, null, 0, 0, 0, 10));
        }
    }
}
