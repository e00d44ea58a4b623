// Stand-in for the Echonest web service (developer.echonest.com, API v4, JSON): artist search and
// suggestions, basic and static playlists, computed from the "music" section of the data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using static ServiceStandIn.StandInMedia;

namespace ServiceStandIn
{
    public sealed class EchonestHandler : IHostHandler
    {
        private readonly StandInData data;

        public EchonestHandler(StandInData data)
        {
            this.data = data;
        }

        public IEnumerable<string> Hosts
        {
            get { return new[] { "developer.echonest.com" }; }
        }

        public StandInResponse Handle(StandInRequest request)
        {
            lock (data.Lock)
            {
                if (!request.Path.StartsWith("/api/v4/")) return null;
                var method = request.Path.Substring(8).TrimEnd('/');
                if (!data.Root["music"]["echonestKeys"].Any(k => (string)k == request.Param("api_key"))) return Fail(1, "Invalid key: Unknown");
                var results = StandInMedia.Int(request.Param("results"), 15);
                if (results < 0 || results > 100) return Fail(5, "results must be between 0 and 100");
                var artists = StandInMedia.Artists(data);
                var name = request.Param("name");
                switch (method)
                {
                    case "artist/search":
                    case "artist/suggest":
                        if (string.IsNullOrWhiteSpace(name)) return Fail(4, "name is required");
                        // search: the name anywhere; suggest: a word of the name starting with what was typed
                        var found = artists.Where(a => method == "artist/search"
                            ? ((string)a["name"]).IndexOf(name.Trim(), StringComparison.OrdinalIgnoreCase) >= 0
                            : ((string)a["name"]).Split(' ').Any(w => w.StartsWith(name.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
                        var reply = Status(0, "Success");
                        reply["artists"] = new JArray(found.Take(results)
                            .Select(a => new JObject { ["name"] = a["name"], ["id"] = a["echoId"] }));
                        reply["total"] = found.Count;
                        return Json(reply);
                    case "playlist/basic":
                    case "playlist/static":
                        return Playlist(request, artists, results, method == "playlist/static");
                }
                return StandInResponse.NotFound();
            }
        }

        private StandInResponse Playlist(StandInRequest request, JObject[] artists, int results, bool isStatic)
        {
            var type = request.Param("type") ?? "artist-radio";
            if (type != "artist-radio" && type != "song-radio" && (!isStatic || type != "artist-description")) return Fail(5, "type is not valid: " + type);
            double variety, adventurousness, familiarity;
            if (!Tuning(request, "variety", 0.5, out variety) || !Tuning(request, "adventurousness", 0.2, out adventurousness)
                || !Tuning(request, "artist_min_familiarity", 0, out familiarity)) return Fail(5, "variety, adventurousness and artist_min_familiarity must be between 0 and 1");

            // the seeds: artists by id, or the artists of the songs by id
            var seeds = new List<JObject>();
            foreach (var id in Values(request, type == "song-radio" ? "song_id" : "artist_id"))
            {
                var artist = artists.FirstOrDefault(a => (string)a["echoId"] == id || Tracks(a).Any(s => SongId(a, s) == id));
                if (artist == null) return Fail(5, "The Identifier specified does not exist: " + id);
                if (!seeds.Contains(artist)) seeds.Add(artist);
            }
            var terms = new[] { "description", "style", "mood" }.SelectMany(n => Values(request, n)).ToList();
            if (type == "artist-description" ? terms.Count == 0 : seeds.Count == 0) return Fail(4, type == "artist-description" ? "description, style or mood is required" : "a seed is required");

            // the others: artists similar to a seed within the adventurousness (1 - match <= it), or for
            // a description every artist; each matching every term (a mood, a tag or a word of a tag,
            // so "rock" finds "indie rock") and of at least the familiarity
            var others = artists.Where(a => !seeds.Contains(a)
                    && (type == "artist-description" || seeds.Any(s => s["similar"][(string)a["name"]] != null && 1 - (double)s["similar"][(string)a["name"]] <= adventurousness + 1e-9))
                    && terms.All(t => Words(a).Any(w => StandInMedia.Same(w, t)))
                    && (double)a["familiarity"] >= familiarity)
                .OrderByDescending(a => (double)a["familiarity"]);

            // one song of each artist in turn, each artist's most played first, up to the count
            var lists = seeds.Concat(others).Select(a => Tracks(a).OrderByDescending(s => (int)s["plays"]).Select(s => new JObject
                { ["artist_id"] = a["echoId"], ["id"] = SongId(a, s), ["artist_name"] = a["name"], ["title"] = s["title"] }).ToList()).ToList();
            var songs = new JArray();
            for (var i = 0; songs.Count < results && lists.Any(l => l.Count > i); i++)
            {
                foreach (var list in lists.Where(l => l.Count > i && songs.Count < results)) songs.Add(list[i]);
            }
            var reply = Status(0, "Success");
            reply["songs"] = songs;
            return Json(reply);
        }

        /// <summary>An artist's moods, tags and the words of its tags.</summary>
        private static IEnumerable<string> Words(JToken artist)
        {
            return artist["moods"].Select(m => (string)m).Concat(((JObject)artist["tags"]).Properties().SelectMany(g => g.Name.Split(' ', '-').Append(g.Name)));
        }

        private static string SongId(JToken artist, JToken song)
        {
            return "SO" + StandInMedia.Md5(artist["echoId"] + "/" + song["title"]).Substring(0, 16).ToUpperInvariant();
        }

        private static bool Tuning(StandInRequest request, string name, double defaultValue, out double value)
        {
            var text = request.Param(name);
            value = defaultValue;
            return text == null || (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 1);
        }

        /// <summary>Every value of a parameter the query may repeat, such as artist_id.</summary>
        private static List<string> Values(StandInRequest request, string name)
        {
            if (request.RawQuery == null) return request.Param(name) == null ? new List<string>() : new List<string> { request.Param(name) };
            return request.RawQuery.Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2 && pair[0] == name && pair[1].Length > 0)
                .Select(pair => Uri.UnescapeDataString(pair[1].Replace('+', ' '))).ToList();
        }

        /// <summary>The response object with its status; codes: 0 success, 1 bad key, 4 missing and 5 invalid parameter.</summary>
        private static JObject Status(int code, string message)
        {
            return new JObject { ["status"] = new JObject { ["version"] = "4.2", ["code"] = code, ["message"] = message } };
        }

        private static StandInResponse Fail(int code, string message)
        {
            return Json(Status(code, message));
        }

        private static StandInResponse Json(JObject reply)
        {
            var response = StandInResponse.Json(new JObject { ["response"] = reply });
            var code = (int)reply["status"]["code"];
            if (code != 0) response.Status = code == 1 ? 403 : 400;
            return response;
        }
    }
}
