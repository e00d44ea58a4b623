using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using ServiceStandIn;
using Xunit;

namespace Meridian.Tests
{
    /// <summary>
    /// Starts the service stand-in once for every test in the "StandIn" collection, points
    /// WebRequest.DefaultWebProxy at it and trusts exactly its certificate.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        public StandInFixture()
        {
            Server = new StandInServer(Path.Combine(AppContext.BaseDirectory, "data.json"));
            Server.Start();
            WebRequest.DefaultWebProxy = new WebProxy(Server.ProxyAddress);
            var thumbprint = Server.Certificate.Thumbprint;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate != null && certificate.GetCertHashString() == thumbprint;
        }

        public StandInServer Server { get; private set; }

        /// <summary>The data file as the stand-in holds it, with every change made so far.</summary>
        public StandInData Data
        {
            get { return Server.Data; }
        }

        /// <summary>An artist of the data file's "music" section, by name.</summary>
        public JToken MusicArtist(string name)
        {
            return Data.Root["music"]["artists"].First(a => (string)a["name"] == name);
        }

        public void Dispose()
        {
            ServicePointManager.ServerCertificateValidationCallback = null;
            WebRequest.DefaultWebProxy = null;
            Server.Dispose();
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
