using System;
using System.IO;
using System.Net;
using ImageMagick;
using Newtonsoft.Json.Linq;
using Serialization;
using Xunit;

namespace MosaicManagerServer.Tests
{
    /// <summary>Simulations, previews and digital backgrounds, through the running server.</summary>
    [Collection("server")]
    public class SimulationAndBackgroundTests : IDisposable
    {
        private readonly ServerFixture server;
        private readonly string name = "SimBg_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string folder;
        private readonly string appLocal;
        private readonly bool hadPix = Directory.Exists(Constants.simulationPixDirectory);

        public SimulationAndBackgroundTests(ServerFixture server)
        {
            this.server = server;
            folder = Path.Combine(Constants.mosaicDirectory, name);
            appLocal = Path.Combine(Path.GetTempPath(), name);
            Assert.Equal("done", server.Post("createEventDirectories/", name, "true", "false"));
        }

        public void Dispose()
        {
            SendResponse.TheEvent = null;
            foreach (var f in new[] { "Simulation_" + name + ".jpg", "Simulation_CurrentState_" + name + ".jpg" })
                File.Delete(Path.Combine(Constants.simulationsDirectory, f));
            foreach (var d in new[] { folder, appLocal })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            if (!hadPix && Directory.Exists(Constants.simulationPixDirectory)) Directory.Delete(Constants.simulationPixDirectory, true);
            foreach (var d in new[] { Constants.simulationsDirectory, Path.Combine(Constants.mosaicDirectory, Constants.allBackgrounds) })
                if (Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d);
        }

        private string Event(int columns, int rows, string simulationFolder = "") => new MosaicEvent
        {
            Columns = columns, Rows = rows, Name = name, IsItADigitalEvent = true, NumberOfTilesPerPicture = 1,
            Overlay = Path.Combine(folder, Constants.overlayFileName), Background = Path.Combine(folder, Constants.backgroundFileName),
            Folder = folder, WhereToSaveMosaic = Path.Combine(folder, Constants.tilesDirectory),
            SimulationFolder = simulationFolder, Parameter1 = 80, Parameter2 = 40, Hours = 4
        }.ToJSONString();

        /// <summary>Runs the checks while the event runs (id/ in demo, saveAppLocalFolder/, startWatching/), then stops it.</summary>
        private void WhileRunning(string mosaicEvent, Action checks)
        {
            Directory.CreateDirectory(appLocal);
            Assert.Equal("done", server.Post("id/", "{\"UniqueID\":\"tests\",\"IsDemoActivated\":true}"));
            Assert.Equal("done", server.Post("saveAppLocalFolder/", appLocal));
            Assert.Equal("done", server.Post("startWatching/", mosaicEvent));
            try { checks(); }
            finally { Assert.Equal("done", server.Get("stopWatching/")); }
        }

        private static IPixel<byte> Pixel(MagickImage image, int x, int y) => image.GetPixels().GetPixel(x, y);

        [Fact]
        public void SimulateWritesTheSimulationOfTheEvent()
        {
            Assert.Equal("done", server.Get("copyPixForSimulation/"));
            Assert.Equal(10, Directory.GetFiles(Constants.simulationPixDirectory, "*.jpg").Length);

            var path = server.Post("simulate/", Event(4, 4, Constants.simulationPixDirectory));
            Assert.Equal(Path.Combine(Constants.simulationsDirectory, "Simulation_" + name + ".jpg"), path);
            using (var image = new MagickImage(path))
            {
                Assert.Equal(MagickFormat.Jpeg, image.Format);
                Assert.Equal(264u, image.Width); // the overlay's size
                Assert.Equal(264u, image.Height);
            }
            WhileRunning(Event(4, 4), () =>
                Assert.Equal(path, (string)JObject.Parse(server.Get("getSimulations/"))["Response"]["LocalSimulation"]));
        }

