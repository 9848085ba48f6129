using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using Newtonsoft.Json.Linq;
using Serialization;
using Xunit;

namespace MosaicManagerServer.Tests
{
    /// <summary>Social (long-run) events. Demo mode stays on; s3rver stands in for S3 (sendJson/ and the individual files).</summary>
    [Collection("server")]
    public class SocialEventTests : IDisposable, IClassFixture<S3rverFixture>
    {
        private readonly ServerFixture server;
        private readonly S3rverFixture s3;
        private readonly string id = "t6_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly (Identification, string, string) before = (SendResponse.ID, SendResponse.UniqueID, SendResponse.AppLocalFolderPath);
        private string app => Path.Combine(Constants.mosaicDirectory, id + "app"); // marker files and the user's pictures
        private string Folder(string name) => Path.Combine(Constants.mosaicDirectory, id + name);

        public SocialEventTests(ServerFixture server, S3rverFixture s3)
        {
            this.server = server;
            this.s3 = s3;
            Directory.CreateDirectory(app);
            Assert.Equal("done", server.Post("id/", "{\"UniqueID\":\"" + id + "\",\"IsDemoActivated\":true}"));
            Assert.Equal("done", server.Post("saveAppLocalFolder/", app));
        }

        public void Dispose()
        {
            if (SendResponse.Watcher != null) server.Get("stopWatching/");
            server.Get("noLockdown/");
            (SendResponse.ID, SendResponse.UniqueID, SendResponse.AppLocalFolderPath) = before;
            SendResponse.TheEvent = null;
            foreach (var dir in Directory.GetDirectories(Constants.mosaicDirectory, id + "*")) Directory.Delete(dir, true);
            if (!Directory.Exists(Constants.simulationsDirectory)) return;
            foreach (var name in new[] { "g", "c" }) File.Delete(Path.Combine(Constants.simulationsDirectory, "Simulation_CurrentState_" + id + name + ".jpg")); // the step images
            if (Directory.GetFileSystemEntries(Constants.simulationsDirectory).Length == 0) Directory.Delete(Constants.simulationsDirectory);
        }

        private string Mev(string name) => new MosaicEvent
        {
            Name = id + name, Columns = 1, Rows = 1, Folder = Folder(name), Overlay = Path.Combine(Folder(name), Constants.overlayFileName),
            Background = Path.Combine(Folder(name), Constants.backgroundFileName), WhereToSaveMosaic = Path.Combine(Folder(name), Constants.tilesDirectory),
            NumberOfTilesPerPicture = 1, Parameter1 = 80, Parameter2 = 40, Hours = 4, IsItADigitalEvent = true, IsItLongRun = true
        }.ToJSONString();

