// Stand-in for the Last.fm web service: the 2.0 XML API (ws.audioscrobbler.com), the approval page
// of its desktop sign-in (www.last.fm/api/auth) and the artist and album images it hands out
// (www.last.fm/serve/<size>/<name>.png). Answers come from the "music" section of the data file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using static ServiceStandIn.StandInMedia;

namespace ServiceStandIn
{
    public sealed class LastFmHandler : IHostHandler
    {
        private static readonly string[] Sizes = { "small", "medium", "large", "extralarge", "mega" };
        private static readonly int[] Pixels = { 34, 64, 126, 252, 500 };
        private readonly StandInData data;

        public LastFmHandler(StandInData data)
        {
            this.data = data;
        }

        public IEnumerable<string> Hosts
        {
            get { return new[] { "ws.audioscrobbler.com", "www.last.fm" }; }
        }

        /// <summary>Keys and secrets, the user who approves tokens, tokens, sessions, scrobbles.</summary>
        private JObject State
        {
            get { return (JObject)data.Root["music"]["lastfm"]; }
        }

        public StandInResponse Handle(StandInRequest request)
        {
            lock (data.Lock)
            {
                if (request.Host == "www.last.fm")
                {
                    if (request.Path.StartsWith("/api/auth")) return Approve(request.Param("api_key"), request.Param("token"));
                    return request.Path.StartsWith("/serve/") ? Image(request.Path.Split('/')) : null;
                }
                if (!request.Path.StartsWith("/2.0")) return null;
                var p = request.AllParams();
                var key = Get(p, "api_key");
                var secret = key == null ? null : (string)State["keys"][key];
                if (secret == null) return Error(10, "Invalid API key - You must be granted a valid key by last.fm");
                var method = (Get(p, "method") ?? "").ToLowerInvariant();
                if (method == "auth.gettoken") return NewToken(key);
                if (method == "auth.getsession") return Signed(p, secret) ?? NewSession(key, Get(p, "token"));
                if (method == "track.scrobble" || method == "track.updatenowplaying")
                {
                    if (request.Method != "POST") return Error(3, "Invalid Method - This method must be called with POST");
                    return Signed(p, secret) ?? Scrobble(method == "track.scrobble", key, p);
                }
                return Catalogue(method, p);
            }
        }

