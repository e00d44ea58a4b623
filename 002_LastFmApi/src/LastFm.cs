/*
 * Wraps the Last.fm web API. Each public method builds a dictionary of request parameters and
 * sends it through Invoke as an HTTP GET, or through InvokePost as a form POST for the two
 * scrobbling calls. It then parses the XML reply with LINQ to XML and maps elements into
 * LastFmArtist, LastFmAlbum, LastFmTrack or LastFmTag objects. Both transport helpers
 * percent-encode values through EncodeValue and turn network or HTTP errors into a null reply,
 * which most callers pass on as a null result. Authentication keeps state across calls:
 * AuthGetToken or GetAuthUrl stores RequestToken, and AuthGetSession exchanges it for SessionKey.
 * Only TrackScrobble and TrackUpdateNowPlaying read SessionKey, so they depend on that order of
 * calls.
 */
namespace LastFmApi
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Xml.Linq;

    /// <summary>
    /// Обертка над API Last.fm
    /// </summary>
    public class LastFm
    {
        /// <summary>
        /// Gets or sets ApiKey
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// Gets or sets ApiSecret
        /// </summary>
        // ReSharper disable InconsistentNaming
        public string ApiSecret { get; set; }

        // ReSharper restore InconsistentNaming
        /// <summary>
        /// Gets or sets RequestToken
        /// </summary>
        public string RequestToken { get; set; }

        /// <summary>
        /// Gets or sets SessionKey
        /// </summary>
        public string SessionKey { get; set; }

        /// <summary>
        /// Инициализирует new экземпляр класса LastFm
        /// </summary>
        /// <param name="apiKey">API key</param>
        /// <param name="apiSecret">API Secret</param>
        public LastFm(string apiKey, string apiSecret)
        {
            // The credentials are only stored, not checked or sent. RequestToken and SessionKey
            // stay null until the auth methods fill them.
            this.ApiKey = apiKey;
            this.ApiSecret = apiSecret;
        }

        /// <summary>
        /// Вызов webservice
        /// </summary>
        /// <param name="method">Вызываемый метод</param>
        /// <param name="parameters">Параметры метода</param>
        /// <returns>Ответ от сервиса</returns>
        private string Invoke(string method, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            // response starts empty, so a failed read below yields an empty string rather than
            // null. Callers treat null (request failed) and empty (read failed) alike, either
            // through string.IsNullOrEmpty or through XElement.Parse rejecting both.
            var response = string.Empty;
            var requestBuilder = new StringBuilder();
            // The method name is appended directly after the base URL and followed by '&'.
            // Example: method "artist.search" with artist "AC/DC" and limit 5 produces the base
            // followed by "artist.search&artist=AC%2FDC&limit=5&api_key=" and the current ApiKey.
            requestBuilder.Append(LastFmConst.MethodUrlBase);
            requestBuilder.Append(method);
            requestBuilder.Append("&");

            // A null parameter list is allowed; the URL then carries only the method name and
            // api_key.
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    // Keys are appended raw and only values go through EncodeValue, so keys must
                    // already be URL-safe. Every pair ends with '&', which lets api_key follow
                    // without any separator check.
                    requestBuilder.Append(param.Key);
                    requestBuilder.Append('=');
                    requestBuilder.Append(EncodeValue(param.Value));
                    requestBuilder.Append("&");
                }
            }

            // api_key is appended after the call's own parameters, with the value ApiKey holds at
            // the moment of the call.
            requestBuilder.Append("api_key=");
            requestBuilder.Append(this.ApiKey);

            // HttpWebRequest.GetResponse throws WebException for HTTP error statuses as well as
            // for network failures. The catch blocks below therefore cover both, and each such
            // case returns null instead of propagating.
            var webRequest = (HttpWebRequest)WebRequest.Create(requestBuilder.ToString());
            webRequest.Method = "GET";
            HttpWebResponse webResponse;
            try
            {
                webResponse = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (WebException ex)
            {
                // An error status still carries a response; closing it frees the connection.
                if (ex.Response != null) ex.Response.Close();
                return null;
            }
            catch (Exception)
            {
                // Any other exception from GetResponse also ends in null, so callers never see an
                // exception from the request step itself.
                return null;
            }

            using (var responseStream = new StreamReader(webResponse.GetResponseStream()))
            {
                try
                {
                    // A failure while reading the body yields an empty string rather than null, so
                    // a partial body never reaches the XML parser.
                    response = responseStream.ReadToEnd();
                }
                catch (Exception)
                {
                    response = string.Empty;
                }

                responseStream.Close();
            }

            return response;
        }

        /// <summary>
        /// POST запрос
        /// </summary>
        /// <param name="parameters">Параметры запроса</param>
        /// <returns>Ответ от сервиса</returns>
        private string InvokePost(IEnumerable<KeyValuePair<string, string>> parameters)
        {
            // The form body uses the same key=value& encoding as Invoke, but nothing is added
            // here. Callers put api_key, sk and api_sig into the dictionary themselves, as
            // TrackScrobble and TrackUpdateNowPlaying do.
            var requestBuilder = new StringBuilder();
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    requestBuilder.Append(param.Key);
                    requestBuilder.Append('=');
                    requestBuilder.Append(EncodeValue(param.Value));
                    requestBuilder.Append("&");
                }
            }

            // Turning off Expect: 100-continue makes the client send the body together with the
            // headers instead of waiting for an interim reply. The ServicePointManager flag is
            // process-wide and only affects service points created afterwards, which is why the
            // request's own ServicePoint is also switched off below.
            ServicePointManager.Expect100Continue = false;
            var webRequest = (HttpWebRequest)WebRequest.Create("http://ws.audioscrobbler.com/2.0/");
            webRequest.Host = "ws.audioscrobbler.com";
            webRequest.ServicePoint.Expect100Continue = false;
            // The body is built next by dropping the trailing '&' of the last pair; for example
            // {track: "A", timestamp: "1"} becomes "track=A&timestamp=1". ContentLength is set
            // from the UTF-8 byte count of that text, not its character count.
            webRequest.Method = "POST";

            // Трансформируем запрос в байтовый массив 
            var postData = Encoding.UTF8.GetBytes(requestBuilder.Remove(requestBuilder.Length - 1, 1).ToString());

            // Устанавливаем заголовок Content-Type 
            webRequest.ContentType = "application/x-www-form-urlencoded";

            // Устанавливаем заголовок Content-Length 
            webRequest.ContentLength = postData.Length;

            // Записываем данные в поток запроса 
            Stream requestStream = null;
            try
            {
                // Opening the request stream is where connection failures first show up for a
                // POST; they end in null, just as in Invoke.
                requestStream = webRequest.GetRequestStream();
            }
            catch (Exception)
            {
                return null;
            }

            // The body is written in full and the stream closed before GetResponse is called,
            // because HttpWebRequest treats the request as complete only once its request stream
            // is closed.
            requestStream.Write(postData, 0, postData.Length);
            requestStream.Close();

            // Получаем ответ  
            HttpWebResponse webResponse;
            try
            {
                // As in Invoke, HTTP error statuses arrive as WebException. The attached response
                // is closed to release the connection, and null is returned.
                webResponse = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (WebException ex)
            {
                if (ex.Response != null) ex.Response.Close();
                return null;
            }
            catch (Exception)
            {
                return null;
            }

            var responseStream = webResponse.GetResponseStream();
            // A missing response stream yields an empty string, which callers cannot tell apart
            // from an empty body.
            if (responseStream == null)
            {
                return string.Empty;
            }

            // The whole reply is read as text and returned unparsed; the two scrobbling callers do
            // not look at it.
            var sr = new StreamReader(responseStream);
            var reply = sr.ReadToEnd();

            webResponse.Close();
            sr.Close();

            return reply;
        }

        /// <summary>
        /// Кодирование значения параметра запроса
        /// </summary>
        /// <param name="value">Значение параметра</param>
        /// <returns>Закодированное значение</returns>
        private static string EncodeValue(string value)
        {
            // Null and empty values both become an empty value, so the parameter still appears as
            // "key=". Any other value goes through Uri.EscapeDataString, which percent-encodes
            // reserved characters; for example "Rock & Roll" becomes "Rock%20%26%20Roll", so an
            // '&' or '=' inside a value cannot split the query.
            return string.IsNullOrEmpty(value) ? string.Empty : Uri.EscapeDataString(value);
        }

        /// <summary>
        /// Реализация auth.getToken
        /// </summary>
        public void AuthGetToken()
        {
            var parameters = new Dictionary<string, string> { { "api_key", this.ApiKey } };
            var response = this.Invoke("auth.getToken", parameters);
            // On a failed call RequestToken keeps its previous value, which may still be null, and
            // no error is reported. GetAuthUrl then builds its URL with an empty or older token.
            if (string.IsNullOrEmpty(response))
            {
                return;
            }

            // The token is read from a direct child named token of the root element of the reply.
            var doc = XElement.Parse(response);
            this.RequestToken = doc.Element("token").Value;
        }

        /// <summary>
        /// Получение URL для подтверждения авторизации
        /// </summary>
        /// <returns>URL для подтверждения авторизации</returns>
        public string GetAuthUrl()
        {
            // A new token is requested on every call and replaces RequestToken. AuthGetSession
            // later exchanges this same token, as long as GetAuthUrl is not called again in
            // between.
            this.AuthGetToken();
            var requestBuilder = new StringBuilder();
            // LastFmConst.AuthorizationUrlBase is followed directly by "api_key=", so the base
            // must already end with whatever separator the query needs. Neither the key nor the
            // token goes through EncodeValue.
            requestBuilder.Append(LastFmConst.AuthorizationUrlBase);
            requestBuilder.Append("api_key=");
            requestBuilder.Append(this.ApiKey);
            requestBuilder.Append("&token=");
            requestBuilder.Append(this.RequestToken);
            return requestBuilder.ToString();
        }

        /// <summary>
        /// Получить SessionKey
        /// </summary>
        public void AuthGetSession()
        {
            // A token is fetched only when none is stored, so a token set earlier by GetAuthUrl is
            // reused as is.
            if (string.IsNullOrEmpty(this.RequestToken))
            {
                this.AuthGetToken();
            }

            var parameters = new Dictionary<string, string> { { "api_key", this.ApiKey }, { "token", this.RequestToken } };
            // The signature is computed from the secret, the method name and the two parameters
            // already in the dictionary. It is added last because anything added after the
            // BuildSig call cannot affect the value it returned.
            parameters.Add("api_sig", LastFmUtils.BuildSig(this.ApiSecret, "auth.getSession", parameters));
            var response = this.Invoke("auth.getSession", parameters);
            // A failed call leaves SessionKey unchanged. TrackScrobble and TrackUpdateNowPlaying
            // then send the key stored before, or an empty sk if there was none.
            if (string.IsNullOrEmpty(response))
            {
                return;
            }

            var doc = XElement.Parse(response);
            // The key is read from session/key under the root, and it becomes the sk value of
            // later signed calls.
            this.SessionKey = doc.Element("session").Element("key").Value;
        }

        /// <summary>
        /// Реализация artist.search
        /// </summary>
        /// <param name="query">Artist name</param>
        /// <param name="limit">Limit</param>
        /// <returns>List of LastFmArtist</returns>
        public List<LastFmArtist> ArtistSearch(string query, int limit)
        {
            // limit is sent only when positive; 0 or a negative value leaves the page size to the
            // service.
            var parameters = new Dictionary<string, string> { { "artist", query } };
            if (limit > 0)
            {
                parameters.Add("limit", limit.ToString());
            }

            // Unlike most methods here, this one has no null or empty check and leaves that to
            // XElement.Parse. Parse(null) throws ArgumentNullException and Parse("") throws
            // XmlException, and the catch below maps both, like malformed XML, to a null result.
            var response = this.Invoke("artist.search", parameters);
            XElement doc = null;
            try
            {
                doc = XElement.Parse(response);
            }
            catch (Exception)
            {
                return null;
            }

            var artists = new List<LastFmArtist>();
            // Descendants finds artist elements at any depth in document order, so the list
            // follows the reply's order. Each artist must have name and mbid children; listeners
            // is optional.
            foreach (var e in doc.Descendants("artist"))
            {
                var artist = new LastFmArtist();
                artist.Name = e.Element("name").Value;
                artist.Mbid = e.Element("mbid").Value;

                if (e.Element("listeners") != null)
                {
                    // int.Parse with default options accepts an optional sign and surrounding
                    // whitespace but no group separators; for example "12345" becomes 12345.
                    artist.Listeners = int.Parse(e.Element("listeners").Value);
                }

                // Image URLs are matched by their size attribute, which every image element must
                // carry. Sizes outside the five cases are ignored.
                foreach (var image in e.Elements("image"))
                {
                    switch (image.Attribute("size").Value)
                    {
                        case ("small"):
                            // Only this method skips empty image URLs, so an empty entry never
                            // replaces a URL already set for the same size. For example, small="u"
                            // followed by small="" leaves ImageSmall as "u".
                            if (!string.IsNullOrEmpty(image.Value))
                            {
                                artist.ImageSmall = image.Value;
                            }

                            break;
                        case ("medium"):
                            if (!string.IsNullOrEmpty(image.Value))
                            {
                                artist.ImageMedium = image.Value;
                            }

                            break;
                        case ("large"):
                            if (!string.IsNullOrEmpty(image.Value))
                            {
                                artist.ImageLarge = image.Value;
                            }

                            break;
                        case ("extralarge"):
                            if (!string.IsNullOrEmpty(image.Value))
                            {
                                artist.ImageExtraLarge = image.Value;
                            }

                            break;
                        case ("mega"):
                            if (!string.IsNullOrEmpty(image.Value))
                            {
                                artist.ImageMega = image.Value;
                            }

                            break;
                    }
                }

                artists.Add(artist);
            }

            return artists;
        }

        /// <summary>
        /// Реализация artist.getSimilar
        /// </summary>
        /// <param name="query">Artist name</param>
        /// <param name="mbid">Mbid</param>
        /// <param name="limit">Limit</param>
        /// <param name="count">count</param>
        /// <returns>List of LastFmArtist</returns>
        public List<LastFmArtist> ArtistGetSimilar(string query, string mbid, int limit, int count)
        {
            var parameters = new Dictionary<string, string>();
            // mbid takes precedence: the artist name is sent only when mbid is null or empty, and
            // never together with it.
            if (string.IsNullOrEmpty(mbid))
            {
                parameters.Add("artist", query);
            }
            else
            {
                parameters.Add("mbid", mbid);
            }

            if (limit > 0)
            {
                parameters.Add("limit", limit.ToString());
            }

            // As in ArtistSearch, a null or empty reply reaches XElement.Parse, and the catch
            // turns the resulting exception into null.
            var response = this.Invoke("artist.getSimilar", parameters);
            XElement doc = null;
            try
            {
                doc = XElement.Parse(response);
            }
            catch (Exception)
            {
                return null;
            }

            var artists = new List<LastFmArtist>();
            foreach (var e in doc.Descendants("artist"))
            {
                var artist = new LastFmArtist();
                artist.Name = e.Element("name").Value;
                artist.Mbid = e.Element("mbid").Value;

                if (e.Element("listeners") != null)
                {
                    artist.Listeners = int.Parse(e.Element("listeners").Value);
                }

                // Unlike ArtistSearch, empty URLs are assigned too, so a later empty image of the
                // same size clears an earlier value.
                foreach (var image in e.Elements("image"))
                {
                    switch (image.Attribute("size").Value)
                    {
                        case ("small"):
                            artist.ImageSmall = image.Value;
                            break;
                        case ("medium"):
                            artist.ImageMedium = image.Value;
                            break;
                        case ("large"):
                            artist.ImageLarge = image.Value;
                            break;
                        case ("extralarge"):
                            artist.ImageExtraLarge = image.Value;
                            break;
                        case ("mega"):
                            artist.ImageMega = image.Value;
                            break;
                    }
                }

                artists.Add(artist);
            }

            // count trims the list on the client after parsing, independent of the limit sent to
            // the service. Random positions are removed until count entries remain, and the
            // survivors keep their reply order. Example: 10 artists with count 4 lose 6 random
            // entries; a count of 0 or less keeps all of them.
            if (count > 0)
            {
                // The generator is seeded from Environment.TickCount, so two calls within the same
                // tick remove the same positions when their lists have the same length.
                var r = new Random(Environment.TickCount);
                while (artists.Count > count)
                {
                    artists.RemoveAt(r.Next(0, artists.Count));
                }
            }

            return artists;
        }

        /// <summary>
        /// Реализация tag.getTopArtists
        /// </summary>
        /// <param name="query">Tag</param>
        /// <param name="limit">Limit</param>
        /// <returns>List of LastFmArtist</returns>
        public List<LastFmArtist> TagGetTopArtists(string query, int limit)
        {
            var parameters = new Dictionary<string, string> { { "tag", query } };
            if (limit > 0)
            {
                parameters.Add("limit", limit.ToString());
            }

            var response = this.Invoke("tag.getTopArtists", parameters);
            // Here a null or empty reply is checked before parsing and returns null. Malformed XML
            // is not caught, so the exception from XElement.Parse reaches the caller.
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var artists = new List<LastFmArtist>();
            // Because entries with an empty mbid are dropped, the list can be shorter than limit;
            // for example, 50 returned artists of which 3 have an empty mbid give 47. Every artist
            // element still needs an mbid child for the check to run.
            foreach (var e in doc.Descendants("artist"))
            {
                // нужно получить MBID, и если он отсутствует - не надо добавлять
                if (string.IsNullOrEmpty(e.Element("mbid").Value))
                {
                    continue;
                }

                var artist = new LastFmArtist();
                artist.Name = e.Element("name").Value;
                artist.Mbid = e.Element("mbid").Value;

                foreach (var image in e.Elements("image"))
                {
                    switch (image.Attribute("size").Value)
                    {
                        case ("small"):
                            artist.ImageSmall = image.Value;
                            break;
                        case ("medium"):
                            artist.ImageMedium = image.Value;
                            break;
                        case ("large"):
                            artist.ImageLarge = image.Value;
                            break;
                        case ("extralarge"):
                            artist.ImageExtraLarge = image.Value;
                            break;
                        case ("mega"):
                            artist.ImageMega = image.Value;
                            break;
                    }
                }

                artists.Add(artist);
            }

            return artists;
        }

        /// <summary>
        /// Реализация tag.getTopTracks
        /// </summary>
        /// <param name="query">Tag</param>
        /// <param name="limit">Limit</param>
        /// <returns>List of LastFmTrack</returns>
        public List<LastFmTrack> TagGetTopTracks(string query, int limit)
        {
            var parameters = new Dictionary<string, string> { { "tag", query } };
            if (limit > 0)
            {
                parameters.Add("limit", limit.ToString());
            }

            // Each track's artist is read from the nested artist/name and artist/mbid elements,
            // and both must be present.
            var response = this.Invoke("tag.gettoptracks", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var tracks = new List<LastFmTrack>();
            foreach (var e in doc.Descendants("track"))
            {
                var track = new LastFmTrack();
                track.Title = e.Element("name").Value;

                var artist = new LastFmArtist();
                artist.Name = e.Element("artist").Element("name").Value;
                artist.Mbid = e.Element("artist").Element("mbid").Value;
                track.Artist = artist;

                // Tracks map only four image sizes; an image marked mega matches no case and is
                // ignored.
                foreach (var image in e.Elements("image"))
                {
                    switch (image.Attribute("size").Value)
                    {
                        case ("small"):
                            track.ImageSmall = image.Value;
                            break;
                        case ("medium"):
                            track.ImageMedium = image.Value;
                            break;
                        case ("large"):
                            track.ImageLarge = image.Value;
                            break;
                        case ("extralarge"):
                            track.ImageExtraLarge = image.Value;
                            break;
                    }
                }

                tracks.Add(track);
            }

            return tracks;
        }

        /// <summary>
        /// Реализация tag.getTopAlbums
        /// </summary>
        /// <param name="query">Tag</param>
        /// <param name="limit">Limit</param>
        /// <returns>List of LastFmAlbum</returns>
        public List<LastFmAlbum> TagGetTopAlbums(string query, int limit)
        {
            var parameters = new Dictionary<string, string> { { "tag", query } };
            if (limit > 0)
            {
                parameters.Add("limit", limit.ToString());
            }

            var response = this.Invoke("tag.getTopAlbums", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var albums = new List<LastFmAlbum>();
            // Albums with an empty mbid are skipped, as for artists. The album's artist is not
            // read here, so Artist stays at its default.
            foreach (var e in doc.Descendants("album"))
            {
                // нужно получить MBID, и если он отсутствует - не надо добавлять
                if (string.IsNullOrEmpty(e.Element("mbid").Value))
                {
                    continue;
                }

                var album = new LastFmAlbum();
                album.Title = e.Element("name").Value;
                album.Mbid = e.Element("mbid").Value;

                foreach (var image in e.Elements("image"))
                {
                    switch (image.Attribute("size").Value)
                    {
                        case ("small"):
                            album.ImageSmall = image.Value;
                            break;
                        case ("medium"):
                            album.ImageMedium = image.Value;
                            break;
                        case ("large"):
                            album.ImageLarge = image.Value;
                            break;
                        case ("extralarge"):
                            album.ImageExtraLarge = image.Value;
                            break;
                        case ("mega"):
                            album.ImageMega = image.Value;
                            break;
                    }
                }

                albums.Add(album);
            }

            return albums;
        }

        /// <summary>
        /// Реализация album.search
        /// </summary>
        /// <param name="query">Название альбома</param>
        /// <param name="limit">Limit</param>
        /// <returns>List of LastFmAlbum</returns>
        public List<LastFmAlbum> AlbumSearch(string query, int limit)
        {
            var parameters = new Dictionary<string, string> { { "album", query } };
            if (limit > 0)
            {
                parameters.Add("limit", limit.ToString());
            }

            var response = this.Invoke("album.search", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var albums = new List<LastFmAlbum>();
            // Here artist is read as the plain text of the artist element rather than through a
            // name child. No mbid filter is applied, so albums with an empty mbid are kept.
            foreach (var e in doc.Descendants("album"))
            {
                var album = new LastFmAlbum();
                album.Title = e.Element("name").Value;
                album.Artist = e.Element("artist").Value;
                album.Mbid = e.Element("mbid").Value;
                foreach (var image in e.Elements("image"))
                {
                    switch (image.Attribute("size").Value)
                    {
                        case ("small"):
                            album.ImageSmall = image.Value;
                            break;
                        case ("medium"):
                            album.ImageMedium = image.Value;
                            break;
                        case ("large"):
                            album.ImageLarge = image.Value;
                            break;
                        case ("extralarge"):
                            album.ImageExtraLarge = image.Value;
                            break;
                    }
                }

                albums.Add(album);
            }

            return albums;
        }

        /// <summary>
        /// Реализация album.getInfo
        /// </summary>
        /// <param name="mbid">MBID метаданных</param>
        /// <param name="artist">Исполнитель</param>
        /// <param name="album">Альбом</param>
        /// <returns>LastFmAlbum мета информация по альбому</returns>
        public LastFmAlbum AlbumGetInfo(string mbid, string artist, string album)
        {
            var parameters = new Dictionary<string, string>();
            // mbid takes precedence over the name pair. album and artist are sent only when mbid
            // is null or empty, and then both are sent even if one of them is empty.
            if (!string.IsNullOrEmpty(mbid))
            {
                parameters.Add("mbid", mbid);
            }
            else
            {
                parameters.Add("album", album);
                parameters.Add("artist", artist);
            }

            var response = this.Invoke("album.getInfo", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var albumInfo = new LastFmAlbum();
            // The reply must hold one album element directly under the root, with name, artist,
            // id, mbid, url and releasedate children.
            var a = doc.Element("album");
            albumInfo.Title = a.Element("name").Value;
            albumInfo.Artist = a.Element("artist").Value;
            albumInfo.Id = a.Element("id").Value;
            albumInfo.Mbid = a.Element("mbid").Value;
            albumInfo.Url = a.Element("url").Value;
            var releaseDate = a.Element("releasedate").Value;
            // An empty releasedate leaves ReleaseDate at its default. Otherwise DateTime.Parse
            // reads the text with the current culture, so the formats it accepts depend on the
            // machine's settings.
            if (!string.IsNullOrEmpty(releaseDate))
            {
                albumInfo.ReleaseDate = DateTime.Parse(releaseDate);
            }

            // Elements reads only images directly under album, not those nested inside tracks.
            foreach (var image in a.Elements("image"))
            {
                switch (image.Attribute("size").Value)
                {
                    case ("small"):
                        albumInfo.ImageSmall = image.Value;
                        break;
                    case ("medium"):
                        albumInfo.ImageMedium = image.Value;
                        break;
                    case ("large"):
                        albumInfo.ImageLarge = image.Value;
                        break;
                    case ("extralarge"):
                        albumInfo.ImageExtraLarge = image.Value;
                        break;
                    case ("mega"):
                        albumInfo.ImageMega = image.Value;
                        break;
                }
            }

            // Tracks is always created, so an empty tracks element gives an empty list rather than
            // null. Each track must have name, duration and an artist with name and mbid.
            albumInfo.Tracks = new List<LastFmTrack>();

            foreach (var t in a.Element("tracks").Elements("track"))
            {
                var track = new LastFmTrack();
                track.Title = t.Element("name").Value;
                if (!string.IsNullOrEmpty(t.Element("duration").Value))
                {
                    // A non-empty duration is parsed as a plain integer, for example "245" becomes
                    // 245; an empty one leaves Duration at its default.
                    track.Duration = int.Parse(t.Element("duration").Value);
                }

                var artistInfo = new LastFmArtist();
                artistInfo.Name = t.Element("artist").Element("name").Value;
                artistInfo.Mbid = t.Element("artist").Element("mbid").Value;
                track.Artist = artistInfo;

                albumInfo.Tracks.Add(track);
            }

            return albumInfo;
        }

        /// <summary>
        /// Реализация artist.getTopAlbums
        /// </summary>
        /// <param name="mbid">Mbid</param>
        /// <param name="artist">Имя исполнителя</param>
        /// <param name="limit">Limit</param>
        /// <returns>List of LastFmAlbum</returns>
        public List<LastFmAlbum> ArtistGetTopAlbums(string mbid, string artist, int limit)
        {
            var parameters = new Dictionary<string, string>();
            // As in the other lookups, mbid takes precedence over the artist name.
            if (!string.IsNullOrEmpty(mbid))
            {
                parameters.Add("mbid", mbid);
            }
            else
            {
                parameters.Add("artist", artist);
            }

            if (limit > 0)
            {
                parameters.Add("limit", limit.ToString());
            }

            var response = this.Invoke("artist.gettopalbums", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var albums = new List<LastFmAlbum>();
            // Only album elements directly under topalbums are read, unlike the Descendants
            // searches elsewhere, so the root must contain a topalbums element.
            foreach (var e in doc.Element("topalbums").Elements("album"))
            {
                // нужно получить MBID, и если он отсутствует - не надо добавлять
                if (string.IsNullOrEmpty(e.Element("mbid").Value))
                {
                    continue;
                }

                var album = new LastFmAlbum();
                album.Title = e.Element("name").Value;
                album.Mbid = e.Element("mbid").Value;
                // The album's artist name comes from a nested artist/name element, unlike
                // AlbumSearch, which reads artist as plain text.
                album.Artist = e.Element("artist").Element("name").Value;

                foreach (var image in e.Elements("image"))
                {
                    switch (image.Attribute("size").Value)
                    {
                        case ("small"):
                            album.ImageSmall = image.Value;
                            break;
                        case ("medium"):
                            album.ImageMedium = image.Value;
                            break;
                        case ("large"):
                            album.ImageLarge = image.Value;
                            break;
                        case ("extralarge"):
                            album.ImageExtraLarge = image.Value;
                            break;
                        case ("mega"):
                            album.ImageMega = image.Value;
                            break;
                    }
                }

                albums.Add(album);
            }

            return albums;
        }

        /// <summary>
        /// Реализация artist.getTopTracks
        /// </summary>
        /// <param name="mbid">Mbid</param>
        /// <param name="artist">Имя исполнителя</param>
        /// <param name="autocorrect">Автокоррекция</param>
        /// <param name="limit">Limit</param>
        /// <returns>List of LastFmTrack</returns>
        public List<LastFmTrack> ArtistGetTopTracks(string mbid, string artist, bool autocorrect, int limit)
        {
            var parameters = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(mbid))
            {
                parameters.Add("mbid", mbid);
            }
            else
            {
                parameters.Add("artist", artist);
            }

            if (limit > 0)
            {
                parameters.Add("limit", limit.ToString());
            }

            // autocorrect is sent as "1" only when true; false leaves the parameter out entirely
            // rather than sending 0.
            if (autocorrect)
            {
                parameters.Add("autocorrect", "1");
            }

            var response = this.Invoke("artist.gettoptracks", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var tracks = new List<LastFmTrack>();
            foreach (var e in doc.Descendants("track"))
            {
                var track = new LastFmTrack();
                track.Title = e.Element("name").Value;

                var trackArtist = new LastFmArtist();
                trackArtist.Name = e.Element("artist").Element("name").Value;
                // The artist's mbid is optional here and Mbid keeps its default when the element
                // is missing, whereas TagGetTopTracks requires it.
                if (e.Element("artist").Element("mbid") != null)
                {
                    trackArtist.Mbid = e.Element("artist").Element("mbid").Value;
                }

                track.Artist = trackArtist;

                foreach (var image in e.Elements("image"))
                {
                    switch (image.Attribute("size").Value)
                    {
                        case ("small"):
                            track.ImageSmall = image.Value;
                            break;
                        case ("medium"):
                            track.ImageMedium = image.Value;
                            break;
                        case ("large"):
                            track.ImageLarge = image.Value;
                            break;
                        case ("extralarge"):
                            track.ImageExtraLarge = image.Value;
                            break;
                    }
                }

                tracks.Add(track);
            }

            return tracks;
        }

        /// <summary>
        /// Реализация artist.getTopTags
        /// </summary>
        /// <param name="mbid">MBID исполнителя</param>
        /// <param name="artist">Имя исполнителя</param>
        /// <param name="autocorrect">Автокоррекция имени артиста</param>
        /// <param name="limit">Limit</param>
        /// <returns>List of LastFmTag</returns>
        public List<LastFmTag> ArtistGetTopTags(string mbid, string artist, bool autocorrect, int limit)
        {
            var parameters = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(mbid))
            {
                parameters.Add("mbid", mbid);
            }
            else
            {
                parameters.Add("artist", artist);
            }

            if (autocorrect)
            {
                parameters.Add("autocorrect", "1");
            }

            // limit is not sent to the service for this call; it is applied in the loop below.
            var response = this.Invoke("artist.gettoptags", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var tags = new List<LastFmTag>();
            foreach (var e in doc.Descendants("tag"))
            {
                // The loop stops once limit tags are collected, keeping the first ones in reply
                // order. Example: limit 3 over 10 tags keeps the first 3, and 0 or less keeps all
                // of them.
                if ((limit > 0) && (tags.Count >= limit))
                {
                    break;
                }

                var tag = new LastFmTag();
                tag.Name = e.Element("name").Value;
                // Count holds the raw text of the count element; no numeric parsing is done.
                tag.Count = e.Element("count").Value;
                tag.Url = e.Element("url").Value;

                tags.Add(tag);
            }

            return tags;
        }

        /// <summary>
        /// Реализация track.search
        /// </summary>
        /// <param name="title">Название трека</param>
        /// <param name="artist">Имя исполнителя</param>
        /// <param name="limit">Limit</param>
        /// <returns>List of LastFmTrack</returns>
        public List<LastFmTrack> TrackSearch(string title, string artist, int limit)
        {
            // The title is always sent; artist and limit are added only when given.
            var parameters = new Dictionary<string, string> { { "track", title } };
            if (!string.IsNullOrEmpty(artist))
            {
                parameters.Add("artist", artist);
            }

            if (limit > 0)
            {
                parameters.Add("limit", limit.ToString());
            }

            var response = this.Invoke("track.search", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var tracks = new List<LastFmTrack>();
            foreach (var e in doc.Descendants("track"))
            {
                var track = new LastFmTrack();
                track.Title = e.Element("name").Value;

                var trackArtist = new LastFmArtist();
                // The artist is the plain text of the artist element, so only Name is set and Mbid
                // stays at its default.
                trackArtist.Name = e.Element("artist").Value;
                track.Artist = trackArtist;

                foreach (var image in e.Elements("image"))
                {
                    switch (image.Attribute("size").Value)
                    {
                        case ("small"):
                            track.ImageSmall = image.Value;
                            break;
                        case ("medium"):
                            track.ImageMedium = image.Value;
                            break;
                        case ("large"):
                            track.ImageLarge = image.Value;
                            break;
                        case ("extralarge"):
                            track.ImageExtraLarge = image.Value;
                            break;
                    }
                }

                tracks.Add(track);
            }

            return tracks;
        }

        /// <summary>
        /// Реализация track.getInfo
        /// </summary>
        /// <param name="artist">Имя испонителя</param>
        /// <param name="title">Название трека</param>
        /// <param name="autoCorrect">Автокоррекция</param>
        /// <returns>LastFmTrack мета информация по треку</returns>
        public LastFmTrack TrackGetInfo(string artist, string title, bool autoCorrect)
        {
            // The track title is always sent and the artist only when non-empty; this lookup has
            // no mbid path.
            var parameters = new Dictionary<string, string> { { "track", title } };
            if (!string.IsNullOrEmpty(artist))
            {
                parameters.Add("artist", artist);
            }

            if (autoCorrect)
            {
                parameters.Add("autocorrect", "1");
            }

            var response = this.Invoke("track.getinfo", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var trackInfo = new LastFmTrack();
            var track = doc.Element("track");
            trackInfo.Title = track.Element("name").Value;
            var trackArtist = new LastFmArtist();
            // name and mbid under track/artist are both required.
            trackArtist.Name = track.Element("artist").Element("name").Value;
            trackArtist.Mbid = track.Element("artist").Element("mbid").Value;
            trackInfo.Artist = trackArtist;

            // The album part is optional. When present, its title comes from a title child rather
            // than name, and its artist is read as plain text.
            if (track.Element("album") != null)
            {
                var album = new LastFmAlbum();
                album.Title = track.Element("album").Element("title").Value;
                album.Artist = track.Element("album").Element("artist").Value;
                trackInfo.Album = album;
            }

            if (track.Element("album") != null)
            {
                // The track's images come from the album element, so a track without album data
                // gets no image URLs.
                foreach (var image in track.Element("album").Elements("image"))
                {
                    switch (image.Attribute("size").Value)
                    {
                        case ("small"):
                            trackInfo.ImageSmall = image.Value;
                            break;
                        case ("medium"):
                            trackInfo.ImageMedium = image.Value;
                            break;
                        case ("large"):
                            trackInfo.ImageLarge = image.Value;
                            break;
                        case ("extralarge"):
                            trackInfo.ImageExtraLarge = image.Value;
                            break;
                    }
                }
            }

            return trackInfo;
        }

        /// <summary>
        /// Реализация artist.getInfo
        /// </summary>
        /// <param name="artist">Имя исполнителя</param>
        /// <param name="mbid">MBID исполнителя</param>
        /// <param name="autoCorrect">Автокоррекция имени исполнителя</param>
        /// <returns>LastFmArtist мета информация по исполнителю</returns>
        public LastFmArtist ArtistGetInfo(string artist, string mbid, bool autoCorrect)
        {
            var parameters = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(mbid))
            {
                parameters.Add("mbid", mbid);
            }
            else
            {
                parameters.Add("artist", artist);
            }

            if (autoCorrect)
            {
                parameters.Add("autocorrect", "1");
            }

            // Only the name and four image sizes are filled from this reply; Mbid is not read, and
            // an image marked mega is ignored.
            var response = this.Invoke("artist.getinfo", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var artistInfo = new LastFmArtist();
            var a = doc.Element("artist");
            artistInfo.Name = a.Element("name").Value;

            // Elements limits the loop to images directly under the artist element, so images on
            // deeper nested elements cannot overwrite these.
            foreach (var image in a.Elements("image"))
            {
                switch (image.Attribute("size").Value)
                {
                    case ("small"):
                        artistInfo.ImageSmall = image.Value;
                        break;
                    case ("medium"):
                        artistInfo.ImageMedium = image.Value;
                        break;
                    case ("large"):
                        artistInfo.ImageLarge = image.Value;
                        break;
                    case ("extralarge"):
                        artistInfo.ImageExtraLarge = image.Value;
                        break;
                }
            }

            return artistInfo;
        }

        /// <summary>
        /// Реализация artist.getInfo (получение биографии)
        /// </summary>
        /// <param name="artist">Имя исполнителя</param>
        /// <param name="mbid">MBID исполнителя</param>
        /// <param name="autoCorrect">Автокоррекция имени исполнителя</param>
        /// <returns>Текст биографии</returns>
        public string ArtistGetBio(string artist, string mbid, bool autoCorrect)
        {
            var parameters = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(mbid))
            {
                parameters.Add("mbid", mbid);
            }
            else
            {
                parameters.Add("artist", artist);
            }

            // The biography is requested with lang=ru; ArtistGetInfo sends no lang parameter for
            // the same method.
            parameters.Add("lang", "ru");

            if (autoCorrect)
            {
                parameters.Add("autocorrect", "1");
            }

            var response = this.Invoke("artist.getinfo", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            // The path artist/bio/content must exist in the reply.
            var bioContent = doc.Element("artist").Element("bio").Element("content");
            // The content arrives HTML-escaped. Decoding turns entities such as "&amp;" back into
            // "&", but any HTML tags in the text remain.
            return WebUtility.HtmlDecode(bioContent.Value);
        }

        /// <summary>
        /// Реализация artist.getimages
        /// </summary>
        /// <param name="artist">Имя исполнителя</param>
        /// <param name="mbid">MBID исполнителя</param>
        /// <param name="limit">Количество изображений (по умолчанию 50)</param>
        /// <param name="autoCorrect">Автокоррекция имени исполнителя</param>
        /// <param name="small">True - минимальное изображения</param>
        /// <returns>URL изображения</returns>
        public string ArtistGetRandomImage(string artist, string mbid, int limit, bool autoCorrect, bool small)
        {
            var parameters = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(mbid))
            {
                parameters.Add("mbid", mbid);
            }
            else
            {
                parameters.Add("artist", artist);
            }

            if (autoCorrect)
            {
                parameters.Add("autocorrect", "1");
            }

            if (limit > 0)
            {
                parameters.Add("limit", limit.ToString());
            }

            var response = this.Invoke("artist.getimages", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var imageUrls = new List<string>();
            // Every image element found at any depth must have a sizes child with at least one
            // size element.
            foreach (var image in doc.Descendants("image"))
            {
                if (!small)
                {
                    // When small is false, the first listed size is taken, so the result depends
                    // on the order in which the reply lists its sizes.
                    imageUrls.Add(image.Element("sizes").Elements("size").First().Value);
                }
                else
                {
                    imageUrls.Add(image.Element("sizes").Elements("size").Where(x => x.Attribute("name").Value == "large").First().Value);
                }
            }

            // One URL is picked uniformly: Next(n) returns a value from 0 to n-1, so 3 URLs give
            // index 0, 1 or 2. With no images the result is null, the same as a failed call.
            if (imageUrls.Count > 0)
            {
                // Seeding from Environment.TickCount means calls within the same tick pick the
                // same index when their lists have the same length.
                var r = new Random(Environment.TickCount);
                return imageUrls[r.Next(imageUrls.Count)];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Реализация track.scrobble
        /// </summary>
        /// <param name="track">Название трека</param>
        /// <param name="timeStamp">Время при воспроизведении</param>
        /// <param name="artist">Имя исполнителя</param>
        public void TrackScrobble(string track, string timeStamp, string artist)
        {
            // Every '&' in track and artist is replaced by "and" with no spaces added: "Rock &
            // Roll" becomes "Rock and Roll", but "A&B" becomes "AandB". The replacement happens
            // before signing, so the signature covers the changed text; track and artist must not
            // be null.
            var parameters = new Dictionary<string, string> { { "track", track.Replace("&", "and") } };
            parameters.Add("timestamp", timeStamp);
            parameters.Add("artist", artist.Replace("&", "and"));
            parameters.Add("api_key", this.ApiKey);
            // sk is the SessionKey set by AuthGetSession; if none was obtained, EncodeValue sends
            // it as an empty value.
            parameters.Add("sk", this.SessionKey);
            // api_sig is added after every other field, so BuildSig sees the full set of fields
            // that is sent.
            parameters.Add("api_sig", LastFmUtils.BuildSig(this.ApiSecret, "track.scrobble", parameters));

            // The reply is not examined, so the caller gets no signal of success or failure.
            this.InvokePost(parameters);
        }

        /// <summary>
        /// Реализация track.updateNowPlaying
        /// </summary>
        /// <param name="track">Название трека</param>
        /// <param name="artist">Имя исполнителя</param>
        /// <param name="duration">Длительность трека</param>
        public void TrackUpdateNowPlaying(string track, string artist, int duration)
        {
            var parameters = new Dictionary<string, string> { { "track", track.Replace("&", "and") } };
            parameters.Add("artist", artist.Replace("&", "and"));
            // duration is included only when positive, and it is added before signing, so api_sig
            // covers it.
            if (duration > 0)
            {
                parameters.Add("duration", duration.ToString());
            }

            parameters.Add("api_key", this.ApiKey);
            parameters.Add("sk", this.SessionKey);
            // As in TrackScrobble, the signature is built last from the complete dictionary, and
            // the POST's reply is not examined.
            parameters.Add("api_sig", LastFmUtils.BuildSig(this.ApiSecret, "track.updateNowPlaying", parameters));

            this.InvokePost(parameters);
        }

        /// <summary>
        /// Реализация chart.getTopArtists
        /// </summary>
        /// <param name="limit">Limit</param>
        /// <returns>List of LastFmArtist</returns>
        public List<LastFmArtist> ChartGetTopArtists(int limit)
        {
            // Without a positive limit the dictionary stays empty, so Invoke sends only the method
            // and api_key.
            var parameters = new Dictionary<string, string>();
            if (limit > 0)
            {
                parameters.Add("limit", limit.ToString());
            }

            var response = this.Invoke("chart.getTopArtists", parameters);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            var doc = XElement.Parse(response);
            var artists = new List<LastFmArtist>();
            // Artists with an empty mbid are dropped, so fewer than limit entries may come back;
            // listeners is not read here.
            foreach (var e in doc.Descendants("artist"))
            {
                // нужно получить MBID, и если он отсутствует - не надо добавлять
                if (string.IsNullOrEmpty(e.Element("mbid").Value))
                {
                    continue;
                }

                var artist = new LastFmArtist();
                artist.Name = e.Element("name").Value;
                artist.Mbid = e.Element("mbid").Value;

                foreach (var image in e.Elements("image"))
                {
                    switch (image.Attribute("size").Value)
                    {
                        case ("small"):
                            artist.ImageSmall = image.Value;
                            break;
                        case ("medium"):
                            artist.ImageMedium = image.Value;
                            break;
                        case ("large"):
                            artist.ImageLarge = image.Value;
                            break;
                        case ("extralarge"):
                            artist.ImageExtraLarge = image.Value;
                            break;
                        case ("mega"):
                            artist.ImageMega = image.Value;
                            break;
                    }
                }

                artists.Add(artist);
            }

            return artists;
        }
    }
}
