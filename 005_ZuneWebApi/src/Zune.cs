/*
 * Builds catalog request URLs under a fixed base address, fetches them with HTTP GET and reads the
 * returned Atom XML into artist records. Invoke is the shared step: SearchArtist and GetArtistInfo
 * hand it a path and optional query pairs, then parse the text it returns. GetImageUrl only
 * composes an address and sends no request. Search strips the "urn:uuid:" prefix from ids so they
 * can be passed straight back to GetArtistInfo or GetImageUrl, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ZuneWebApi
{
    /// <summary>
    /// Usage: http://catalog.zune.net/v3.2/en-US/music/artist/baba37fc-e604-4451-9a27-53f57e387d85
    /// </summary>
    public class Zune
    {
        
        /// <summary>
        /// Joins the base URL, the method text and the query pairs, sends a GET and returns the
        /// body text; it returns null when the request or response step throws and an empty string
        /// when only reading the body throws.
        /// </summary>
        private string Invoke(string method, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(ZuneConst.MethodUrlBase);
            if (!string.IsNullOrEmpty(method))
            {
                builder.Append(method);
            }
            // Keys are appended as given and values escaped, each pair followed by '&'.
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    builder.Append(param.Key);
                    builder.Append('=');
                    builder.Append(Uri.EscapeDataString(param.Value));
                    builder.Append("&");
                }
            }

            // Drops the separator left after the last pair, so base + "?" with prefix=abc and
            // includeMovies=false ends as "?prefix=abc&includeMovies=false"; a URL with no pairs
            // is left unchanged.
            if (builder[builder.Length - 1] == '&')
            {
                builder = builder.Remove(builder.Length - 1, 1);
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(builder.ToString());
            request.Method = "GET";

            try
            {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string ret;
                try
                {
                    ret = reader.ReadToEnd();
                }
                catch (Exception)
                {
                    ret = string.Empty;
                }
                // Closing the reader closes the response and frees its connection.
                reader.Close();
                return ret;
            }
            catch (Exception)
            {
                return null;
            }
            
        }

        /// <summary>
        /// Example: http://catalog.zune.net/v3.2/en-US/?prefix=迪&includeTracks=false&includeAlbums=false&includeMovies=false
        /// </summary>
        public List<ZuneArtist> SearchArtist(string q)
        {
            // Only prefix carries caller text; the three include flags are always sent as "false".
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("prefix", q);
            parameters.Add("includeTracks", "false");
            parameters.Add("includeAlbums", "false");
            parameters.Add("includeMovies", "false");

            // Passing "?" as the method starts the query string directly after the base URL.
            string content = Invoke("?", parameters);
            XDocument xdoc = XDocument.Parse(content);
            if (xdoc.Root == null)
            {
                return null;
            }
            
            List<ZuneArtist> ret = new List<ZuneArtist>();
            // Only direct entry children of the feed root in the Atom namespace are examined.
            var entries = xdoc.Root.Elements(XName.Get("entry", "http://www.w3.org/2005/Atom"));
            foreach (XElement xentry in entries)
            {
                if (xentry.Element(XName.Get("type", "http://schemas.zune.net/catalog/2008/3")).Value != "Artist")
                {
                    //only picking Artist
                    continue;
                }

                ZuneArtist artist = new ZuneArtist();
                artist.Name  = xentry.Element(XName.Get("title", "http://www.w3.org/2005/Atom")).Value;
                // Removing the "urn:uuid:" prefix leaves the bare id, which is the form
                // GetArtistInfo and GetImageUrl put into their paths.
                artist.Id = xentry.Element(XName.Get("id", "http://www.w3.org/2005/Atom")).Value.Replace("urn:uuid:", "");
                ret.Add(artist);
            }

            return ret;
        }


        /// <summary>
        /// http://catalog.zune.net/v3.2/en-US/music/artist/71e9fdcb-09e2-4038-9b86-d41434ba3649
        /// </summary>
        public ZuneArtist GetArtistInfo(string id)
        { 
            // The id is placed into the path without escaping.
            string content = Invoke("music/artist/" + id, null);

            XDocument xdoc = XDocument.Parse(content);
            if (xdoc.Root == null)
            {
                return null;
            }

            // Id comes from the argument rather than the response; Name and both image ids stay
            // null when their elements are missing.
            ZuneArtist ret = new ZuneArtist();
            ret.Id = id;
            var titleEl = xdoc.Root.Element(XName.Get("title", "http://www.w3.org/2005/Atom"));
            if (titleEl != null)
            {
                ret.Name = titleEl.Value;
            }
            var bgEl = xdoc.Root.Element(XName.Get("backgroundImage", "http://schemas.zune.net/catalog/music/2007/10"));
            if (bgEl != null)
            {
                ret.BackgroundImageId = bgEl.Element(XName.Get("id", "http://schemas.zune.net/catalog/music/2007/10")).Value.Replace("urn:uuid:", "");
            }
            var dbgEl = xdoc.Root.Element(XName.Get("deviceBackgroundImage", "http://schemas.zune.net/catalog/music/2007/10"));
            if (dbgEl != null)
            {
                ret.DeviceBackgroundImageId = dbgEl.Element(XName.Get("id", "http://schemas.zune.net/catalog/music/2007/10")).Value.Replace("urn:uuid:", "");
            }

            return ret;
        }

        /// <summary>
        /// Composes the address without a request, e.g. width 400 and height 300 give base +
        /// "image/" + id + "?width=400&amp;height=300"; the id is not escaped.
        /// </summary>
        public string GetImageUrl(string id, int width, int height)
        { 
            //equals: http://catalog.zune.net/v3.2/en-US/image/00043e70-1401-4600-a11e-3e9c441dffde?width=400&height=300

            return ZuneConst.MethodUrlBase + "image/" + id + "?width=" + width + "&height=" + height;
        }
    }
}