        private StandInResponse Catalogue(string method, Dictionary<string, string> p)
        {
            var artists = StandInMedia.Artists(data);
            var query = Get(p, "artist") ?? "";
            var tag = new XAttribute("tag", Get(p, "tag") ?? "");
            switch (method)
            {
                case "artist.search":
                    return Ok(X("results", X("artistmatches", Page(artists.Where(a => Has(a["name"], query)), p, 30).Select(a => ArtistXml(a, false)))));
                case "chart.gettopartists":
                    return Ok(X("artists", Page(artists.OrderByDescending(Plays), p, 50).Select(a => ArtistXml(a, true))));
                case "tag.gettopartists":
                    return Ok(X("topartists", tag, Page(Tagged(artists, p), p, 50).Select(a => ArtistXml(a, false))));
                case "tag.gettopalbums":
                    return Ok(X("topalbums", tag, Page(Tagged(artists, p).SelectMany(a => a["albums"].OrderByDescending(Plays)), p, 50).Select(AlbumXml)));
                case "tag.gettoptracks":
                    return Ok(X("toptracks", tag, Page(Tagged(artists, p).SelectMany(a => Tracks(a).OrderByDescending(Plays)), p, 50).Select(TrackXml)));
                case "album.search":
                    return Ok(X("results", X("albummatches", Page(artists.SelectMany(a => a["albums"]).Where(b => Has(b["title"], Get(p, "album"))), p, 30)
                        .Select(b => X("album", X("name", b["title"]), X("artist", Parent(b)["name"]), X("mbid", b["mbid"]), Images(Slug(b)))))));
                case "track.search":
                    return Ok(X("results", X("trackmatches", Page(artists.SelectMany(Tracks).Where(t => Has(t["title"], Get(p, "track"))
                        && (Get(p, "artist") == null || Has(Parent(t)["name"], query))), p, 30)
                        .Select(t => X("track", X("name", t["title"]), X("artist", Parent(t)["name"]), Images(Slug(Parent(t, 2))))))));
                case "track.getinfo":
                    var track = artists.SelectMany(Tracks).FirstOrDefault(t => StandInMedia.Same((string)t["title"], Get(p, "track")) && StandInMedia.Same((string)Parent(t)["name"], query));
                    if (track == null) return Error(6, "Track not found");
                    var album = Parent(track, 2);
                    return Ok(X("track", X("name", track["title"]), X("duration", (int)track["duration"] * 1000), ArtistRef(Parent(track)),
                        X("album", X("artist", Parent(album)["name"]), X("title", album["title"]), X("mbid", album["mbid"]), Images(Slug(album)))));
                case "album.getinfo":
                    var info = artists.SelectMany(a => a["albums"]).FirstOrDefault(b => Get(p, "mbid") != null ? (string)b["mbid"] == Get(p, "mbid")
                        : StandInMedia.Same((string)b["title"], Get(p, "album")) && StandInMedia.Same((string)Parent(b)["name"], query));
                    if (info == null) return Error(6, "Album not found");
                    return Ok(X("album", X("name", info["title"]), X("artist", Parent(info)["name"]), X("id", info["id"]), X("mbid", info["mbid"]),
                        X("url", "http://www.last.fm/music/" + Uri.EscapeDataString((string)Parent(info)["name"]) + "/" + Uri.EscapeDataString((string)info["title"])),
                        X("releasedate", info["released"]), Images(Slug(info)),
                        X("tracks", info["tracks"].Select(t => X("track", X("name", t["title"]), X("duration", t["duration"]), ArtistRef(Parent(t)))))));
            }
            var artist = Get(p, "mbid") != null ? artists.FirstOrDefault(a => (string)a["mbid"] == Get(p, "mbid")) : artists.FirstOrDefault(a => StandInMedia.Same((string)a["name"], query));
            if (artist == null && method.StartsWith("artist.")) return Error(6, "The artist you supplied could not be found");
            var name = new XAttribute("artist", (string)artist?["name"] ?? "");
            switch (method)
            {
                case "artist.getinfo":
                    return Ok(X("artist", X("name", artist["name"]), X("mbid", artist["mbid"]), Images(Slug(artist)),
                        X("stats", X("listeners", artist["listeners"])), Tags(artist), X("bio", X("content", artist["bio"]))));
                case "artist.getsimilar":
                    return Ok(X("similarartists", name, Page(((JObject)artist["similar"]).Properties().OrderByDescending(s => (double)s.Value), p, 100)
                        .Select(s => artists.First(a => (string)a["name"] == s.Name))
                        .Select(a => X("artist", X("name", a["name"]), X("mbid", a["mbid"]), X("match", artist["similar"][(string)a["name"]]), Images(Slug(a))))));
                case "artist.gettopalbums":
                    return Ok(X("topalbums", name, Page(artist["albums"].OrderByDescending(Plays), p, 50).Select(AlbumXml)));
                case "artist.gettoptracks":
                    return Ok(X("toptracks", name, Page(Tracks(artist).OrderByDescending(Plays), p, 50).Select(TrackXml)));
                case "artist.gettoptags":
                    return Ok(Tags(artist));
                case "artist.getimages":
                    // each image in the sizes "original" (listed first), then small to extralarge
                    return Ok(X("images", name, Page(artist["images"].Select(i => (string)i), p, 50).Select(i => X("image", X("sizes",
                        X("size", new XAttribute("name", "original"), ImageUrl(500, i)), Sizes.Take(4).Select((s, n) => X("size", new XAttribute("name", s), ImageUrl(Pixels[n], i))))))));
            }
            return Error(3, "Invalid Method - No method with that name in this package");
        }

        private StandInResponse NewToken(string key)
        {
            var token = Guid.NewGuid().ToString("N");
            State["tokens"][token] = new JObject { ["key"] = key, ["user"] = null };
            return Ok(X("token", token));
        }

