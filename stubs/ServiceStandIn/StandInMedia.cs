// Stand-in for the web services (Last.fm, Echonest, Zune, the player service): what their
// handlers share - the blank images and silent sound they serve, MD5 and lookups in the data.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public static class StandInMedia
    {
        /// <summary>A white PNG of the given size (1-bit greyscale), bounded to 1..2000 pixels a side.</summary>
        public static byte[] BlankPng(int width, int height)
        {
            width = Math.Max(1, Math.Min(2000, width));
            height = Math.Max(1, Math.Min(2000, height));
            var rows = new MemoryStream();
            using (var z = new ZLibStream(rows, CompressionLevel.Optimal, true))
            {
                var row = Enumerable.Repeat((byte)0xFF, 1 + (width + 7) / 8).ToArray();
                row[0] = 0; // filter: none
                for (var y = 0; y < height; y++) z.Write(row, 0, row.Length);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            Chunk(png, "IHDR", BigEndian(width).Concat(BigEndian(height)).Concat(new byte[] { 1, 0, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", rows.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>A WAV of the given length of silence (8 kHz, 16-bit, mono).</summary>
        public static byte[] SilentWav(int seconds)
        {
            var size = 16000 * seconds;
            var wav = new MemoryStream();
            var w = new BinaryWriter(wav);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + size); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(size); w.Write(new byte[size]);
            return wav.ToArray();
        }

        /// <summary>32 lower-case hex characters.</summary>
        public static string Md5(byte[] bytes)
        {
            return string.Concat(MD5.HashData(bytes).Select(b => b.ToString("x2")));
        }

        public static string Md5(string text)
        {
            return Md5(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>A number parameter, or the default when absent or not a number.</summary>
        public static int Int(string text, int defaultValue)
        {
            int value;
            return int.TryParse(text, out value) ? value : defaultValue;
        }

        /// <summary>A parameter that is there and not empty, else null.</summary>
        public static string Get(Dictionary<string, string> p, string name)
        {
            string value;
            return p.TryGetValue(name, out value) && value.Length > 0 ? value : null;
        }

        /// <summary>"Aurora Fields" -> "aurora-fields": the names of images handed out.</summary>
        public static string Slug(string name)
        {
            return string.Join("-", name.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>The artists of the "music" section.</summary>
        public static JObject[] Artists(StandInData data)
        {
            return data.Root["music"]["artists"].Cast<JObject>().ToArray();
        }

        /// <summary>The tracks of every album of an artist of the "music" section.</summary>
        public static IEnumerable<JToken> Tracks(JToken artist)
        {
            return artist["albums"].SelectMany(b => b["tracks"]);
        }

        public static bool Same(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static void Chunk(Stream png, string type, byte[] content)
        {
            var typed = Encoding.ASCII.GetBytes(type).Concat(content).ToArray();
            png.Write(BigEndian(content.Length), 0, 4);
            png.Write(typed, 0, typed.Length);
            uint crc = 0xFFFFFFFF;
            foreach (var b in typed)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            png.Write(BigEndian((int)~crc), 0, 4);
        }
    }
}
