/*
 * Drives the VK client through the calls the player makes, against the shared server fixture.
 * SignIn follows the authorization page to its redirect and parses the token from the fragment, so
 * every test starts from a real sign-in. User 1 reads and user 2 makes changes. Changes are
 * confirmed through a later read call or directly in the fixture's Data, which keeps every change
 * for the rest of the run, so tests pick out their own posts by text rather than relying on
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using VkApi;
using Xunit;

namespace Meridian.Tests
{
    /// <summary>
    /// The VK calls the player makes, through the library as it calls them, against the stand-in.
    /// User 1 (app YOUR_VK_APP_ID) only reads and posts on friends' walls; user 2 (app 4100) makes the changes.
    /// </summary>
    [Collection("StandIn")]
    public class VkTests
    {
        /// <summary>
        /// Set by xUnit from the collection fixture, so every test class in the collection sees the
        /// same server and data.
        /// </summary>
        private readonly StandInFixture fixture;

        public VkTests(StandInFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Follows the sign-in page to its redirect, as the player's browser window does.</summary>
        internal static string SignInRedirect(string authUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(authUrl);
            // Redirects are not followed so the Location header, which carries the token or error
            // in its fragment, can be read instead of loading the blank page.
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
            {
                // The header indexer gives null when Location is missing, and SignIn's Uri
                // constructor would then throw.
                return response.Headers["Location"];
            }
        }

        /// <summary>
        /// Asks for audio and status scopes; the default app id signs in user 1 and app 4100 signs
        /// in user 2. The assert fails the test outright if the redirect holds no parsable result.
        /// </summary>
        internal static Vkontakte SignIn(string appId = "YOUR_VK_APP_ID")
        {
            var vk = new Vkontakte(appId);
            VkAuthResult result;
            Assert.True(VkAuthResult.TryParse(new Uri(SignInRedirect(vk.GetAuthUrl(new[] { "audio", "status" }))), out result));
            vk.AuthResult = result;
            return vk;
        }

        [Fact]
        public void SignInRedirectsWithTokenThatMethodsAccept()
        {
            var vk = new Vkontakte("YOUR_VK_APP_ID");
            var url = vk.GetAuthUrl(new[] { "audio", "wall", "status" });
            Assert.Contains("client_id=YOUR_VK_APP_ID", url);
            Assert.Contains("scope=audio,wall,status", url);

            var redirect = SignInRedirect(url);
            // The token arrives in the fragment after "#", which is why the result is parsed from
            // the fragment and not from the query.
            Assert.StartsWith("http://api.vk.com/blank.html/#access_token=", redirect);
            var result = VkAuthResult.Parse(new Uri(redirect));
            Assert.True(result.IsSuccess);
            Assert.Equal("1", result.UserId);
            // The expiry is expected about a day ahead; an hour of slack either side keeps the
            // check independent of clock timing.
            Assert.InRange(result.AccessToken.Expires, DateTime.Now.AddHours(23), DateTime.Now.AddHours(25));

            vk.AuthResult = result;
            Assert.Equal("Ann Lee", vk.GetUserProfile().Name);

            // An unknown app id: the page redirects with an error.
            Assert.True(VkAuthResult.TryParse(new Uri(SignInRedirect(new Vkontakte("999").GetAuthUrl(new[] { "audio" }))), out result));
            Assert.False(result.IsSuccess);
            Assert.Equal("invalid_client", result.Error);
        }

        private static string[] Aids(IEnumerable<VkAudio> audios)
        {
            return audios.Select(a => a.Aid).ToArray();
        }

        private JObject VkUser(int uid)
        {
            // Reads user records straight from the fixture's data, so status changes can be
            // checked where the client offers no read call.
            return (JObject)fixture.Data.Root["vk"]["users"].First(u => (int)u["uid"] == uid);
        }

        [Fact]
        public void AudioListsByIdRecommendationsAndSearch()
        {
            var vk = SignIn();

            // The argument names the track now playing, and 103 is the only one returned with
            // IsPlaying set; own tracks come newest first.
            var mine = vk.GetAudio("103");
            Assert.Equal(new[] { "105", "104", "103", "102", "101" }, Aids(mine));
            Assert.Equal("Glass Mountains", mine[0].Title);
            Assert.Equal(TimeSpan.FromSeconds(230), mine[0].Duration);
            Assert.All(mine, a => Assert.True(a.IsAddedByUser));
            Assert.Equal(new[] { "103" }, Aids(mine.Where(a => a.IsPlaying)));
            Assert.Equal("501", mine[4].LyricsId);
            // The numbers are count then offset: skipping one of the five and taking two gives 104
            // and 103.
            Assert.Equal(new[] { "104", "103" }, Aids(vk.GetAudio(2, 1, null)));

            var friends = vk.GetAudio("3", 0, 0, null);
            Assert.Equal(new[] { "123", "122", "121" }, Aids(friends));
            Assert.All(friends, a => Assert.False(a.IsAddedByUser));
            // Reading one's own list by uid "1" still marks every track as added, so IsAddedByUser
            // follows the owner, not whether a uid was passed.
            Assert.True(vk.GetAudio("1", null).All(a => a.IsAddedByUser));

            // The group id goes in unsigned, yet the tracks come back owned by -10.
            var group = vk.GetAudio(null, "10", null, 0, 0, null);
            Assert.Equal(new[] { "132", "131" }, Aids(group));
            Assert.Equal("-10", group[0].OwnerId);
            Assert.False(group[0].IsAddedByUser);

            // The third argument filters by album 201, which holds 101 and 102.
            Assert.Equal(new[] { "102", "101" }, Aids(vk.GetAudio(null, null, "201", 0, 0, null)));

            // With the flag set, the first result counts as added by the user even though track
            // 112 belongs to user 2.
            var byId = vk.GetAudioById(new List<string> { "2:112", "-11:141" }, true);
            Assert.Equal(new[] { "Midnight Ferry", "Wild Roses" }, byId.Select(a => a.Title));
            Assert.True(byId[0].IsAddedByUser);

            // Friends' songs that user 1 does not have, newest first.
            Assert.Equal(new[] { "122", "113", "112", "111" }, Aids(vk.GetAudioRecommendations(0, 0)));
            // Same count-then-offset order: skipping 122 and taking two gives 113 and 112.
            Assert.Equal(new[] { "113", "112" }, Aids(vk.GetAudioRecommendations(2, 1)));

            Assert.Equal(new[] { "132", "114", "105", "101" }, Aids(vk.SearchAudio("aurora")));
            // Sorting by duration only swaps 105 and 101; the other two keep their places.
            Assert.Equal(new[] { "132", "114", "101", "105" }, Aids(vk.SearchAudio("aurora", VkAudioSortType.Duration)));
            Assert.Equal(new[] { "101", "132" }, Aids(vk.SearchAudio("aurora", true, VkAudioSortType.Popularity, false, 2, 1)));
            var lyrics = vk.SearchAudio("aurora", true, VkAudioSortType.Date, true, 10, 0);
            // Asking for tracks with lyrics leaves only 101, the track carrying lyrics 501.
            Assert.Equal(new[] { "101" }, Aids(lyrics));
            Assert.Equal("Aurora Fields", lyrics[0].Artist);

            // forceMatch keeps titles up to twice the query's length: of Cinder Vale's three songs
            // "Smoke Signals" (13) goes; "Low Tide" (8, twice "tide") stays.
            Assert.Equal(new[] { "Ashfall", "Embers" }, vk.SearchAudio("vale", 10, true).Select(a => a.Title));
            // The limit is inclusive, and both tracks titled alike come back, so forceMatch
            // removes no duplicates.
            Assert.Equal(new[] { "Low Tide", "Low Tide" }, vk.SearchAudio("tide", 10, true).Select(a => a.Title));
        }

        [Fact]
        public void AddEditAndDeleteAudioWithLyrics()
        {
            var vk = SignIn("4100");
            Assert.Equal("Green light over the snow,\nwe wait for the sky to glow.", vk.GetAudioLyrics("501"));

            // Adding copies track 121 from owner 3 into user 2's list and returns the new aid; the
            // copy then heads the list as the newest.
            var aid = vk.AddAudio("121", "3");
            var added = vk.GetAudio(null)[0];
            Assert.Equal(aid, added.Aid);
            Assert.Equal("2", added.OwnerId);
            Assert.Equal("River Song", added.Title);

            // Editing with a lyrics text gives the track a lyrics id, which the next lines resolve
            // back to that text.
            vk.EditAudio(aid, "2", "Delta Rose", "River Song (Live)", "Down by the river");
            var edited = vk.GetAudio(null).Single(a => a.Aid == aid);
            Assert.Equal("River Song (Live)", edited.Title);
            Assert.Equal("Down by the river", vk.GetAudioLyrics(edited.LyricsId));

            vk.DeleteAudio(aid, "2");
            Assert.Null(vk.LastError);
            // The deletion is also checked in the list, since a null LastError only says the
            // service raised no error.
            Assert.DoesNotContain(aid, Aids(vk.GetAudio(null)));
        }

        [Fact]
        public void AlbumsAreAddedRenamedFilledAndDeleted()
        {
            var vk = SignIn("4100");
            // Group albums are listed by passing the group id unsigned as the second argument.
            Assert.Equal(new[] { "Harbor Picks" }, vk.GetAlbums(null, "10", 0, 0).Select(a => a.Title));

            var albumId = vk.AddAlbum("New album");
            Assert.Contains(vk.GetAlbums(null, null, 0, 0), a => a.AlbumId == albumId && a.OwnerId == "2" && a.Title == "New album");
            // Title comes first and album id second here.
            vk.AudioEditAlbumTitle("Evening mix", albumId);
            Assert.Equal("Evening mix", vk.GetAlbums(null, null, 0, 0).Single(a => a.AlbumId == albumId).Title);

            // The album editor passes the track's plain aid.
            vk.AudioMoveToAlbum("111", albumId);
            Assert.Equal(new[] { "111" }, Aids(vk.GetAudio(null, null, albumId, 0, 0, null)));
            // A null album moves the track back out, so the album then lists nothing.
            vk.AudioMoveToAlbum("111", null);
            Assert.Empty(vk.GetAudio(null, null, albumId, 0, 0, null));

            vk.AudioDeleteAlbum(albumId);
            Assert.Null(vk.LastError);
            Assert.Equal(new[] { "211" }, vk.GetAlbums(null, null, 0, 0).Select(a => a.AlbumId));
        }

        [Fact]
        public void ProfilesFriendsAndGroups()
        {
            var vk = SignIn();

            var me = vk.GetUserProfile();
            Assert.Equal("1", me.Uid);
            Assert.NotNull(me.PhotoUrl);

            var profiles = vk.GetProfiles(new List<string> { "2", "3" }, "sex,online,screen_name");
            Assert.Equal(new[] { "Boris Petrov", "Clara Diaz" }, profiles.Select(p => p.Name));
            Assert.Equal(new[] { VkSex.Male, VkSex.Female }, profiles.Select(p => p.Sex));
            Assert.Equal(new[] { false, true }, profiles.Select(p => p.IsOnline));
            Assert.Equal("clara.diaz", profiles[1].ScreenName);

            var friendIds = vk.GetFriends();
            Assert.Equal(new[] { "2", "3" }, friendIds.Select(f => f.Uid));
            // Without a fields argument only ids come back, so names stay null.
            Assert.Null(friendIds[0].FirstName);
            var friends = vk.GetFriends("photo,online");
            Assert.Equal(new[] { "Boris Petrov", "Clara Diaz" }, friends.Select(f => f.Name));
            Assert.True(friends[1].IsOnline);
            Assert.NotNull(friends[0].PhotoUrl);

            // A null uid lists the signed-in user's groups; user 2 belongs to group 10 only.
            Assert.Equal(new[] { "Harbor Sounds", "Rose Garden Records" }, vk.GetGroups(null, 1).Select(g => g.Name));
            Assert.Equal(new[] { "10" }, vk.GetGroups("2", 1).Select(g => g.Gid));
        }

        [Fact]
        public void NewsResolvesSendersAndAttachmentsAndSearchFindsPosts()
        {
            var vk = SignIn();

            var news = vk.GetNews();
            // News mixes group and user sources; negative group ids resolve to VkGroup senders and
            // user ids to profiles.
            Assert.Equal(new[] { "-10", "-11", "3", "2" }, news.Select(n => n.SourceId));
            Assert.Equal(new[] { "Harbor Sounds", "Rose Garden Records", "Clara Diaz", "Boris Petrov" }, news.Select(n => n.Sender.Name));
            Assert.IsType<VkGroup>(news[0].Sender);
            var clara = news[2];
            Assert.Equal("New find #embers", clara.Text);
            Assert.Equal("Smoke Signals", ((VkAudioAttachment)clara.Attachments[0].AttachmentObject).Title);
            Assert.Equal(VkAttachmentType.Link, clara.Attachments[1].Type);
            Assert.Equal("http://example.com/cinder-vale", ((VkLinkAttachment)clara.Attachments[1].AttachmentObject).Url);
            // Asking for 2 gives exactly two of the four items.
            Assert.Equal(2, vk.GetNews(2).Count);

            var found = vk.SearchNews("#harbor", null, null, null, 0, 0);
            Assert.Equal(new[] { "-10", "2" }, found.Select(n => n.SourceId));
            Assert.Equal(new[] { "Harbor Lights", "Lighthouse" }, found.Select(n => ((VkAudioAttachment)n.Attachments[0].AttachmentObject).Title));
            // With both numbers 1, only the second of the two matches is returned.
            Assert.Equal(new[] { "2" }, vk.SearchNews("#harbor", null, null, null, 1, 1).Select(n => n.SourceId));
        }

        [Fact]
        public void MessagesHistoryAndUnreadCount()
        {
            var vk = SignIn();

            var incoming = vk.GetMessages(false, 0, 0, VkMessageFilter.None, 0);
            Assert.Equal(new[] { "4", "3", "1" }, incoming.Select(m => m.Mid));
            Assert.Equal(new[] { false, false, true }, incoming.Select(m => m.IsRead));
            Assert.Equal("Sending you Midnight Ferry", incoming[0].Body);
            // Passing true asks for sent messages, which are 5 and 2.
            Assert.Equal(new[] { "5", "2" }, vk.GetMessages(true, 0, 0, VkMessageFilter.None, 0).Select(m => m.Mid));
            // The last argument cuts bodies to five characters, and the Unread filter drops read
            // message 1.
            Assert.Equal(new[] { "Sendi", "Conce" }, vk.GetMessages(false, 10, 0, VkMessageFilter.Unread, 5).Select(m => m.Body));

            var history = vk.GetHistory("2", 0, 0);
            // History merges both directions with user 2, newest first: messages 4 and 1 from user
            // 2 and message 2 from user 1.
            Assert.Equal(new[] { "4", "2", "1" }, history.Select(m => m.Mid));
            Assert.Equal(new[] { "2", "1", "2" }, history.Select(m => m.FromId));
            // The date comes back as UTC, so it compares equal to a fixed UTC value.
            Assert.Equal(new DateTime(2023, 11, 14, 22, 30, 0, DateTimeKind.Utc), history[2].Date);

            // The count matches the two unread incoming messages, 4 and 3.
            Assert.Equal(2, vk.GetUnreadMessagesCount());
        }

        [Fact]
        public void WallPostSharesAudioThatWallGetShows()
        {
            var vk = SignIn();
            var embers = vk.GetAudio(null).Single(a => a.Aid == "103");
            var attachment = new VkAttachment
            {
                Type = VkAttachmentType.Audio,
                AttachmentObject = new VkAudioAttachment { Id = embers.Aid, OwnerId = embers.OwnerId, Title = embers.Title }
            };

            vk.WallPost("3", "For you", new List<VkAttachment> { attachment });
            Assert.Null(vk.LastError);

            var others = vk.WallGet("3", 0, 0, VkWallPostFilter.Others, false, false);
            // Matching on text keeps the check valid if the wall already holds other posts by
            // others.
            var post = others.Single(p => p.Text == "For you");
            Assert.Equal("1", post.FromId);
            Assert.Equal("3", post.OwnerId);
            Assert.Equal("Embers", ((VkAudioAttachment)post.Attachments.Single().AttachmentObject).Title);
            // The Owner filter returns only the owner's post 2, leaving out the new post by user
            // 1.
            Assert.Equal(new[] { "2" }, vk.WallGet("3", 0, 0, VkWallPostFilter.Owner, false, false).Select(p => p.Id));

            Assert.Equal(new[] { "5", "4" }, vk.WallGet(null, 0, 0, VkWallPostFilter.All, false, false).Select(p => p.Id));
            // The group id goes in unsigned and its post returns owned by -10.
            var group = vk.WallGet("10", 0, 10, VkWallPostFilter.All, false, true);
            Assert.Equal("-10", group.Single().OwnerId);
            Assert.Equal("Track of the week #harbor", group[0].Text);
        }

        [Fact]
        public void StatusBroadcastsAudioOrTextFallsBackOn221AndPagesGetSucceeds()
        {
            var vk = SignIn();
            var northernLights = vk.GetAudio(null).Single(a => a.Aid == "101");

            // With a track, status_audio stores owner and aid as "1_101" and the text becomes
            // artist and title, replacing the text passed in.
            vk.StatusSet("Listening", northernLights);
            Assert.Null(vk.LastError);
            Assert.Equal("1_101", (string)VkUser(1)["status_audio"]);
            Assert.Equal("Aurora Fields - Northern Lights", (string)VkUser(1)["status"]);

            // A null track clears status_audio and sets the text alone.
            vk.StatusSet("Back soon", null);
            Assert.Equal("Back soon", (string)VkUser(1)["status"]);
            Assert.Null(VkUser(1)["status_audio"]);

            // User 2 turned off track broadcasting: error 221, then the text is set.
            var boris = SignIn("4100");
            boris.StatusSet("Ashfall by Cinder Vale", boris.GetAudio(null).Single(a => a.Aid == "113"));
            // 221 stays in LastError even though the text fallback then succeeded.
            Assert.Equal(221, boris.LastError.ErrorCode);
            Assert.Equal("Ashfall by Cinder Vale", (string)VkUser(2)["status"]);
            Assert.Null(VkUser(2)["status_audio"]);
            // Without a text there is nothing to fall back to, and the status stays.
            boris.StatusSet(null, boris.GetAudio(null).Single(a => a.Aid == "113"));
            Assert.Equal(221, boris.LastError.ErrorCode);
            Assert.Equal("Ashfall by Cinder Vale", (string)VkUser(2)["status"]);

            // LastError is seeded with a value so the test can see PagesGet clear it on success.
            vk.LastError = new VkError { ErrorCode = 1 };
            vk.PagesGet();
            Assert.Null(vk.LastError);
        }

        [Fact]
        public void ServiceErrorsLandInLastErrorAndCallsGiveNullOrZero()
        {
            var vk = new Vkontakte("YOUR_VK_APP_ID");
            // A token the server never issued, so every call is refused with error 5.
            vk.AuthResult = new VkAuthResult("not-issued", DateTime.Now.AddHours(1), "1");

            Assert.Null(vk.GetAudio(null));
            Assert.Equal(5, vk.LastError.ErrorCode);
            Assert.StartsWith("User authorization failed", vk.LastError.ErrorMessage);
            // Clearing LastError first shows that the unread count sets it afresh rather than
            // keeping the earlier error.
            vk.LastError = null;
            Assert.Equal(0, vk.GetUnreadMessagesCount());
            Assert.Equal(5, vk.LastError.ErrorCode);
            Assert.Null(vk.GetNews());

            // A refused change: user 2 may not delete user 1's track, which stays.
            var boris = SignIn("4100");
            boris.DeleteAudio("101", "1");
            // The refusal arrives as code 15, and the track is checked to still be in user 1's
            // list.
            Assert.Equal(15, boris.LastError.ErrorCode);
            Assert.Contains("101", Aids(boris.GetAudio("1", null)));
        }
    }
}
