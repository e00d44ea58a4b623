// Stand-in for the web services (VK, Last.fm, Echonest, Zune, the player service) that the
// libraries and the player call, which cannot be reached from here. Started on its own it runs
// the proxy server until stopped (Ctrl+C):
//   dotnet run --project stubs/ServiceStandIn [port] [data.json]
// It prints the proxy address and writes its certificate to standin.cer in the current folder,
// so that a machine can use it as its HTTP proxy and trust that certificate.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ServiceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 0;
            var dataPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");

            using (var server = new StandInServer(dataPath, port))
            {
                server.Start();
                var certificatePath = Path.GetFullPath("standin.cer");
                File.WriteAllBytes(certificatePath, server.Certificate.Export(X509ContentType.Cert));
                Console.WriteLine("Service stand-in: HTTP proxy at " + server.ProxyAddress);
                Console.WriteLine("Certificate written to " + certificatePath);
                Console.WriteLine("Press Ctrl+C to stop.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
