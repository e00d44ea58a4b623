// Stand-in for the web services (VK, Last.fm, Echonest, Zune, the player service): the proxy
// server. It listens on 127.0.0.1, answers absolute-form requests for the http:// hosts and
// CONNECT tunnels (TLS with a certificate made at start) for the https:// hosts, and hands each
// request to the handler of its host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace ServiceStandIn
{
    public sealed class StandInServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Dictionary<string, IHostHandler> handlers;

        /// <summary>
        /// Loads the data file and makes the certificate; port 0 takes a free port.
        /// </summary>
        public StandInServer(string dataPath, int port = 0)
        {
            Data = new StandInData(dataPath);
            handlers = StandInHandlers.Create(Data);
            Certificate = MakeCertificate(handlers.Keys);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public StandInData Data { get; private set; }

        /// <summary>The self-signed certificate of the TLS tunnels, naming every host.</summary>
        public X509Certificate2 Certificate { get; private set; }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>The address to use as HTTP proxy, such as "http://127.0.0.1:8877".</summary>
        public string ProxyAddress
        {
            get { return "http://127.0.0.1:" + Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>
        /// Each connection gets its own thread, so that blocking reads never wait for pool threads.
        /// </summary>
        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var head = ReadHead(stream);
                    if (head == null) return;
                    var parts = head[0].Split(' ');
                    StandInRequest request;
                    if (parts[0] == "CONNECT")
                    {
                        var host = parts[1].Split(':')[0];
                        var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                        stream.Write(ok, 0, ok.Length);
                        var ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(Certificate);
                        stream = ssl;
                        head = ReadHead(stream);
                        if (head == null) return;
                        request = ParseRequest(head, stream, "https", host);
                    }
                    else
                    {
                        request = ParseRequest(head, stream, "http", null);
                    }
                    // Only one request is read on each connection, and every answer carries
                    // Connection: close, whereas an HTTP/1.1 server by default keeps the
                    // connection open for further requests.
                    WriteResponse(stream, Dispatch(request));
                    stream.Flush();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Stand-in: " + e.Message);
                }
            }
        }

        private StandInResponse Dispatch(StandInRequest request)
        {
            IHostHandler handler;
            // A host with no handler gets a 404 from here, where a real HTTP proxy would forward
            // the request to that host.
            if (!handlers.TryGetValue(request.Host, out handler))
            {
                return StandInResponse.NotFound();
            }
            try
            {
                return handler.Handle(request) ?? StandInResponse.NotFound();
            }
            catch (Exception e)
            {
                return StandInResponse.Text(e.ToString(), status: 500);
            }
        }

        /// <summary>
        /// The request line and header lines up to the empty line; null when the client closed.
        /// </summary>
        private static List<string> ReadHead(Stream stream)
        {
            var lines = new List<string>();
            var line = new List<byte>();
            while (true)
            {
                var b = stream.ReadByte();
                if (b < 0) return null;
                if (b == '\n')
                {
                    var text = Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                    line.Clear();
                    if (text.Length == 0) return lines.Count > 0 ? lines : null;
                    lines.Add(text);
                }
                else
                {
                    line.Add((byte)b);
                }
            }
        }

        /// <summary>
        /// Reads the request line (absolute or origin form), the headers and the body.
        /// </summary>
        private static StandInRequest ParseRequest(List<string> head, Stream stream, string scheme, string host)
        {
            var parts = head[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in head.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            var target = parts[1];
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(target);
                host = uri.Host;
                target = uri.PathAndQuery;
            }
            else if (host == null && headers.ContainsKey("Host"))
            {
                host = headers["Host"].Split(':')[0];
            }

            var request = new StandInRequest { Method = parts[0].ToUpperInvariant(), Scheme = scheme, Host = (host ?? "").ToLowerInvariant() };
            var question = target.IndexOf('?');
            request.Path = question < 0 ? target : target.Substring(0, question);
            if (question >= 0) { request.RawQuery = target.Substring(question + 1); request.Query = ParseForm(request.RawQuery); }

            string lengthText;
            int length;
            // A body is read only by its Content-Length; a chunked body, which HTTP/1.1 allows, is
            // not read at all and the request goes on with no Body and no Form.
            if (headers.TryGetValue("Content-Length", out lengthText) && int.TryParse(lengthText, out length) && length > 0)
            {
                string expect;
                if (headers.TryGetValue("Expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    var goOn = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    stream.Write(goOn, 0, goOn.Length);
                }
                var body = new byte[length];
                var read = 0;
                while (read < length)
                {
                    var n = stream.Read(body, read, length - read);
                    if (n <= 0) break;
                    read += n;
                }
                request.Body = body;
                string type;
                if (!headers.TryGetValue("Content-Type", out type) || type.Contains("x-www-form-urlencoded"))
                {
                    request.Form = ParseForm(Encoding.UTF8.GetString(body, 0, read));
                }
            }
            return request;
        }

        /// <summary>
        /// "a=1&amp;b=x%20y" into pairs, URL-decoded as UTF-8; a later repeat of a name wins.
        /// </summary>
        public static Dictionary<string, string> ParseForm(string text)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var name = equals < 0 ? pair : pair.Substring(0, equals);
                var value = equals < 0 ? "" : pair.Substring(equals + 1);
                result[Decode(name)] = Decode(value);
            }
            return result;
        }

        private static string Decode(string text)
        {
            try
            {
                return Uri.UnescapeDataString(text.Replace('+', ' '));
            }
            catch (Exception)
            {
                return text;
            }
        }

        private static void WriteResponse(Stream stream, StandInResponse response)
        {
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(response.Status).Append(' ').Append(Reason(response.Status)).Append("\r\n");
            head.Append("Content-Type: ").Append(response.ContentType).Append("\r\n");
            head.Append("Content-Length: ").Append(response.Body.Length).Append("\r\n");
            head.Append("Connection: close\r\n");
            foreach (var header in response.Headers)
            {
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
            head.Append("\r\n");
            var bytes = Encoding.UTF8.GetBytes(head.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(response.Body, 0, response.Body.Length);
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 302: return "Found";
                case 400: return "Bad Request";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                // Statuses not listed get the phrase OK below 400 and Error from 400 up, so a
                // handler failure is sent as "500 Error" rather than the standard "500 Internal
                // Server Error".
                default: return status < 400 ? "OK" : "Error";
            }
        }

        /// <summary>
        /// A self-signed server certificate with a subject alternative name for each host.
        /// </summary>
        private static X509Certificate2 MakeCertificate(IEnumerable<string> hosts)
        {
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=ServiceStandIn", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                foreach (var host in hosts) names.AddDnsName(host);
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    // Reloaded from PKCS#12 so that SslStream can use the private key on Windows too.
                    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}
