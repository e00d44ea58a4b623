/*
 * Talks to a web service over HTTP. Each call builds a signed request, sends it and reads the JSON
 * reply, which MeridianRequestEventArgs parses into Result. Invoke signs GET queries and
 * InvokePost signs form posts, and both hash the parameter values plus Secret through Md5. Several
 * public methods pass the returned audio ids to App.Vkontakte to load full audio and profile
 * records. lastSet is the only state kept between calls; SetPlayNow uses it to skip repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Windows;
using Meridian.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using VkApi;

namespace Meridian.Helpers
{
    /// <summary>
    /// Provides access to specific WebServer
    /// </summary>
    public class MeridianApi
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Aid last sent by SetPlayNow; it is null until the first call.
        /// </summary>
        private string lastSet = null;
        #region Fields (2)

        private const string Secret = "YOUR_API_SECRET";
        private const string MethodBase = "http://api.playerservice.example/";
        /// <summary>
        /// Default count sent when a caller passes zero or less.
        /// </summary>
        private const int MaxAudio = 200;

        #endregion

        #region Public Properties

        /// <summary>
        /// Chooses whose tracks GetPlayNow asks for: null for no filter, "#friends" for the
        /// signed-in user and their friends, or "#id" followed by ids.
        /// </summary>
        public string Source { get; set; }

        #endregion Public Properties

        /// <summary>
        /// Invokes the specified method with parameters.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        MeridianRequestEventArgs Invoke(string method, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            //заполним параметры
            var query = new StringBuilder();
            // The URL is MethodBase, then the method name and '?', then each key=value& pair with
            // values unescaped, and finally hash=. For "stat.set" with only np=1 it becomes
            // MethodBase + "stat.set?np=1&hash=" + Md5("1" + Secret).
            query.Append(MethodBase);
            query.Append(method);
            query.Append("?");

            var values = new StringBuilder();
            if (parameters != null)
            {
                foreach (var keyValuePair in parameters)
                {
                    query.Append(keyValuePair.Key);
                    query.Append('=');
                    query.Append(keyValuePair.Value);
                    query.Append("&");
                    // Only the values are signed, not the keys, joined in the order the parameters
                    // are enumerated.
                    values.Append(keyValuePair.Value);
                }
            }
            //добавим в запрос подпись
            values.Append(Secret);
            query.Append("hash=");
            query.Append(Md5(values.ToString()));

            return Request(method, query.ToString());
        }

        /// <summary>
        /// Sends the same signed parameters as a form post to MethodBase + method. The body holds
        /// the values URL-encoded in code page 1251, but the hash is taken over the raw values. A
        /// failed body write is ignored, a failed response ends the call silently, and the parsed
        /// reply is not returned.
        /// </summary>
        void InvokePost(string method, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            //заполним параметры
            var query = new StringBuilder();
            var values = new StringBuilder();
            if (parameters != null)
            {
                foreach (var keyValuePair in parameters)
                {
                    query.Append(keyValuePair.Key);
                    query.Append('=');
                    query.Append(HttpUtility.UrlEncode(keyValuePair.Value, Encoding.GetEncoding(1251)));
                    query.Append("&");
                    values.Append(keyValuePair.Value);
                }
            }
            //добавим в запрос подпись
            values.Append(Secret);
            query.Append("hash=");
            query.Append(Md5(values.ToString()));
            // Stops HttpWebRequest from sending an Expect: 100-continue header and waiting for the
            // server's go-ahead before sending the body.
            ServicePointManager.Expect100Continue = false;
            var postReq = (HttpWebRequest)WebRequest.Create(MethodBase + method);
            ServicePointManager.Expect100Continue = false;
            postReq.Method = "POST";
            var postData = Encoding.GetEncoding(1251).GetBytes(query.ToString());
            postReq.ContentType = "application/x-www-form-urlencoded";
            postReq.ContentLength = postData.Length;
            try
            {
                var postreqstream = postReq.GetRequestStream();
                postreqstream.Write(postData, 0, postData.Length);
                postreqstream.Close();
            }
            catch (Exception ex)
            {
            }
            HttpWebResponse httpWebResponse;
            try
            {
                httpWebResponse = (HttpWebResponse)postReq.GetResponse();
            }
            catch (Exception ex)
            {
                return;
            }
            var reader = new System.IO.StreamReader(httpWebResponse.GetResponseStream());
            var str = reader.ReadToEnd();
            httpWebResponse.Close();
            reader.Close();
            var request = new MeridianRequestEventArgs(method, str);
        }

        /// <summary>
        /// Returns the MD5 of the input's bytes in the system default code page as lowercase hex;
        /// the 16 hash bytes give 32 characters.
        /// </summary>
        string Md5(string input)
        {
            var md5 = MD5.Create();
            var md5Data = md5.ComputeHash(Encoding.Default.GetBytes(input));

            var str = new StringBuilder();
            for (var i = 0; i < md5Data.Length; i++)
                str.Append(md5Data[i].ToString("x2"));

            return str.ToString();
        }

        /// <summary>
        /// Fetches the query as a UTF-8 string. A network or HTTP error is logged and leaves json
        /// empty, so the returned args are built from an empty string instead of throwing.
        /// </summary>
        MeridianRequestEventArgs Request(string method, string query)
        {
            var client = new WebClient();
            client.Encoding = Encoding.UTF8;
            var json = string.Empty;
            try
            {
                json = client.DownloadString(new Uri(query));
            }
            catch (Exception ex)
            {
                logger.Error("Error during request to Meridian API server.\r\n" + ex);
            }
            client.Dispose();
            return new MeridianRequestEventArgs(method, json);
        }

        #region Public Methods (11)
        /// <summary>
        /// Sets current played audio to play-now
        /// </summary>
        public void SetPlayNow(string uid, string aid, string oid)
        {
            // A repeated call for the same aid sends nothing. lastSet is updated right after the
            // request is handed to ThreadHelper.InvokeAsync, whatever the request's outcome.
            if (aid == lastSet) return;
            var parameters = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(uid)) parameters.Add("uid", uid);
            if (!string.IsNullOrEmpty(aid)) parameters.Add("aid", aid);
            if (!string.IsNullOrEmpty(oid)) parameters.Add("oid", oid);
            // Sends the Privacy setting as its number: Allow 0, Anonymous 1, FriendsOnly 2, Deny
            // 3.
            parameters.Add("private", ((int) App.Settings.Privacy).ToString());
            ThreadHelper.InvokeAsync(() =>
                {
                    var request = Invoke("play-now.set", parameters);
                    if (request.Error != null)
                    {

                    }
                });
            lastSet = aid;
        }

        /// <summary>
        /// Gets the play now audios list
        /// </summary>
        /// <returns></returns>
        public List<VkAudio> GetPlayNow(string uid, int count)
        {
            var parameters = new Dictionary<string, string>();

            // count is added only for the two Source forms; with null or any other Source the
            // request carries just the hash.
            if (Source != null)
            {
                var friends = new StringBuilder();
                if (Source == "#friends")
                {
                    var fr = App.Vkontakte.GetFriends();
                    if (fr == null) return null;
                    // The list starts with the signed-in user's id and every id ends in ';', so
                    // user 1 with friends 2 and 3 gives "1;2;3;".
                    friends.Append(App.Vkontakte.AuthResult.UserId + ";");

                    if (count > 0) parameters.Add("count", count.ToString());
                    else parameters.Add("count", MaxAudio.ToString());

                    foreach (var profile in fr)
                    {
                        friends.Append(profile.Uid);
                        friends.Append(";");
                    }

                    parameters.Add("friends", friends.ToString());
                }
                else if (Source.StartsWith("#id") && Source.Length > 3)
                {
                    if (count > 0) parameters.Add("count", count.ToString());
                    else parameters.Add("count", MaxAudio.ToString());

                    // Drops the "#id" prefix, so "#id5;7" sends friends=5;7; a bare "#id" fails
                    // the length check and adds nothing.
                    var ids = Source.Remove(0, 3);
                    parameters.Add("friends", ids);
                }
            }

            var result = Invoke("play-now.get", parameters);
            if (result == null) return null;
            if (result.Error != null) return null;

            var o = (JObject)result.Result;
            // Any reply whose result field is not 1 counts as failure.
            if (o["result"].ToString() != "1")
            {
                return null;
            }
            var aids = new List<string>();
            var uids = new List<string>();
            foreach (var token in o["aids"].Children())
            {
                // aids and uids stay parallel: entry i of each comes from the same reply token.
                aids.Add(token["oid"] + ":" + token["aid"]);
                uids.Add(token["uid"].ToString());
            }
            if (aids.Count == 0) return null;
            var audios = App.Vkontakte.GetAudioById(aids);
            if (audios == null) return null;
            var players = App.Vkontakte.GetProfiles(uids, "photo");
            if (players == null) return null;

            var output = new List<VkAudio>();

            foreach (var aid in aids)
            {
                var index = aid.IndexOf(":");
                // Matches on the part after the colon only. For "12:345" the colon is at 2, so the
                // substring is "345". An audio missing from GetAudioById adds null.
                output.Add(audios.Find(x => x.Aid == aid.Substring(index + 1, aid.Length - index - 1)));
            }

            // Walks uids and output together and drops each null audio along with its uid,
            // stepping i back so the shifted entry is checked. Every remaining audio gets the
            // Player whose Uid matches.
            for (var i = 0; i < uids.Count; i++)
            {
                if (i > output.Count - 1)
                    break;
                if (output[i] == null)
                {
                    output.RemoveAt(i);
                    uids.RemoveAt(i);
                    i--;
                }
                else output[i].Player = players.Find(x => x.Uid == uids[i]);
            }
            return output;
        }

        /// <summary>
        /// Gets the global audio top.
        /// </summary>
        /// <param name="count">The number of audios to load.</param>
        /// <returns></returns>
        public List<TopAudio> GetTop(int count)
        {
            var parameters = new Dictionary<string, string>();
            // A zero or negative count falls back to MaxAudio, 200.
            if (count > 0) parameters.Add("count", count.ToString());
            else parameters.Add("count", MaxAudio.ToString());

            var result = Invoke("top.get", parameters);

            if (result.Error != null) return null;
            var o = (JObject)result.Result;
            if (o["result"].ToString() != "1")
            {
                return null;
            }
            var aids = new List<string>();
            var changes = new List<string>();
            foreach (var token in o["aids"].Children())
            {
                aids.Add(token["oid"] + ":" + token["aid"]);
                // changes stays parallel to aids; the loop below reads each entry as "new" or as a
                // number for int.Parse.
                changes.Add(token["change"].ToString());
            }
            if (aids.Count == 0) return null;

            var duplicated = new List<string>();
            foreach (var aid in aids)
            {
                if (aids.Count(x => x == aid) > 1)
                    duplicated.Add(aid);
            }

            var audios = App.Vkontakte.GetAudioById(aids);
            if (audios == null) return null;

            var output = new List<TopAudio>();
            for (var i = 0; i < audios.Count; i++)
            {
                // Deleted or repeated audios come back once or not at all, so each one's place in
                // the top is found by its id.
                var place = aids.IndexOf(audios[i].OwnerId + ":" + audios[i].Aid);
                var topAudio = new TopAudio();
                if (changes[place] == "new") topAudio.ChangeType = TopAudioChangeType.New;
                else
                {
                    // A change of -3 gives Down with Change 3; a change of 0 gives NoChange with
                    // Change 0.
                    var change = int.Parse(changes[place]);
                    if (change > 0) topAudio.ChangeType = TopAudioChangeType.Up;
                    else if (change < 0) topAudio.ChangeType = TopAudioChangeType.Down;
                    else topAudio.ChangeType = TopAudioChangeType.NoChange;
                    topAudio.Change = Math.Abs(change);
                }
                topAudio.Audio = audios[i];
                // Prefixes the 1-based rank, so place 0 turns "Song" into "1. Song".
                topAudio.Audio.Title = string.Format("{0}. {1}", place + 1, topAudio.Audio.Title);
                output.Add(topAudio);
            }
            return output;
        }

        /// <summary>
        /// Отправка отчета об ошибке.
        /// </summary>
        /// <param name="report">The report.</param>
        public void SendReport(string sysInfo, string report)
        {
            var parameters = new Dictionary<string, string>();
            parameters.Add("sys_info", sysInfo);
            parameters.Add("report", report);
            // Goes through InvokePost, so both values travel URL-encoded in the request body.
            InvokePost("report.send", parameters);
        }

        public List<MeridianRadio> GetRadioStations()
        {
            // Downloads a JSON array from a fixed address; a failed download returns null.
            var wc = new WebClient();
            string listString;
            try
            {
                listString = wc.DownloadString("http://web.playerservice.example/radio_list.js");
            }
            catch (Exception ex)
            {
                return null;
            }
            var list = new List<MeridianRadio>();
            var stations = (JArray)JsonConvert.DeserializeObject(listString);
            foreach (var stationToken in stations.Children())
            {
                // Any entry carrying a hide_desktop key is skipped, whatever its value.
                if (stationToken["hide_desktop"] != null) continue;
                var station = new MeridianRadio();
                station.Name = stationToken["russName"].ToString();
                station.LogoUrl = stationToken["logo"].ToString();
                station.StreamUrl = stationToken["url"].ToString();
                // Only a non-empty tags value yields a tracklist address; without one,
                // GetCurrentRadioSongInfo returns an empty VkAudio.
                if (stationToken["tags"] != null && !string.IsNullOrEmpty(stationToken["tags"].ToString()))
                    station.TracklistUrl = "http://web.playerservice.example/PHP/" + stationToken["tags"];
                list.Add(station);
            }
            return list;
        }

        public VkAudio GetCurrentRadioSongInfo(MeridianRadio radio)
        {
            if (string.IsNullOrEmpty(radio.TracklistUrl))
                return new VkAudio();
            var wc = new WebClient();
            string listString;
            var output = new VkAudio();
            try
            {
                listString = wc.DownloadString(radio.TracklistUrl);
                if (string.IsNullOrEmpty(listString))
                    return null;
                // Splits the reply at the first " - ", so "A - B - C" gives Artist "A" and Title
                // "B - C". With no separator IndexOf is -1 and Substring throws; the catch returns
                // null, as it does for any download error.
                output.Artist = listString.Substring(0, listString.IndexOf(" - ")).Trim();
                output.Title = listString.Substring(listString.IndexOf(" - ") + 3,
                                                    listString.Length - listString.IndexOf(" - ") - 3).Trim();
            }
            catch (Exception ex)
            {
                return null;
            }
            return output;
        }

        public void SendStats(string guid, int tracks, int artists, bool np)
        {
            var parameters = new Dictionary<string, string>();
            parameters.Add("guid", guid);
            parameters.Add("tracks", tracks.ToString());
            parameters.Add("artists", artists.ToString());
            // The flag is sent as "1" or "0", and the reply is ignored.
            parameters.Add("np", np ? "1" : "0");
            parameters.Add("app", "win");
            Invoke("stat.set", parameters);
        }
        #endregion Public Methods
    }
}