        [Fact]
        public void SimulationsPaintIgnoredCellsBlackAndTilesInTheirCell()
        {
            server.Get("copyPixForSimulation/");
            var tiles = Path.Combine(folder, Constants.tilesDirectory);
            Directory.CreateDirectory(Path.Combine(tiles, Constants.ignoredDirectory));
            File.WriteAllText(Path.Combine(tiles, Constants.ignoredDirectory, "C2R1.txt"), "");
            using (var red = new MagickImage(MagickColors.Red, 20, 20)) red.Write(Path.Combine(tiles, "C3R2.jpg"));

            // 4 x 4 cells of 66 px on the 264 px overlay / background
            using (var image = new MagickImage(server.Post("simulate/", Event(4, 4, Constants.simulationPixDirectory))))
            {
                Assert.True(Pixel(image, 99, 33).ToColor().R < 16);
                Assert.True(Pixel(image, 33, 33).ToColor().R > 30);
            }
            var missing = Path.Combine(folder, "NoPictures");
            Assert.Equal($"The folder {missing} does not exist.", server.Post("simulate/", Event(4, 4, missing)));

            // on the event's own background (a colour one: the default placeholder is a grey JPEG)
            using (var blue = new MagickImage(new MagickColor("#C0D0F0"), 264, 264)) blue.Write(Path.Combine(folder, Constants.backgroundFileName));
            var current = server.Post("simulateWithTiles/", Event(4, 4));
            Assert.Equal(Path.Combine(Constants.simulationsDirectory, "Simulation_CurrentState_" + name + ".jpg"), current);
            using (var image = new MagickImage(current))
            {
                var tile = Pixel(image, 165, 99).ToColor();
                Assert.True(tile.R > 200 && tile.G < 60 && tile.B < 60);
                Assert.True(Pixel(image, 99, 33).ToColor().R < 16);
            }
        }

        [Fact]
        public void PreviewAnswersAJpegAndDeletePreviewClearsItsCache()
        {
            byte[] Preview(string segments)
            {
                var answer = server.Client.GetAsync("hardlightAndOpacityPreview/" + name + "/80/40/" + segments).Result;
                Assert.Equal("image/jpeg", answer.Content.Headers.ContentType.MediaType);
                return answer.Content.ReadAsByteArrayAsync().Result;
            }
            var bytes = Preview("2/2");
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, new[] { bytes[0], bytes[1], bytes[2] });
            using (var image = new MagickImage(bytes))
            {
                Assert.Equal(MagickFormat.Jpeg, image.Format);
                Assert.Equal(1920u, image.Width); // (1920 / 2) * 2
            }

            Assert.Equal("done", server.Post("deletePreview/", name));
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, Constants.preview)));
            Assert.StartsWith("noDirectory", server.Post("deletePreview/", name + "_none"));

            // another overlay (its path in the URL) once the cache is gone
            var wide = Path.Combine(folder, "Wide.jpg");
            using (var w = new MagickImage(MagickColors.Gray, 264, 132)) w.Write(wide);
            using (var image = new MagickImage(Preview("2/2/" + WebUtility.UrlEncode(wide))))
                Assert.Equal(960u, image.Height);
        }

        [Fact]
        public void DigitalBackgroundJobs()
        {
            var background = Path.Combine(folder, Constants.backgroundFileName);
            var forDigitals = Path.Combine(folder, Constants.backgroundForDigitals);
            Assert.Equal("The new size of the image is: 800x800", server.Post("changeSize/", background, "800"));
            using (var image = new MagickImage(forDigitals)) Assert.Equal(800u, image.Width);
            Assert.Equal("done", server.Post("backgroundHasChanged/", Event(7, 7)));
            using (var image = new MagickImage(forDigitals)) Assert.Equal(1918u, image.Width); // (1920 / 7) * 7

            var plain = Path.Combine(Constants.mosaicDirectory, Constants.allBackgrounds, "Background_12AB34_264x264.jpg");
            try
            {
                Assert.Equal("PATH=" + plain, server.Post("generatePlainColoredFileForBackground/", Event(7, 7), "#12AB34"));
                using (var image = new MagickImage(plain))
                {
                    var c = Pixel(image, 10, 10).ToColor();
                    Assert.True(Math.Abs(c.R - 0x12) < 8 && Math.Abs(c.G - 0xAB) < 8 && Math.Abs(c.B - 0x34) < 8);
                }
            }
            finally { File.Delete(plain); }
            server.Post("generatePlainColoredFileForBackground/", Event(7, 7), "red");
            Assert.Equal("yes", server.Get("areYouHere/"));

            var last = Path.Combine(folder, Constants.digitalDirectory, "Background_C2R3_1.jpg");
            File.Copy(background, last);
            WhileRunning(Event(7, 7), () =>
            {
                var sizes = JObject.Parse(server.Get("getWidthsAndHeights/"))["Response"];
                Assert.Equal(274, (int)sizes["TileWidth"]);
                Assert.Equal(1918, (int)sizes["DigitalBackgroundWidth"]);
                Assert.Equal(last, (string)JObject.Parse(server.Get("getLastBackground/"))["Response"]["LocalPath"]);
            });
            Assert.Equal("error", (string)JObject.Parse(server.Get("getWidthsAndHeights/"))["Status"]);
            Assert.Equal(last, (string)JObject.Parse(server.Post("getLastBackground/", name))["Response"]["LocalPath"]);
            var generated = JObject.Parse(server.Post("generatedBackgrounds/", name))["Response"][0];
            Assert.Equal("C2R3", (string)generated["Tile"]);
            Assert.Equal("1", (string)generated["Rank"]);
        }
    }
}