        /// <summary>A session for a token of that key approved on the approval page; the token is used up.</summary>
        private StandInResponse NewSession(string key, string token)
        {
            var entry = token == null ? null : State["tokens"][token];
            if (entry == null || (string)entry["key"] != key) return Error(4, "Invalid authentication token supplied");
            if (entry["user"].Type == JTokenType.Null) return Error(14, "Unauthorized Token - This token has not been authorized");
            ((JObject)State["tokens"]).Remove(token);
            var sk = Guid.NewGuid().ToString("N");
            State["sessions"][sk] = new JObject { ["key"] = key, ["user"] = entry["user"] };
            return Ok(X("session", X("name", entry["user"]), X("key", sk)));
        }

        /// <summary>The approval page: a known token of that key is authorised for the data's user.</summary>
        private StandInResponse Approve(string key, string token)
        {
            var entry = token == null ? null : State["tokens"][token];
            if (entry == null || (string)entry["key"] != key) return StandInResponse.Text("<html><body>Invalid API key or token</body></html>", "text/html", 400);
            entry["user"] = State["user"];
            return StandInResponse.Text("<html><body>Application authorised for " + WebUtility.HtmlEncode((string)State["user"]) + ". You can close this page.</body></html>", "text/html");
        }

        private StandInResponse Scrobble(bool scrobble, string key, Dictionary<string, string> p)
        {
            var session = Get(p, "sk") == null ? null : State["sessions"][Get(p, "sk")];
            if (session == null || (string)session["key"] != key) return Error(9, "Invalid session key - Please re-authenticate");
            // Only the plain artist, track and timestamp parameters are read, so one call records
            // one scrobble; Last.fm also takes a batch as indexed parameters such as artist[0] and
            // track[0], which this stub ignores.
            if (Get(p, "artist") == null || Get(p, "track") == null || (scrobble && Get(p, "timestamp") == null)) return Error(6, "Invalid parameters - Your request is missing a required parameter");
            var entry = new JObject { ["user"] = session["user"], ["artist"] = Get(p, "artist"), ["track"] = Get(p, "track") };
            entry[scrobble ? "timestamp" : "duration"] = Get(p, scrobble ? "timestamp" : "duration");
            if (scrobble) ((JArray)State["scrobbles"]).Add(entry);
            else State["nowPlaying"][(string)session["user"]] = entry;
            var content = new object[] { X("track", entry["track"]), X("artist", entry["artist"]) };
            // This stub always reports one scrobble accepted and none ignored, while Last.fm
            // reports how many of the submitted scrobbles it kept and how many it ignored.
            return Ok(scrobble ? X("scrobbles", new XAttribute("accepted", 1), new XAttribute("ignored", 0), X("scrobble", content, X("timestamp", entry["timestamp"]))) : X("nowplaying", content));
        }

        /// <summary>Null when api_sig is md5(the other parameters ordered by name, each name then value, then the secret).</summary>
        private static StandInResponse Signed(Dictionary<string, string> p, string secret)
        {
            // Here every parameter except api_sig goes into the signature, including format or
            // callback if they are sent; Last.fm leaves both of those out when it checks a
            // signature.
            var text = string.Concat(p.Where(x => x.Key != "api_sig")
                .OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + x.Value)) + secret;
            return string.Equals(Get(p, "api_sig"), StandInMedia.Md5(text), StringComparison.OrdinalIgnoreCase) ? null
                : Error(13, "Invalid method signature supplied");
        }

        private StandInResponse Image(string[] path)
        {
            // /serve/<pixels>/<name>.png, for the names this handler hands out
            var names = StandInMedia.Artists(data).SelectMany(a => new[] { Slug(a) }.Concat(a["albums"].Select(Slug)).Concat(a["images"].Select(i => (string)i)));
            if (path.Length != 4 || !path[3].EndsWith(".png") || !names.Contains(path[3].Substring(0, path[3].Length - 4))) return StandInResponse.NotFound();
            var size = StandInMedia.Int(path[2], 500);
            return StandInResponse.Bytes(StandInMedia.BlankPng(size, size), "image/png");
        }

        private XElement ArtistXml(JToken a, bool chart)
        {
            return X("artist", X("name", a["name"]), chart ? X("playcount", Plays(a)) : null, X("listeners", a["listeners"]), X("mbid", a["mbid"]), Images(Slug(a)));
        }

