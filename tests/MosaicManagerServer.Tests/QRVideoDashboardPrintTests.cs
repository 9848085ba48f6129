using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ImageMagick;
using Serialization;
using Xunit;

namespace MosaicManagerServer.Tests
{
    [Collection("server")]
    public class QRVideoDashboardPrintTests
    {
        private readonly ServerFixture server;
        public QRVideoDashboardPrintTests(ServerFixture server) { this.server = server; }

        private static string Unique(string what) => what + Guid.NewGuid().ToString("N").Substring(0, 8);

        private static string EventText(string name, bool digital, int columns, int rows, double paper)
        {
            var folder = Path.Combine(Constants.mosaicDirectory, name);
            return $"{{Columns={columns}, Rows={rows}, Name={name}, Overlay={folder}/Overlay.jpg, Background={folder}/Background.jpg, " +
                $"NumberOfTilesPerPicture=1, MustUpload=False, IsItADigitalEvent={digital}, IsItAPrintEvent={!digital}, Folder={folder}, " +
                $"WhereToSaveMosaic={folder}/Tiles, WhatMustTheOverlaySizeBe=(-1, -1), IsItFinished=False, NameOfTheSimulationFile=, " +
                $"IsCoverToggled=False, SimulationFolder=, Parameter1=80, Parameter2=40, PaperWidth={paper}, PaperHeight={paper}, Dpi=300, " +
                "Hours=4, Minutes=0, SecondaryFolder1=, SecondaryFolder2=, SecondaryFolder3=, SecondaryFolder4=, SecondaryFolder5=, " +
                "IsItLongRun=False, TheIndividual=null}";
        }

