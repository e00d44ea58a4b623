// Stand-in for the Zune catalog web service (catalog.zune.net, Atom XML): artist search by prefix,
// artist entries with their background image ids, and those images (served blank, at the size
// asked). Answers come from the "zune" entries of the artists in the "music" section.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public sealed class ZuneHandler : IHostHandler
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Music = "http://schemas.zune.net/catalog/music/2007/10";
        private static readonly XNamespace Catalog = "http://schemas.zune.net/catalog/2008/3";
        private readonly StandInData data;

        public ZuneHandler(StandInData data)
        {
            this.data = data;
        }

        public IEnumerable<string> Hosts
        {
            get { return new[] { "catalog.zune.net" }; }
        }

        public StandInResponse Handle(StandInRequest request)
        {
            lock (data.Lock)
            {
                // /v3.2/<culture>/, /v3.2/<culture>/music/artist/<id>, /v3.2/<culture>/image/<id>
                var path = request.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (path.Length < 2 || path[0] != "v3.2") return null;
                var zune = StandInMedia.Artists(data).Where(a => a["zune"] != null).ToList();
                if (path.Length == 2)
                {
                    var prefix = (request.Param("prefix") ?? "").Trim();
                    // names whose start, or the start of one of their words, is the prefix
                    var found = zune.Where(a => prefix.Length > 0 && ((string)a["name"]).Split(' ').Append((string)a["name"])
                        .Any(w => w.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
                    return Feed(new XElement(Atom + "feed", new XAttribute(XNamespace.Xmlns + "a", Atom), new XAttribute("xmlns", Music),
                        new XElement(Atom + "title", new XAttribute("type", "text"), prefix), new XElement(Atom + "id", "tag:catalog.zune.net,2008/3:search"),
                        new XElement(Atom + "updated", DateTime.UtcNow.ToString("s") + "Z"),
                        found.Select(a => new XElement(Atom + "entry", new XElement(Atom + "title", new XAttribute("type", "text"), (string)a["name"]),
                            new XElement(Atom + "id", "urn:uuid:" + a["zune"]["id"]), new XElement(Catalog + "type", "Artist")))));
                }
                if (path.Length == 5 && path[2] == "music" && path[3] == "artist")
                {
                    var artist = zune.FirstOrDefault(a => string.Equals((string)a["zune"]["id"], path[4], StringComparison.OrdinalIgnoreCase));
                    if (artist == null) return StandInResponse.NotFound();
                    return Feed(new XElement(Atom + "entry", new XAttribute(XNamespace.Xmlns + "a", Atom), new XAttribute("xmlns", Music),
                        new XElement(Atom + "title", new XAttribute("type", "text"), (string)artist["name"]), new XElement(Atom + "id", "urn:uuid:" + artist["zune"]["id"]),
                        new XElement(Music + "sortName", (string)artist["name"]), ImageId("backgroundImage", artist["zune"]["background"]),
                        ImageId("deviceBackgroundImage", artist["zune"]["deviceBackground"])));
                }
                if (path.Length == 4 && path[2] == "image" && zune.Any(a => Same(a["zune"]["background"], path[3]) || Same(a["zune"]["deviceBackground"], path[3])))
                {
                    return StandInResponse.Bytes(StandInMedia.BlankPng(StandInMedia.Int(request.Param("width"), 480), StandInMedia.Int(request.Param("height"), 480)), "image/png");
                }
                return StandInResponse.NotFound();
            }
        }

        private static XElement ImageId(string name, JToken id)
        {
            return id == null ? null : new XElement(Music + name, new XElement(Music + "id", "urn:uuid:" + id));
        }

        private static bool Same(JToken id, string text)
        {
            return id != null && string.Equals((string)id, text, StringComparison.OrdinalIgnoreCase);
        }

        private static StandInResponse Feed(XElement root)
        {
            return StandInResponse.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root, "application/atom+xml; charset=utf-8");
        }
    }
}
