using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using ZuneWebApi;

namespace Meridian.Tests
{
    /// <summary>
    /// Zune job 17 and the rules it rests on, through the library against the stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class ZuneTests
    {
        private readonly StandInFixture fixture;

        public ZuneTests(StandInFixture fixture)
        {
            this.fixture = fixture;
        }

        private JToken ZuneData(string name)
        {
            return fixture.Data.Root["music"]["artists"].First(a => (string)a["name"] == name)["zune"];
        }

        [Fact]
        public void Job17SearchInfoAndTheBackgroundImage()
        {
            var zune = new Zune();
            var data = ZuneData("Aurora Fields");

            var found = zune.SearchArtist("aur").Single();
            Assert.Equal(("Aurora Fields", (string)data["id"]), (found.Name, found.Id));
            var info = zune.GetArtistInfo(found.Id);
            Assert.Equal(("Aurora Fields", (string)data["background"], (string)data["deviceBackground"]), (info.Name, info.BackgroundImageId, info.DeviceBackgroundImageId));

            var url = zune.GetImageUrl(info.BackgroundImageId, 400, 300);
            using (var client = new WebClient())
            {
                var png = client.DownloadData(url);
                Assert.Equal(400, LastFmTests.ImageWidth(png));
                Assert.Equal(300, png[23] | (png[22] << 8));
            }
        }

        [Fact]
        public void WhatTheCatalogueLacksGivesNullOrNothing()
        {
            var zune = new Zune();

            Assert.Empty(zune.SearchArtist("delta"));
            var plain = zune.GetArtistInfo((string)ZuneData("Cinder Vale")["id"]);
            Assert.Equal("Cinder Vale", plain.Name);
            Assert.Null(plain.BackgroundImageId);
            Assert.Null(zune.GetArtistInfo("00000000-0000-0000-0000-000000000000"));
        }
    }
}