        [Fact]
        public void QRCodeIsCreatedAndServed()
        {
            var name = Unique("QR 8 "); // a space, as in event names
            var file = Path.Combine(Constants.mosaicDirectory, Constants.qRCodesDirectory, name + ".jpg");
            try
            {
                Assert.Equal("no", server.Post("isQRCodeCreated/", name));
                Assert.Equal("done", server.Post("createQRCode/", "https://example.org/?m=" + name, name));
                Assert.Equal("yes", server.Post("isQRCodeCreated/", name));
                var served = server.Client.GetByteArrayAsync("image/qrcode/" + Uri.EscapeDataString(name)).Result;
                Assert.Equal(File.ReadAllBytes(file), served);
                using (var image = new MagickImage(served))
                    Assert.Equal(MagickFormat.Jpeg, image.Format);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void VideoIsMadeFromTheDigitalBackgrounds()
        {
            var name = Unique("Video8");
            var digital = Path.Combine(Constants.mosaicDirectory, name, Constants.digitalDirectory);
            var video = Path.Combine(Constants.mosaicDirectory, Constants.videoDirectory, name + ".mp4");
            try
            {
                Directory.CreateDirectory(digital);
                Assert.StartsWith("ERROR=There is no backgrounds", server.Post("generateVideoFromBackgrounds/", EventText(name, true, 2, 2, 0), "4"));
                Assert.False(File.Exists(video));

                // odd sizes: the frames are cut to an even 32x24
                foreach (var color in new[] { MagickColors.Red, MagickColors.Blue })
                    using (var image = new MagickImage(color, 33, 25))
                        image.Write(Path.Combine(digital, "Background_" + color.ToHexString().Substring(1) + ".jpg"), MagickFormat.Jpeg);

                Assert.Equal(video, server.Post("generateVideoFromBackgrounds/", EventText(name, true, 2, 2, 0), "4"));
                var probe = Process.Start(new ProcessStartInfo("ffprobe",
                    "-v error -count_frames -select_streams v:0 -show_entries stream=width,height,r_frame_rate,nb_read_frames -of csv=p=0 \"" + video + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
                var info = probe.StandardOutput.ReadToEnd().Trim();
                probe.WaitForExit();
                // every background, then the last one again
                Assert.Equal("32,24,4/1,3", info);
            }
            finally
            {
                File.Delete(video);
                Directory.Delete(Path.Combine(Constants.mosaicDirectory, name), true);
            }
        }

        [Fact]
        public void DashboardIsDrawnCopiedAndDeleted()
        {
            var name = Unique("Dash8");
            var pdf = Path.Combine(Constants.mosaicDirectory, Constants.dashboardDirectory, name + ".pdf");
            // the app's files lie in its package folder
            var appFiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", Unique("AppFiles8"));
            var outside = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Unique("NotAppFiles8"))).FullName;
            try
            {
                Assert.Equal("done", server.Post("createDashboard/", EventText(name, false, 2, 1, 1.5), "black"));
                // one and a half inch (108 points) a cell and half a cell of margin around: 4.5 x 3 inches
                Assert.Contains("/MediaBox [0 0 324 216]", File.ReadAllText(pdf));

                Assert.Equal("File does not exist", server.Post("copyToAppFiles/", name + "x", appFiles));
                Assert.Equal("done", server.Post("copyToAppFiles/", name, appFiles));
                Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(Path.Combine(appFiles, name + ".pdf")));
                Assert.Equal("done", server.Post("deleteAllFilesInAppFiles/", appFiles));
                Assert.False(Directory.Exists(appFiles));
                Assert.Equal("", server.Post("deleteAllFilesInAppFiles/", outside));
                Assert.True(Directory.Exists(outside));
            }
            finally
            {
                File.Delete(pdf);
                if (Directory.Exists(appFiles)) Directory.Delete(appFiles, true);
                if (Directory.Exists(outside)) Directory.Delete(outside, true);
            }
        }

        [Fact]
        public void PrintRunsTheNamedFileWithTheTileAndPrinter()
        {
            var name = Unique("Print8");
            var dir = Path.Combine(Constants.mosaicDirectory, Unique("bat8 "));
            var calls = Path.Combine(dir, "calls.txt");
            var outside = Path.Combine(Path.GetTempPath(), Unique("bat8 "));
            try
            {
                // a missing file is written with the default .bat
                Assert.Equal("done", server.Post("printOptions/", "{\"BatFilePath\":\"" + dir + "\",\"BatFileName\":\"print.bat\",\"PrinterName\":\"P 1\"}"));
                Assert.Equal(Constants.BatFilePrintContent, File.ReadAllText(Path.Combine(dir, "print.bat")));

                File.WriteAllText(Path.Combine(dir, "rec.sh"), "#!/bin/sh\nfor a in \"$@\"; do echo \"[$a]\"; done > calls.tmp && mv calls.tmp calls.txt\n");
                Process.Start("chmod", "+x \"" + Path.Combine(dir, "rec.sh") + "\"").WaitForExit();
                // a program out of the mosaic folder is not run
                Directory.CreateDirectory(outside);
                File.Copy(Path.Combine(dir, "rec.sh"), Path.Combine(outside, "rec.sh"));
                Process.Start("chmod", "+x \"" + Path.Combine(outside, "rec.sh") + "\"").WaitForExit();
                Assert.Equal("done", server.Post("printOptions/", "{\"BatFilePath\":\"" + outside + "\",\"BatFileName\":\"rec.sh\",\"PrinterName\":\"P 1\"}"));
                Assert.EndsWith(" failed", server.Post("print/", "C2R1.jpg", EventText(name, false, 2, 1, 4)));
                Assert.Equal("done", server.Post("printOptions/", "{\"BatFilePath\":\"" + dir + "\",\"BatFileName\":\"rec.sh\",\"PrinterName\":\"P 1\"}"));
                Assert.Equal("done", server.Post("print/", "C2R1.jpg", EventText(name, false, 2, 1, 4)));

                for (int i = 0; i < 50 && !File.Exists(calls); i++) Thread.Sleep(100);
                var tile = Path.Combine(Constants.mosaicDirectory, name, Constants.tilesDirectory, "C2R1.jpg");
                Assert.Equal(new[] { "[" + tile + "]", "[1]", "[False]", "[False]", "[" + dir + "]", "[P 1]" }, File.ReadAllLines(calls));
                Assert.False(File.Exists(Path.Combine(outside, "calls.txt")));
            }
            finally
            {
                SendResponse.PrintOptions = null;
                Directory.Delete(dir, true);
                Directory.Delete(outside, true);
            }
        }
    }
}
