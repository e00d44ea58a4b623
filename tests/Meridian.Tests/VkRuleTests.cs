using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using VkApi;
using Xunit;

namespace Meridian.Tests
{
    /// <summary>
    /// The VK library's rules and error paths that the jobs rest on, against the stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class VkRuleTests
    {
        public VkRuleTests(StandInFixture fixture)
        {
            this.fixture = fixture;
        }

        private readonly StandInFixture fixture;

        [Fact]
        public void SearchAudioForceMatchKeepsTitlesUpToTwiceTheQueryLength()
        {
            var vk = VkTests.SignIn();

            Assert.Equal(new[] { "Smoke Signals", "Ashfall", "Embers" }, vk.SearchAudio("vale", 10, false).Select(a => a.Title));
            // "Smoke Signals" has 13 characters, more than twice the 4 of "vale".
            Assert.Equal(new[] { "Ashfall", "Embers" }, vk.SearchAudio("vale", 10, true).Select(a => a.Title));
            // "Low Tide" has exactly twice the length of "tide" and stays.
            Assert.Equal(new[] { "Low Tide", "Low Tide" }, vk.SearchAudio("tide", 10, true).Select(a => a.Title));
        }

        [Fact]
        public void GetAudioByIdJoinsOwnerAndAidAndSkipsMalformedIds()
        {
            var vk = VkTests.SignIn();

            var audios = vk.GetAudioById(new List<string> { "1:101", "bad", "-10:131", ":5", "3::121" });
            Assert.Equal(new[] { "101", "131", "121" }, audios.Select(a => a.Aid));
            Assert.Equal(new[] { "1", "-10", "3" }, audios.Select(a => a.OwnerId));
            Assert.All(audios, a => Assert.False(a.IsAddedByUser));

            // Only malformed ids: the empty audios parameter is refused by the service.
            Assert.Null(vk.GetAudioById(new List<string> { "bad" }));
            Assert.Equal(100, vk.LastError.ErrorCode);
        }

        [Fact]
        public void WallPostJoinsAudioAttachmentsWithCommasAndAppendsLinks()
        {
            var vk = VkTests.SignIn();
            var attachments = new List<VkAttachment>
            {
                new VkAttachment { Type = VkAttachmentType.Audio, AttachmentObject = new VkAudioAttachment { Id = "122", OwnerId = "3" } },
                new VkAttachment { Type = VkAttachmentType.Audio, AttachmentObject = new VkAudioAttachment { Id = "131", OwnerId = "-10" } },
                new VkAttachment { Type = VkAttachmentType.Link, AttachmentObject = new VkLinkAttachment { Url = "http://example.com/mix" } }
            };

            vk.WallPost("2", "Two songs and a link", attachments);
            Assert.Null(vk.LastError);

            var post = vk.WallGet("2", 0, 0, VkWallPostFilter.Others, false, false).Single(p => p.Text == "Two songs and a link");
            Assert.Equal(new[] { VkAttachmentType.Audio, VkAttachmentType.Audio, VkAttachmentType.Link }, post.Attachments.Select(a => a.Type));
            Assert.Equal(new[] { "Smoke Signals", "Harbor Lights" }, post.Attachments.Take(2).Select(a => ((VkAudioAttachment)a.AttachmentObject).Title));
            Assert.Equal("http://example.com/mix", ((VkLinkAttachment)post.Attachments[2].AttachmentObject).Url);
        }

        [Fact]
        public void StatusSetFallsBackToTextOnError221()
        {
            // User 2 turned off track broadcasting.
            var vk = VkTests.SignIn("4100");
            var ashfall = vk.GetAudio(null).Single(a => a.Aid == "113");

            vk.StatusSet("Ashfall by Cinder Vale", ashfall);

            Assert.Equal(221, vk.LastError.ErrorCode);
            var user = fixture.Data.Root["vk"]["users"].First(u => (int)u["uid"] == 2);
            Assert.Equal("Ashfall by Cinder Vale", (string)user["status"]);
            Assert.Null(user["status_audio"]);
        }

        [Fact]
        public void ServiceErrorsOfUnknownIdsAndRefusedChangesLandInLastError()
        {
            var vk = VkTests.SignIn("4100");

            Assert.Null(vk.GetProfiles(new List<string> { "999" }, "photo", null));
            Assert.Equal(113, vk.LastError.ErrorCode);
            Assert.Null(vk.GetAudio(null, "99", null, 0, 0, null));
            Assert.Equal(125, vk.LastError.ErrorCode);

            // User 3 is not a friend of user 2.
            vk.WallPost("3", "Hello", null);
            Assert.Equal(214, vk.LastError.ErrorCode);

            vk.DeleteAudio("101", "1");
            Assert.Equal(15, vk.LastError.ErrorCode);
            Assert.Contains("101", vk.GetAudio("1", null).Select(a => a.Aid));
        }

        [Fact]
        public void FailedRequestGivesNull()
        {
            var vk = VkTests.SignIn();
            var proxy = WebRequest.DefaultWebProxy;
            // A proxy address where nothing listens any more.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            WebRequest.DefaultWebProxy = new WebProxy("http://localhost:" + port);
            try
            {
                Assert.Null(vk.GetAudio(null));
                Assert.Null(vk.SearchAudio("aurora"));
                Assert.Null(vk.GetFriends("photo"));
                Assert.Null(vk.AddAlbum("Never made"));
                vk.WallPost("3", "Never posted", null);
                Assert.Null(vk.LastError);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
            Assert.DoesNotContain(vk.GetAlbums(null, null, 0, 0), a => a.Title == "Never made");
        }
    }
}