        private static string[] Files(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        private static (uint, uint) Size(string path)
        {
            var info = new MagickImageInfo(path);
            return (info.Width, info.Height);
        }

        private static string[] StepFiles(string kind) => Enumerable.Range(0, 20).Select(i => kind + i).ToArray();

        [Fact]
        public void ALongRunEventGrowsOneRowAndOneColumnWhenItsGridIsFull()
        {
            string name = id + "g", folder = Folder("g"), sets = Path.Combine(folder, Constants.OverlaysAndBackgrounds), digital = Path.Combine(folder, Constants.digitalDirectory);
            Assert.Equal("done", server.Get("lockdown/"));
            Assert.Equal("done", server.Post("createEventDirectories/", name, "true", "true"));
            var steps = StepFiles("Overlay").Concat(StepFiles("Background"));
            Assert.Equal(steps.Concat(new[] { "OverlayForSimulation", "BackgroundForSimulation" }).Select(f => f + ".jpg").OrderBy(f => f, StringComparer.Ordinal), Files(sets));
            Assert.Equal(steps.Select(f => name + "_" + f + ".txt").OrderBy(f => f, StringComparer.Ordinal), Files(app));
            Assert.Equal((480u, 480u), Size(Path.Combine(sets, "Overlay19.jpg")));
            Assert.Equal((24u, 24u), Size(Path.Combine(folder, Constants.overlayFileName))); // step 0: a 1x1 grid

            Assert.Equal("done", server.Post("startWatching/", Mev("g")));
            Assert.Equal("1", server.Get("tilesLeft/"));
            File.Copy(ServerFixture.Jpeg(Path.Combine(app, "p1.jpg"), "#E02020", 40, 30), Path.Combine(folder, "p1.jpg"));
            for (int i = 0; i < 300 && !(server.Get("tilesLeft/") == "3" && Directory.GetFiles(digital).Length == 2); i++) Thread.Sleep(100);

            // The 1x1 grid is full: it is 2x2 now, its cell made, with the overlay and background of step 1 and the step image to go on from.
            Assert.Equal("3", server.Get("tilesLeft/"));
            Assert.Equal(new[] { "Background_C1R1_1.jpg", "Background_C1R1_1.newstep.jpg" }, Files(digital));
            Assert.Equal((48u, 48u), Size(Path.Combine(folder, Constants.overlayFileName)));
            Assert.Equal((48u, 48u), Size(Path.Combine(folder, Constants.backgroundFileName)));
            Assert.Equal((480u, 480u), Size(Path.Combine(digital, "Background_C1R1_1.newstep.jpg")));
            var json = JObject.Parse(File.ReadAllText(Path.Combine(folder, Constants.jsonDirectoryForSocialVideo, "C1R1_1.prodmm")));
            Assert.Equal((1, 1, 1, id, name), ((int)json["count"], (int)json["C"], (int)json["R"], (string)json["machineID"], (string)json["eventName"]));
            Assert.Equal((0, 0, 1920, 1920, 1920), ((int)json["position"]["x"], (int)json["position"]["y"], (int)json["position"]["w"], (int)json["position"]["h"], (int)json["position"]["mosaic_w"]));
            Assert.Equal(Path.Combine(digital, "Background_C1R1_1.newstep.jpg"), server.Post("lastBackgroundForSocial/", name));
            Assert.Equal("Path to backgrounds does not exist", server.Post("lastBackgroundForSocial/", id + "none"));

            // Demo: 1 cell of 4 passes 15 %, so the next photo ends the event before step 1 fills.
            File.Copy(ServerFixture.Jpeg(Path.Combine(app, "p2.jpg"), "#20E020", 40, 30), Path.Combine(folder, "p2.jpg"));
            for (int i = 0; i < 300 && !File.Exists(Path.Combine(app, name + "_Completed.txt")); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(app, name + "_Completed.txt")));
            Assert.Equal("3", server.Get("tilesLeft/"));
            Assert.Equal(new[] { "C1R1.WT", "C1R1.jpg", "C1R1.txt" }, Files(Path.Combine(folder, Constants.tilesDirectory)));

            Assert.Equal("done", server.Get("noLockdown/"));
            Assert.Equal((false, 0), (SendResponse.LongRun, SendResponse.IncreaseStep));
        }

        [Fact]
        public void ALongRunEventGrowsWhenItsLastCellIsCoveredByHand()
        {
            string name = id + "c", folder = Folder("c"), ev = Mev("c").Replace("IsCoverToggled=False", "IsCoverToggled=True");
            Assert.Equal("done", server.Get("lockdown/"));
            Assert.Equal("done", server.Post("createEventDirectories/", name, "true", "true"));
            ServerFixture.Jpeg(Path.Combine(folder, "p0.jpg"), "#E02020", 40, 30); // a photo to cover with
            Assert.Equal("done", server.Post("startWatching/", ev));
            Assert.Equal("done", server.Get("pause/"));

            // The only cell of the 1x1 grid is covered by hand: the grid grows to 2x2, as when a photo fills it.
            Assert.Equal("done", server.Post("delete/", "C1R1.jpg", Path.Combine(folder, Constants.tilesDirectory), ev));
            Assert.Equal("3", server.Get("tilesLeft/"));
            Assert.False(File.Exists(Path.Combine(app, name + "_Completed.txt")));
        }

