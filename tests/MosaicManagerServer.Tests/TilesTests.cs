using System;
using System.IO;
using System.Linq;
using System.Threading;
using ImageMagick;
using Serialization;
using Xunit;

namespace MosaicManagerServer.Tests
{
    /// <summary>Photos dropped in a watched event folder become tiles; ignored cells; deleting tiles. Demo mode stays on.</summary>
    [Collection("server")]
    public class TilesTests : IDisposable
    {
        private readonly ServerFixture server;
        private readonly string id = "T4_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private string root => Path.Combine(Constants.mosaicDirectory, id + "app"); // markers and photos to drop
        private string Dir(string name) => Path.Combine(Constants.mosaicDirectory, id + name);

        public TilesTests(ServerFixture server)
        {
            this.server = server;
            Directory.CreateDirectory(Path.Combine(root, "src"));
            Assert.Equal("done", server.Post("id/", "{\"UniqueID\":\"t4\",\"IsDemoActivated\":true}"));
            Assert.Equal("done", server.Post("saveAppLocalFolder/", root));
            Assert.Equal("done", server.Post("tileOptions/", "{\"Percentage\":20,\"Localization\":\"TopRight\"}"));
        }

        public void Dispose()
        {
            server.Get("stopWatching/");
            server.Get("disposeFolderWatcher/");
            server.Post("tileOptions/", "null");
            foreach (var dir in Directory.GetDirectories(Constants.mosaicDirectory, id + "*")) Directory.Delete(dir, true);
        }

        /// <summary>An event folder of its own (60x60 colour overlay) and the event as the app sends it.</summary>
        private string NewEvent(string name, int columns, int rows)
        {
            string folder = Dir(name);
            Directory.CreateDirectory(Path.Combine(folder, Constants.tilesDirectory));
            Directory.CreateDirectory(Path.Combine(folder, Constants.digitalDirectory));
            ServerFixture.Jpeg(Path.Combine(folder, Constants.overlayFileName), "#4080C0", 60, 60);
            ServerFixture.Jpeg(Path.Combine(folder, Constants.backgroundFileName), "#FFFFFF", 60, 60);
            ServerFixture.Jpeg(Path.Combine(folder, Constants.backgroundForDigitals), "#FFFFFF", 60, 60);
            return "{Columns=" + columns + ", Rows=" + rows + ", Name=" + id + name + ", Overlay=" + Path.Combine(folder, Constants.overlayFileName)
                + ", Background=" + Path.Combine(folder, Constants.backgroundFileName) + ", NumberOfTilesPerPicture=1"
                + ", MustUpload=False, IsItADigitalEvent=True, IsItAPrintEvent=False, Folder=" + folder
                + ", WhereToSaveMosaic=" + Path.Combine(folder, Constants.tilesDirectory) + ", WhatMustTheOverlaySizeBe=(-1, -1), IsItFinished=False, "
                + "NameOfTheSimulationFile=, IsCoverToggled=False, SimulationFolder=, Parameter1=80, Parameter2=40, PaperWidth=0, PaperHeight=0, Dpi=0, "
                + "Hours=4, Minutes=0, SecondaryFolder1=, SecondaryFolder2=, SecondaryFolder3=, SecondaryFolder4=, SecondaryFolder5=, IsItLongRun=False, TheIndividual=null}";
        }

        /// <summary>Copies a new photo into the event folder, as a camera or a user does.</summary>
        private string Drop(string name, string photo, string color)
        {
            string made = Path.Combine(root, "src", photo);
            ServerFixture.Jpeg(made, color, 40, 30);
            File.Copy(made, Path.Combine(Dir(name), photo));
            return Path.Combine(Dir(name), photo);
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition(), "timed out: " + what);
        }

        private string[] Files(string name, string sub, string pattern = "*") => !Directory.Exists(Path.Combine(Dir(name), sub)) ? new string[0]
            : Directory.GetFiles(Path.Combine(Dir(name), sub), pattern).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        private string Completed(string name) => Path.Combine(root, id + name + "_Completed.txt");

