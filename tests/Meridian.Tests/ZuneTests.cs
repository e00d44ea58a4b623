using System.Linq;
using System.Net;
using Xunit;
using ZuneWebApi;

namespace Meridian.Tests
{
    /// <summary>
    /// Zune artist search, info and images through the library against the stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class ZuneTests
    {
        private readonly StandInFixture fixture;

        public ZuneTests(StandInFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void SearchInfoAndTheBackgroundImage()
        {
            var zune = new Zune();
            var data = fixture.MusicArtist("Aurora Fields")["zune"];

            var found = zune.SearchArtist("Aurora Fields").Single();
            Assert.Equal(("Aurora Fields", (string)data["id"]), (found.Name, found.Id));
            // A term with "&" is sent whole, and no artist starts with it.
            Assert.Empty(zune.SearchArtist("Cinder Vale & Friends"));
            var info = zune.GetArtistInfo(found.Id);
            Assert.Equal(("Aurora Fields", (string)data["background"], (string)data["deviceBackground"]), (info.Name, info.BackgroundImageId, info.DeviceBackgroundImageId));
            // An artist without images: the player falls back to Last.fm.
            Assert.Null(zune.GetArtistInfo((string)fixture.MusicArtist("Cinder Vale")["zune"]["id"]).BackgroundImageId);

            using (var client = new WebClient())
            {
                // A PNG whose header names the size asked for.
                var png = client.DownloadData(zune.GetImageUrl(info.BackgroundImageId, 400, 300));
                Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4));
                Assert.Equal((400, 300), ((png[18] << 8) | png[19], (png[22] << 8) | png[23]));
            }
        }
    }
}
