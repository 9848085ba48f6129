using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using Serialization;
using Xunit;

namespace MosaicManagerServer.Tests
{
    /// <summary>The downloader, file getters, image information and file serving, through the running server.</summary>
    [Collection("server")]
    public class FilesAndImagesTests : IDisposable
    {
        private readonly ServerFixture server;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mm-files-" + Guid.NewGuid().ToString("N"));

        public FilesAndImagesTests(ServerFixture server)
        {
            this.server = server;
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            if (Directory.Exists(Served)) Directory.Delete(Served, true);
        }

        /// <summary>An event folder under the mosaic folder, whose files the server serves.</summary>
        private string Served => Path.Combine(Constants.mosaicDirectory, Path.GetFileName(folder));

        private string Picture(string name, MagickFormat format, ColorSpace colorSpace = ColorSpace.sRGB)
        {
            var path = Path.Combine(folder, name);
            using (var image = new MagickImage(MagickColors.Red, 40, 30))
            {
                image.ColorSpace = colorSpace;
                image.Format = format;
                image.Write(path);
            }
            return path;
        }

        [Fact]
        public void FileGetterSendsNewJpgsToTheEventFolderUntilStopped()
        {
            var eventFolder = Directory.CreateDirectory(Path.Combine(folder, "event")).FullName;
            var getterFolder = Directory.CreateDirectory(Path.Combine(folder, "getter")).FullName;
            var jpg = Picture("a.jpg", MagickFormat.Jpeg);
            File.Copy(jpg, Path.Combine(eventFolder, "a.jpg"));
            try
            {
                Assert.Equal("done", server.Post("launchFileGetter/", eventFolder, getterFolder));
                File.Copy(Picture("b.png", MagickFormat.Png), Path.Combine(getterFolder, "b.png"));
                // the photo arrives whole, as from a camera's own process (a copy in this process would share its file with the getter's)
                File.Copy(jpg, Path.Combine(folder, "new.jpg"));
                File.Move(Path.Combine(folder, "new.jpg"), Path.Combine(getterFolder, "a.jpg"));
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(eventFolder, "ax.jpg")); i++) Thread.Sleep(100);
                Assert.Equal(File.ReadAllBytes(jpg), File.ReadAllBytes(Path.Combine(eventFolder, "ax.jpg")));
            }
            finally
            {
                Assert.Equal("done", server.Get("stopAllGetters/"));
            }
            File.Copy(jpg, Path.Combine(getterFolder, "c.jpg"));
            Thread.Sleep(1000);
            var copied = Array.ConvertAll(Directory.GetFiles(eventFolder), Path.GetFileName);
            Array.Sort(copied);
            Assert.Equal(new[] { "a.jpg", "ax.jpg" }, copied);
        }

        [Fact]
        public void DownloaderRunsUntilStopped()
        {
            Assert.Equal("done", server.Get("drivesForDownloader/"));
            Assert.Equal("done", server.Post("launchDownloader/", "1000", folder));
            Assert.Equal("yes", server.Get("isDownloaderRunning/"));
            Assert.Equal("no", server.Get("isDownloaderDownloading/"));
            Assert.Equal("done", server.Get("stopDownloader/"));
            var running = "yes";
            for (int i = 0; i < 50 && running == "yes"; i++)
            {
                Thread.Sleep(100);
                running = server.Get("isDownloaderRunning/");
            }
            Assert.Equal("no", running);
        }

        [Fact]
        public void ImageInformationAnswers()
        {
            var rgb = Picture("rgb.jpg", MagickFormat.Jpeg);
            var cmyk = Picture("cmyk.jpg", MagickFormat.Jpeg, ColorSpace.CMYK);
            Assert.Equal("40x30", server.Post("size/", rgb));
            Assert.Equal("path null or empty", server.Post("size/", Path.Combine(folder, "none.jpg")));
            Assert.Equal("no", server.Post("is16000x16000/", rgb));
            Assert.Equal("yes", server.Post("isRgbJpg/", rgb));
            Assert.Equal("no", server.Post("isRgbJpg/", cmyk));

            // readExif/ reads this fixed Windows path: under Mono, a file of that name in the working folder.
            var exifFile = Path.Combine(Directory.GetCurrentDirectory(), @"C:\Users\Draderio\Desktop\SRC\GGI_0001.jpg");
            using (var image = new MagickImage(rgb))
            {
                var exif = new ExifProfile();
                exif.SetValue(ExifTag.Make, "TestCam");
                image.SetProfile(exif);
                File.WriteAllBytes(exifFile, image.ToByteArray());
            }
            try
            {
                Assert.Contains("Exif IFD0 - Make = TestCam", server.Get("readExif/"));
            }
            finally
            {
                File.Delete(exifFile);
            }
        }

        [Fact]
        public async Task FilesAreServed()
        {
            Directory.CreateDirectory(Served);
            var jpg = Path.Combine(Served, "Overlay.jpg");
            File.Copy(Picture("a.jpg", MagickFormat.Jpeg), jpg);
            var png = Path.Combine(Served, "b.png");
            File.Copy(Picture("b.png", MagickFormat.Png), png);
            var page = Path.Combine(Served, "p.html");
            File.WriteAllText(page, "<html>p</html>");
            foreach (var (path, type) in new[] { (jpg, "image/jpeg"), (png, "image/png"), (page, "text/html") })
            {
                var answer = await server.Client.GetAsync((type == "text/html" ? "html/" : "image/") + Uri.EscapeDataString(path));
                Assert.Equal(type, answer.Content.Headers.ContentType.MediaType);
                Assert.Equal(File.ReadAllBytes(path), await answer.Content.ReadAsByteArrayAsync());
            }
            // an event's overlay by the event's name
            Assert.Equal(File.ReadAllBytes(jpg), await server.Client.GetByteArrayAsync("image/" + Path.GetFileName(Served) + "/overlay"));
            // files out of the mosaic folder are not served
            Assert.Empty(await server.Client.GetByteArrayAsync("image/" + Uri.EscapeDataString(Path.Combine(folder, "a.jpg"))));
            File.Copy(page, Path.Combine(folder, "p.html"));
            Assert.Empty(await server.Client.GetByteArrayAsync("html/" + Uri.EscapeDataString(Path.Combine(folder, "p.html"))));

            // The slide show page goes to the Desktop folder: keep what was there.
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var index = Path.Combine(desktop, "index.html");
            var madeDesktop = !Directory.Exists(desktop);
            var before = File.Exists(index) ? File.ReadAllBytes(index) : null;
            Directory.CreateDirectory(desktop);
            try
            {
                Assert.Equal(index, server.Get("copyHtmlLocalSlideShowOnDesktop/"));
                Assert.Contains("getLastBackground/", File.ReadAllText(index));
            }
            finally
            {
                if (before != null) File.WriteAllBytes(index, before);
                else File.Delete(index);
                if (madeDesktop) Directory.Delete(desktop);
            }
        }
    }
}