        [Fact]
        public void DroppedPhotosBecomeTilesUntilTheDemoLimitEndsTheEvent()
        {
            string ev = NewEvent("W", 3, 3), tiles = Path.Combine(Dir("W"), "Tiles");
            Assert.Equal("done", server.Post("startWatching/", ev));
            Assert.Equal("9", server.Get("tilesLeft/"));

            string p1 = Drop("W", "p1.jpg", "#E02020");
            WaitFor(() => server.Get("tilesLeft/") == "8" && Files("W", "digital").Length == 1, "first tile");
            string first = Path.GetFileNameWithoutExtension(Files("W", "Tiles", "*.txt").Single());
            Assert.Equal(new[] { first + ".WT", first + ".jpg", first + ".txt" }, Files("W", "Tiles"));
            Assert.Equal(p1, File.ReadAllText(Path.Combine(tiles, first + ".txt")));
            using (var tile = new MagickImage(Path.Combine(tiles, first + ".jpg"))) Assert.Equal(20u, tile.Width);
            Assert.Equal(new[] { "p1.jpg" }, Files("W", "Cropped"));
            Assert.Equal(new[] { "Background_" + first + "_1.jpg" }, Files("W", "digital"));

            Assert.Equal("done", server.Get("pause/"));
            Assert.Equal("yes", server.Post("onPause/", Dir("W"), tiles));
            Assert.Equal("done", server.Get("restartWatching/"));
            Assert.Equal("no", server.Post("onPause/", Dir("W"), tiles));

            // A new BackgroundForDigitals.jpg in the folder is no photo and must not hold back the next one.
            File.Delete(Path.Combine(Dir("W"), Constants.backgroundForDigitals));
            ServerFixture.Jpeg(Path.Combine(Dir("W"), Constants.backgroundForDigitals), "#FFFFFF", 60, 60);
            Thread.Sleep(1500);
            Assert.Equal("done", server.Get("pickAndCopyRandomly/"));
            WaitFor(() => server.Get("tilesLeft/") == "7" && Files("W", "digital").Length == 2, "second tile, from p1x.jpg");
            string second = Files("W", "Tiles", "*.txt").Single(f => f != first + ".txt").Replace(".txt", "");
            Assert.Equal(Path.Combine(Dir("W"), "p1x.jpg"), File.ReadAllText(Path.Combine(tiles, second + ".txt")));
            Assert.Contains("Background_" + second + "_2.jpg", Files("W", "digital"));
            Assert.Equal("2", server.Post("tilesCreated/", tiles));
            Assert.False(File.Exists(Completed("W")));

            // 2 tiles of 9 pass the demo's 15 %: the next photo ends the event.
            Drop("W", "p2.jpg", "#20E020");
            WaitFor(() => File.Exists(Completed("W")), "the completed marker");
            Assert.Equal(6, Files("W", "Tiles").Length);
            Assert.Equal("7", server.Get("tilesLeft/"));
            Assert.Equal("no", server.Get("isItFinished/"));
            Assert.False(File.Exists(Path.Combine(root, id + "W_Failed.txt")));
        }

        [Fact]
        public void IgnoredCellsGetNoTile()
        {
            string ev = NewEvent("I", 3, 3);
            Assert.Equal("done", server.Post("addIgnoredTiles/", ev, "C2R2;C9R9;"));
            Assert.Equal(new[] { "", "R1C1", "R8C8" }, server.Post("getIgnoredTiles/", ev).Split(';').OrderBy(c => c, StringComparer.Ordinal));
            Assert.Equal("done", server.Post("startWatching/", ev));
            Assert.Equal("8", server.Get("tilesLeft/")); // C9R9 lies outside the grid
            Drop("I", "p1.jpg", "#E02020");
            WaitFor(() => server.Get("tilesLeft/") == "7" && Files("I", "digital").Length == 1, "a tile");
            Assert.DoesNotContain("C2R2.jpg", Files("I", "Tiles"));
            // ignored + 1 tile pass the demo's 15 %: the next photo ends the event
            Drop("I", "p2.jpg", "#20E020");
            WaitFor(() => File.Exists(Completed("I")), "the completed marker");
            Assert.Single(Files("I", "Tiles", "*.jpg"));
            Assert.Equal("done", server.Get("stopWatching/"));

            // 1x1 grid, an ignored file outside it: the tile made stays made, the next photo ends the event.
            // Its tiles folder is made at the start: the grid is this event's, not the last one's.
            string ev1 = NewEvent("J", 1, 1);
            Directory.Delete(Path.Combine(Dir("J"), "Tiles"));
            Assert.Equal("done", server.Post("startWatching/", ev1));
            Assert.Equal("1", server.Get("tilesLeft/"));
            Assert.Equal("done", server.Post("addIgnoredTiles/", ev1, "C2R1"));
            string q1 = Drop("J", "q1.jpg", "#E02020");
            WaitFor(() => Files("J", "digital").Length == 1, "the tile");
            Drop("J", "q2.jpg", "#20E020");
            WaitFor(() => File.Exists(Completed("J")), "the completed marker");
            Assert.Equal(q1, File.ReadAllText(Path.Combine(Dir("J"), "Tiles", "C1R1.txt")));
        }

