using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using ImageMagick;
using Newtonsoft.Json.Linq;
using Serialization;
using Xunit;

namespace MosaicManagerServer.Tests
{
    /// <summary>
    /// The S3 stand-in for these tests: they start s3rver themselves (stubs/s3rver/s3rver.js: s3rver as `npm ci`
    /// installs it, decoding the SDK's aws-chunked uploads) on a free loopback port with a temp folder and the
    /// buckets the code names, and point the AWS SDK at it in-process through AWS_ENDPOINT_URL_S3 and
    /// AWSCredential's variables; all is undone after.
    /// </summary>
    public class S3rverFixture : IDisposable
    {
        private static readonly string[] Variables = { "AWS_ENDPOINT_URL_S3", "AWS_ACCESS_KEY_ID", "AWS_SECRET_ACCESS_KEY" };
        private readonly string[] before = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "t7_s3rver_" + Guid.NewGuid().ToString("N"));
        private readonly Process s3rver;

        public S3rverFixture()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (root != null && !File.Exists(Path.Combine(root, "package.json"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            if (!Directory.Exists(Path.Combine(root ?? ".", "node_modules", "s3rver"))) throw new InvalidOperationException("s3rver is missing: run `npm ci` at the repository root.");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(folder);
            var buckets = string.Join(" ", new[] { "example-app-data", "example-app-releases", "your-bucket-name", "soft-mosaic-remote" }.Select(b => "--configure-bucket " + b));
            s3rver = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(root, "stubs", "s3rver", "s3rver.js")}\" -d \"{folder}\" -a 127.0.0.1 -p {port} -s {buckets}") { UseShellExecute = false });
            for (var until = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100))
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) when (DateTime.Now < until && !s3rver.HasExited) { }
            }
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "S3RVER");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "S3RVER");
        }

        public AmazonS3Client Client() => new AmazonS3Client(AWSCredential.access_key, AWSCredential.secret_key, RegionEndpoint.EUWest1);

        public List<string> Keys(string bucket, string prefix)
        {
            using (var client = Client())
                return client.ListObjects(new ListObjectsRequest { BucketName = bucket, Prefix = prefix }).S3Objects.Select(o => o.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        public void Dispose()
        {
            for (var i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], before[i]);
            if (!s3rver.HasExited) { s3rver.Kill(); s3rver.WaitForExit(5000); }
            Directory.Delete(folder, true);
        }
    }

    /// <summary>S3 upload and deletion, update check, viewer data naming the uploaded keys.</summary>
    [Collection("server")]
    public class S3Tests : IDisposable, IClassFixture<S3rverFixture>
    {
        private readonly ServerFixture server;
        private readonly S3rverFixture s3;
        private readonly List<string> folders = new List<string>();
        private readonly string uid = "t7-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly (Identification, string, string, bool) before = (SendResponse.ID, SendResponse.UniqueID, SendResponse.AppLocalFolderPath, WhatToUploadOnS3Management.CanAddAStep);

        public S3Tests(ServerFixture server, S3rverFixture s3)
        {
            this.server = server;
            this.s3 = s3;
            Assert.Equal("done", server.Post("uniqueID/", uid));
        }

        public void Dispose()
        {
            server.Get("stopUpload/");
            if (SendResponse.Watcher != null) server.Get("stopWatching/");
            foreach (var f in folders.Where(Directory.Exists)) Directory.Delete(f, true);
            (SendResponse.ID, SendResponse.UniqueID, SendResponse.AppLocalFolderPath, WhatToUploadOnS3Management.CanAddAStep) = before;
            SendResponse.TheEvent = null;
        }

        private static string Md5(string path)
        {
            using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLower();
        }

        /// <summary>A 4x4 MustUpload event (one tile: under the demo's 15 %) holding tile C1R1 as the tile pipeline leaves it (ImageProcessing.Run), its step in whatToUpload.txt.</summary>
        private (string name, string folder, string source) EventWithATile()
        {
            var name = "t7_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var folder = Path.Combine(Constants.mosaicDirectory, name);
            folders.Add(folder);
            var source = Path.Combine(folder, "photo.jpg");
            ServerFixture.Jpeg(Path.Combine(folder, Constants.overlayFileName), "gray", 40, 40);
            ServerFixture.Jpeg(Path.Combine(folder, Constants.backgroundFileName), "white", 40, 40);
            ServerFixture.Jpeg(source, "red", 8, 8);
            ServerFixture.Jpeg(Path.Combine(folder, Constants.croppedDirectory, "photo.jpg"), "orange", 8, 8);
            ServerFixture.Jpeg(Path.Combine(folder, Constants.tilesDirectory, "C1R1.jpg"), "blue", 8, 8);
            ServerFixture.Jpeg(Path.Combine(folder, Constants.tilesDirectory, "C1R1.WT"), "green", 8, 8);
            File.WriteAllText(Path.Combine(folder, Constants.tilesDirectory, "C1R1.txt"), source);
            ServerFixture.Jpeg(Path.Combine(folder, Constants.digitalDirectory, "Background_C1R1_1.jpg"), "yellow", 8, 8);
            File.WriteAllText(Path.Combine(folder, "whatToUpload.txt"), "C1R1" + Environment.NewLine);
            return (name, folder, source);
        }

        private static string Mev(string name)
        {
            var folder = Path.Combine(Constants.mosaicDirectory, name);
            return new MosaicEvent
            {
                Name = name, Columns = 4, Rows = 4, Folder = folder, Overlay = Path.Combine(folder, Constants.overlayFileName),
                Background = Path.Combine(folder, Constants.backgroundFileName), WhereToSaveMosaic = Path.Combine(folder, Constants.tilesDirectory),
                NumberOfTilesPerPicture = 1, Parameter1 = 80, Parameter2 = 40, Hours = 4, IsItADigitalEvent = true, MustUpload = true
            }.ToJSONString();
        }

        private void WaitForNoStep(string name)
        {
            for (var until = DateTime.Now.AddSeconds(30); server.Post("readUploadFile/", name) != Constants.noSteps; Thread.Sleep(200))
                Assert.True(DateTime.Now < until, "the step was not uploaded: " + server.Post("readUploadFile/", name));
        }

        [Fact]
        public void UploadPutsEveryFileOfAStepInTheBucketAndErasesItsLine()
        {
            var (name, folder, source) = EventWithATile();
            var prefix = uid + "/" + name + "/";
            Assert.Equal("C1R1", server.Post("readUploadFile/", name).Trim());

            Assert.Equal("done", server.Post("startUpload/", Mev(name)));
            WaitForNoStep(name);
            Assert.Equal("done", server.Get("stopUpload/"));
            Assert.Equal(new[]
            {
                prefix + "Tiles/C1R1_" + Md5(Path.Combine(folder, Constants.tilesDirectory, "C1R1.WT")) + ".jpg",
                prefix + "cropped/C1R1_" + Md5(Path.Combine(folder, Constants.croppedDirectory, "photo.jpg")) + ".jpg",
                prefix + "digital/Background_C1R1_1.jpg",
                prefix + "sources/C1R1_" + Md5(source) + ".jpg",
            }, s3.Keys("example-app-data", prefix));
            using (var client = s3.Client())
            using (var got = client.GetObject("example-app-data", prefix + "sources/C1R1_" + Md5(source) + ".jpg"))
            using (var bytes = new MemoryStream())
            {
                got.ResponseStream.CopyTo(bytes);
                Assert.Equal(File.ReadAllBytes(source), bytes.ToArray());
            }

            // No event runs: the file of steps is made again from the tiles.
            Assert.Equal("done", server.Post("recreateUploadFile/", name));
            Assert.Equal("C1R1", server.Post("readUploadFile/", name).Trim());

            Assert.Equal("done", server.Post("uploadSimulation/", name, Path.Combine(folder, Constants.overlayFileName)));
            Assert.Contains(prefix + Constants.overlayFileName, s3.Keys("example-app-data", prefix));
        }

        [Fact]
        public void AStepWhoseJsonIsNotUploadedStaysWhileTheStepAfterItIsUploaded()
        {
            var (name, folder, _) = EventWithATile();
            string tiles = Path.Combine(folder, Constants.tilesDirectory), digital = Path.Combine(folder, Constants.digitalDirectory);
            foreach (var ext in new[] { ".jpg", ".WT", ".txt" }) File.Copy(Path.Combine(tiles, "C1R1" + ext), Path.Combine(tiles, "C2R1" + ext));
            File.Copy(Path.Combine(digital, "Background_C1R1_1.jpg"), Path.Combine(digital, "Background_C2R1_2.jpg"));
            File.AppendAllText(Path.Combine(folder, "whatToUpload.txt"), "C2R1" + Environment.NewLine);
            // C1R1 has its social video JSON, and its bucket is missing: C1R1 fails three times, then C2R1 is uploaded.
            Directory.CreateDirectory(Path.Combine(folder, Constants.jsonDirectoryForSocialVideo));
            File.WriteAllText(Path.Combine(folder, Constants.jsonDirectoryForSocialVideo, "C1R1_1.prodmm"), "{}");
            using (var client = s3.Client()) client.DeleteBucket("soft-mosaic-remote");
            try
            {
                Assert.Equal("done", server.Post("startUpload/", Mev(name)));
                for (var until = DateTime.Now.AddSeconds(30); server.Post("readUploadFile/", name).Contains("C2R1"); Thread.Sleep(200))
                    Assert.True(DateTime.Now < until, "C2R1 was not uploaded");
                Assert.Contains(uid + "/" + name + "/digital/Background_C2R1_2.jpg", s3.Keys("example-app-data", uid + "/"));
                Assert.Equal("C1R1", server.Post("readUploadFile/", name).Trim());
            }
            finally
            {
                using (var client = s3.Client()) client.PutBucket("soft-mosaic-remote");
            }
            WaitForNoStep(name);
            Assert.Equal(new[] { "MosaicManager/" + uid + "/" + name + "/1.prodmm" }, s3.Keys("soft-mosaic-remote", "MosaicManager/" + uid + "/"));
        }

        [Fact]
        public void UploadOfAFileThatDoesNotExistAnswers()
        {
            var missing = Path.Combine(Constants.mosaicDirectory, "t7_none_" + Guid.NewGuid().ToString("N"), "Simulation.jpg");
            var answer = Task.Run(() => server.Post("uploadSimulation/", "t7_none", missing));
            Assert.True(answer.Wait(TimeSpan.FromSeconds(60)), "uploadSimulation/ of a missing file did not answer");
            Assert.StartsWith("Exception = ", answer.Result);
            Assert.Empty(s3.Keys("example-app-data", uid + "/t7_none/"));
        }

        [Fact]
        public void DeletionRemovesTheFoldersOfTheEventFromTheBucket()
        {
            var (name, folder, _) = EventWithATile();
            var prefix = uid + "/" + name + "/";
            var kept = new[] { prefix + "Simulation_" + name + ".jpg", uid + "/other/Tiles/C1R1_0.jpg" };
            using (var client = s3.Client())
                foreach (var key in new[] { "digital/B_C1R1_1.jpg", "Tiles/C1R1_0.jpg", "sources/C1R1_0.jpg", "cropped/C1R1_0.jpg", "cache/C1R1.json" }
                    .Select(k => prefix + k).Concat(kept))
                    client.PutObject(new PutObjectRequest { BucketName = "example-app-data", Key = key, ContentBody = "x" });

            Assert.Equal("done", server.Post("deleteAnEventOnS3/", name));
            Assert.Equal(kept.OrderBy(k => k, StringComparer.Ordinal), s3.Keys("example-app-data", uid + "/"));
            Assert.False(File.Exists(Path.Combine(folder, "whatToUpload.txt")));
        }

        [Fact]
        public void UpdateCheckAnswersTheIndexOnlyWhenItLacksTheVersion()
        {
            Assert.StartsWith("ERROR=", server.Post("getS3IndexHtml/", "1.2.3")); // no index yet
            const string html = "<html><body>MosaicEventManager 1.2.3</body></html>";
            using (var client = s3.Client())
                client.PutObject(new PutObjectRequest { BucketName = "example-app-releases", Key = "Automatic_Updates_UWP_mosaicEventManager/index.html", ContentBody = html });
            Assert.Equal("", server.Post("getS3IndexHtml/", "1.2.3"));
            Assert.Equal(html, server.Post("getS3IndexHtml/", "1.2.2"));
        }

        [Fact]
        public void ViewerUrlsNameTheKeysTheUploaderWrote()
        {
            var (name, folder, source) = EventWithATile();
            Assert.Equal("done", server.Post("id/", "{\"UniqueID\":\"" + uid + "\",\"IsDemoActivated\":true}"));
            Assert.Equal("done", server.Post("saveAppLocalFolder/", folder));
            Assert.Equal("done", server.Post("startWatching/", Mev(name))); // a MustUpload event: the uploader starts with it
            WaitForNoStep(name);
            var keys = s3.Keys("example-app-data", uid + "/" + name + "/");
            Func<JToken, string> key = url => ((string)url).Substring(Constants.awsURL.Length + 1);

            var info = JObject.Parse(server.Post("getTileInformation/", "C1R1"));
            Assert.Equal("success", (string)info["Status"]);
            Assert.Equal(source, (string)info["Response"]["LocalImageSource"]);
            foreach (var url in new[] { "TileWithoutTagURL", "ImageSourceURL", "CroppedImageSourceURL", "DigitalBackgroundURL" })
                Assert.Contains(key(info["Response"][url]), keys);
            Assert.Equal(info.ToString(), JObject.Parse(server.Post("getTileInformation/", name, "C1R1")).ToString());

            var fromImage = JObject.Parse(server.Post("getBackgroundsAndTilesFromImage/", "photo.jpg"))["Response"].Single();
            Assert.Equal((1, 1), ((int)fromImage["Column"], (int)fromImage["Row"]));
            foreach (var url in new[] { "TileURL", "BackgroundURL", "SourceURL" })
                Assert.Contains(key(fromImage[url]), keys);

            var latest = JObject.Parse(server.Get("mosaicLatests/"))["Response"].Single();
            Assert.Equal(("C1R1", source), ((string)latest["ID"], (string)latest["Original"]));
            Assert.Equal(string.Format(SendResponse.AnimationUri, uid, name, 4, 4), (string)JObject.Parse(server.Get("getCompletAnimationUri/"))["Response"]);

            Assert.Equal("This is an emergency action, so pause the event to do that.", server.Post("recreateUploadFile/", name));
        }
    }
}
