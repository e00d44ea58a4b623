// Stand-in for VK: the old API methods at api.vk.com that the VK library calls (JSON arrays, some
// with a leading count; errors as {"error":{"error_code":..,"error_msg":..}}), the oauth.vk.com
// sign-in page, and the audio and photo addresses it hands out (cs1.vk.me: a short silent WAV, a
// blank PNG). Every answer is computed from the "vk" section of data.json and earlier changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public sealed class VkHandler : IHostHandler
    {
        private const string FileHost = "cs1.vk.me";
        private const int TokenLifetime = 86400;

        private readonly StandInData data;

        /// <summary>Tokens the sign-in page issued: token to user id and expiry.</summary>
        private readonly Dictionary<string, Tuple<int, DateTime>> tokens = new Dictionary<string, Tuple<int, DateTime>>();

        public VkHandler(StandInData data)
        {
            this.data = data;
        }

        public IEnumerable<string> Hosts
        {
            get { return new[] { "api.vk.com", "oauth.vk.com", FileHost }; }
        }

        private JObject Vk
        {
            get { return (JObject)data.Root["vk"]; }
        }

        public StandInResponse Handle(StandInRequest request)
        {
            lock (data.Lock)
            {
                if (request.Host == "oauth.vk.com" && request.Path == "/authorize") return Authorize(request);
                if (request.Host == FileHost) return ServeFile(request.Path);
                if (request.Host != "api.vk.com") return StandInResponse.NotFound();
                if (request.Path.TrimEnd('/') == "/blank.html") return StandInResponse.Text("", "text/html; charset=utf-8");
                if (!request.Path.StartsWith("/method/")) return StandInResponse.NotFound();
                return CallMethod(request.Path.Substring("/method/".Length), request);
            }
        }

        #region Sign-in and files

        /// <summary>
        /// The sign-in page: the app's test account signs in at once and the page redirects to
        /// redirect_uri with the token in the fragment; an unknown client_id gets an error there.
        /// </summary>
        private StandInResponse Authorize(StandInRequest request)
        {
            var redirect = request.Param("redirect_uri");
            if (string.IsNullOrEmpty(redirect)) return StandInResponse.Text("redirect_uri is missing", status: 400);
            // The scope parameter is never read, so the token issued below works for every method
            // this handler answers, unlike VK, where a token only carries the rights asked for in
            // scope.
            var app = Vk["apps"].FirstOrDefault(a => (string)a["client_id"] == request.Param("client_id"));
            if (app == null)
            {
                return StandInResponse.Redirect(redirect + "#error=invalid_client&error_description=client_id%20is%20incorrect");
            }
            var uid = (int)app["signs_in"];
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = Tuple.Create(uid, DateTime.UtcNow.AddSeconds(TokenLifetime));
            return StandInResponse.Redirect(redirect + "#access_token=" + token + "&expires_in=" + TokenLifetime + "&user_id=" + uid);
        }

        private StandInResponse ServeFile(string path)
        {
            var audio = Regex.Match(path, @"^/audio/(-?\d+)_(\d+)\.wav$");
            if (audio.Success && Track(int.Parse(audio.Groups[1].Value), int.Parse(audio.Groups[2].Value)) != null)
            {
                // The same one-second silent WAV is served whatever the track's duration, unlike
                // VK, whose audio addresses serve the song itself as MP3, so a player sees a
                // length that does not match the track's duration field.
                return StandInResponse.Bytes(StandInMedia.SilentWav(1), "audio/wav");
            }
            var photo = Regex.Match(path, @"^/photo/([ug])(\d+)_(\d+)\.png$");
            if (photo.Success && (photo.Groups[1].Value == "u" ? User(int.Parse(photo.Groups[2].Value)) : Group(int.Parse(photo.Groups[2].Value))) != null)
            {
                var size = int.Parse(photo.Groups[3].Value);
                return StandInResponse.Bytes(StandInMedia.BlankPng(size, size), "image/png");
            }
            return StandInResponse.NotFound();
        }

        #endregion

        #region Methods

        /// <summary>A service error, answered as {"error":{...}}.</summary>
        private sealed class VkFault : Exception
        {
            public VkFault(int code, string message) : base(message)
            {
                Code = code;
            }

            public int Code { get; private set; }
        }

        private static VkFault Invalid(string name)
        {
            return new VkFault(100, "One of the parameters specified was missing or invalid: " + name);
        }

        private StandInResponse CallMethod(string method, StandInRequest r)
        {
            try
            {
                Tuple<int, DateTime> session;
                var token = r.Param("access_token");
                if (token == null || !tokens.TryGetValue(token, out session) || session.Item2 < DateTime.UtcNow)
                {
                    throw new VkFault(5, "User authorization failed: invalid access_token.");
                }
                return StandInResponse.Json(new JObject { { "response", Answer(method, r, session.Item1) } });
            }
            catch (VkFault fault)
            {
                return StandInResponse.Json(new JObject { { "error", new JObject { { "error_code", fault.Code }, { "error_msg", fault.Message } } } });
            }
        }

        private JToken Answer(string method, StandInRequest r, int me)
        {
            switch (method)
            {
                case "getProfiles":
                    var uids = string.IsNullOrEmpty(r.Param("uids")) ? new[] { me } : Ids(r.Param("uids"), "uids");
                    return new JArray(uids.Select(uid => ProfileJson(UserOrFail(uid), r.Param("fields"))));
                case "friends.get":
                    var friends = Page(UserOrFail(Num(r, "uid", me))["friends"].Select(f => UserOrFail((int)f)), r, int.MaxValue);
                    return string.IsNullOrEmpty(r.Param("fields"))
                        ? new JArray(friends.Select(f => f["uid"]))
                        : new JArray(friends.Select(f => ProfileJson((JObject)f, r.Param("fields"))));
                case "groups.get":
                    var groups = UserOrFail(Num(r, "uid", me))["groups"].Select(g => Group((int)g)).Where(g => g != null).ToList();
                    return r.Param("extended") == "1" ? Counted(groups.Count, groups.Select(GroupJson)) : new JArray(groups.Select(g => g["gid"]));
                case "audio.get":
                    return AudioGet(r, me);
                case "audio.getById":
                    var keys = (r.Param("audios") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (keys.Length == 0) throw Invalid("audios");
                    return new JArray(keys.Select(TrackByKey).Where(t => t != null).Select(AudioJson));
                case "audio.getRecommendations":
                    return AudioRecommendations(r, me);
                case "audio.search":
                    return AudioSearch(r);
                case "audio.add":
                    return AudioAdd(r, me);
                case "audio.delete":
                    ((JArray)Vk["audio"]).Remove(MyTrack(r, me));
                    return 1;
                case "audio.edit":
                    return AudioEdit(r, me);
                case "audio.getLyrics":
                    var lyrics = Vk["lyrics"].FirstOrDefault(l => (string)l["lyrics_id"] == r.Param("lyrics_id"));
                    if (lyrics == null) throw Invalid("lyrics_id");
                    return new JObject { { "lyrics_id", lyrics["lyrics_id"] }, { "text", lyrics["text"] } };
                case "audio.getAlbums":
                    var owner = Owner(r, me);
                    var albums = Vk["albums"].Where(a => (int)a["owner_id"] == owner).ToList();
                    return Counted(albums.Count, Page(albums, r, 50).Select(a => new JObject { { "album_id", a["album_id"] }, { "owner_id", a["owner_id"] }, { "title", a["title"] } }));
                case "audio.addAlbum":
                    if (string.IsNullOrEmpty(r.Param("title"))) throw Invalid("title");
                    var albumId = NextId("albums", "album_id");
                    ((JArray)Vk["albums"]).Add(new JObject { { "album_id", albumId }, { "owner_id", me }, { "title", r.Param("title") } });
                    return new JObject { { "album_id", albumId } };
                case "audio.editAlbum":
                    if (string.IsNullOrEmpty(r.Param("title"))) throw Invalid("title");
                    MyAlbum(r, me)["title"] = r.Param("title");
                    return 1;
                case "audio.deleteAlbum":
                    var deleted = MyAlbum(r, me);
                    foreach (var track in Vk["audio"].Where(t => (int?)t["album_id"] == (int)deleted["album_id"])) ((JObject)track).Remove("album_id");
                    deleted.Remove();
                    return 1;
                case "audio.moveToAlbum":
                    return AudioMoveToAlbum(r, me);
                case "newsfeed.get":
                    return NewsfeedGet(r, me);
                case "newsfeed.search":
                    return NewsfeedSearch(r);
                case "messages.get":
                    return MessagesGet(r, me);
                case "messages.getHistory":
                    var other = UserOrFail(Num(r, "uid", -1));
                    var history = Vk["messages"].Where(m => Between(m, me, (int)other["uid"])).OrderByDescending(m => (long)m["date"]).ToList();
                    return Counted(history.Count, Page(history, r, 20).Select(m => MessageJson(m, me, 0)));
                case "wall.get":
                    return WallGet(r, me);
                case "wall.post":
                    return WallPost(r, me);
                case "status.set":
                    return StatusSet(r, me);
                case "pages.get":
                    return (UserOrFail(me)["pages"] ?? new JArray()).DeepClone();
                default:
                    throw new VkFault(3, "Unknown method passed.");
            }
        }

        private JToken AudioGet(StandInRequest r, int me)
        {
            var owner = Owner(r, me);
            var tracks = Vk["audio"].Where(t => (int)t["owner_id"] == owner);
            if (!string.IsNullOrEmpty(r.Param("album_id")))
            {
                var album = Num(r, "album_id", 0);
                if (!Vk["albums"].Any(a => (int)a["album_id"] == album && (int)a["owner_id"] == owner)) throw Invalid("album_id");
                tracks = tracks.Where(t => (int?)t["album_id"] == album);
            }
            return new JArray(Page(tracks.OrderByDescending(t => (int)t["aid"]), r, int.MaxValue).Select(AudioJson));
        }

        /// <summary>
        /// Friends' tracks the user does not have (by artist and title), newest first.
        /// </summary>
        private JToken AudioRecommendations(StandInRequest r, int me)
        {
            var friends = UserOrFail(me)["friends"].Select(f => (int)f).ToList();
            var mine = new HashSet<string>(Vk["audio"].Where(t => (int)t["owner_id"] == me).Select(SongKey));
            var found = Vk["audio"].Where(t => friends.Contains((int)t["owner_id"]) && !mine.Contains(SongKey(t)))
                .OrderByDescending(t => (int)t["aid"]).GroupBy(SongKey).Select(g => g.First());
            return new JArray(Page(found, r, 100).Select(AudioJson));
        }

        /// <summary>
        /// Every word of q in "artist - title"; sort 0 newest, 1 shortest, 2 by the number of
        /// copies of the song; lyrics=1 keeps tracks with lyrics.
        /// </summary>
        private JToken AudioSearch(StandInRequest r)
        {
            var words = (r.Param("q") ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) throw Invalid("q");
            var found = Vk["audio"].Where(t => words.All(w => SongKey(t).Contains(w)));
            if (r.Param("lyrics") == "1") found = found.Where(t => t["lyrics_id"] != null);
            var sort = Num(r, "sort", 0);
            found = found.OrderByDescending(t => sort == 1 ? -(int)t["duration"] : sort == 2 ? Vk["audio"].Count(o => SongKey(o) == SongKey(t)) : 0)
                .ThenByDescending(t => (int)t["aid"]);
            var all = found.ToList();
            return Counted(all.Count, Page(all, r, 30).Select(AudioJson));
        }

        private JToken AudioAdd(StandInRequest r, int me)
        {
            var source = Track(Num(r, "oid", 0), Num(r, "aid", 0));
            if (source == null) throw Invalid("aid");
            var copy = new JObject { { "aid", NextId("audio", "aid") }, { "owner_id", me }, { "artist", source["artist"] }, { "title", source["title"] }, { "duration", source["duration"] } };
            if (source["lyrics_id"] != null) copy["lyrics_id"] = source["lyrics_id"];
            ((JArray)Vk["audio"]).Add(copy);
            return copy["aid"];
        }

        /// <summary>Sets artist and title; a text sets the lyrics, an empty one drops them.</summary>
        private JToken AudioEdit(StandInRequest r, int me)
        {
            var track = MyTrack(r, me);
            if (!string.IsNullOrEmpty(r.Param("artist"))) track["artist"] = r.Param("artist");
            if (!string.IsNullOrEmpty(r.Param("title"))) track["title"] = r.Param("title");
            var text = r.Param("text");
            if (string.IsNullOrEmpty(text))
            {
                track.Remove("lyrics_id");
                return 0;
            }
            var lyricsId = NextId("lyrics", "lyrics_id");
            ((JArray)Vk["lyrics"]).Add(new JObject { { "lyrics_id", lyricsId }, { "text", text } });
            track["lyrics_id"] = lyricsId;
            return lyricsId;
        }

        /// <summary>
        /// aids are the user's audio ids (plain, or owner_aid); no album_id takes them out of any album.
        /// </summary>
        private JToken AudioMoveToAlbum(StandInRequest r, int me)
        {
            var album = Num(r, "album_id", 0);
            if (album != 0 && !Vk["albums"].Any(a => (int)a["album_id"] == album && (int)a["owner_id"] == me)) throw Invalid("album_id");
            var aids = (r.Param("aids") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (aids.Length == 0) throw Invalid("aids");
            foreach (var aid in aids)
            {
                int id;
                if (!int.TryParse(aid.Substring(aid.IndexOf('_') + 1), out id) || Track(me, id) == null) throw Invalid("aids");
                if (album == 0) Track(me, id).Remove("album_id");
                else Track(me, id)["album_id"] = album;
            }
            return 1;
        }

        /// <summary>
        /// Own posts on the walls of the user's friends and groups, newest first, with their senders.
        /// </summary>
        private JToken NewsfeedGet(StandInRequest r, int me)
        {
            var user = UserOrFail(me);
            var sources = user["friends"].Select(f => (int)f).Concat(user["groups"].Select(g => -(int)g)).ToList();
            if (!string.IsNullOrEmpty(r.Param("source_ids"))) sources = sources.Intersect(Ids(r.Param("source_ids"), "source_ids")).ToList();
            var filters = r.Param("filters");
            // Only posts written by the wall's owner appear, and only as items of type post; a
            // filters value without post, such as photo or friend, for which VK answers with those
            // kinds of items, gives an empty list here.
            var posts = Posts(r).Where(p => (int)p["from_id"] == (int)p["owner_id"] && sources.Contains((int)p["owner_id"]))
                .Where(p => string.IsNullOrEmpty(filters) || filters.Split(',').Contains("post"))
                .Take(Math.Min(Num(r, "count", 50), 100)).ToList();
            var owners = posts.Select(p => (int)p["owner_id"]).Distinct().ToList();
            // The answer holds only items, profiles and groups, unlike VK, which also returns a
            // value for fetching the next page, so a caller cannot page through this feed.
            return new JObject
            {
                { "items", new JArray(posts.Select(p => new JObject { { "type", "post" }, { "source_id", p["owner_id"] }, { "date", p["date"] }, { "post_id", p["id"] }, { "text", p["text"] }, { "attachments", Attachments(p) } })) },
                { "profiles", new JArray(owners.Where(o => o > 0).Select(o => ProfileJson(User(o), "photo,photo_medium_rec,sex,online,screen_name"))) },
                { "groups", new JArray(owners.Where(o => o < 0).Select(o => GroupJson(Group(-o)))) }
            };
        }

        /// <summary>Posts on every wall whose text holds q, newest first.</summary>
        private JToken NewsfeedSearch(StandInRequest r)
        {
            var q = r.Param("q") ?? "";
            var found = Posts(r).Where(p => ((string)p["text"]).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            return Counted(found.Count, Page(found, r, 30).Select(p => PostJson(p, "owner_id")));
        }

        /// <summary>
        /// Incoming (out=0) or outgoing (out=1) messages, newest first; filters 1 unread, 4 friends only.
        /// </summary>
        private JToken MessagesGet(StandInRequest r, int me)
        {
            var outgoing = r.Param("out") == "1";
            var filters = Num(r, "filters", 0);
            var friends = UserOrFail(me)["friends"].Select(f => (int)f).ToList();
            var found = Vk["messages"].Where(m => (int)m[outgoing ? "from_id" : "to_id"] == me)
                .Where(m => (filters & 1) == 0 || (int)m["read_state"] == 0)
                .Where(m => (filters & 4) == 0 || friends.Contains((int)m[outgoing ? "to_id" : "from_id"]))
                .OrderByDescending(m => (long)m["date"]).ToList();
            return Counted(found.Count, Page(found, r, 20).Select(m => MessageJson(m, me, Num(r, "preview_length", 0))));
        }

        private JToken WallGet(StandInRequest r, int me)
        {
            var owner = Num(r, "owner_id", me);
            OwnerOrFail(owner);
            var filter = r.Param("filter");
            var posts = Posts(r).Where(p => (int)p["owner_id"] == owner)
                .Where(p => filter == "owner" ? (int)p["from_id"] == owner : filter != "others" || (int)p["from_id"] != owner).ToList();
            return Counted(posts.Count, Page(posts, r, 20).Select(p => PostJson(p, "to_id")));
        }

        /// <summary>
        /// A post on the user's wall, a friend's wall or a group's wall; attachments are
        /// "audio{owner}_{aid}" parts and link addresses, separated by commas.
        /// </summary>
        private JToken WallPost(StandInRequest r, int me)
        {
            var owner = Num(r, "owner_id", me);
            OwnerOrFail(owner);
            var user = UserOrFail(me);
            if (owner != me && !user["friends"].Any(f => (int)f == owner) && !user["groups"].Any(g => -(int)g == owner))
            {
                throw new VkFault(214, "Access to adding post denied.");
            }
            var attachments = new JArray();
            foreach (var part in (r.Param("attachments") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only audio parts and link addresses are accepted; any other attachment type VK
                // takes, such as photo, video or doc, fails here with error 100.
                if (part.StartsWith("audio") && TrackByKey(part.Substring(5)) != null) attachments.Add(part);
                else if (part.StartsWith("http://") || part.StartsWith("https://")) attachments.Add(new JObject { { "url", part }, { "title", part }, { "description", "" } });
                else throw Invalid("attachments");
            }
            if (attachments.Count == 0 && string.IsNullOrEmpty(r.Param("message"))) throw Invalid("message");
            var id = NextId("wall", "id");
            ((JArray)Vk["wall"]).Add(new JObject
            {
                { "id", id }, { "owner_id", owner }, { "from_id", me }, { "date", DateTimeOffset.UtcNow.ToUnixTimeSeconds() },
                { "text", r.Param("message") ?? "" }, { "attachments", attachments }
            });
            return new JObject { { "post_id", id } };
        }

        /// <summary>
        /// Sets the status text, or broadcasts a track (error 221 when the user turned that off).
        /// </summary>
        private JToken StatusSet(StandInRequest r, int me)
        {
            var user = UserOrFail(me);
            if (!string.IsNullOrEmpty(r.Param("audio")))
            {
                var track = TrackByKey(r.Param("audio"));
                if (track == null) throw Invalid("audio");
                if (!(bool)user["broadcast"]) throw new VkFault(221, "User disabled track name broadcast.");
                user["status"] = track["artist"] + " - " + track["title"];
                user["status_audio"] = r.Param("audio");
                return 1;
            }
            user["status"] = r.Param("text") ?? "";
            user.Remove("status_audio");
            return 1;
        }

        #endregion

        #region Data and shapes

        private JObject User(int uid)
        {
            return (JObject)Vk["users"].FirstOrDefault(u => (int)u["uid"] == uid);
        }

        private JObject UserOrFail(int uid)
        {
            var user = User(uid);
            if (user == null) throw new VkFault(113, "Invalid user id.");
            return user;
        }

        private JObject Group(int gid)
        {
            return (JObject)Vk["groups"].FirstOrDefault(g => (int)g["gid"] == gid);
        }

        /// <summary>A user id, or a group id written negative.</summary>
        private void OwnerOrFail(int owner)
        {
            if (owner < 0 && Group(-owner) == null) throw new VkFault(125, "Invalid group id.");
            if (owner >= 0) UserOrFail(owner);
        }

        /// <summary>The owner named by gid (negative) or uid, else the user.</summary>
        private int Owner(StandInRequest r, int me)
        {
            var owner = !string.IsNullOrEmpty(r.Param("gid")) ? -Num(r, "gid", 0) : Num(r, "uid", me);
            OwnerOrFail(owner);
            return owner;
        }

        private JObject Track(int owner, int aid)
        {
            return (JObject)Vk["audio"].FirstOrDefault(t => (int)t["owner_id"] == owner && (int)t["aid"] == aid);
        }

        /// <summary>"owner_aid", such as "-10_131".</summary>
        private JObject TrackByKey(string key)
        {
            var match = Regex.Match(key, @"^(-?\d+)_(\d+)$");
            return match.Success ? Track(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value)) : null;
        }

        private JObject MyTrack(StandInRequest r, int me)
        {
            if (Num(r, "oid", me) != me) throw new VkFault(15, "Access denied.");
            var track = Track(me, Num(r, "aid", 0));
            if (track == null) throw Invalid("aid");
            return track;
        }

        private JObject MyAlbum(StandInRequest r, int me)
        {
            var album = (JObject)Vk["albums"].FirstOrDefault(a => (int)a["album_id"] == Num(r, "album_id", 0));
            if (album == null) throw Invalid("album_id");
            if ((int)album["owner_id"] != me) throw new VkFault(15, "Access denied.");
            return album;
        }

        private static string SongKey(JToken track)
        {
            return ((string)track["artist"] + " - " + (string)track["title"]).ToLowerInvariant();
        }

        private int NextId(string list, string idName)
        {
            return Vk[list].Select(x => (int)x[idName]).DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>Every wall post within start_time and end_time, newest first.</summary>
        private IEnumerable<JToken> Posts(StandInRequest r)
        {
            var start = Num(r, "start_time", 0);
            var end = Num(r, "end_time", int.MaxValue);
            return Vk["wall"].Where(p => (long)p["date"] >= start && (long)p["date"] <= end).OrderByDescending(p => (long)p["date"]);
        }

        private static bool Between(JToken message, int a, int b)
        {
            var from = (int)message["from_id"];
            var to = (int)message["to_id"];
            return (from == a && to == b) || (from == b && to == a);
        }

        private static int Num(StandInRequest r, string name, int fallback)
        {
            var text = r.Param(name);
            if (string.IsNullOrEmpty(text)) return fallback;
            int value;
            if (!int.TryParse(text, out value)) throw Invalid(name);
            return value;
        }

        private static int[] Ids(string text, string name)
        {
            return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id =>
            {
                int value;
                if (!int.TryParse(id.Trim(), out value)) throw Invalid(name);
                return value;
            }).ToArray();
        }

        private static IEnumerable<JToken> Page(IEnumerable<JToken> items, StandInRequest r, int defaultCount)
        {
            return items.Skip(Num(r, "offset", 0)).Take(Num(r, "count", defaultCount)).ToList();
        }

        /// <summary>The old API's list shape: the total count, then the items.</summary>
        private static JArray Counted(int total, IEnumerable<JToken> items)
        {
            var list = new JArray(total);
            foreach (var item in items) list.Add(item);
            return list;
        }

        private static JObject AudioJson(JToken t)
        {
            var audio = new JObject
            {
                { "aid", t["aid"] }, { "owner_id", t["owner_id"] }, { "artist", t["artist"] }, { "title", t["title"] },
                { "duration", t["duration"] }, { "url", "http://" + FileHost + "/audio/" + t["owner_id"] + "_" + t["aid"] + ".wav" }
            };
            if (t["lyrics_id"] != null) audio["lyrics_id"] = t["lyrics_id"];
            return audio;
        }

        private static string PhotoUrl(string who, int size)
        {
            return "http://" + FileHost + "/photo/" + who + "_" + size + ".png";
        }

        /// <summary>uid and names, plus the comma-separated fields asked for.</summary>
        private static JObject ProfileJson(JObject user, string fields)
        {
            var profile = new JObject { { "uid", user["uid"] }, { "first_name", user["first_name"] }, { "last_name", user["last_name"] } };
            var who = "u" + user["uid"];
            foreach (var field in (fields ?? "").Split(','))
            {
                // Only these five fields are filled in; any other field VK offers, such as bdate
                // or city, is left out of the profile without an error.
                switch (field.Trim())
                {
                    case "photo": profile["photo"] = PhotoUrl(who, 50); break;
                    case "photo_medium_rec": profile["photo_medium_rec"] = PhotoUrl(who, 100); break;
                    case "sex":
                    case "online":
                    case "screen_name": profile[field.Trim()] = user[field.Trim()]; break;
                }
            }
            return profile;
        }

        private static JToken GroupJson(JObject group)
        {
            var who = "g" + group["gid"];
            return new JObject
            {
                { "gid", group["gid"] }, { "name", group["name"] }, { "screen_name", group["screen_name"] }, { "type", group["type"] },
                { "photo", PhotoUrl(who, 50) }, { "photo_medium", PhotoUrl(who, 100) }, { "photo_big", PhotoUrl(who, 200) }
            };
        }

        private static JObject MessageJson(JToken m, int me, int previewLength)
        {
            var body = (string)m["body"];
            if (previewLength > 0 && body.Length > previewLength) body = body.Substring(0, previewLength);
            var outgoing = (int)m["from_id"] == me;
            return new JObject
            {
                { "mid", m["mid"] }, { "uid", outgoing ? m["to_id"] : m["from_id"] }, { "from_id", m["from_id"] }, { "date", m["date"] },
                { "read_state", m["read_state"] }, { "out", outgoing ? 1 : 0 }, { "body", body }
            };
        }

        /// <summary>A wall post; ownerName is "to_id" for wall.get and "owner_id" for searches.</summary>
        private JObject PostJson(JToken p, string ownerName)
        {
            return new JObject
            {
                { "id", p["id"] }, { ownerName, p["owner_id"] }, { "from_id", p["from_id"] }, { "date", p["date"] },
                { "text", p["text"] }, { "attachments", Attachments(p) }
            };
        }

        /// <summary>Audio parts (tracks since deleted are left out) and links.</summary>
        private JArray Attachments(JToken post)
        {
            var list = new JArray();
            foreach (var a in post["attachments"] ?? new JArray())
            {
                if (a.Type == JTokenType.Object)
                {
                    list.Add(new JObject { { "type", "link" }, { "link", new JObject { { "url", a["url"] }, { "title", a["title"] }, { "description", a["description"] } } } });
                    continue;
                }
                var track = TrackByKey(((string)a).Substring(5));
                if (track == null) continue;
                list.Add(new JObject
                {
                    { "type", "audio" },
                    { "audio", new JObject { { "aid", track["aid"] }, { "owner_id", track["owner_id"] }, { "performer", track["artist"] }, { "title", track["title"] }, { "duration", track["duration"] } } }
                });
            }
            return list;
        }

        #endregion
    }
}
