using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ImageMagick;
using MosaicManagerServer;
using Newtonsoft.Json;
using Serialization;
using Xunit;

namespace MosaicManagerServer.Tests
{
    /// <summary>Session settings; create, verify, recover and delete an event on disk.</summary>
    [Collection("server")]
    public class EventsOnDiskTests : IDisposable
    {
        private readonly ServerFixture server;
        private readonly List<string> folders = new List<string>();
        private readonly string userDir = Path.Combine(Path.GetTempPath(), "t3_user_" + Guid.NewGuid().ToString("N"));

        public EventsOnDiskTests(ServerFixture server) { this.server = server; }

        public void Dispose()
        {
            foreach (var f in folders.Where(Directory.Exists)) Directory.Delete(f, true);
            SendResponse.TheEvent = null;
        }

        private string NewEvent()
        {
            var name = "t3_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            folders.Add(Path.Combine(Constants.mosaicDirectory, name));
            return name;
        }

        private string UserFile(string name, string color, int width, int height, bool cmyk = false)
        {
            if (!folders.Contains(userDir)) folders.Add(userDir);
            var path = Path.Combine(Directory.CreateDirectory(userDir).FullName, name);
            using (var image = new MagickImage(new MagickColor(color), (uint)width, (uint)height))
            {
                if (cmyk) image.ColorSpace = ColorSpace.CMYK;
                image.Write(path, MagickFormat.Jpeg);
            }
            return path;
        }

        /// <summary>The event as the app sends it (MosaicEvent.ToJSONString).</summary>
        private static string Mev(string name, int columns, int rows, string overlay = "Overlay.jpg", bool digital = true,
            bool print = false, int dpi = 0, bool longRun = false)
        {
            var folder = Path.Combine(Constants.mosaicDirectory, name);
            return new MosaicEvent
            {
                Name = name, Columns = columns, Rows = rows, Folder = folder, Overlay = Path.Combine(folder, overlay),
                Background = Path.Combine(folder, Constants.backgroundFileName), WhereToSaveMosaic = Path.Combine(folder, Constants.tilesDirectory),
                NumberOfTilesPerPicture = 1, Parameter1 = 80, Parameter2 = 40, Hours = 4, IsItADigitalEvent = digital,
                IsItAPrintEvent = print, PaperWidth = 2, PaperHeight = 1, Dpi = dpi, IsItLongRun = longRun
            }.ToJSONString();
        }

        private List<MosaicEvent> Search(params MosaicEvent[] known) =>
            JsonConvert.DeserializeObject<List<MosaicEvent>>(server.Post("searchForEvents/", JsonConvert.SerializeObject(known)));

