// Stand-in for the player's own web service: api.playerservice.example (play-now.set, play-now.get,
// top.get, stat.set and the report.send POST; JSON, each call carrying hash = md5 of its values in
// order followed by the secret) and web.playerservice.example (version.txt with the latest player
// version, radio_list.js, /PHP/<tags> with the "Artist - Title" a station is playing, the station
// logos and streams, served as a blank image and a short silent WAV). Answers come from the
// "player" section of the data file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;
using static ServiceStandIn.StandInMedia;

namespace ServiceStandIn
{
    public sealed class PlayerServiceHandler : IHostHandler
    {
        /// <summary>How long each song of a station's playlist plays, in seconds.</summary>
        private const int SongSeconds = 180;
        private const string Web = "http://web.playerservice.example";
        private readonly StandInData data;

        public PlayerServiceHandler(StandInData data)
        {
            this.data = data;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public IEnumerable<string> Hosts
        {
            get { return new[] { "api.playerservice.example", "web.playerservice.example" }; }
        }

        /// <summary>secret, version, nowPlaying (by uid), plays (by "oid:aid"), lastTop, stations, stats, reports.</summary>
        private JObject State
        {
            get { return (JObject)data.Root["player"]; }
        }

        public StandInResponse Handle(StandInRequest request)
        {
            lock (data.Lock)
            {
                if (request.Host == "web.playerservice.example") return Site(Uri.UnescapeDataString(request.Path));

                // The POST body comes in windows-1251, URL-encoded: its values are hashed as decoded bytes.
                var posted = request.Method == "POST" ? Encoding.Latin1.GetString(request.Body).Split('&')
                    .Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2).ToDictionary(x => x[0], x => HttpUtility.UrlDecode(x[1], Encoding.Latin1)) : null;
                var p = posted ?? request.Query;
                var joined = string.Concat(p.Where(x => x.Key != "hash").Select(x => x.Value));
                var values = posted != null ? Encoding.Latin1.GetBytes(joined) : Encoding.UTF8.GetBytes(joined);
                var method = request.Path.Trim('/');
                string hash;
                if (!new[] { "play-now.set", "play-now.get", "top.get", "stat.set", "report.send" }.Contains(method)) return StandInResponse.NotFound();
                if (!p.TryGetValue("hash", out hash) || hash != StandInMedia.Md5(values.Concat(Encoding.UTF8.GetBytes((string)State["secret"])).ToArray()))
                {
                    return Result(0, "error", "wrong hash");
                }
                if (posted != null)
                {
                    p = posted.ToDictionary(x => x.Key, x => Encoding.GetEncoding(1251).GetString(Encoding.Latin1.GetBytes(x.Value)));
                }
                var count = StandInMedia.Int(Get(p, "count"), 200);
                switch (method)
                {
                    case "play-now.set":
                        if (Get(p, "uid") == null || Get(p, "aid") == null || Get(p, "oid") == null) return Result(0, "error", "uid, oid and aid are required");
                        var order = State["nowPlaying"].Values().Select(x => (int)x["order"]).DefaultIfEmpty(0).Max() + 1;
                        State["nowPlaying"][Get(p, "uid")] = new JObject { ["oid"] = Get(p, "oid"), ["aid"] = Get(p, "aid"),
                            ["private"] = StandInMedia.Int(Get(p, "private"), 0), ["order"] = order };
                        var key = Get(p, "oid") + ":" + Get(p, "aid");
                        State["plays"][key] = (int?)State["plays"][key] + 1 ?? 1;
                        return Result(1);
                    case "play-now.get":
                        // Privacy: 0 everyone sees it, 2 only those naming the user (friends), 1 and 3 nobody.
                        var friends = Get(p, "friends") == null ? null : Get(p, "friends").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        var playing = ((JObject)State["nowPlaying"]).Properties()
                            .Where(x => friends == null ? (int)x.Value["private"] == 0 : friends.Contains(x.Name) && ((int)x.Value["private"] == 0 || (int)x.Value["private"] == 2))
                            .OrderByDescending(x => (int)x.Value["order"]).Take(count);
                        return Result(1, "aids", new JArray(playing.Select(x => new JObject { ["uid"] = x.Name, ["oid"] = x.Value["oid"], ["aid"] = x.Value["aid"] })));
                    case "top.get":
                        // Ranked by plays; change is the move since the last top (up is positive), "new" if absent from it.
                        var last = State["lastTop"].Select(x => (string)x).ToList();
                        var top = ((JObject)State["plays"]).Properties().OrderByDescending(x => (int)x.Value).Take(count).Select((x, i) => new JObject
                        {
                            ["oid"] = x.Name.Split(':')[0], ["aid"] = x.Name.Split(':')[1],
                            ["change"] = last.Contains(x.Name) ? (JToken)(last.IndexOf(x.Name) - i) : "new"
                        });
                        return Result(1, "aids", new JArray(top));
                    case "stat.set":
                        State["stats"][Get(p, "guid") ?? ""] = JObject.FromObject(p.Where(x => x.Key != "hash").ToDictionary(x => x.Key, x => x.Value));
                        return Result(1);
                    default:
                        ((JArray)State["reports"]).Add(new JObject { ["sys_info"] = Get(p, "sys_info"), ["report"] = Get(p, "report") });
                        return Result(1);
                }
            }
        }

        private StandInResponse Site(string path)
        {
            var stations = State["stations"];
            if (path == "/radio_list.js")
            {
                return StandInResponse.Text(new JArray(stations.Select(s =>
                {
                    var item = new JObject { ["name"] = s["name"], ["russName"] = s["russName"], ["logo"] = Web + "/logo/" + s["id"] + ".png",
                        ["url"] = Web + "/radio/" + s["id"] + ".wav", ["tags"] = s["tags"] };
                    if ((bool?)s["hideDesktop"] == true) item["hide_desktop"] = 1;
                    return item;
                })).ToString(), "application/javascript; charset=utf-8");
            }
            if (path == "/version.txt") return StandInResponse.Text((string)State["version"]);
            var station = stations.FirstOrDefault(s => path == "/PHP/" + s["tags"] && ((string)s["tags"]).Length > 0);
            if (station != null)
            {
                // what the station plays now: its playlist in turn, a song every SongSeconds
                var playlist = station["playlist"].Select(x => (string)x).ToList();
                return StandInResponse.Text(playlist[(int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / SongSeconds % playlist.Count)]);
            }
            station = stations.FirstOrDefault(s => path == "/logo/" + s["id"] + ".png" || path == "/radio/" + s["id"] + ".wav");
            if (station == null) return StandInResponse.NotFound();
            return path.EndsWith(".png") ? StandInResponse.Bytes(StandInMedia.BlankPng(100, 100), "image/png") : StandInResponse.Bytes(StandInMedia.SilentWav(2), "audio/wav");
        }

        private static StandInResponse Result(int result, string name = null, JToken value = null)
        {
            var reply = new JObject { ["result"] = result };
            if (name != null) reply[name] = value;
            return StandInResponse.Json(reply);
        }
    }
}