        [Fact]
        public void DeleteRemovesATileWithItsFilesAndDeleteAllEmptiesTheEvent()
        {
            string ev = NewEvent("D", 3, 3), folder = Dir("D"), tiles = Path.Combine(folder, "Tiles");
            Assert.Equal("done", server.Post("startWatching/", ev));
            // Upload asked after the start, no uploader thread run: the tiles must not wait for one.
            Assert.Equal("done", server.Post("setNumberOfTilesPerPicture/", ev.Replace("NumberOfTilesPerPicture=1, MustUpload=False", "NumberOfTilesPerPicture=2, MustUpload=True")));
            Drop("D", "p1.jpg", "#E02020");
            WaitFor(() => server.Get("tilesLeft/") == "7" && Files("D", "QRCodes").Length == 2, "two tiles of one photo");
            string[] made = Files("D", "digital").OrderBy(f => f.Split('_')[2], StringComparer.Ordinal).Select(f => f.Split('_')[1]).ToArray();
            Assert.Equal(made.OrderBy(t => t, StringComparer.Ordinal).Select(t => t + ".jpg"), Files("D", "QRCodes"));
            Assert.Equal(made, File.ReadAllLines(Path.Combine(folder, "whatToUpload.txt")));

            string deleteIt = made[0] + ".jpg", keep = made[1];
            Assert.Equal("running digital event cannot delete a tile.", server.Post("delete/", deleteIt, tiles, ev));
            Assert.Equal(6, Files("D", "Tiles").Length);
            Assert.Equal("done", server.Get("stopWatching/"));

            server.Post("delete/", deleteIt, tiles, ev); // ends with the S3 cache, whose answer depends on S3
            Assert.Equal(new[] { keep + ".WT", keep + ".jpg", keep + ".txt" }, Files("D", "Tiles"));
            Assert.Equal(new[] { keep + ".jpg" }, Files("D", "QRCodes"));
            Assert.Equal(new[] { "Background_" + keep + "_1.jpg" }, Files("D", "digital")); // iteration 2 cleaned and renumbered
            Assert.False(File.Exists(Path.Combine(folder, "p1.jpg")));

            Assert.Equal("done", server.Post("deleteAllTiles/", ev));
            Assert.Empty(Files("D", "Tiles"));
            Assert.Empty(Files("D", "digital"));
            Assert.Empty(Files("D", "QRCodes"));
            Assert.Equal(new[] { Constants.backgroundFileName, Constants.backgroundForDigitals, Constants.overlayFileName }, Files("D", ""));
        }

        [Fact]
        public void DeleteRenumbersTheLaterBackgroundsAndTouchesNoOtherCell()
        {
            // 1x40 grid, background k made by the tile C1Rk: C1R10..C1R19 look like C1R1, iterations 20..40 like 2, 3, 4.
            string ev = NewEvent("R", 1, 40), folder = Dir("R");
            ServerFixture.Jpeg(Path.Combine(folder, Constants.backgroundFileName), "#FFFFFF", 4, 160);
            for (int k = 1; k <= 40; k++) // the one of C1R3 in capitals
                ServerFixture.Jpeg(Path.Combine(folder, "digital", "Background_C1R" + k + "_" + k + (k == 3 ? ".JPG" : ".jpg")), "#202020", 4, 160);
            foreach (var ext in new[] { ".jpg", ".WT" }) File.WriteAllText(Path.Combine(folder, "Tiles", "C1R1" + ext), "x");
            File.WriteAllText(Path.Combine(folder, "Tiles", "C1R1.txt"), Drop("R", "p.jpg", "#E02020"));

            server.Post("delete/", "C1R1.jpg", Path.Combine(folder, "Tiles"), ev);
            Assert.Empty(Files("R", "Tiles"));
            Assert.False(File.Exists(Path.Combine(folder, "p.jpg")));
            Assert.Equal(Enumerable.Range(2, 39).Select(k => "Background_C1R" + k + "_" + (k - 1) + (k == 3 ? ".JPG" : ".jpg")).OrderBy(f => f, StringComparer.Ordinal), Files("R", "digital"));
            using (var last = new MagickImage(Path.Combine(folder, "digital", "Background_C1R40_39.jpg")))
                Assert.True(last.GetPixels().GetPixel(1, 1).GetChannel(0) > 200); // the cell C1R1 is background again
        }
    }
}
