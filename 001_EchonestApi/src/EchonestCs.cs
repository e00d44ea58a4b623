/*
 * Wraps a web music service's REST API. Each public method collects "key=value" strings, and
 * Invoke adds them and the API key to the base address and performs a blocking GET. The method
 * then reads the JSON reply with Newtonsoft into EchoArtist, EchoSong or a list of names. A failed
 * request gives null rather than an exception. The playlist methods call ArtistSearch once per
 * artist name before their own request, so one call can make several round trips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EchonestApi
{
    public class Echonest
    {
        /// <summary>
        /// Read on every request, so changing it affects later calls; it is the only state an
        /// instance holds.
        /// </summary>
        public string ApiKey { get; set; }

        public Echonest(string apiKey)
        {
            ApiKey = apiKey;
        }

        /// <summary>
        /// Builds a GET URL from the method path plus each parameter followed by "&amp;", so
        /// api_key always ends the query. Values are appended as given, so callers escape free text.
        /// </summary>
        private string Invoke(string method, IEnumerable<string> parameters)
        {
            var url = new StringBuilder();
            url.Append(EchoConst.MethodUrlBase); url.Append(method); url.Append("?");
            // With ["name=x", "results=1"] the address ends in
            // "artist/search?name=x&results=1&api_key=KEY"; with null or no parameters it ends in
            // "?api_key=KEY".
            if (parameters != null) foreach (var s in parameters) { url.Append(s); url.Append("&"); }
            url.Append("api_key="); url.Append(ApiKey);
            var webRequest = (HttpWebRequest)WebRequest.Create(url.ToString());
            webRequest.Method = "GET";
            string responseString = null;
            HttpWebResponse webResponse;
            try 
            {
                // GetResponse throws for network failures and for HTTP error statuses, so any
                // unsuccessful reply reaches callers as null.
                webResponse = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (Exception)
            {
                return null;
            }

            StreamReader sr = new StreamReader(webResponse.GetResponseStream());
            responseString = sr.ReadToEnd();
            // Closing the reader closes the response and frees its connection.
            sr.Close();
            return responseString;
        }

        public EchoArtist ArtistSearch(string query, int count)
        {
            var args = new List<string>();
            // The query is escaped, so names containing spaces, "&" or "#" reach the service as
            // typed.
            args.Add("name=" + Uri.EscapeDataString(query));
            // A count of zero or less leaves out the results parameter entirely.
            if (count > 0) args.Add("results=" + count);
            var resp = Invoke(@"artist/search", args);
            if (string.IsNullOrEmpty(resp)) return null;

            var respJson = (JObject) JsonConvert.DeserializeObject(resp);
            // Only the first match is kept; an absent or empty artists array yields null.
            if (respJson["response"]["artists"] == null || respJson["response"]["artists"].Children().Count() == 0) return null;
            else return new EchoArtist
            {
                Id = respJson["response"]["artists"].First["id"].ToString(),
                Name = respJson["response"]["artists"].First["name"].ToString()
            };
        }

        /// <summary>
        /// Builds a playlist/basic request from whichever inputs are non-empty and maps the
        /// returned songs. Returns null if the request fails or the reply has no songs array, and
        /// an empty list if that array is empty.
        /// </summary>
        public List<EchoSong> PlaylistBasic(EchoPlaylistType type, string artistIds, string artists, string songIds, string trackIds, int count, bool dmca = false)
        {
            var args = new List<string>();
            // artistIds goes into the query as given, unescaped, as a single artist_id value.
            if (!string.IsNullOrEmpty(artistIds)) args.Add("artist_id=" + artistIds);
            if (!string.IsNullOrEmpty(artists))
            {
                // Each name split on ";" costs one ArtistSearch request and adds its own artist_id
                // parameter; "A;;B" searches "A" and "B" because empty entries are removed, and a
                // name with no match is dropped silently.
                if (artists.Contains(";"))
                {
                    var names = artists.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var name in names)
                    {
                        var artist = ArtistSearch(name, 1);
                        if (artist != null) args.Add("artist_id=" + artist.Id);
                    }
                }
                else
                {
                    var artist = ArtistSearch(artists, 1);
                    if (artist != null) args.Add("artist_id=" + artist.Id);
                }
            }
            if (!string.IsNullOrEmpty(songIds)) args.Add("song_id=" + songIds);
            if (!string.IsNullOrEmpty(trackIds)) args.Add("track_id=" + trackIds);
            if (count > 0) args.Add("results=" + count);
            // dmca is sent only when true; false is expressed by leaving it out.
            if (dmca) args.Add("dmca=true");

            var resp = Invoke(@"playlist/basic", args);
            if (string.IsNullOrEmpty(resp)) return null;

            var respJson = (JObject) JsonConvert.DeserializeObject(resp);
            if (respJson["response"]["songs"] == null) return null;
            var songList = new List<EchoSong>();
            // Every song entry needs artist_id, id, artist_name and title, since ToString is
            // called on each lookup.
            foreach (var song in respJson["response"]["songs"].Children())
            {
                var res = new EchoSong();
                res.ArtistId = song["artist_id"].ToString(); res.Id = song["id"].ToString(); 
                res.ArtistName = song["artist_name"].ToString(); res.Title = song["title"].ToString();
                songList.Add(res);
            }

            return songList;
        }

        /// <summary>
        /// Uses the same artist resolution and reply mapping as PlaylistBasic, and adds type, text
        /// filters and tuning values for playlist/static.
        /// </summary>
        public List<EchoSong> PlaylistStatic(EchoPlaylistType type, string artistIds, string artists, string songIds, string mood, string description, string style, double variety, double adventurousness, double minArtistFamiliarity, int count)
        {
            var args = new List<string>();
            if (!string.IsNullOrEmpty(artistIds)) args.Add("artist_id=" + artistIds);
            if (!string.IsNullOrEmpty(artists))
            {
                if (artists.Contains(";"))
                {
                    var names = artists.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var name in names)
                    {
                        var artist = ArtistSearch(name, 1);
                        if (artist != null) args.Add("artist_id=" + artist.Id);
                    }
                }
                else
                {
                    var artist = ArtistSearch(artists, 1);
                    if (artist != null) args.Add("artist_id=" + artist.Id);
                }
            }

            // Each enum member maps to its hyphenated value; a value outside the enum adds no type
            // parameter.
            switch (type)
            {
                case EchoPlaylistType.ArtistRadio: args.Add("type=artist-radio"); break;
                case EchoPlaylistType.SongRadio: args.Add("type=song-radio"); break;
                case EchoPlaylistType.ArtistDescription: args.Add("type=artist-description"); break;
            }
            if (!string.IsNullOrEmpty(songIds)) args.Add("song_id=" + songIds);
            if (count > 0) args.Add("results=" + count);
            // These free-text filters are escaped, while songIds and artistIds are sent as given.
            if (!string.IsNullOrEmpty(mood)) args.Add("mood=" + Uri.EscapeDataString(mood));
            if (!string.IsNullOrEmpty(style)) args.Add("style=" + Uri.EscapeDataString(style));
            if (!string.IsNullOrEmpty(description)) args.Add("description=" + Uri.EscapeDataString(description));
            
            // The en-US format fixes the decimal point, so 0.5 is sent as "0.5" even under a
            // culture that writes "0,5". Zero or negative values are omitted, so 0 itself can
            // never be sent.
            if (variety > 0) args.Add("variety=" + variety.ToString(CultureInfo.GetCultureInfo("en-US").NumberFormat)); 
            if (adventurousness > 0) args.Add("adventurousness=" + adventurousness.ToString(CultureInfo.GetCultureInfo("en-US").NumberFormat));
            if (minArtistFamiliarity > 0) args.Add("artist_min_familiarity=" + minArtistFamiliarity.ToString(CultureInfo.GetCultureInfo("en-US").NumberFormat));

            var resp = Invoke(@"playlist/static", args);
            if (string.IsNullOrEmpty(resp)) return null;

            var respJson = (JObject)JsonConvert.DeserializeObject(resp);
            if (respJson["response"]["songs"] == null) return null;
            var songList = new List<EchoSong>();
            foreach (var song in respJson["response"]["songs"].Children())
            {
                var res = new EchoSong();
                res.ArtistId = song["artist_id"].ToString(); res.Id = song["id"].ToString();
                res.ArtistName = song["artist_name"].ToString(); res.Title = song["title"].ToString();
                songList.Add(res);
            }

            return songList;
        }

        /// <summary>
        /// Returns the suggested artist names in reply order, or null when the request fails.
        /// </summary>
        public List<string> ArtistSuggest(string query, int count)
        {
            var args = new List<string>();
            args.Add("name=" + Uri.EscapeDataString(query));
            if (count > 0) args.Add("results=" + count);
            var resp = Invoke(@"artist/suggest", args);
            if (string.IsNullOrEmpty(resp)) return null;

            var respJson = (JObject)JsonConvert.DeserializeObject(resp);
            // Only each entry's name is kept; artist ids are discarded.
            return respJson["response"]["artists"].Children().Select(child => child["name"].ToString()).ToList();
        }
    }

    public class EchoConst
    {
        /// <summary>
        /// Every request address starts with this base, followed by the method path.
        /// </summary>
        public const string MethodUrlBase = "http://developer.echonest.com/api/v4/";
    }
}