        private static XElement AlbumXml(JToken b)
        {
            return X("album", X("name", b["title"]), X("mbid", b["mbid"]), ArtistRef(Parent(b)), Images(Slug(b)));
        }

        private static XElement TrackXml(JToken t)
        {
            return X("track", X("name", t["title"]), X("duration", t["duration"]), ArtistRef(Parent(t)), Images(Slug(Parent(t, 2))));
        }

        private static XElement ArtistRef(JToken a)
        {
            return X("artist", X("name", a["name"]), X("mbid", a["mbid"]));
        }

        private static XElement Tags(JToken a)
        {
            return X("toptags", ((JObject)a["tags"]).Properties().OrderByDescending(t => (int)t.Value)
                .Select(t => X("tag", X("name", t.Name), X("count", t.Value), X("url", "http://www.last.fm/tag/" + Uri.EscapeDataString(t.Name)))));
        }

        /// <summary>An element whose JSON values become their text.</summary>
        private static XElement X(string name, params object[] content)
        {
            return new XElement(name, content.Select(c => c is JValue ? (string)(JValue)c : c));
        }

        private static IEnumerable<XElement> Images(string name)
        {
            return Sizes.Select((s, i) => new XElement("image", new XAttribute("size", s), ImageUrl(Pixels[i], name)));
        }

        private static string ImageUrl(int pixels, string name)
        {
            return "http://www.last.fm/serve/" + pixels + "/" + name + ".png";
        }

        /// <summary>Track plays of the data plus scrobbles; an album's and an artist's are their tracks' sum.</summary>
        private int Plays(JToken item)
        {
            if (item["tracks"] != null) return item["tracks"].Sum(Plays);
            if (item["albums"] != null) return Tracks(item).Sum(Plays);
            return (int)item["plays"] + State["scrobbles"].Count(s => StandInMedia.Same((string)s["track"], (string)item["title"]) && StandInMedia.Same((string)s["artist"], (string)Parent(item)["name"]));
        }

        /// <summary>The artist holding an album or track (level 1), the album holding a track (level 2).</summary>
        private static JToken Parent(JToken item, int level = 1)
        {
            var up = item.Parent.Parent.Parent; // object -> array -> property -> holder
            return level == 2 || up["albums"] != null ? up : up.Parent.Parent.Parent;
        }

        private static IEnumerable<JObject> Tagged(IEnumerable<JObject> artists, Dictionary<string, string> p)
        {
            var tag = (Get(p, "tag") ?? "").ToLowerInvariant();
            return artists.Where(a => a["tags"][tag] != null).OrderByDescending(a => (int)a["tags"][tag]);
        }

        private static bool Has(JToken text, string query)
        {
            return !string.IsNullOrWhiteSpace(query) && ((string)text).IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Slug(JToken item)
        {
            return item["tracks"] != null ? StandInMedia.Slug(Parent(item)["name"] + " " + item["title"]) : StandInMedia.Slug((string)item["name"]);
        }

        /// <summary>The first limit items of a list.</summary>
        private static IEnumerable<T> Page<T>(IEnumerable<T> items, Dictionary<string, string> p, int defaultLimit)
        {
            // Only limit is read, so each call returns the first results; a page parameter is
            // ignored in this stub, while Last.fm returns the page that was asked for.
            return items.Take(StandInMedia.Int(Get(p, "limit"), defaultLimit));
        }

        private static StandInResponse Ok(XElement content)
        {
            return Document("ok", content, 200);
        }

        /// <summary>The service's error document; auth errors come with 403, the others with 400.</summary>
        private static StandInResponse Error(int code, string message)
        {
            return Document("failed", new XElement("error", new XAttribute("code", code), message), code == 6 || code == 3 ? 400 : 403);
        }

        private static StandInResponse Document(string status, XElement content, int httpStatus)
        {
            var xml = new XElement("lfm", new XAttribute("status", status), content);
            return StandInResponse.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + xml, "text/xml; charset=utf-8", httpStatus);
        }
    }
}
