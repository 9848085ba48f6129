using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using ImageMagick;
using MosaicManagerServer;
using Xunit;

namespace MosaicManagerServer.Tests
{
    /// <summary>
    /// The real server, as Program.Main joins it, on a free loopback port of its own.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public string Prefix { get; }
        private readonly MosaicEventServer server;
        public HttpClient Client { get; }

        /// <summary>S3 is out of reach in tests: one attempt, so a call to it fails at once (the SDK's default retries take ~35 s).</summary>
        static ServerFixture()
        {
            Environment.SetEnvironmentVariable("AWS_RETRY_MODE", "standard");
            Environment.SetEnvironmentVariable("AWS_MAX_ATTEMPTS", "1");
        }

        public ServerFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server = new MosaicEventServer(SendResponse.sendResponse, Prefix);
            server.Run();
            Client = new HttpClient { BaseAddress = new Uri(Prefix), Timeout = TimeSpan.FromMinutes(3) };
        }

        public string Get(string segment) => Client.GetStringAsync(segment).Result;

        /// <summary>POST a body a=v1&amp;b=v2..., each value URL-encoded, as the app does.</summary>
        public string Post(string segment, params string[] values)
        {
            var body = string.Join("&", values.Select((v, i) => (char)('a' + i) + "=" + WebUtility.UrlEncode(v)));
            var content = new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
            return Client.PostAsync(segment, content).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Writes a plain-colour JPEG, its folder made when missing, and gives its path.</summary>
        public static string Jpeg(string path, string color, int width, int height)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var image = new MagickImage(new MagickColor(color), (uint)width, (uint)height)) image.Write(path, MagickFormat.Jpeg);
            return path;
        }

        public void Dispose()
        {
            server.Stop();
            Client.Dispose();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