        [Fact]
        public void SessionSettingsAreKept()
        {
            var (id, uniqueId, tileOptions, appFolder) = (SendResponse.ID, SendResponse.UniqueID, SendResponse.TileOptions, SendResponse.AppLocalFolderPath);
            try
            {
                Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(SendResponse).Assembly.Location).FileVersion, server.Get("version/"));
                Assert.Equal("done", server.Post("saveAppLocalFolder/", "/tmp/app local/markers"));
                Assert.Equal("/tmp/app local/markers", SendResponse.AppLocalFolderPath);
                Assert.Equal("done", server.Post("id/", "{\"UniqueID\":\"machine-3\",\"IsDemoActivated\":true}"));
                Assert.True(SendResponse.ID.IsDemoActivated);
                Assert.Equal("done", server.Post("uniqueID/", "machine-3"));
                Assert.Equal("machine-3", SendResponse.UniqueID);
                Assert.Equal("done", server.Post("tileOptions/", "{\"Percentage\":10,\"PositionSelectedIndex\":3}"));
                Assert.Equal("TopRight", SendResponse.TileOptions.Localization);
                Assert.Equal("wrongNumberOfParameters", server.Post("id/", "{}", "{}"));
            }
            finally
            {
                (SendResponse.ID, SendResponse.UniqueID, SendResponse.TileOptions, SendResponse.AppLocalFolderPath) = (id, uniqueId, tileOptions, appFolder);
            }
        }

        [Fact]
        public void EventIsCreatedVerifiedRecoveredAndDeleted()
        {
            var name = NewEvent();
            var folder = Path.Combine(Constants.mosaicDirectory, name);
            Assert.Equal("no", server.Post("eventAlreadyOnDisk/", name));
            Assert.Equal("done", server.Post("createEventDirectories/", name, "true", "false"));
            Assert.Equal("yes", server.Post("eventAlreadyOnDisk/", name));
            Assert.True(Directory.Exists(Path.Combine(folder, Constants.tilesDirectory)));
            Assert.True(Directory.Exists(Path.Combine(folder, Constants.digitalDirectory)));
            Assert.False(Directory.Exists(Path.Combine(folder, Constants.OverlaysAndBackgrounds)));
            using (var digitals = new MagickImage(Path.Combine(folder, Constants.backgroundForDigitals)))
                Assert.Equal(2112u, digitals.Width);

            // A slip of the user: the overlay's name is misspelt.
            Assert.Equal("The directories are set but the overlay is missing.", server.Post("verifyEvent/", Mev(name, 11, 11, "Overlay.jpeg")));
            Assert.Equal("ok", server.Post("verifyEvent/", Mev(name, 11, 11)));

            Assert.Equal("done", server.Post("infoFile/", name, "Columns=11\r\nRows=11\r\nP1=80\r\nP2=40\r\n" + Mev(name, 11, 11)));
            Assert.True(File.Exists(Path.Combine(folder, Constants.infoDirectory, "Info.txt")));
            var found = Search().Single(e => e.Name == name);
            Assert.True(found.IsItADigitalEvent);
            Assert.Equal(Path.Combine(folder, Constants.overlayFileName), found.Overlay);
            Assert.DoesNotContain(Search(found), e => e.Name == name);
            Assert.Equal("no", server.Post("checkIfFinishedWhenRecovering/", found.ToJSONString()));

            // A name that leads out of the mosaic folder deletes nothing.
            var kept = UserFile("kept.jpg", "red", 2, 2);
            Assert.Equal("", server.Post("deleteEventOnDisk/", Path.GetDirectoryName(kept)));
            Assert.True(File.Exists(kept));
            Assert.Equal("done", server.Post("deleteEventOnDisk/", name));
            Assert.False(Directory.Exists(folder));
            Assert.Equal("No directory", server.Post("deleteEventOnDisk/", name));
            Assert.Equal("no", server.Post("eventAlreadyOnDisk/", name));
        }

        [Fact]
        public void CopiesAndVerifyEventSentences()
        {
            var name = NewEvent();
            var folder = Path.Combine(Constants.mosaicDirectory, name);
            var overlay = Path.Combine(folder, Constants.overlayFileName);
            var background = Path.Combine(folder, Constants.backgroundFileName);
            const string start = "The directories and the overlay are set but ";

            Assert.Equal("The directories are set but the overlay is missing.", server.Post("verifyEvent/", Mev(name, 2, 2)));
            Assert.Equal("yes", server.Post("ifExists/", Path.Combine(folder, Constants.tilesDirectory)));
            Assert.Equal("File is CMYK formatted. Please convert to RGB.", server.Post("copyFromTo/", UserFile("cmyk.jpg", "cyan", 4, 2, true), overlay));
            Assert.Equal("no", server.Post("ifExists/", overlay));
            Assert.Equal("sourceDoesNotExist", server.Post("copyFromTo/", overlay + ".none", overlay));
            Assert.Equal("done", server.Post("copyFromTo/", UserFile("overlay.jpg", "red", 4, 2), overlay));
            Assert.Equal("yes", server.Post("ifExists/", overlay));

            Assert.Equal(start + "the width of the overlay must be a multiple of the number of columns and the height must be a multiple of the number of rows.",
                server.Post("verifyEvent/", Mev(name, 3, 3)));
            Assert.Equal(start + "the width of the overlay must be a multiple of the number of columns.", server.Post("verifyEvent/", Mev(name, 3, 2)));
            Assert.Equal(start + "the height of the overlay must be a multiple of the number of rows.", server.Post("verifyEvent/", Mev(name, 2, 4)));
            Assert.Equal(start + "the background is missing.", server.Post("verifyEvent/", Mev(name, 2, 2)));

            // A print event: the overlay is Columns x PaperWidth x Dpi by Rows x PaperHeight x Dpi, no background needed.
            Assert.Equal("ok", server.Post("verifyEvent/", Mev(name, 2, 2, digital: false, print: true, dpi: 1)));
            Assert.Equal("The overlay must be of size 8x4", server.Post("verifyEvent/", Mev(name, 2, 2, digital: false, print: true, dpi: 2)));

            Assert.Equal("done", server.Post("copyFileFromTo/", UserFile("small.jpg", "blue", 2, 2), background));
            Assert.Equal("The width and the height of the background must be equals to the width and the height of the overlay. The background must be of size 4x2.",
                server.Post("verifyEvent/", Mev(name, 2, 2)));
            Assert.Equal("done", server.Post("copyFileFromTo/", UserFile("background.jpg", "blue", 4, 2), background));
            Assert.Equal("ok", server.Post("verifyEvent/", Mev(name, 2, 2)));
            Assert.True(File.Exists(Path.Combine(folder, Constants.backgroundForDigitals)));

            // copyFileFromTo makes the destination's folder.
            Assert.Equal("done", server.Post("copyFileFromTo/", background, Path.Combine(folder, "a", "b.jpg")));
            Assert.Equal("yes", server.Post("ifExists/", Path.Combine(folder, "a", "b.jpg")));
            // Both copies write only into the mosaic folder.
            Assert.Equal("The path is outside of its base folder.", server.Post("copyFileFromTo/", background, Path.Combine(userDir, "b.jpg")));
            Assert.Equal("The path is outside of its base folder.", server.Post("copyFromTo/", background, Path.Combine(userDir, "b.jpg")));
            Assert.False(File.Exists(Path.Combine(userDir, "b.jpg")));
            Assert.Equal("Event null after deserialisation", server.Post("verifyEvent/", "{Columns=2, Rows=2, Name=" + name + "}"));
        }

        [Fact]
        public void AnEventTextKeepsItsIndividual()
        {
            var individual = new Individual { Intro = true, HardLight = 70, Opacity = 30, EffectType = 2 };
            var text = Mev("t3_i", 2, 2).Replace("TheIndividual=null", "TheIndividual=" + JsonConvert.SerializeObject(individual));
            Assert.Equal(individual, MosaicEvent.FromJSONString(text).TheIndividual);
        }

        [Fact]
        public void SearchForEventsRecoversFromInfoAndWithout()
        {
            string withInfo = NewEvent(), digital = NewEvent(), tilesOnly = NewEvent(), empty = NewEvent();
            string Dir(string n, string sub) => Directory.CreateDirectory(Path.Combine(Constants.mosaicDirectory, n, sub)).FullName;
            Dir(withInfo, Constants.digitalDirectory);
            Assert.Equal("done", server.Post("infoFile/", withInfo, "Columns=12\r\nRows=9\r\nP1=70\r\nP2=30\r\nPrint=true"));
            Dir(digital, Constants.digitalDirectory);
            var tiles = Dir(digital, Constants.tilesDirectory);
            Dir(tilesOnly, Constants.tilesDirectory);
            Dir(empty, "other");

            var found = Search().Where(e => e.Name.StartsWith("t3_")).ToDictionary(e => e.Name);
            var a = found[withInfo];
            Assert.Equal((12, 9, 70, 30, true, true), (a.Columns, a.Rows, a.Parameter1, a.Parameter2, a.IsItADigitalEvent, a.IsItAPrintEvent));
            Assert.Equal(Path.Combine(Constants.mosaicDirectory, withInfo, Constants.backgroundFileName), a.Background);
            var b = found[digital];
            Assert.Equal((11, 11, 80, 40, true, false), (b.Columns, b.Rows, b.Parameter1, b.Parameter2, b.IsItADigitalEvent, b.IsItAPrintEvent));
            var c = found[tilesOnly];
            Assert.Equal((false, true, ""), (c.IsItADigitalEvent, c.IsItAPrintEvent, c.Background));
            Assert.False(found.ContainsKey(empty));
            Assert.DoesNotContain(Search(a), e => e.Name == withInfo);

            // Finished when the tiles folder holds Columns x Rows jpg (400 for a long run).
            File.WriteAllText(Path.Combine(tiles, "C1R1.txt"), "");
            File.Copy(UserFile("tile.jpg", "red", 2, 2), Path.Combine(tiles, "C1R1.jpg"));
            Assert.Equal("no", server.Post("checkIfFinishedWhenRecovering/", Mev(digital, 1, 2)));
            File.Copy(Path.Combine(tiles, "C1R1.jpg"), Path.Combine(tiles, "C1R2.jpg"));
            Assert.Equal("yes", server.Post("checkIfFinishedWhenRecovering/", Mev(digital, 1, 2)));
            Assert.Equal("no", server.Post("checkIfFinishedWhenRecovering/", Mev(digital, 1, 2, longRun: true)));
        }
    }
}