        [Fact]
        public void TheOverlaysAndBackgroundsOfEveryStepAreMadeFromAUsersImage()
        {
            string name = id + "u", folder = Folder("u"), sets = Path.Combine(folder, Constants.OverlaysAndBackgrounds);
            Assert.Equal("done", server.Post("createEventDirectories/", name, "true", "true"));
            Assert.Equal("done", server.Post("createEventDirectories/", id + "r", "true", "true"));
            foreach (var marker in Directory.GetFiles(app)) File.Delete(marker);
            string overlay = ServerFixture.Jpeg(Path.Combine(app, "overlay.jpg"), "#3060C0", 64, 64), background = ServerFixture.Jpeg(Path.Combine(app, "background.jpg"), "#C06030", 64, 64);
            Assert.Equal("Overlay file does not exist.", server.Post("createOverlays/", Path.Combine(app, "none.jpg"), name));
            Assert.Equal("Background file does not exist.", server.Post("createBackgrounds/", Path.Combine(app, "none.jpg"), name));

            // Another long-run event runs (and asks for its plain 16000x16000 background): the files go to the event named.
            SendResponse.TheEvent = MosaicEvent.FromJSONString(Mev("r"));
            var plain = Path.Combine(Constants.mosaicDirectory, Constants.allBackgrounds, "Background_" + id.Substring(3, 6) + "_16000x16000.jpg");
            var answers = new[]
            {
                Task.Run(() => server.Post("createOverlays/", overlay, name)),
                Task.Run(() => server.Post("createBackgrounds/", background, name)),
                Task.Run(() => server.Post("generatePlainColoredFileForBackground/", Mev("r"), "#" + id.Substring(3, 6))),
            };
            try
            {
                Assert.Equal(new[] { "done", "done", "PATH=" + plain }, answers.Select(a => a.Result));
                Assert.Equal((16000u, 16000u), Size(plain));
            }
            finally
            {
                File.Delete(plain);
                if (Directory.GetFileSystemEntries(Path.GetDirectoryName(plain)).Length == 0) Directory.Delete(Path.GetDirectoryName(plain));
            }

            foreach (var (kind, user, color) in new[] { ("Overlay", overlay, "#3060C0"), ("Background", background, "#C06030") })
            {
                for (int i = 0; i <= 18; i++) Assert.Equal((800u * (uint)(i + 1), 800u * (uint)(i + 1)), Size(Path.Combine(sets, kind + i + ".jpg")));
                Assert.Equal(File.ReadAllBytes(user), File.ReadAllBytes(Path.Combine(sets, kind + "19.jpg")));
                Assert.Equal((1920u, 1920u), Size(Path.Combine(sets, kind + "ForSimulation.jpg")));
                using (var image = new MagickImage(Path.Combine(folder, kind + ".jpg")))
                {
                    Assert.Equal(800u, image.Width);
                    Assert.True(image.GetPixels().GetPixel(400, 400).ToColor().FuzzyEquals(new MagickColor(color), new Percentage(5)));
                }
            }
            Assert.Equal(StepFiles("Overlay").Concat(StepFiles("Background")).Select(f => name + "_" + f + ".txt").OrderBy(f => f, StringComparer.Ordinal), Files(app).Where(f => f.EndsWith(".txt")));
            Assert.Equal((24u, 24u), Size(Path.Combine(Folder("r"), Constants.OverlaysAndBackgrounds, "Background0.jpg")));
        }

        [Fact]
        public void SendPutsTheConfigurationAndTheIndividualFilesOnS3()
        {
            string name = id + "s", folder = Folder("s"), individual = Path.Combine(folder, "individual");
            Directory.CreateDirectory(individual);
            Assert.Equal("done", server.Post("uniqueID/", id));
            ServerFixture.Jpeg(string.Format(Constants.individualOverlay, name), "#3060C0", 8, 8);
            foreach (var f in new[] { Constants.individualIntro, Constants.individualOutro, Constants.individualSound }) File.WriteAllText(string.Format(f, name), Path.GetFileName(f));

            Assert.Equal("done", server.Post("sendJson/", name, "{\"title\":\"Social & co\"}"));
            foreach (var send in new[] { "sendOverlay/", "sendIntro/", "sendOutro/", "sendSound/" }) Assert.Equal("done", server.Post(send, name));

            var prefix = "MosaicManager/" + id + "/" + name + "/";
            Assert.Equal(new[] { "config.json", "config/hd/overlay.png", "config/individual/intro.mp4", "config/individual/outro.mp4", "config/individual/sound.mp3" }.Select(k => prefix + k),
                s3.Keys("your-bucket-name", prefix));
            using (var client = s3.Client())
            using (var got = client.GetObject("your-bucket-name", prefix + "config.json"))
            using (var reader = new StreamReader(got.ResponseStream))
                Assert.Equal("{\"title\":\"Social & co\"}", reader.ReadToEnd());
            Assert.False(File.Exists(Path.Combine(folder, Constants.ConfigJson)));
        }
    }
}
