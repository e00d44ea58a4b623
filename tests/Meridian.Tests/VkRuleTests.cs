/*
 * Exercises edge rules of the VK client against the shared server fixture: malformed audio ids,
 * comma-joined wall attachments and calls through an unreachable proxy. Each test signs in as user
 * 1 through VkTests.SignIn. The last test swaps the process-wide default proxy and restores it in
 * finally, so the rest of the collection still reaches the server.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using VkApi;
using Xunit;

namespace Meridian.Tests
{
    /// <summary>
    /// The VK library's rules and error paths that the player's calls rest on, against the stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class VkRuleTests
    {
        [Fact]
        public void GetAudioByIdJoinsOwnerAndAidAndSkipsMalformedIds()
        {
            var vk = VkTests.SignIn();

            // "3::121" still gives owner 3 and aid 121, while "bad" and ":5" are dropped, so three
            // of the five ids survive.
            var audios = vk.GetAudioById(new List<string> { "1:101", "bad", "-10:131", ":5", "3::121" });
            Assert.Equal(new[] { "101", "131", "121" }, audios.Select(a => a.Aid));
            Assert.Equal(new[] { "1", "-10", "3" }, audios.Select(a => a.OwnerId));
            Assert.All(audios, a => Assert.False(a.IsAddedByUser));

            // Only malformed ids: the empty audios parameter is refused by the service.
            Assert.Null(vk.GetAudioById(new List<string> { "bad" }));
            Assert.Equal(100, vk.LastError.ErrorCode);
        }

        [Fact]
        public void WallPostJoinsAttachmentsWithCommas()
        {
            var vk = VkTests.SignIn();
            var attachments = new List<VkAttachment>
            {
                new VkAttachment { Type = VkAttachmentType.Audio, AttachmentObject = new VkAudioAttachment { Id = "122", OwnerId = "3" } },
                new VkAttachment { Type = VkAttachmentType.Link, AttachmentObject = new VkLinkAttachment { Url = "http://example.com/mix" } },
                new VkAttachment { Type = VkAttachmentType.Audio, AttachmentObject = new VkAudioAttachment { Id = "131", OwnerId = "-10" } }
            };

            vk.WallPost("2", "Two songs and a link", attachments);
            Assert.Null(vk.LastError);

            var post = vk.WallGet("2", 0, 0, VkWallPostFilter.Others, false, false).Single(p => p.Text == "Two songs and a link");
            // Attachment order is kept, with the link second between the two tracks, and the
            // tracks come back titled though only id and owner were sent.
            Assert.Equal("http://example.com/mix", ((VkLinkAttachment)post.Attachments[1].AttachmentObject).Url);
            Assert.Equal(new[] { "Smoke Signals", "Harbor Lights" }, post.Attachments.Where(a => a.Type == VkAttachmentType.Audio).Select(a => ((VkAudioAttachment)a.AttachmentObject).Title));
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
                // Each call must swallow the connection failure: list calls give null, the unread
                // count gives 0 and the void calls must not throw.
                Assert.Null(vk.GetAudio(null));
                Assert.Null(vk.AddAlbum("Never made"));
                vk.WallPost("3", "Never posted", null);
                Assert.Null(vk.GetNews());
                Assert.Null(vk.SearchNews("harbor", null, null, null, 0, 0));
                Assert.Null(vk.GetHistory("2", 0, 0));
                Assert.Null(vk.GetMessages(false, 0, 0, VkMessageFilter.None, 0));
                Assert.Equal(0, vk.GetUnreadMessagesCount());
                vk.PagesGet();
            }
            finally
            {
                // The proxy is shared by the whole collection, so it is put back even when an
                // assertion fails.
                WebRequest.DefaultWebProxy = proxy;
            }
        }
    }
}
