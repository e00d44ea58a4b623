// Stand-in for the web services (VK, Last.fm, Echonest, Zune, the player service): the shapes
// shared by the proxy server and the per-host handlers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    /// <summary>
    /// One request as the handlers see it, already taken out of the proxy or tunnel.
    /// </summary>
    public sealed class StandInRequest
    {
        /// <summary>"GET" or "POST".</summary>
        public string Method { get; set; }

        /// <summary>"http" or "https".</summary>
        public string Scheme { get; set; }

        /// <summary>Lower-case host name without the port, such as "api.vk.com".</summary>
        public string Host { get; set; }

        /// <summary>The path without the query, such as "/method/audio.get".</summary>
        public string Path { get; set; }

        /// <summary>Query parameters, URL-decoded.</summary>
        public Dictionary<string, string> Query { get; set; } = new Dictionary<string, string>();

        /// <summary>The query as sent, still URL-encoded (null if none): for names given more than once.</summary>
        public string RawQuery { get; set; }

        /// <summary>Body parameters of an application/x-www-form-urlencoded POST, URL-decoded.</summary>
        public Dictionary<string, string> Form { get; set; } = new Dictionary<string, string>();

        public byte[] Body { get; set; } = new byte[0];

        /// <summary>
        /// A body parameter, else a query parameter, else null.
        /// </summary>
        public string Param(string name)
        {
            string value;
            if (Form.TryGetValue(name, out value)) return value;
            if (Query.TryGetValue(name, out value)) return value;
            return null;
        }

        /// <summary>
        /// Every parameter, body ones over query ones.
        /// </summary>
        public Dictionary<string, string> AllParams()
        {
            var all = new Dictionary<string, string>(Query);
            foreach (var pair in Form) all[pair.Key] = pair.Value;
            return all;
        }
    }

    public sealed class StandInResponse
    {
        public int Status { get; set; } = 200;

        public string ContentType { get; set; } = "text/plain; charset=utf-8";

        public byte[] Body { get; set; } = new byte[0];

        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        public static StandInResponse Text(string text, string contentType = "text/plain; charset=utf-8", int status = 200)
        {
            return new StandInResponse { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text ?? "") };
        }

        public static StandInResponse Json(JToken json)
        {
            return Text(json.ToString(Newtonsoft.Json.Formatting.None), "application/json; charset=utf-8");
        }

        public static StandInResponse Bytes(byte[] body, string contentType)
        {
            return new StandInResponse { ContentType = contentType, Body = body };
        }

        public static StandInResponse Redirect(string location)
        {
            var response = Text("", status: 302);
            response.Headers["Location"] = location;
            return response;
        }

        public static StandInResponse NotFound()
        {
            return Text("Not found", status: 404);
        }
    }

    /// <summary>
    /// Answers for one or more hosts. Every class implementing it with a constructor taking
    /// StandInData is created by StandInHandlers.Create.
    /// </summary>
    public interface IHostHandler
    {
        IEnumerable<string> Hosts { get; }

        StandInResponse Handle(StandInRequest request);
    }

    /// <summary>
    /// The data file, loaded once a server; handlers read and change it under its lock.
    /// </summary>
    public sealed class StandInData
    {
        public StandInData(string path)
        {
            Root = JObject.Parse(File.ReadAllText(path));
        }

        /// <summary>Sections: "vk" (the VK handlers), "music" and "player" (the others).</summary>
        public JObject Root { get; private set; }

        public object Lock { get; } = new object();
    }

    public static class StandInHandlers
    {
        /// <summary>
        /// One instance of every handler class in this assembly, keyed by each host it names.
        /// </summary>
        public static Dictionary<string, IHostHandler> Create(StandInData data)
        {
            var handlers = new Dictionary<string, IHostHandler>(StringComparer.OrdinalIgnoreCase);
            foreach (var type in typeof(IHostHandler).Assembly.GetTypes()
                         .Where(t => typeof(IHostHandler).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
            {
                var handler = (IHostHandler)Activator.CreateInstance(type, data);
                foreach (var host in handler.Hosts) handlers[host] = handler;
            }
            return handlers;
        }
    }
}
