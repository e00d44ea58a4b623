using System.Linq;
using EchonestApi;
using Xunit;

namespace Meridian.Tests
{
    /// <summary>
    /// Echonest artist search, suggestions and playlists, and the rules they rest on, through the
    /// library against the stand-in.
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
            return (string)fixture.MusicArtist(name)["echoId"];
        }

        [Fact]
        public void SearchSuggestAndPlaylists()
        {
            var echonest = new Echonest("YOUR_ECHONEST_API_KEY");

            var artist = echonest.ArtistSearch("harbor", 1);
            Assert.Equal(("Blue Harbor", EchoId("Blue Harbor")), (artist.Name, artist.Id));
            Assert.Equal(new[] { "Delta Rose" }, echonest.ArtistSuggest("del", 10));
            // A name with "&" is sent whole, and no artist has it.
            Assert.Null(echonest.ArtistSearch("Delta Rose & The Ferrymen", 1));

            // Artist radio of ";"-separated names, each found by a search (no match is dropped): the seeds in
            // the order given, then their closest similar artists (Aurora Fields 0.9, Blue Harbor 0.83), a song each in turn.
            var basic = echonest.PlaylistBasic(EchoPlaylistType.ArtistRadio, null, "Delta Rose;No Such Band;;Cinder Vale", null, null, 5);
            Assert.Equal(new[] { ("Delta Rose", "Wild Roses"), ("Cinder Vale", "Embers"), ("Aurora Fields", "Northern Lights"), ("Blue Harbor", "Harbor Lights"), ("Delta Rose", "River Song") },
                basic.Select(s => (s.ArtistName, s.Title)));
            Assert.Equal(EchoId("Cinder Vale"), basic[1].ArtistId);

            // By mood: the "happy" artists, the more familiar (Delta Rose) first.
            var byMood = echonest.PlaylistStatic(EchoPlaylistType.ArtistDescription, null, null, null, "happy", null, null, 0, 0, 0, 20);
            Assert.Equal(new[] { "Wild Roses", "Harbor Lights", "River Song", "Low Tide", "Midnight Ferry", "Lighthouse" }, byMood.Select(s => s.Title));
            var byDescription = echonest.PlaylistStatic(EchoPlaylistType.ArtistDescription, null, null, null, null, "post-rock", null, 0, 0, 0, 2);
            Assert.Equal(new[] { "Embers", "Smoke Signals" }, byDescription.Select(s => s.Title));
            Assert.Empty(echonest.PlaylistStatic(EchoPlaylistType.ArtistDescription, null, null, null, null, "rock & roll", null, 0, 0, 0, 2));
            // By style with a minimum familiarity: of the "indie" artists only Delta Rose (0.63) is familiar enough.
            var byStyle = echonest.PlaylistStatic(EchoPlaylistType.ArtistDescription, null, null, null, null, null, "indie", 0.5, 0.5, 0.6, 2);
            Assert.Equal(new[] { "Wild Roses", "River Song" }, byStyle.Select(s => s.Title));
            Assert.All(byStyle, s => Assert.Equal("Delta Rose", s.ArtistName));
        }

        [Fact]
        public void UnknownItemsAndFailedRequestsGiveNull()
        {
            var echonest = new Echonest("YOUR_ECHONEST_API_KEY");
            Assert.Null(echonest.ArtistSearch("No Such Band", 1));

            var unknownKey = new Echonest("NOSUCHKEY");
            Assert.Null(unknownKey.ArtistSuggest("del", 10));
        }
    }
}
