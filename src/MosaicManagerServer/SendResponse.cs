using ImageMagick;
using ImageMagick.Drawing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Accord.Video.FFMPEG;
using System.Diagnostics;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using MosaicManagerServer.WhatToUploadOnS3;
using QRCoder;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using Serialization;
using System.Reflection;
using System.Security.Cryptography;
using System.Drawing.Printing;
using System.Net.Http;
using MetadataExtractor;
using LorlavexAutoDownloader;
using Directory = System.IO.Directory;

namespace MosaicManagerServer
{
    /// <summary>
    /// Static only: every member is static, so one process serves one current event, one watcher
    /// and one set of options at a time, and concurrent requests share all of it.
    /// </summary>
    public class SendResponse
    {
        /// <summary>
        /// Composite format string filled by iWillGiveTheCompleteAnimationUri, in this order:
        /// UniqueID, the event name, the column count and the row count. The placeholders must stay
        /// in that order to match the arguments there.
        /// </summary>
        public const string AnimationUri = "http://animation.example/public/digitalmosaic/index.html?machineID={0}&mosaicName={1}&nC={2}&nR={3}";

        /// <summary>
        /// Each route value is compared with url.Segments[1]. Uri.Segments keeps the trailing slash
        /// of every segment except the last, so a request to ".../startWatching/" or
        /// ".../startWatching/extra" matches, but ".../startWatching" with no slash gives
        /// "startWatching" and falls through to the unrecognised branch.
        /// </summary>
        public static string startWatching = "startWatching/";
        public static string stopWatching = "stopWatching/";
        public static string print = "print/";
        public static string tileOptions = "tileOptions/";
        public static string printOptions = "printOptions/";
        public static string simulate = "simulate/";
        public static string delete = "delete/";
        public static string deleteAllTiles = "deleteAllTiles/";
        public static string onPause = "onPause/";
        public static string restartWatching = "restartWatching/";
        public static string pause = "pause/";
        public static string tilesLeft = "tilesLeft/";
        public static string tilesCreated = "tilesCreated/";
        public static string setNumberOfTilesPerPicture = "setNumberOfTilesPerPicture/";
        /// <summary>
        /// The value, not the field name, is what the client must send; here the URL segment is
        /// "pickAndCopyRandomly/".
        /// </summary>
        public static string pickAndCopyAnImageRandomly = "pickAndCopyRandomly/";
        public static string verifyEvent = "verifyEvent/";
        public static string ifExists = "ifExists/";
        public static string createEventDirectories = "createEventDirectories/";
        public static string id = "id/";
        public static string areYouHere = "areYouHere/";
        public static string killMe = "killMe/";
        public static string copyPixForSimulation = "copyPixForSimulation/";
        public static string version = "version/";
        public static string simulateWithTiles = "simulateWithTiles/";
        public static string image = "image/";
        public static string copyFromTo = "copyFromTo/";
        public static string isItFinished = "isItFinished/";
        public static string changeSize = "changeSize/";
        public static string size = "size/";
        public static string uniqueID = "uniqueID/";
        public static string getWidthsAndHeights = "getWidthsAndHeights/";
        public static string getBackgroundsAndTilesFromImage = "getBackgroundsAndTilesFromImage/";
        public static string getLastBackground = "getLastBackground/";
        public static string readUploadFile = "readUploadFile/";
        public static string recreateUploadFile = "recreateUploadFile/";
        public static string generatedBackgrounds = "generatedBackgrounds/";
        public static string getTileInformation = "getTileInformation/";
        public static string uploadSimulation = "uploadSimulation/";
        public static string getSimulations = "getSimulations/";
        public static string startUpload = "startUpload/";
        public static string stopUpload = "stopUpload/";
        /// <summary>
        /// Matched by its value "backgroundHasChanged/", which is spelled differently from the
        /// field name.
        /// </summary>
        public static string backgoundHasChanged = "backgroundHasChanged/";
        public static string infoFile = "infoFile/";
        public static string searchForEvents = "searchForEvents/";
        public static string generateVideoFromBackgrounds = "generateVideoFromBackgrounds/";
        public static string deleteAnEventOnS3 = "deleteAnEventOnS3/";
        public static string createQRCode = "createQRCode/";
        public static string isQRCodeCreated = "isQRCodeCreated/";
        public static string mosaicLatests = "mosaicLatests/";
        /// <summary>
        /// The client must send the value as written, "getCompletAnimationUri/", for this branch to
        /// match.
        /// </summary>
        public static string getCompleteAnimationUri = "getCompletAnimationUri/";
        public static string getListOfPrinters = "getListOfPrinters/";
        public static string copyHtmlLocalSlideShowOnDesktop = "copyHtmlLocalSlideShowOnDesktop/";
        public static string html = "html/";
        public static string getS3IndexHtml = "getS3IndexHtml/";
        public static string launchFileGetter = "launchFileGetter/";
        public static string stopAllGetters = "stopAllGetters/";
        public static string eventAlreadyOnDisk = "eventAlreadyOnDisk/";
        public static string deleteEventOnDisk = "deleteEventOnDisk/";
        public static string hardlightAndOpacityPreview = "hardlightAndOpacityPreview/";
        public static string deletePreview = "deletePreview/";
        public static string isRgbJpg = "isRgbJpg/";
        /// <summary>
        /// From here on the route strings are private; they work exactly like the public ones above
        /// and are read only by the dispatcher in this class.
        /// </summary>
        static string readExif = "readExif/";
        static string generatePlainColoredFileForBackground = "generatePlainColoredFileForBackground/";
        static string lockdown = "lockdown/";
        static string noLockdown = "noLockdown/";
        static string createOverlays = "createOverlays/";
        static string createBackgrounds = "createBackgrounds/";
        static string sendJson = "sendJson/";
        static string freeSpace = "freeSpace/";
        static string copyFileFromTo = "copyFileFromTo/";
        static string sendOverlay = "sendOverlay/";
        static string sendIntro = "sendIntro/";
        static string sendOutro = "sendOutro/";
        static string sendSound = "sendSound/";
        static string lastBackgroundForSocial = "lastBackgroundForSocial/";
        static string is16000x16000 = "is16000x16000/";
        static string checkIfFinishedWhenRecovering = "checkIfFinishedWhenRecovering/";
        static string createDashboard = "createDashboard/";
        static string copyToAppFiles = "copyToAppFiles/";
        static string deleteAllFilesInAppFiles = "deleteAllFilesInAppFiles/";
        static string disposeFolderWatcher = "disposeFolderWatcher/";
        static string addIgnoredTiles = "addIgnoredTiles/";
        static string getIgnoredTiles = "getIgnoredTiles/";
        static string isDownloaderRunning = "isDownloaderRunning/";
        static string launchDownloader = "launchDownloader/";
        static string isDownloaderDownloading = "isDownloaderDownloading/";
        static string drivesForDownloader = "drivesForDownloader/";
        static string stopDownloader = "stopDownloader/";
        static string saveAppLocalFolder = "saveAppLocalFolder/";

        /// <summary>
        /// Long-run mode flag. The lockdown route sets it to true and noLockdown sets it to false.
        /// iWillStartWatching reads it to choose between resizing crops to Columns × Rows and the
        /// IncreaseStep grid.
        /// </summary>
        public static bool LongRun { get; set; }

        /// <summary>
        /// Extra columns and rows added to the grid in long-run mode when the tile size is
        /// computed. For example, a 1920-pixel-wide overlay with 10 columns and a step of 2 gives
        /// 1920 / 12 = 160 pixels per tile. Both mode routes reset it to 0.
        /// </summary>
        public static int IncreaseStep { get; set; }

        /// <summary>
        /// The one active folder watcher. Null means no event is being watched, and most read-only
        /// routes then answer "no event running". The stopWatching, disposeFolderWatcher and
        /// pause-with-extra-segment routes set it back to null.
        /// </summary>
        public static FolderWatcher Watcher { get; set; }

        /// <summary>
        /// Tile size in pixels. iWillStartWatching sets it from the overlay size divided by the
        /// column and row counts, with integer division, so any remainder pixels are dropped.
        /// </summary>
        public static int Width { get; set; }
        public static int Height { get; set; }
        /// <summary>
        /// Replaced wholesale by the tileOptions route from its JSON body; nothing in this class
        /// reads it back.
        /// </summary>
        public static TileOptions TileOptions { get; set; }
        public static PrintOptions PrintOptions { get; set; }
        /// <summary>
        /// Deserialized from JSON by the id route and kept for other code; it is not read here.
        /// </summary>
        public static Identification ID { get; set; }

        /// <summary>
        /// The MosaicEvent most recently deserialized by any handler. Almost every route that takes
        /// an event JSON overwrites it, so getURLWithName, getLocalPathWithName and the
        /// watcher-based routes use whichever event arrived last, even if it came from an unrelated
        /// request.
        /// </summary>
        public static MosaicEvent TheEvent { get; set; }

        /// <summary>
        /// First path component of every S3 key and URL built here. The uniqueID route stores it as
        /// received, without URL-decoding, so an encoded character stays encoded in the keys.
        /// </summary>
        public static string UniqueID { get; set; }

        /// <summary>
        /// Folder that receives the empty "{event}_OverlayN.txt" and "{event}_BackgroundN.txt"
        /// marker files. It must be set through saveAppLocalFolder before overlays or backgrounds
        /// are created; while it is null, Path.Combine throws and the creation step reports the
        /// exception message.
        /// </summary>
        public static string AppLocalFolderPath { get; set; }

        /// <summary>
        /// Created on the first launchFileGetter call and set back to null by stopAllGetters, so a
        /// null list simply means no getter has been launched since the last stop.
        /// </summary>
        public static List<CheckingIfThereIsAPictureToSendToEventFolder> FileGetterList { get; set; }

        /// <summary>
        /// A static constructor runs once, before the first member of the class is used, so this
        /// native setup happens before any handler touches Magick.NET or System.Drawing; on Windows
        /// nothing happens here.
        /// </summary>
        static SendResponse()
        {
            // Linux: Magick.Native brings its own GObject and fontconfig; it must be loaded before libgdiplus
            // (System.Drawing) and be shown the system fontconfig files, or it aborts the process / draws no text.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                MagickNET.SetFontConfigDirectory("/etc/fonts/");
                MagickNET.Initialize();
            }
        }

        /// <summary>
        /// The single entry point for every request. Each branch computes one body, sets
        /// ContentLength64 to its byte count and writes it once. HttpListener requires the length
        /// before the first write. The response is not closed here.
        /// </summary>
        public static void sendResponse(HttpListenerRequest request, HttpListenerResponse reponse)
        {
            // A CORS preflight gets its extra headers here but is then routed like any other
            // request by its first segment. The max age of 1728000 seconds is 20 days.
            if (request.HttpMethod == "OPTIONS")
            {
                reponse.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
                reponse.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                reponse.AddHeader("Access-Control-Max-Age", "1728000");
            }
            // Added on every response, including errors and preflights, so a browser page from any
            // origin can read the replies.
            reponse.AppendHeader("Access-Control-Allow-Origin", "*");
            reponse.AddHeader("Cache-Control", "no-cache");
            //Get Url.
            var url = request.Url;
            //Scinde les "/" et nous donne un tableau avec chaque valeur.
            var s = url.Segments;

            // Segments splits the path after each '/': "/print/" gives ["/", "print/"], so s[1] is
            // the route with its trailing slash. A request for the bare root has only one segment,
            // and s[1] throws before any branch runs.
            Console.WriteLine(s[1] + " received.");
            // Common pattern for body-taking routes: if the request has no body, res stays empty
            // and the client receives a zero-length reply, because the handler is never called.
            if (s[1].Equals(startWatching))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    // Both the stream and the reader are disposed after the whole body is read in
                    // one ReadToEnd, decoded with the encoding the client declared.
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillStartWatching(reader.ReadToEnd());
                        }
                    }
                }
                // Replies are always encoded as UTF-8, whatever encoding the request used, and the
                // length is the byte count, which can differ from the character count for
                // non-ASCII text.
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(stopWatching))
            {
                // Takes no body. The handler calls stopWatching on Watcher directly, so this route
                // assumes a watcher exists.
                string res = iWillStopWatching();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(print))
            {
                string mess = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream)
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            mess = iWillPrint(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(mess);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(tileOptions))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSetTileOptions(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(printOptions))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSetPrintOptions(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(simulate))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSimulateMosaic(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(simulateWithTiles))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSimulateMosaicWithItsTiles(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(delete))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillDeleteAStep(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(deleteAllTiles))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillDeleteAllTiles(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(onPause))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSayIfTheSameMosaicEventIsOnPause(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(restartWatching))
            {
                string res = iWillRestartWatching();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(pause))
            {
                string res;
                // Three segments means something follows "pause/" (its value is not read). In that
                // case the watcher is also disposed and dropped after pausing; plain "pause/" only
                // pauses it, so a later startWatching can resume it.
                if (s.Length == 3) res = iWillPauseWatching(s[2]);
                else res = iWillPauseWatching();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(tilesLeft))
            {
                string res = iWillSayHowManyTilesAreLeft();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(tilesCreated))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSayHowManyTilesAreCreated(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(setNumberOfTilesPerPicture))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSetTheNumberOfTilesPerPicture(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(pickAndCopyAnImageRandomly))
            {
                string res = iWillPickAndCopyAnImageRandomly();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(verifyEvent))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillVerifyEvent(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(createEventDirectories))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillCreateEventDirectories(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(ifExists))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSayIfDirectoryOrFileExists(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(id))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSetID(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(areYouHere))
            {
                // Liveness probe: always answers "yes" and touches no state.
                string res = "yes";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(killMe))
            {
                // The reply is written before iWillKillMyself runs, because that call kills this
                // process along with every other process of the same name.
                string res = "done";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
                iWillKillMyself();
            }
            else if (s[1].Equals(copyPixForSimulation))
            {
                string res = iWillCopyPixForSimulation();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(version))
            {
                // Reports the file version resource of the running assembly, not the assembly
                // version.
                string info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                var buffer = Encoding.UTF8.GetBytes(info);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);

            }
            else if (s[1].Equals(image))
            {
                // The whole segment array is handed over, because the handler reads event names,
                // image kinds or a file path from segments 2 onward.
                byte[] buffer = null;
                if (s.Length >= 2)
                {
                    buffer = iWillGiveTheImage(reponse, s);
                }
                else buffer = Encoding.UTF8.GetBytes("overlay or background needed");
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(copyFromTo))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillCopyImageFromSourceToDestination(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(copyToAppFiles))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillCreateACopyInFileApp(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(deleteAllFilesInAppFiles))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillDeleteAllFilesInAppFiles(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(copyFileFromTo))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillCopyFileFromSourceToDestination(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(isItFinished))
            {

                byte[] buffer = null;
                // Three-state reply: "null" when no event has been deserialized yet, otherwise
                // "yes" or "no" from the event's IsItFinished flag.
                if (TheEvent != null && TheEvent.IsItFinished)
                {
                    buffer = Encoding.UTF8.GetBytes("yes");
                }
                else if (TheEvent != null && !TheEvent.IsItFinished)
                {
                    buffer = Encoding.UTF8.GetBytes("no");
                }
                else buffer = Encoding.UTF8.GetBytes("null");
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(changeSize))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillChangeTheSizeOfTheImage(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(size))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillGetTheSizeOfTheImage(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(uniqueID))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSetTheUniqueID(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(getWidthsAndHeights))
            {
                string res = iWillSayTheWidthsAndHeightsOfTheTilesAndDigitalBackgrounds();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(getBackgroundsAndTilesFromImage))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSayWhatTilesAndBackgroundsWereGeneratedFromImage(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(getLastBackground))
            {
                // POST takes the event name from the body and works for any event on disk. Other
                // methods use the current event and need an active, unpaused watcher. A POST
                // without a body gets an empty reply.
                if (request.HttpMethod.Equals("POST"))
                {
                    string res = string.Empty;
                    if (request.HasEntityBody)
                    {
                        using (Stream body = request.InputStream) // here we have data
                        {
                            using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                            {
                                res = iWillSayWhatIsTheFullPathOfTheLastBackground(reader.ReadToEnd());
                            }
                        }
                    }
                    var buffer = Encoding.UTF8.GetBytes(res);
                    reponse.ContentLength64 = buffer.Length;
                    reponse.OutputStream.Write(buffer, 0, buffer.Length);
                }
                else
                {
                    string res = iWillSayWhatIsTheFullPathOfTheLastBackground();
                    var buffer = Encoding.UTF8.GetBytes(res);
                    reponse.ContentLength64 = buffer.Length;
                    reponse.OutputStream.Write(buffer, 0, buffer.Length);
                }
            }
            else if (s[1].Equals(readUploadFile))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillReadTheUploadFiles(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(recreateUploadFile))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillRecreateTheUploadFiles(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(generatedBackgrounds))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSayWhatAreTheGeneratedBackgrounds(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(getTileInformation))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSayEverythingAboutThisTile(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(uploadSimulation))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillUploadSimulation(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(getSimulations))
            {
                string res = iWillSayWhereAreTheSimulations();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(startUpload))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillStartUpload(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(stopUpload))
            {
                string res = iWillStopUpload();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(backgoundHasChanged))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillModifyBackgroundForDigitals(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(infoFile))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillWriteTheInfoFile(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(searchForEvents))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSearchForEventsonDisk(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(generateVideoFromBackgrounds))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillGenerateVideoFromBackgrounds(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(deleteAnEventOnS3))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillDeleteAnEventOnS3(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(createQRCode))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillCreateQRCode(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(isQRCodeCreated))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSayIfQRCodeIsCreated(reader.ReadToEnd());
                        }
                    }
                }
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(mosaicLatests))
            {
                string res = iWillGiveTheLatestsOfTheCurrentMosaic();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(getCompleteAnimationUri))
            {
                string res = iWillGiveTheCompleteAnimationUri();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(isDownloaderRunning))
            {
                string res = iWillSayIfDownloaderIsRunning();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(launchDownloader))
            {
                string res = "";
                // From this route onward, a missing body gets a fixed explanatory text instead of
                // an empty reply, so the client can tell a missing body apart from an empty
                // result.
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillLaunchTheDownloader(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(isDownloaderDownloading))
            {
                string res = iWillSayIfDownloaderIsDownloading();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(drivesForDownloader))
            {
                string res = iWillInitializeDrivesForDownloader();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(stopDownloader))
            {
                string res = iWillStopTheDownloader();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(saveAppLocalFolder))
            {
                string res = "";
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSaveTheAppLocalFolderPath(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(getListOfPrinters))
            {
                string res = iWillGiveTheListOfPrinters();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(copyHtmlLocalSlideShowOnDesktop))
            {
                string res = iWillCopyTheHtmlLocalSlideShowOnDesktop();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(html))
            {
                byte[] buffer = null;
                if (s.Length >= 2)
                {
                    buffer = iWillGiveTheHtmlFile(reponse, s);
                }
                else buffer = System.Text.Encoding.UTF8.GetBytes("html file needed.");
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(getS3IndexHtml))
            {
                string res = "";
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillGetIndexHtmlFromS3(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(launchFileGetter))
            {
                string res = "";
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillLaunchFileGetter(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(stopAllGetters))
            {
                string res = iWillStopAllGetters();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(eventAlreadyOnDisk))
            {
                string res = "";
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSayIfThisEventNameIsAlreadyOnDisk(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(deleteEventOnDisk))
            {
                string res = "";
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillDeleteEventOnDisk(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(readExif))
            {
                string res = iWillReadEXIF();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(hardlightAndOpacityPreview))
            {

                // The handler sets the JPEG content type itself and returns null when the URL has
                // fewer than seven segments; in that case buffer.Length here throws.
                byte[] buffer = iWillGeneratePreviewOfHardlightAndOpacity(reponse, s);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);

            }
            else if (s[1].Equals(deletePreview))
            {
                string res = "";
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillDeleteFilesForPreview(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(isRgbJpg))
            {
                string res = "";
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillTellIfFileIsRgbJpg(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(generatePlainColoredFileForBackground))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillGeneratePlainColoredFileForBackground(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(lockdown))
            {
                string res = iWillLockdown();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(noLockdown))
            {
                string res = iWillDoClassic();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(createOverlays))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillCreateOverlaysForASocialEvent(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(createBackgrounds))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillCreateBackgroundsForASocialEvent(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(sendJson))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSendJson(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(sendOverlay))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSendOverlay(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(sendIntro))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSendIntro(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(sendOutro))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSendOutro(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(sendSound))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSendSound(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(lastBackgroundForSocial))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillSayWhatIsTheFullePathOfTheLastBackgroundOfASocialEvent(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(freeSpace))
            {
                string res = iWillSayHowMuchSpaceIsFreeOnDisk();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(is16000x16000))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data  
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillTellIfFileIs16000x16000(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(checkIfFinishedWhenRecovering))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillCheckIfEventIsFinishedWhenRecovering(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(createDashboard))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillCreateDashboard(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(addIgnoredTiles))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillAddIgnoredTiles(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(getIgnoredTiles))
            {
                string res = string.Empty;
                if (request.HasEntityBody)
                {
                    using (Stream body = request.InputStream) // here we have data
                    {
                        using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                        {
                            res = iWillGetIgnoredTiles(reader.ReadToEnd());
                        }
                    }
                }
                else res = "Pas de parametres en post";
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else if (s[1].Equals(disposeFolderWatcher))
            {
                string res = iWillDisposeFolderWatcher();
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
            else
            {
                // Unknown routes get a small HTML page echoing the full URL, the segment that
                // failed to match and the query string, which shows the client which spelling was
                // received.
                string res = string.Format("<HTML><BODY>Non reconnu.<br>{0}<br>s[1]={1} parametres={2}</BODY></HTML>", request.Url.ToString(), s[1], url.Query);
                var buffer = Encoding.UTF8.GetBytes(res);
                reponse.ContentLength64 = buffer.Length;
                reponse.OutputStream.Write(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Replaces the set of ignored tiles. The parameters are the event JSON, then tile names
        /// separated by ';'. The ignored folder under the event's tile folder is deleted and
        /// recreated, and one empty "{name}.txt" marker is written per name. For example, "a;b;"
        /// produces a.txt and b.txt, and the empty entry after the last ';' is skipped.
        /// </summary>
        private static string iWillAddIgnoredTiles(string parametres)
        {
            var res = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                res = "done";
                // Overwrites the shared TheEvent, so this route also changes which event later URL
                // and path helpers use.
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));


                var ignoredTiles = WebUtility.UrlDecode(param[1]).Split(';');

                // Deleting the folder recursively first is what makes the set replace the previous
                // one instead of merging with it.
                if (Directory.Exists(Path.Combine(TheEvent.WhereToSaveMosaic, Constants.ignoredDirectory)))
                {
                    Directory.Delete(Path.Combine(TheEvent.WhereToSaveMosaic, Constants.ignoredDirectory), true);
                }
                if (!Directory.Exists(Path.Combine(TheEvent.WhereToSaveMosaic, Constants.ignoredDirectory)))
                {
                    Directory.CreateDirectory(Path.Combine(TheEvent.WhereToSaveMosaic, Constants.ignoredDirectory));
                }
                foreach (var tile in ignoredTiles)
                {
                    if (!tile.Equals(string.Empty))
                        File.WriteAllText(Path.Combine(TheEvent.WhereToSaveMosaic, Constants.ignoredDirectory, tile + ".txt"), string.Empty);
                }

            }

            return res;
        }

        /// <summary>
        /// Lists ignored tiles for the event in the JSON parameter. Each marker file name is parsed
        /// by FolderWatcher.extractColumnAndRowFromName, and names it rejects are skipped. The
        /// reply is the concatenated "R{row}C{column};" entries, or an empty string when the folder
        /// is missing or holds no usable markers.
        /// </summary>
        private static string iWillGetIgnoredTiles(string parametres)
        {
            var res = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                res = "done";
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));

                string names = string.Empty;
                string pathToIgnores = Path.Combine(TheEvent.WhereToSaveMosaic, Constants.ignoredDirectory);
                if (Directory.Exists(pathToIgnores))
                {

                    var directory = new DirectoryInfo(pathToIgnores);
                    foreach (var file in directory.GetFiles("*.txt"))
                    {
                        var res2 = FolderWatcher.extractColumnAndRowFromName(Path.GetFileNameWithoutExtension(file.Name));
                        if (res2.Item1)
                        {
                            // The parsed tuple carries the column first and the row second, so a
                            // result of (3, 5) is written as "R5C3;", with the row first.
                            names = names + string.Format("R{0}C{1};", res2.Item2.Item2, res2.Item2.Item1);
                        }
                    }

                }
                // The "done" set above is always overwritten, so a valid request replies with the
                // list, possibly empty, and never with "done".
                res = names;
            }
            return res;
        }

        /// <summary>
        /// Disposes the watcher and clears the reference, so every watcher-dependent route
        /// afterwards answers as if no event were running.
        /// </summary>
        private static string iWillDisposeFolderWatcher()
        {
            if (Watcher != null)
            {
                Watcher.Dispose();
                Watcher = null;
                return "done";
            }
            else return "Watcher null";
        }

        /// <summary>
        /// Copies the dashboard PDF "{name}.pdf", which iWillCreateDashboard writes into the
        /// dashboard folder, to the folder given as the second parameter. The destination folder is
        /// created if needed, and an existing file of the same name is deleted first, because
        /// File.Copy without overwrite throws when the target exists.
        /// </summary>
        private static string iWillCreateACopyInFileApp(string parametres)
        {
            var res = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                var name = WebUtility.UrlDecode(param[0]);
                var from = Path.Combine(Constants.mosaicDirectory, Constants.dashboardDirectory, name + ".pdf");
                var to = WebUtility.UrlDecode(param[1]);
                if (File.Exists(from))
                {
                    if (!Directory.Exists(to))
                    {
                        Directory.CreateDirectory(to);
                    }
                    var dest = Path.Combine(to, name + ".pdf");
                    if (File.Exists(dest))
                    {
                        File.Delete(dest);
                    }
                    File.Copy(from, dest);
                    res = "done";
                }
                else
                {
                    res = "File does not exist";
                }
            }

            return res;
        }

        /// <summary>
        /// Deletes the given folder recursively. Before anything is deleted, the path is passed to
        /// MosaicPreview.ensureInside with the Packages folder under LocalApplicationData as the
        /// root. The reply is "done" whether or not the folder existed.
        /// </summary>
        private static string iWillDeleteAllFilesInAppFiles(string parametres)
        {
            var res = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var name = WebUtility.UrlDecode(param[0]);
                MosaicPreview.ensureInside(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages"), name);
                if (Directory.Exists(name))
                {
                    Directory.Delete(name, true);
                }
                res = "done";
            }

            return res;
        }

        /// <summary>
        /// Renders a dashboard: a grid of Columns × Rows cells with a "C{c} / R{r}" label in each,
        /// saved as "{event}.pdf". The second parameter "black" gives a black page with white
        /// lines; any other value gives white with black lines. Drawing errors are caught and
        /// returned as text, but TheEvent has already been replaced by then.
        /// </summary>
        private static string iWillCreateDashboard(string parametres)
        {
            var res = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                res = "done";
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));
                var color = WebUtility.UrlDecode(param[1]);
                var directoryPath = Path.Combine(Constants.mosaicDirectory, Constants.dashboardDirectory);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Cell size in pixels is the paper size times 72, truncated; at density 72 one
                // pixel is one point. For example, paper 4 × 6 gives 288 × 432 pixels per cell.
                var width = (int)(72 * TheEvent.PaperWidth);
                var height = (int)(72 * TheEvent.PaperHeight);

                var mosaicheight = TheEvent.Rows * height;
                var mosaicWidth = TheEvent.Columns * width;
                // The margin is half a cell width on all four sides. With 10 columns and 5 rows of
                // 288 × 432 cells, the grid is 2880 × 2160, the margin is 144, and the page is
                // 3168 × 2448.
                var marge = width / 2;

                var dashboardWidth = 2 * marge + mosaicWidth;
                var dashboardHeight = 2 * marge + mosaicheight;

                // "xc:" is ImageMagick's solid-colour pseudo-image source, so the canvas is
                // created filled with this colour at the size given in readSettings.
                string back = "xc:#FFFFFF";

                MagickColor textColor = MagickColors.White;
                bool isWhite = true;
                if (color.Equals("black"))
                {
                    textColor = MagickColors.Black;
                    isWhite = false;
                    back = "xc:#000000";
                }

                var readSettings = new MagickReadSettings
                {
                    Width = (uint)dashboardWidth,
                    Height = (uint)dashboardHeight,
                    Density = new ImageMagick.Density(72)
                };

                using (MagickImage image = new MagickImage(back, readSettings))
                {
                    try
                    {
                        image.Format = MagickFormat.Jpeg;
                        image.Settings.TextAntiAlias = true;

                        //draw the grid
                        DrawableStrokeColor strokeColor;
                        if (isWhite)
                        {
                            // white dashboard with black lines
                            strokeColor = new DrawableStrokeColor(MagickColors.Black);
                        }
                        else
                        {
                            // black dashboard with white lines
                            strokeColor = new DrawableStrokeColor(MagickColors.White);
                        }
                        // The loop runs from 0 to Columns inclusive, so there are Columns + 1
                        // vertical lines, and the two outer borders are included; the row loop
                        // below does the same horizontally.
                        for (int c = 0; c <= TheEvent.Columns; c++)
                        {
                            image.Draw(new IDrawable[] { strokeColor,
                                    new DrawableLine(marge + width * c, marge,
                                        marge + width * c, marge + mosaicheight)});
                        }
                        for (int r = 0; r <= TheEvent.Rows; r++)
                        {

                            image.Draw(new IDrawable[] { strokeColor,
                                    new DrawableLine(marge, marge + r * height,
                                                    marge + mosaicWidth, marge + r * height)});
                        }


                        //draw columns and rows numbers
                        var fontsize = new DrawableFontPointSize(height * 170 / 1200);
                        // The label colour is switched to a grey tone suited to each background
                        // before the labels are drawn; it replaces the white or black chosen
                        // earlier.
                        if (isWhite)
                        {
                            textColor = new MagickColor("#CCCCCBAF");
                        }
                        else
                        {
                            textColor = new MagickColor("#4D4D4DAF");
                        }
                        new DrawableFillColor(textColor);

                        for (int c = 1; c <= TheEvent.Columns; c++)
                        {
                            for (int r = 1; r <= TheEvent.Rows; r++)
                            {
                                // The label sits 1.1 margins from the cell's left edge, with its
                                // baseline 0.9 margins below the top of the row it labels. For c =
                                // 1 and r = 1 with a margin of 144 and a cell height of 432, it
                                // lands at (158.4, 561.6), just above the bottom line of the first
                                // cell. The font size is height × 170 / 1200 in integer
                                // arithmetic, here 61.
                                DrawableText dw = new DrawableText(marge * 1.1 + width * (c - 1), marge * 0.9 + r * height, string.Format("C{0} / R{1}", c, r));
                                new Drawables()
                                // Draw text on the image
                                .FontPointSize(fontsize.PointSize)
                                .Font("Barlow Font")
                                .StrokeColor(textColor)
                                .StrokeWidth(1)
                                .FillColor(textColor)
                                .Text(dw.X, dw.Y, dw.Value)
                                .Draw(image);
                            }

                        }

                        // The format is switched from JPEG to PDF just before writing, and the
                        // file name matches what iWillCreateACopyInFileApp looks for.
                        using (MagickImageCollection collection = new MagickImageCollection())
                        {
                            image.Format = MagickFormat.Pdf;
                            image.Settings.TextAntiAlias = true;

                            collection.Add(image);
                            collection.Write(Path.Combine(directoryPath, TheEvent.Name + ".pdf"));
                        }
                    }
                    catch (Exception ex)
                    {
                        res = ex.Message;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Used on recovery. The event is finished when the tile folder under the mosaic directory
        /// holds exactly Columns × Rows .jpg files (for example 80 for 10 × 8), or exactly 400 for
        /// a long-run event. If the folder is missing, the reply stays "wrongNumberOfParameters"
        /// even though the parameters were correct.
        /// </summary>
        private static string iWillCheckIfEventIsFinishedWhenRecovering(string parameters)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parameters);
            if (param.Length == 1)
            {
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));
                var tilesDir = Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.tilesDirectory);
                if (Directory.Exists(tilesDir))
                {
                    var directory = new DirectoryInfo(tilesDir);
                    FileInfo[] files = directory.GetFiles("*.jpg");

                    if (!TheEvent.IsItLongRun)
                    {
                        if (files.Count() == TheEvent.Columns * TheEvent.Rows) result = "yes";
                        else result = "no";
                    }
                    else if (files.Count() == 400) result = "yes";
                    else result = "no";

                }
            }
            return result;
        }

        /// <summary>
        /// Free space on the drive named "C:\", in units of 1,000,000 bytes, truncated to an int.
        /// For example, 52,345,678,901 bytes gives "52345". The reply is empty when no ready drive
        /// has that exact name.
        /// </summary>
        private static string iWillSayHowMuchSpaceIsFreeOnDisk()
        {
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (DriveInfo d in allDrives)
            {
                if (d.IsReady && d.Name.Equals("C:\\"))
                {
                    return ((int)(d.AvailableFreeSpace / 1000000)).ToString();
                }
            }
            return string.Empty;
        }


        /// <summary>
        /// Writes the JSON content into the event folder under the config file name, uploads it to
        /// the fixed bucket under "MosaicManager/{UniqueID}/{event}/{file name}", then deletes the
        /// local copy whatever the upload outcome. The reply is "done" or the uploader's error
        /// text.
        /// </summary>
        private static string iWillSendJson(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                var name = WebUtility.UrlDecode(param[0]);
                var content = WebUtility.UrlDecode(param[1]);
                var localPath = Path.Combine(Constants.mosaicDirectory, name, Constants.ConfigJson);
                File.WriteAllText(localPath, content);

                var uploadResult = AmazonS3Uploader.UploadFileWithBucket("your-bucket-name", "MosaicManager/" + UniqueID + "/" + name + "/" + Path.GetFileName(localPath), localPath);
                File.Delete(localPath);
                if (uploadResult.Item1)
                {
                    result = "done";
                }
                else result = uploadResult.Item2;

            }
            return result;
        }

        /// <summary>
        /// The local overlay path comes from Constants.individualOverlay formatted with the event
        /// name. Nothing is checked locally; a missing file shows up as the uploader's error text.
        /// </summary>
        private static string iWillSendOverlay(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var name = WebUtility.UrlDecode(param[0]);
                var localPath = String.Format(Constants.individualOverlay, name);

                var uploadResult = AmazonS3Uploader.UploadFileWithBucket("your-bucket-name", "MosaicManager/" + UniqueID + "/" + name + "/config/hd/overlay.png", localPath);

                if (uploadResult.Item1)
                {
                    result = "done";
                }
                else result = uploadResult.Item2;
            }
            return result;
        }

        /// <summary>
        /// Same flow as the overlay upload, for the intro video under "config/individual/intro.mp4"
        /// in the event's key prefix.
        /// </summary>
        private static string iWillSendIntro(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var name = WebUtility.UrlDecode(param[0]);
                var localPath = String.Format(Constants.individualIntro, name);

                var uploadResult = AmazonS3Uploader.UploadFileWithBucket("your-bucket-name", "MosaicManager/" + UniqueID + "/" + name + "/config/individual/intro.mp4", localPath);

                if (uploadResult.Item1)
                {
                    result = "done";
                }
                else result = uploadResult.Item2;
            }
            return result;
        }

        /// <summary>
        /// Same flow again, for the outro video under "config/individual/outro.mp4".
        /// </summary>
        private static string iWillSendOutro(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var name = WebUtility.UrlDecode(param[0]);
                var localPath = String.Format(Constants.individualOutro, name);

                var uploadResult = AmazonS3Uploader.UploadFileWithBucket("your-bucket-name", "MosaicManager/" + UniqueID + "/" + name + "/config/individual/outro.mp4", localPath);

                if (uploadResult.Item1)
                {
                    result = "done";
                }
                else result = uploadResult.Item2;
            }
            return result;
        }

        /// <summary>
        /// Same flow again, for the sound file under "config/individual/sound.mp3".
        /// </summary>
        private static string iWillSendSound(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var name = WebUtility.UrlDecode(param[0]);
                var localPath = String.Format(Constants.individualSound, name);

                var uploadResult = AmazonS3Uploader.UploadFileWithBucket("your-bucket-name", "MosaicManager/" + UniqueID + "/" + name + "/config/individual/sound.mp3", localPath);

                if (uploadResult.Item1)
                {
                    result = "done";
                }
                else result = uploadResult.Item2;
            }
            return result;
        }


        /// <summary>
        /// Builds twenty overlay levels from one source image. Overlay19 is a plain copy. Then, for
        /// i from 18 down to 0, the source is reloaded and scaled to fit a square of side 800 × (i
        /// + 1), so Overlay18 is 15200 and Overlay0 is 800. An empty marker file is written to
        /// AppLocalFolderPath per level, and level 0 also becomes the event's overlay file.
        /// </summary>
        private static string iWillCreateOverlaysForASocialEvent(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                var path = WebUtility.UrlDecode(param[0]);
                var eventName = WebUtility.UrlDecode(param[1]);

                var overlaysDirectory = Path.Combine(Constants.mosaicDirectory, eventName, Constants.OverlaysAndBackgrounds);

                if (File.Exists(path))
                {
                    try
                    {
                        // File.Delete does nothing when the file is absent, and the copy
                        // overwrites anyway, so this works on first creation and on reruns alike.
                        File.Delete(Path.Combine(overlaysDirectory, "Overlay19.jpg"));
                        File.Copy(path, Path.Combine(overlaysDirectory, "Overlay19.jpg"), true);
                        File.WriteAllText(Path.Combine(AppLocalFolderPath, eventName + "_Overlay19.txt"), string.Empty);

                        for (int i = 18; i >= 0; i--)
                        {
                            // The source is reloaded on every pass, so each level is scaled from
                            // the original image and not from the previous, smaller level.
                            using (MagickImage image = new MagickImage(path))
                            {
                                var width = 800 * (i + 1);
                                var height = 800 * (i + 1);

                                // True only for i = 1 (1600) and i = 0 (800). Each of those passes
                                // first writes a 1920 version as the simulation overlay, so the
                                // pass for i = 0 writes it last, and then scales that 1920 image
                                // down to the level size.
                                if (width <= 1920 && height <= 1920)
                                {
                                    image.Scale(1920, 1920);

                                    image.Write(Path.Combine(overlaysDirectory, "OverlayForSimulation.jpg"));

                                }

                                image.Scale((uint)width, (uint)height);

                                image.Write(Path.Combine(overlaysDirectory, string.Format("Overlay{0}.jpg", i)));
                                File.WriteAllText(Path.Combine(AppLocalFolderPath, string.Format("{0}_Overlay{1}.txt", eventName, i)), string.Empty);
                                // Only the smallest level, 800, is also saved as the event's main
                                // overlay file.
                                if (i == 0)
                                {
                                    image.Write(Path.Combine(Constants.mosaicDirectory, eventName, Constants.overlayFileName));
                                }
                            }

                        }
                        result = "done";
                    }
                    catch (Exception ex)
                    {
                        // Any failure stops the loop, so the levels above the failing one exist
                        // and the levels below do not; the exception message is the reply.
                        result = ex.Message;
                    }

                }
                else result = "Overlay file does not exist.";


            }
            return result;
        }

        /// <summary>
        /// Mirrors the overlay builder exactly, producing Background19 down to Background0,
        /// BackgroundForSimulation, the marker files and the event's main background file from
        /// level 0.
        /// </summary>
        private static string iWillCreateBackgroundsForASocialEvent(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                var path = WebUtility.UrlDecode(param[0]);
                var eventName = WebUtility.UrlDecode(param[1]);

                var backgroundsDirectory = Path.Combine(Constants.mosaicDirectory, eventName, Constants.OverlaysAndBackgrounds);

                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(Path.Combine(backgroundsDirectory, "Background19.jpg"));
                        File.Copy(path, Path.Combine(backgroundsDirectory, "Background19.jpg"), true);
                        File.WriteAllText(Path.Combine(AppLocalFolderPath, eventName + "_Background19.txt"), string.Empty);
                        for (int i = 18; i >= 0; i--)
                        {
                            using (MagickImage image = new MagickImage(path))
                            {
                                var width = 800 * (i + 1);
                                var height = 800 * (i + 1);

                                if (width <= 1920 && height <= 1920)
                                {
                                    image.Scale(1920, 1920);

                                    image.Write(Path.Combine(backgroundsDirectory, "BackgroundForSimulation.jpg"));

                                }

                                image.Scale((uint)width, (uint)height);

                                image.Write(Path.Combine(backgroundsDirectory, string.Format("Background{0}.jpg", i)));
                                File.WriteAllText(Path.Combine(AppLocalFolderPath, string.Format("{0}_Background{1}.txt", eventName, i)), string.Empty);
                                if (i == 0)
                                {
                                    image.Write(Path.Combine(Constants.mosaicDirectory, eventName, Constants.backgroundFileName));
                                }
                            }

                        }
                        result = "done";
                    }
                    catch (Exception ex)
                    {
                        result = ex.Message;
                    }

                }
                else result = "Background file does not exist.";
            }
            return result;
        }

        /// <summary>
        /// Switches to long-run mode and resets the step, so the next startWatching uses the
        /// IncreaseStep grid from its base size.
        /// </summary>
        private static string iWillLockdown()
        {
            LongRun = true;
            IncreaseStep = 0;
            return "done";
        }
        /// <summary>
        /// Returns to normal mode; the next startWatching resizes crops to the event's own Columns
        /// × Rows.
        /// </summary>
        private static string iWillDoClassic()
        {
            LongRun = false;
            IncreaseStep = 0;
            return "done";
        }

        /// <summary>
        /// Returns "PATH={file}" for a solid-colour JPEG. The colour must be "#RRGGBB"; for
        /// example, "#FF8000" gives red 255, green 128 and blue 0, and a shorter string throws.
        /// Long-run events get a 16000 × 16000 file, and other events one the size of their
        /// overlay. An existing file with the same name is reused, so each colour and size is
        /// generated only once.
        /// </summary>
        private static string iWillGeneratePlainColoredFileForBackground(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));
                var color = WebUtility.UrlDecode(param[1]);

                var hexRed = color[1].ToString() + color[2].ToString();
                var hexGreen = color[3].ToString() + color[4].ToString();
                var hexBlue = color[5].ToString() + color[6].ToString();
                int red = 0;
                try
                {
                    // Only the red pair is parsed inside a try, so an unparseable red pair becomes
                    // 0, while unparseable green or blue pairs throw out of the handler.
                    red = int.Parse(hexRed, System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception)
                {

                }
                int green = int.Parse(hexGreen, System.Globalization.NumberStyles.HexNumber);
                int blue = int.Parse(hexBlue, System.Globalization.NumberStyles.HexNumber);


                if (TheEvent.IsItLongRun)
                {
                    Console.WriteLine("LongRun");
                    // The file name carries the hex colour without '#' and the size, for example
                    // "Background_FF8000_16000x16000.jpg", which is what makes the cache lookup
                    // below work.
                    var res = Path.Combine(Constants.mosaicDirectory, Constants.allBackgrounds, "Background_" + color.Substring(1) + "_16000x16000.jpg");
                    if (File.Exists(res))
                    {
                        result = "PATH=" + res;
                    }
                    else
                    {
                        Console.WriteLine("On construit le fichier ");
                        // colored background
                        MagickImage sampleImage = new MagickImage(MagickColor.FromRgb((byte)red, (byte)green, (byte)blue), 16000, 16000);

                        if (!Directory.Exists(Path.Combine(Constants.mosaicDirectory, Constants.allBackgrounds)))
                        {
                            Directory.CreateDirectory(Path.Combine(Constants.mosaicDirectory, Constants.allBackgrounds));
                        }
                        sampleImage.Write(res);
                        sampleImage.Dispose();

                        result = "PATH=" + res;
                        Console.WriteLine("On met à jour res = " + result);
                    }
                }
                else
                {
                    // The overlay is opened only to read its size and is disposed at once, before
                    // the much larger colour image is allocated.
                    MagickImage overlay = new MagickImage(TheEvent.Overlay);
                    var imageWidth = overlay.Width;
                    var imageHeigth = overlay.Height;
                    overlay.Dispose();

                    var res = Path.Combine(Constants.mosaicDirectory, Constants.allBackgrounds,
                                    string.Format("Background_{0}_{1}x{2}.jpg", color.Substring(1), imageWidth, imageHeigth));
                    if (File.Exists(res))
                    {
                        result = "PATH=" + res;
                    }
                    else
                    {
                        // colored background
                        MagickImage sampleImage = new MagickImage(MagickColor.FromRgb((byte)red, (byte)green, (byte)blue), imageWidth, imageHeigth);
                        if (!Directory.Exists(Path.Combine(Constants.mosaicDirectory, Constants.allBackgrounds)))
                        {
                            Directory.CreateDirectory(Path.Combine(Constants.mosaicDirectory, Constants.allBackgrounds));
                        }
                        sampleImage.Write(res, MagickFormat.Jpeg);
                        sampleImage.Dispose();
                        result = "PATH=" + res;
                    }

                }

            }
            return result;
        }

        /// <summary>
        /// Replies "no" only when ImageMagick reports the CMYK colour space. Every other space,
        /// including grayscale, counts as "yes". A missing or unreadable file throws from the
        /// MagickImage constructor.
        /// </summary>
        private static string iWillTellIfFileIsRgbJpg(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var path = WebUtility.UrlDecode(param[0]);
                MagickImage image = new MagickImage(path);

                var cmyk = IsCmyk(image);

                image.Dispose();
                if (cmyk)
                {
                    result = "no";
                }
                else result = "yes";

            }
            return result;
        }

        /// <summary>
        /// Replies "yes" only for an existing image of exactly 16000 × 16000 pixels. An empty or
        /// missing path gives "no" without opening anything.
        /// </summary>
        private static string iWillTellIfFileIs16000x16000(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var path = WebUtility.UrlDecode(param[0]);
                var res = false;
                if (path != null && !path.Equals(string.Empty) && File.Exists(path))
                {
                    MagickImage image = new MagickImage(path);

                    res = image.Width == 16000 && image.Height == 16000;

                    image.Dispose();
                }
                if (res)
                {
                    result = "yes";
                }
                else result = "no";

            }
            return result;
        }

        /// <summary>
        /// Deletes only the files directly inside the event's preview folder; subfolders are left
        /// alone. A missing folder is reported with its path.
        /// </summary>
        private static string iWillDeleteFilesForPreview(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var name = WebUtility.UrlDecode(param[0]);
                var folderPath = Path.Combine(Constants.mosaicDirectory, name, Constants.preview);
                if (Directory.Exists(folderPath))
                {

                    var directory = new DirectoryInfo(folderPath);
                    FileInfo[] files = directory.GetFiles();
                    foreach (FileInfo file in files)
                    {
                        file.Delete();
                    }
                    result = "done";
                }
                else
                {
                    result = "noDirectory " + folderPath;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a JPEG preview from URL segments, in this order: folder, size, hardlight,
        /// duplicate and opacity. Unparseable numbers fall back to 80, 40, 11 and 11. Exactly seven
        /// segments previews the event folder itself. More segments are joined into a subfolder
        /// path passed as an extra argument. Fewer than seven returns null.
        /// </summary>
        private static byte[] iWillGeneratePreviewOfHardlightAndOpacity(HttpListenerResponse reponse, string[] s)
        {
            if (s.Length == 7)
            {
                // Uri.Segments leaves a trailing '/' on every segment but the last, so slashes are
                // stripped before each value is used as a name or parsed as a number.
                var folder = WebUtility.UrlDecode(s[2]).Replace("/", "");
                var size = WebUtility.UrlDecode(s[3]).Replace("/", "");
                var hardlight = WebUtility.UrlDecode(s[4]).Replace("/", "");
                var duplicate = WebUtility.UrlDecode(s[5]).Replace("/", "");
                var opacity = WebUtility.UrlDecode(s[6]).Replace("/", "");

                int numberSize = 80;
                int numberHardlight = 40;
                int numberDuplicate = 11;
                int numberOpacity = 11;

                try
                {
                    numberSize = int.Parse(size);
                }
                catch (Exception)
                {

                }
                try
                {
                    numberHardlight = int.Parse(hardlight);
                }
                catch (Exception)
                {

                }
                try
                {
                    numberDuplicate = int.Parse(duplicate);
                }
                catch (Exception)
                {

                }
                try
                {
                    numberOpacity = int.Parse(opacity);
                }
                catch (Exception)
                {

                }
                // The constructor takes opacity before duplicate, the reverse of their order in
                // the URL.
                MosaicPreview mosaicPreview = new MosaicPreview(folder, numberSize, numberHardlight, numberOpacity, numberDuplicate);
                reponse.ContentType = "image/jpeg";
                return mosaicPreview.simulate();


            }
            else if (s.Length >= 7)
            {
                var eventFolder = WebUtility.UrlDecode(s[2]).Replace("/", "");
                var size = WebUtility.UrlDecode(s[3]).Replace("/", "");
                var hardlight = WebUtility.UrlDecode(s[4]).Replace("/", "");
                var duplicate = WebUtility.UrlDecode(s[5]).Replace("/", "");
                var opacity = WebUtility.UrlDecode(s[6]).Replace("/", "");

                var folder = string.Empty;
                // Each remaining segment still ends in '/'. Path.Combine keeps those separators,
                // so "/a/b/c.jpg" in the tail becomes "a/b/c.jpg".
                for (int c = 7; c < s.Length; c++)
                {
                    folder = Path.Combine(folder, WebUtility.UrlDecode(s[c]));
                }

                int numberSize = 80;
                int numberHardlight = 40;
                int numberDuplicate = 11;
                int numberOpacity = 11;

                try
                {
                    numberSize = int.Parse(size);
                }
                catch (Exception)
                {

                }
                try
                {
                    numberHardlight = int.Parse(hardlight);
                }
                catch (Exception)
                {

                }
                try
                {
                    numberDuplicate = int.Parse(duplicate);
                }
                catch (Exception)
                {

                }
                try
                {
                    numberOpacity = int.Parse(opacity);
                }
                catch (Exception)
                {

                }
                MosaicPreview mosaicPreview = new MosaicPreview(eventFolder, numberSize, numberHardlight, numberOpacity, numberDuplicate, folder);
                reponse.ContentType = "image/jpeg";
                return mosaicPreview.simulate();
            }

            return null;
        }

        /// <summary>
        /// Reads metadata from one fixed image path and returns one line per tag, in the form
        /// "directory - tag = description". Nothing from the request is used.
        /// </summary>
        private static string iWillReadEXIF()
        {
            string res = string.Empty;
            // Just-in-time directory reading with IEnumerable
            IEnumerable<MetadataExtractor.Directory> directories = ImageMetadataReader.ReadMetadata(@"C:\Users\Draderio\Desktop\SRC\GGI_0001.jpg");
            foreach (MetadataExtractor.Directory directory in directories)
            {
                foreach (Tag tag in directory.Tags)
                    res = res + directory.Name + " - " + tag.Name + " = " + tag.Description + Environment.NewLine;
            }

            return res;
        }

        /// <summary>
        /// Deletes an event folder recursively. The combined path is first passed to
        /// MosaicPreview.ensureInside with the mosaic directory as the root, so the name cannot
        /// reach outside it through that check.
        /// </summary>
        private static string iWillDeleteEventOnDisk(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var name = WebUtility.UrlDecode(param[0]);
                var localPath = Path.Combine(Constants.mosaicDirectory, name);
                MosaicPreview.ensureInside(Constants.mosaicDirectory, localPath);
                if (Directory.Exists(localPath))
                {
                    var directory = new DirectoryInfo(localPath);
                    directory.Delete(true);
                    result = "done";
                }
                else result = "No directory";
            }
            return result;
        }

        /// <summary>
        /// Only checks whether a folder with that name exists directly under the mosaic directory;
        /// its content is not examined.
        /// </summary>
        private static string iWillSayIfThisEventNameIsAlreadyOnDisk(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                result = "no";
                var name = WebUtility.UrlDecode(param[0]);
                var localPath = Path.Combine(Constants.mosaicDirectory, name);
                if (Directory.Exists(localPath))
                {
                    result = "yes";
                }
            }
            return result;
        }

        /// <summary>
        /// Stops every getter, then drops the list, so the next launch starts a fresh one. With no
        /// list, it still replies "done".
        /// </summary>
        private static string iWillStopAllGetters()
        {
            if (FileGetterList != null)
            {
                foreach (var getter in FileGetterList)
                {
                    getter.stopWatching();
                }
            }
            FileGetterList = null;
            return "done";
        }

        /// <summary>
        /// Each call adds a new getter for the pair of folders. Nothing checks for duplicates, so
        /// launching the same pair twice leaves two getters in the list until stopAllGetters.
        /// </summary>
        private static string iWillLaunchFileGetter(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                var eventFolder = WebUtility.UrlDecode(param[0]);
                var getterFolder = WebUtility.UrlDecode(param[1]);
                if (FileGetterList == null)
                {
                    FileGetterList = new List<CheckingIfThereIsAPictureToSendToEventFolder>();
                }
                CheckingIfThereIsAPictureToSendToEventFolder checker = new CheckingIfThereIsAPictureToSendToEventFolder(getterFolder, eventFolder);
                FileGetterList.Add(checker);
                result = "done";
            }

            return result;
        }

        /// <summary>
        /// Writes the embedded slide-show page to the desktop as index.html and replies with the
        /// full path. The reply is "Stream null" when the resource name does not match an embedded
        /// file, or the exception message on write errors.
        /// </summary>
        private static string iWillCopyTheHtmlLocalSlideShowOnDesktop()
        {
            var result = "done";
            var _assembly = Assembly.GetExecutingAssembly();
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            try
            {
                using (Stream stream = _assembly.GetManifestResourceStream("MosaicManagerServer.LocalSlideShow.index.html"))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            var html = reader.ReadToEnd();
                            File.WriteAllText(Path.Combine(desktop, "index.html"), html);
                            result = Path.Combine(desktop, "index.html");
                        }
                    }
                    else result = "Stream null";
                }

            }
            catch (Exception e)
            {
                result = e.Message;
            }
            return result;
        }

        /// <summary>
        /// One installed printer name per line, in the order the print system lists them; the reply
        /// is empty when no printer is installed.
        /// </summary>
        private static string iWillGiveTheListOfPrinters()
        {
            var res = string.Empty;
            foreach (string fPrinterName in PrinterSettings.InstalledPrinters)
            {
                res = res + fPrinterName + Environment.NewLine;
            }
            return res;
        }

        private static string iWillSaveTheAppLocalFolderPath(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                // Stored URL-decoded and unchecked. Every later marker-file write combines its
                // names with this value.
                AppLocalFolderPath = WebUtility.UrlDecode(param[0]);
                result = "done";
            }
            return result;
        }

        private static string iWillGetIndexHtmlFromS3(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var version = WebUtility.UrlDecode(param[0]);
                // Task.Run followed by .Result blocks this request thread until the asynchronous
                // S3 read finishes; a failure surfaces as an AggregateException from .Result.
                result = Task.Run(async () =>
                {
                    return await AmazonS3Uploader.GetVersionFromIndexFile(version);
                }).Result;
            }
            return result;
        }

        /// <summary>
        /// Only clears the flag on SearchForDrives.
        /// </summary>
        private static string iWillStopTheDownloader()
        {
            SearchForDrives.iWantTheTaskToRun = false;
            return "done";
        }

        /// <summary>
        /// Records every drive present now as already known, as a space-separated list such as "
        /// C:\ D:\", so only drives that appear later are treated as new. It then clears the
        /// running and in-process state and allows the task to run.
        /// </summary>
        private static string iWillInitializeDrivesForDownloader()
        {
            var list = string.Empty;
            foreach (DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                list = list + " " + drive.Name;
            }
            SearchForDrives.running = false;
            SearchForDrives.AlreadyKnownDrives = list;
            SearchForDrives.InProcess = string.Empty;
            SearchForDrives.iWantTheTaskToRun = true;
            return "done";
        }

        private static string iWillSayIfDownloaderIsDownloading()
        {
            // Downloading is inferred only from whether that fixed marker file exists.
            if (File.Exists(@"C:\Temp\inProgress.txt"))
            {
                Console.WriteLine("yes");
                return "yes";
            }
            else
            {
                Console.WriteLine("no");
                return "no";
            }
        }

        /// <summary>
        /// The sizes text and the remote path are passed to SearchForDrives.alwaysSearching without
        /// being parsed.
        /// </summary>
        private static string iWillLaunchTheDownloader(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);

            if (param.Length == 2)
            {
                var sizes = WebUtility.UrlDecode(param[0]);
                var distantPath = WebUtility.UrlDecode(param[1]);
                SearchForDrives.alwaysSearching(sizes, distantPath);
                result = "done";
            }
            return result;
        }

        private static string iWillSayIfDownloaderIsRunning()
        {
            if (SearchForDrives.TaskRunning) return "yes";
            return "no";
        }

        /// <summary>
        /// Replies with JSON in the GenericAnswer shape. Without an active, unpaused watcher, the
        /// reply is an error. Otherwise AnimationUri is filled from UniqueID and TheEvent, which is
        /// the last deserialized event and need not be the one being watched.
        /// </summary>
        private static string iWillGiveTheCompleteAnimationUri()
        {
            GenericAnswer<string> data;

            if (Watcher == null || (Watcher != null && Watcher.OnPause))
            {
                data = new GenericAnswer<string>
                {
                    Status = "error",
                    Response = "no event running"
                };
            }
            else
            {
                var uri = string.Format(AnimationUri, UniqueID, TheEvent.Name, TheEvent.Columns, TheEvent.Rows);

                data = new GenericAnswer<string>
                {
                    Status = "success",
                    Response = uri
                };
            }

            return JsonConvert.SerializeObject(data);
        }

        private static string iWillSayIfQRCodeIsCreated(string parametres)
        {
            // Checks only the shared QR folder under the mosaic directory for "{name}.jpg"; any
            // exception while testing counts as "no".
            var result = "wrongNumberOfParameters need (mosaic event name)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                try
                {
                    var name = WebUtility.UrlDecode(param[0]);
                    if (File.Exists(Path.Combine(Constants.mosaicDirectory, Constants.qRCodesDirectory, name + ".jpg")))
                    {
                        result = "yes";
                    }
                    else result = "no";

                }
                catch (Exception)
                {
                    result = "no";
                }

            }
            return result;
        }

        /// <summary>
        /// Encodes the first parameter as a QR code at error-correction level Q, 20 pixels per
        /// module, black on white, with the quiet zone drawn. It is saved as "{name}.jpg" in the
        /// shared QR folder, which is the same path that isQRCodeCreated and the "qrcode/" image
        /// branch read. Creation errors are replied as text.
        /// </summary>
        private static string iWillCreateQRCode(string parametres)
        {
            var result = "wrongNumberOfParameters need (text, mosaic event name)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {

                try
                {
                    QRCodeGenerator qrGenerator = new QRCodeGenerator();
                    var content = WebUtility.UrlDecode(param[0]);
                    var name = WebUtility.UrlDecode(param[1]);
                    QRCodeData qrCodeData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q);
                    QRCode qrCode = new QRCode(qrCodeData);
                    Bitmap qrCodeImage = qrCode.GetGraphic(20, "#000000", "#FFFFFF", true);
                    if (!Directory.Exists(Path.Combine(Constants.mosaicDirectory, Constants.qRCodesDirectory)))
                    {
                        Directory.CreateDirectory(Path.Combine(Constants.mosaicDirectory, Constants.qRCodesDirectory));
                    }
                    qrCodeImage.Save(Path.Combine(Constants.mosaicDirectory, Constants.qRCodesDirectory, name + ".jpg"), ImageFormat.Jpeg);
                    qrCodeImage.Dispose();
                    qrCode.Dispose();
                    qrCodeData.Dispose();
                    qrGenerator.Dispose();
                    result = "done";
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            }
            else result += " parametres";
            return result;
        }

        /// <summary>
        /// Clears the event's local list of tiles to upload first, then deletes the event on S3.
        /// The S3 deletion runs in both cases; when the local step fails, its reply is prefixed
        /// with an error note.
        /// </summary>
        private static string iWillDeleteAnEventOnS3(string parametres)
        {
            var result = "wrongNumberOfParameters need (mosaic event name)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var eventName = WebUtility.UrlDecode(param[0]);

                result = WhatToUploadOnS3Management.deleteAllTiles(eventName);
                if (result.Equals("done"))
                {
                    result = AmazonS3Deletion.DeleteAnEventOnS3(eventName);
                }
                else result = "Error while trying to delete the file for uploading tiles and " + AmazonS3Deletion.DeleteAnEventOnS3(eventName);
            }
            return result;
        }

        /// <summary>
        /// Builds the video with Magick.NET. The newest digital backgrounds are read in creation
        /// order, with the first image added once before the loop and again inside it, and the last
        /// added once more after it. AnimationDelay is in ImageMagick ticks, hundredths of a second
        /// by default, and falls back to 1 when the parameter does not parse.
        /// </summary>
        private static string iWillGenerateVideoFromBackgroundsWithMagick(string parametres)
        {
            var result = "wrongNumberOfParameters need (json of mosaic events)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                try
                {
                    var mosaicEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));
                    if (mosaicEvent != null)
                    {
                        var milisecondsBetweenFrame = 1;
                        try
                        {
                            milisecondsBetweenFrame = int.Parse(WebUtility.UrlDecode(param[1]));
                        }
                        catch (Exception)
                        {

                        }



                        var directoryVideo = Path.Combine(Constants.mosaicDirectory, Constants.videoDirectory);
                        var directoryDigitals = Path.Combine(Constants.mosaicDirectory, mosaicEvent.Name, Constants.digitalDirectory);

                        if (!Directory.Exists(directoryVideo))
                        {
                            Directory.CreateDirectory(directoryVideo);
                        }
                        using (var coll = new MagickImageCollection())
                        {
                            if (Directory.Exists(directoryDigitals))
                            {
                                var directory = new DirectoryInfo(directoryDigitals);
                                // Get Files of Target Directory in Ascending order of time
                                var files = directory.GetFiles("*.jpg").OrderBy(f => f.CreationTime).ToArray();
                                if (files.Length > 0)
                                {
                                    var m = new MagickImage(files[0].FullName);

                                    m.AnimationDelay = (uint)milisecondsBetweenFrame;

                                    coll.Add(m);

                                    foreach (FileInfo f in files)
                                    {
                                        m = new MagickImage(f.FullName);
                                        m.AnimationDelay = (uint)milisecondsBetweenFrame;
                                        coll.Add(m);
                                    }
                                    m = new MagickImage(files.Last().FullName);
                                    m.AnimationDelay = (uint)milisecondsBetweenFrame;
                                    coll.Add(m);


                                    coll.Write(Path.Combine(directoryVideo, mosaicEvent.Name + ".mp4"));
                                    coll.Dispose();
                                    result = Path.Combine(directoryVideo, mosaicEvent.Name + ".mp4");
                                }
                                else result = "ERROR=There is no backgrounds in " + directoryDigitals;
                            }
                            else result = "ERROR=The directory " + directoryDigitals + " does not exist.";
                        }

                    }
                    else result = "ERROR= Event null after deserialization";
                }
                catch (Exception ex)
                {
                    result = "ERROR=" + ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds an MP4 at the given frame rate, defaulting to 1 when the parameter does not
        /// parse, from the event's digital backgrounds in creation order. The frame size is taken
        /// from the first image and each odd dimension is reduced by one, because common encoders
        /// require even frame sizes; for example, 1919 × 1079 becomes 1918 × 1078. The reply is the
        /// video path, or a text starting with "ERROR=".
        /// </summary>
        private static string iWillGenerateVideoFromBackgrounds(string parametres)
        {
            var result = "wrongNumberOfParameters need (json of mosaic events)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                try
                {
                    var mosaicEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));
                    if (mosaicEvent != null)
                    {
                        int fps = 1;
                        try
                        {
                            fps = int.Parse(WebUtility.UrlDecode(param[1]));
                        }
                        catch (Exception)
                        {

                        }

                        var directoryVideo = Path.Combine(Constants.mosaicDirectory, Constants.videoDirectory);
                        var directoryDigitals = Path.Combine(Constants.mosaicDirectory, mosaicEvent.Name, Constants.digitalDirectory);

                        if (!Directory.Exists(directoryVideo))
                        {
                            Directory.CreateDirectory(directoryVideo);
                        }
                        using (var vFWriter = new VideoFileWriter())
                        {
                            // create a video writer
                            if (Directory.Exists(directoryDigitals))
                            {
                                var directory = new DirectoryInfo(directoryDigitals);
                                // Get Files of Target Directory in Ascending order of time
                                var files = directory.GetFiles("*.jpg").OrderBy(f => f.CreationTime).ToArray();
                                if (files.Length > 0)
                                {
                                    MagickImage m = new MagickImage(files[0].FullName);
                                    var width = (int)m.Width;
                                    var height = (int)m.Height;

                                    // Four cases cover both odd, only width odd, only height odd,
                                    // and both even; the same four-way choice is repeated for
                                    // every frame so that every frame matches the size opened
                                    // here.
                                    if (width % 2 != 0 && height % 2 != 0)
                                    {
                                        vFWriter.Open(Path.Combine(directoryVideo, mosaicEvent.Name + ".mp4"), width - 1, height - 1, fps);
                                    }
                                    else if (width % 2 != 0)
                                    {
                                        vFWriter.Open(Path.Combine(directoryVideo, mosaicEvent.Name + ".mp4"), width - 1, height, fps);
                                    }
                                    else if (height % 2 != 0)
                                    {
                                        vFWriter.Open(Path.Combine(directoryVideo, mosaicEvent.Name + ".mp4"), width, height - 1, fps);
                                    }
                                    else
                                    {
                                        vFWriter.Open(Path.Combine(directoryVideo, mosaicEvent.Name + ".mp4"), width, height, fps);
                                    }

                                    foreach (FileInfo f in files)
                                    {
                                        // When both dimensions are even, frames are written at
                                        // their own size without a resize, so every background is
                                        // expected to share the first one's size.
                                        m = new MagickImage(f.FullName);
                                        if (width % 2 != 0 && height % 2 != 0)
                                        {
                                            m = FilteredImage.ResizeImage(m, width - 1, height - 1);
                                        }
                                        else if (width % 2 != 0)
                                        {
                                            m = FilteredImage.ResizeImage(m, width - 1, height);
                                        }
                                        else if (height % 2 != 0)
                                        {
                                            m = FilteredImage.ResizeImage(m, width, height - 1);
                                        }
                                        vFWriter.WriteVideoFrame(m.ToBitmap());

                                        m.Dispose();

                                    }
                                    // The last background is written once more after the loop, so
                                    // the final state gets one extra frame at the end, one second
                                    // longer at the default rate.
                                    m = new MagickImage(files.Last().FullName);
                                    if (width % 2 != 0 && height % 2 != 0)
                                    {
                                        m = FilteredImage.ResizeImage(m, width - 1, height - 1);
                                    }
                                    else if (width % 2 != 0)
                                    {
                                        m = FilteredImage.ResizeImage(m, width - 1, height);
                                    }
                                    else if (height % 2 != 0)
                                    {
                                        m = FilteredImage.ResizeImage(m, width, height - 1);
                                    }
                                    vFWriter.WriteVideoFrame(m.ToBitmap());

                                    // Close finishes the container, and only then is the path
                                    // returned as the reply.
                                    vFWriter.Close();
                                    result = Path.Combine(directoryVideo, mosaicEvent.Name + ".mp4");
                                }
                                else result = "ERROR=There is no backgrounds in " + directoryDigitals;
                            }
                            else result = "ERROR=The directory " + directoryDigitals + " does not exist.";
                        }

                    }
                    else result = "ERROR= Event null after deserialization";
                }
                catch (Exception ex)
                {
                    result = "ERROR=" + ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds events found on disk but unknown to the client. The parameter is a JSON list of
        /// known events. Each subfolder of the mosaic directory whose name is not in that list is
        /// rebuilt from its info file, or from its folder layout when the info file is missing or
        /// unreadable. The reply is a JSON array. A null list, from the JSON "null", recovers
        /// nothing.
        /// </summary>
        private static string iWillSearchForEventsonDisk(string parametres)
        {
            var result = "wrongNumberOfParameters need (json of mosaic events)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                ObservableCollection<MosaicEvent> alreadyKnownEvents = JsonConvert.DeserializeObject<ObservableCollection<MosaicEvent>>(WebUtility.UrlDecode(param[0]));
                ObservableCollection<MosaicEvent> recoveredEvents = new ObservableCollection<MosaicEvent>();
                var directory = new DirectoryInfo(Constants.mosaicDirectory);
                foreach (var item in directory.GetDirectories())
                {
                    var tempName = item.Name;
                    // Folder names are compared with event names by exact, case-sensitive
                    // equality.
                    if (alreadyKnownEvents != null && alreadyKnownEvents.FirstOrDefault(x => x.Name.Equals(tempName)) == null)
                    {


                        DirectoryInfo tempDir = new DirectoryInfo(item.FullName);
                        var infoFolder = tempDir.GetDirectories().FirstOrDefault(x => x.Name.Equals(Constants.infoDirectory));
                        if (infoFolder != null)
                        {
                            var infoFile = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.infoDirectory, "Info.txt");
                            if (File.Exists(infoFile))
                            {
                                try
                                {
                                    // Info.txt is parsed by its markers: Columns is the text up to
                                    // "Rows=", Rows up to "P1=", P1 up to "P2=", and P2 up to
                                    // "Print=true", the first "{" or the end. For example,
                                    // "Columns=10 Rows=8 P1=80 P2=40 Print=true" gives 10, 8, 80
                                    // and 40, because TryParse accepts surrounding whitespace.
                                    // Values that are not clean integers become 0, and a missing
                                    // marker throws into the fallback below.
                                    string all = File.ReadAllText(infoFile);
                                    var indexOfColumns = all.IndexOf("Columns=") + "Columns=".Length;
                                    var stringColumns = all.Substring(indexOfColumns, all.IndexOf("Rows=") - indexOfColumns);
                                    int columns = 0; int.TryParse(stringColumns, out columns);
                                    var indexOfRows = all.IndexOf("Rows=") + "Rows=".Length;
                                    var stringRows = all.Substring(indexOfRows, all.IndexOf("P1=") - indexOfRows);
                                    int rows = 0; int.TryParse(stringRows, out rows);
                                    var indexOfP1 = all.IndexOf("P1=") + "P1=".Length;
                                    var stringP1 = all.Substring(indexOfP1, all.IndexOf("P2=") - indexOfP1);
                                    int p1 = 0; int.TryParse(stringP1, out p1);

                                    bool print = false;
                                    if (all.Contains("Print=true")) print = true;

                                    bool jsonExist = false;
                                    if (all.Contains("{")) jsonExist = true;

                                    var indexOfP2 = all.IndexOf("P2=") + "P2=".Length;
                                    string stringP2 = string.Empty;
                                    if (print)
                                    {
                                        stringP2 = all.Substring(indexOfP2, all.IndexOf("Print=true") - indexOfP2);
                                    }
                                    else if (jsonExist)
                                    {
                                        stringP2 = all.Substring(indexOfP2, all.IndexOf("{") - indexOfP2);
                                    }
                                    else stringP2 = all.Substring(indexOfP2, all.Length - indexOfP2);

                                    int p2 = 0; int.TryParse(stringP2, out p2);
                                    var indexOfJson = all.IndexOf("{");
                                    var lastIndexOfJson = all.LastIndexOf("}");

                                    var jsonRecovered = true;
                                    // The embedded event JSON runs from the first "{" to the last
                                    // "}" inclusive. Newtonsoft is tried first and
                                    // MosaicEvent.FromJSONString second; only when both fail is
                                    // the event rebuilt from the parsed numbers.
                                    if (lastIndexOfJson != -1 && indexOfJson != -1)
                                    {
                                        var jsonString = all.Substring(indexOfJson, lastIndexOfJson - indexOfJson + 1);
                                        try
                                        {
                                            recoveredEvents.Add(JsonConvert.DeserializeObject<MosaicEvent>(jsonString));
                                        }
                                        catch (Exception)
                                        {
                                            try
                                            {
                                                var res = MosaicEvent.FromJSONString(jsonString);
                                                if (res != null)
                                                {

                                                    recoveredEvents.Add(res);
                                                }
                                                else
                                                {
                                                    jsonRecovered = false;
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                jsonRecovered = false;
                                            }
                                        }

                                    }
                                    else
                                    {
                                        jsonRecovered = false;
                                    }
                                    //if not except if a JSON event save
                                    if (!jsonRecovered)
                                    {
                                        // The rebuilt event is digital when a digital folder
                                        // exists, and it is also a print event when "Print=true"
                                        // was present. Without a digital folder it is print-only
                                        // and has no background. The remaining fields take fixed
                                        // defaults: four hours left, one tile per picture and
                                        // hidden.
                                        var digitalFolder = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.digitalDirectory);
                                        bool isDigitalEvent = false;
                                        bool isPrintEvent = false;

                                        isDigitalEvent = Directory.Exists(digitalFolder);
                                        var pathBackground = string.Empty;
                                        if (isDigitalEvent)
                                        {
                                            pathBackground = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.backgroundFileName);
                                            if (print) isPrintEvent = true;
                                        }
                                        else isPrintEvent = true;
                                        recoveredEvents.Add(new MosaicEvent
                                        {
                                            Name = tempDir.Name,
                                            Folder = Path.Combine(Constants.mosaicDirectory, tempDir.Name),
                                            Hours = 4,
                                            Minutes = 0,
                                            Columns = columns,
                                            Rows = rows,
                                            Overlay = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.overlayFileName),
                                            Background = pathBackground,
                                            WhereToSaveMosaic = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.tilesDirectory),
                                            TimeLeft = new TimeSpan(4, 0, 0),
                                            Parameter1 = p1,
                                            Parameter2 = p2,
                                            NumberOfTilesPerPicture = 1,
                                            Visible = false,
                                            SimulationEnabled = true,
                                            IsItFinished = false,
                                            IsItADigitalEvent = isDigitalEvent,
                                            IsItAPrintEvent = isPrintEvent,
                                            MustUpload = false,
                                            SecondaryFolder1 = string.Empty,
                                            SecondaryFolder2 = string.Empty,
                                            SecondaryFolder3 = string.Empty,
                                            SecondaryFolder4 = string.Empty,
                                            SecondaryFolder5 = string.Empty
                                        });
                                    }

                                }
                                catch (Exception)
                                {
                                    // Any exception while parsing the info file falls back to
                                    // rebuilding the event from its folder layout alone.
                                    recoveringEventWithoutInformation(tempDir, tempName, ref recoveredEvents);
                                }



                            }
                            else recoveringEventWithoutInformation(tempDir, tempName, ref recoveredEvents);
                        }
                        else recoveringEventWithoutInformation(tempDir, tempName, ref recoveredEvents);
                    }
                }
                // The collection is serialized before the references are dropped; the forced
                // collection then reclaims the deserialized lists straight away instead of waiting
                // for the next automatic one.
                result = JsonConvert.SerializeObject(recoveredEvents);

                recoveredEvents = null;
                alreadyKnownEvents = null;

                GC.Collect();
            }
            return result;
        }

        /// <summary>
        /// Rebuilds an event from its folder layout only. Digital and tile folders together give a
        /// digital event. A tile folder alone gives a print event without a background. With
        /// neither, nothing is added. Columns and Rows are fixed at 11, and the two parameters at
        /// 80 and 40, because there is no source for them here.
        /// </summary>
        private static void recoveringEventWithoutInformation(DirectoryInfo tempDir, string tempName, ref ObservableCollection<MosaicEvent> recoveredEvents)
        {
            //Try to recreate a MosaicEvent without its json file
            var digitalDir = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.digitalDirectory);
            var tilesDir = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.tilesDirectory);
            if (Directory.Exists(digitalDir) && Directory.Exists(tilesDir))
            {
                recoveredEvents.Add(new MosaicEvent
                {
                    Name = tempDir.Name,
                    Folder = Path.Combine(Constants.mosaicDirectory, tempDir.Name),
                    Hours = 4,
                    Minutes = 0,
                    Columns = 11, //pas bon mais tant pis
                    Rows = 11,   //pas bon mais tant pis
                    Overlay = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.overlayFileName),
                    Background = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.backgroundFileName),
                    WhereToSaveMosaic = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.tilesDirectory),
                    TimeLeft = new TimeSpan(4, 0, 0),
                    Parameter1 = 80,
                    Parameter2 = 40,
                    NumberOfTilesPerPicture = 1,
                    Visible = false,
                    SimulationEnabled = true,
                    IsItFinished = false,
                    IsItADigitalEvent = true, //pas forcément vrai mais bon
                    IsItAPrintEvent = false, // pas forcément vrai mais bon
                    MustUpload = false,
                    SecondaryFolder1 = string.Empty,
                    SecondaryFolder2 = string.Empty,
                    SecondaryFolder3 = string.Empty,
                    SecondaryFolder4 = string.Empty,
                    SecondaryFolder5 = string.Empty
                });
            }
            else if (Directory.Exists(tilesDir))
            {
                //just the tiles. No digitals and CMYK file will be printed
                recoveredEvents.Add(new MosaicEvent
                {
                    Name = tempDir.Name,
                    Folder = Path.Combine(Constants.mosaicDirectory, tempDir.Name),
                    Hours = 4,
                    Minutes = 0,
                    Columns = 11, //pas bon mais tant pis
                    Rows = 11,   //pas bon mais tant pis
                    Overlay = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.overlayFileName),
                    Background = string.Empty,
                    WhereToSaveMosaic = Path.Combine(Constants.mosaicDirectory, tempDir.Name, Constants.tilesDirectory),
                    TimeLeft = new TimeSpan(4, 0, 0),
                    Parameter1 = 80,
                    Parameter2 = 40,
                    NumberOfTilesPerPicture = 1,
                    Visible = false,
                    SimulationEnabled = true,
                    IsItFinished = false,
                    IsItADigitalEvent = false,
                    IsItAPrintEvent = true,
                    MustUpload = false,
                    SecondaryFolder1 = string.Empty,
                    SecondaryFolder2 = string.Empty,
                    SecondaryFolder3 = string.Empty,
                    SecondaryFolder4 = string.Empty,
                    SecondaryFolder5 = string.Empty
                });
            }
        }

        /// <summary>
        /// Writes the second parameter verbatim as info/Info.txt of the named event, creating the
        /// folder first. This is the file that searchForEvents parses later.
        /// </summary>
        private static string iWillWriteTheInfoFile(string parametres)
        {
            var result = "wrongNumberOfParameters need (MosaicEvent)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                try
                {
                    var name = WebUtility.UrlDecode(param[0]);
                    var info = WebUtility.UrlDecode(param[1]);
                    var infoFolder = Path.Combine(Constants.mosaicDirectory, name, Constants.infoDirectory);
                    if (!Directory.Exists(infoFolder))
                    {
                        Directory.CreateDirectory(infoFolder);
                    }
                    File.WriteAllText(Path.Combine(infoFolder, "Info.txt"), info);
                    result = "done";
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }


            }
            return result;
        }

        /// <summary>
        /// Rebuilds the reduced digital background for the event in the JSON parameter. Its width
        /// is the largest multiple of Columns not above 1920; for example, 7 columns gives 1920 / 7
        /// × 7 = 1918. Zero columns throws a division error, which is replied as its message.
        /// </summary>
        private static string iWillModifyBackgroundForDigitals(string parametres)
        {
            var result = "wrongNumberOfParameters need (MosaicEvent)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                try
                {
                    TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));
                    if (TheEvent != null)
                    {
                        var sizeWidth = 1920 / TheEvent.Columns * TheEvent.Columns;
                        // The source is the fixed background file name in the folder of
                        // TheEvent.Background, not necessarily the file that Background itself
                        // names.
                        createBackgroundForDigitalFromBackground(Path.Combine(Path.GetDirectoryName(TheEvent.Background), Constants.backgroundFileName), sizeWidth);
                        result = "done";
                    }
                    else result = "Mosaic Event null after deserialization";
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Only clears the shared flag in UploaderManagement.
        /// </summary>
        private static string iWillStopUpload()
        {
            UploaderManagement.IsRunning = false;
            return "done";
        }

        /// <summary>
        /// Stores the event as TheEvent, clears UploaderManagement.IsRunning, and only then calls
        /// FolderWatcher.startUploaderManagement, in that order.
        /// </summary>
        private static string iWillStartUpload(string parameters)
        {
            var result = "wrongNumberOfParameters need (MosaicEvent)";
            string[] param = whatAreTheParameters(parameters);
            if (param.Length == 1)
            {
                try
                {
                    TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));
                    if (TheEvent != null)
                    {
                        UploaderManagement.IsRunning = false;
                        FolderWatcher.startUploaderManagement();
                        result = "done";
                    }
                    else result = "Event null after deserialization";
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Lists up to ten of the most recent tiles of the current event. The .txt files in its
        /// tile folder are taken newest first, and each holds its source image path. A tile's .WT
        /// path and QR path follow from its name. The list is then reversed, so the oldest of the
        /// ten comes first in the JSON.
        /// </summary>
        private static string iWillGiveTheLatestsOfTheCurrentMosaic()
        {
            GenericAnswer<Object> data = null;
            try
            {
                if (Watcher == null || (Watcher != null && Watcher.OnPause))
                {
                    data = new GenericAnswer<Object>
                    {
                        Status = "error",
                        Response = "no event running"
                    };
                }
                else
                {
                    List<MosaicLatest> res = new List<MosaicLatest>();
                    var path = Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.tilesDirectory);
                    var directory = new DirectoryInfo(path);
                    FileInfo[] files = directory.GetFiles("*.txt").OrderByDescending(f => f.CreationTime).ToArray();
                    for (int c = 0; c < files.Count() && c < 10; c++)
                    {
                        var name = Path.GetFileNameWithoutExtension(files[c].Name);
                        var original = File.ReadAllText(files[c].FullName);
                        res.Add(new MosaicLatest
                        {
                            ID = name,
                            Original = original,
                            Tile = Path.Combine(path, name + ".WT"),
                            QRCode = Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.qRCodesDirectory, name + ".jpg")
                        });
                    }
                    res.Reverse();

                    data = new GenericAnswer<Object>
                    {
                        Status = "success",
                        Response = res
                    };
                }
                return JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                data = new GenericAnswer<Object>
                {
                    Status = "error",
                    Response = ex.Message
                };
                return JsonConvert.SerializeObject(data);
            }
        }

        /// <summary>
        /// Prefers the simulation file recorded on the event. When there is none, it looks for
        /// "Simulation_{event}{overlay extension}" in the simulations directory. The URL puts the
        /// bare file name directly under the event's S3 prefix.
        /// </summary>
        private static string iWillSayWhereAreTheSimulations()
        {
            GenericAnswer<Object> data = null;
            try
            {
                if (Watcher == null || (Watcher != null && Watcher.OnPause))
                {
                    data = new GenericAnswer<Object>
                    {
                        Status = "error",
                        Response = "no event running"
                    };
                }
                else
                {
                    if (TheEvent != null && TheEvent.NameOfTheSimulationFile != null && !TheEvent.NameOfTheSimulationFile.Equals(string.Empty))
                    {
                        Simulations res = new Simulations
                        {
                            LocalSimulation = TheEvent.NameOfTheSimulationFile,
                            SimulationURL = getURLWithName(Path.GetFileName(TheEvent.NameOfTheSimulationFile), false, false, false, true, false)
                        };
                        data = new GenericAnswer<Object>
                        {
                            Status = "success",
                            Response = res
                        };
                    }
                    else
                    {
                        var localPath = Path.Combine(Constants.simulationsDirectory, "Simulation_" + TheEvent.Name + Path.GetExtension(TheEvent.Overlay));

                        if (File.Exists(localPath))
                        {
                            Simulations res = new Simulations
                            {
                                LocalSimulation = localPath,
                                SimulationURL = getURLWithName(Path.GetFileName(localPath), false, false, false, true, false)
                            };
                            data = new GenericAnswer<Object>
                            {
                                Status = "success",
                                Response = res
                            };
                        }
                        else
                        {
                            data = new GenericAnswer<Object>
                            {
                                Status = "error",
                                Response = "no simulation"
                            };
                        }
                    }
                }


                return JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                data = new GenericAnswer<Object>
                {
                    Status = "error",
                    Response = ex.Message
                };
                return JsonConvert.SerializeObject(data);
            }
        }

        /// <summary>
        /// Uploads under "{UniqueID}/{event}/{file name}" through UploadFile, which chooses its own
        /// bucket, unlike the config uploads above that name one explicitly.
        /// </summary>
        private static string iWillUploadSimulation(string parametres)
        {
            var result = "wrongNumberOfParameters, I need (name of the event, path of the simulation)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                var name = WebUtility.UrlDecode(param[0]);
                var path = WebUtility.UrlDecode(param[1]);

                var uploadResult = AmazonS3Uploader.UploadFile(UniqueID + "/" + name + "/" + Path.GetFileName(path), path);
                if (uploadResult.Item1) result = "done";
                else result = uploadResult.Item2;
            }

            return result;
        }

        /// <summary>
        /// Returns local paths and S3 URLs for one tile. With one parameter, the tile name, it uses
        /// TheEvent and needs an active, unpaused watcher. With two parameters, the event name and
        /// the tile name, it works for any event on disk. The tile is name.WT, and name.txt holds
        /// the source image path. The cropped source sits in the cropped folder next to the source.
        /// </summary>
        private static string iWillSayEverythingAboutThisTile(string parametres)
        {
            GenericAnswer<Object> data = null;

            try
            {
                var error = "wrongNumberOfParameters, I need (CxRy)";
                string[] param = whatAreTheParameters(parametres);
                if (param.Length == 1)
                {
                    if (Watcher == null || (Watcher != null && Watcher.OnPause))
                    {
                        data = new GenericAnswer<Object>
                        {
                            Status = "error",
                            Response = string.Empty
                        };
                    }
                    else
                    {
                        var name = WebUtility.UrlDecode(param[0]);
                        var tilesPath = Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.tilesDirectory);
                        var digitalPath = Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.digitalDirectory);
                        var locTile = Path.Combine(tilesPath, name + ".WT");
                        var locSource = Path.Combine(tilesPath, name + ".txt");
                        if (File.Exists(locTile) && File.Exists(locSource))
                        {
                            TileInformation res = new TileInformation
                            {
                                LocalTileWithoutTag = getLocalPathWithName(name + ".WT", false, true, false)
                            };
                            res.LocalImageSource = File.ReadAllText(getLocalPathWithName(name + ".txt", false, true, false));
                            res.LocalCroppedImageSource = Path.Combine(Path.GetDirectoryName(res.LocalImageSource), Constants.croppedDirectory, Path.GetFileName(res.LocalImageSource));
                            var directory = new DirectoryInfo(digitalPath);
                            // The digital background is the first file whose name contains the
                            // tile name followed by '_'. The S3 names embed each file's MD5, in
                            // the form name_md5.jpg, and an unreadable file gives "nofile" in
                            // place of the hash.
                            FileInfo[] files = directory.GetFiles("*" + name + "_*.jpg");
                            if (files.Length > 0)
                            {
                                res.LocalDigitalBackground = files[0].FullName;
                            }

                            res.TileWithoutTagURL = getURLWithName(name + "_" + getMD5(locTile) + ".jpg", false, true, false, false, false);
                            res.ImageSourceURL = getURLWithName(name + "_" + getMD5(res.LocalImageSource) + ".jpg", false, false, true, false, false);
                            res.CroppedImageSourceURL = getURLWithName(name + "_" + getMD5(res.LocalCroppedImageSource) + ".jpg", false, false, false, false, true);
                            if (files.Length > 0)
                            {
                                res.DigitalBackgroundURL = getURLWithName(files[0].Name, true, false, false, false, false);
                            }
                            data = new GenericAnswer<Object>
                            {
                                Status = "success",
                                Response = res
                            };
                        }
                        else
                        {
                            data = new GenericAnswer<Object>
                            {
                                Status = "error",
                                Response = "The tile does not exist."
                            };
                        }
                    }
                }
                else if (param.Length == 2)
                {
                    // With an explicit event, the helpers taking both names are used, so the
                    // result does not depend on TheEvent at all.
                    var whichEvent = WebUtility.UrlDecode(param[0]);
                    var name = WebUtility.UrlDecode(param[1]);
                    var tilesPath = Path.Combine(Constants.mosaicDirectory, whichEvent, Constants.tilesDirectory);
                    var digitalPath = Path.Combine(Constants.mosaicDirectory, whichEvent, Constants.digitalDirectory);
                    var locTile = Path.Combine(tilesPath, name + ".WT");
                    var locSource = Path.Combine(tilesPath, name + ".txt");
                    if (File.Exists(locTile) && File.Exists(locSource))
                    {
                        TileInformation res = new TileInformation
                        {

                            LocalTileWithoutTag = getLocalPathWithBothNames(whichEvent, name + ".WT", false, true, false)
                        };
                        res.LocalImageSource = File.ReadAllText(getLocalPathWithBothNames(whichEvent, name + ".txt", false, true, false));
                        res.LocalCroppedImageSource = Path.Combine(Path.GetDirectoryName(res.LocalImageSource), Constants.croppedDirectory, Path.GetFileName(res.LocalImageSource));
                        var directory = new DirectoryInfo(digitalPath);
                        FileInfo[] files = directory.GetFiles("*" + name + "_*.jpg");
                        if (files.Length > 0)
                        {
                            res.LocalDigitalBackground = files[0].FullName;
                        }

                        res.TileWithoutTagURL = getURLWithBothNames(whichEvent, name + "_" + getMD5(locTile) + ".jpg", false, true, false, false, false);
                        res.ImageSourceURL = getURLWithBothNames(whichEvent, name + "_" + getMD5(res.LocalImageSource) + ".jpg", false, false, true, false, false);
                        res.CroppedImageSourceURL = getURLWithBothNames(whichEvent, name + "_" + getMD5(res.LocalCroppedImageSource) + ".jpg", false, false, false, false, true);
                        if (files.Length > 0)
                        {
                            res.DigitalBackgroundURL = getURLWithBothNames(whichEvent, files[0].Name, true, false, false, false, false);
                        }
                        data = new GenericAnswer<Object>
                        {
                            Status = "success",
                            Response = res
                        };
                    }
                    else
                    {
                        data = new GenericAnswer<Object>
                        {
                            Status = "error",
                            Response = "The tile does not exist."
                        };
                    }
                }
                else
                {
                    data = new GenericAnswer<Object>
                    {
                        Status = "error",
                        Response = error
                    };

                }


                return JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                data = new GenericAnswer<Object>
                {
                    Status = "error",
                    Response = ex.Message
                };
                return JsonConvert.SerializeObject(data);
            }
        }

        /// <summary>
        /// Splits a digital background file name into tile and rank. The extension and every
        /// "{background base}_" are removed, then the text is cut at the first '_'. For example,
        /// "Background_T1_12.jpg" gives tile "T1" and rank "12". With an event name, the base is
        /// always "Background"; otherwise it comes from TheEvent.Background. The first flag is
        /// false when no '_' remains or no event is known.
        /// </summary>
        private static (bool, (string, string)) extractRankAndTileFromName(string name, string eventName = null)
        {
            if (eventName != null) // digital background
            {
                //B_E00844_(0).jpg
                name = Path.GetFileNameWithoutExtension(name);
                var locPath = Path.Combine(Constants.mosaicDirectory, eventName, "Background.jpg");
                name = name.Replace(Path.GetFileNameWithoutExtension(locPath) + "_", string.Empty);
                var firstIndex = name.IndexOf('_');
                if (firstIndex == -1) return (false, (string.Empty, string.Empty));
                var tile = name.Substring(0, firstIndex);
                var rank = name.Substring(firstIndex + 1);
                return (true, (tile, rank));
            }
            else if (TheEvent != null)
            {
                //B_E00844_(0).jpg
                name = Path.GetFileNameWithoutExtension(name);
                name = name.Replace(Path.GetFileNameWithoutExtension(TheEvent.Background) + "_", string.Empty);
                var firstIndex = name.IndexOf('_');
                if (firstIndex == -1) return (false, (string.Empty, string.Empty));
                var tile = name.Substring(0, firstIndex);
                var rank = name.Substring(firstIndex + 1);
                return (true, (tile, rank));
            }
            else return (false, (string.Empty, string.Empty));
        }

        /// <summary>
        /// Lists the (tile, rank) pairs of an event's digital backgrounds, oldest write first,
        /// skipping names that do not split. With the wrong parameter count, data stays null and
        /// the reply is the JSON literal "null".
        /// </summary>
        private static string iWillSayWhatAreTheGeneratedBackgrounds(string parametres)
        {
            GenericAnswer<Object> data = null;
            try
            {
                string[] param = whatAreTheParameters(parametres);
                if (param.Length == 1)
                {
                    var eventName = WebUtility.UrlDecode(param[0]);
                    var directory = new DirectoryInfo(Path.Combine(Constants.mosaicDirectory, eventName, Constants.digitalDirectory));
                    // Get Files of Target Directory in Ascending order of time
                    FileInfo[] files = directory.GetFiles().OrderBy(file => file.LastWriteTime).ToArray();
                    var res = new List<RankAndTileBackground>();
                    foreach (var file in files)
                    {
                        var infos = extractRankAndTileFromName(file.Name, eventName);
                        if (infos.Item1)
                        {
                            var oneOfThem = new RankAndTileBackground
                            {
                                Tile = infos.Item2.Item1,
                                Rank = infos.Item2.Item2
                            };
                            res.Add(oneOfThem);
                        }
                    }
                    data = new GenericAnswer<Object>
                    {
                        Status = "success",
                        Response = res
                    };
                }


                return JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                data = new GenericAnswer<Object>
                {
                    Status = "error",
                    Response = ex.Message
                };
                return JsonConvert.SerializeObject(data);
            }
        }

        /// <summary>
        /// Rebuilds the event's upload list from its tiles. This runs only when the event is not
        /// the one being actively watched; otherwise the client is asked to pause first.
        /// </summary>
        private static string iWillRecreateTheUploadFiles(string parametres)
        {
            var result = "wrongNumberOfParameters, I need (name of the event)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                try
                {
                    var eventName = WebUtility.UrlDecode(param[0]);
                    // Allowed when there is no watcher, the watcher is paused, or TheEvent names
                    // another event. A running watcher with a null TheEvent falls through to the
                    // refusal.
                    if (Watcher == null || (Watcher != null && Watcher.OnPause) || (Watcher != null && TheEvent != null && !TheEvent.Name.Equals(eventName)))
                    {
                        result = WhatToUploadOnS3Management.recreateFileFromTiles(eventName);
                    }
                    else
                    {
                        result = "This is an emergency action, so pause the event to do that.";
                    }
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            }
            return result;
        }

        private static string iWillReadTheUploadFiles(string parametres)
        {
            var result = "wrongNumberOfParameters, I need (name of the event)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                try
                {
                    // An empty upload list is replaced with the noSteps constant, so the client
                    // can tell "nothing queued" apart from a blank or failed reply.
                    result = WhatToUploadOnS3Management.getAllFile(WebUtility.UrlDecode(param[0]));
                    if (result.Equals(string.Empty))
                    {
                        result = Constants.noSteps;
                    }
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Replies with the newest file, by last write time, in the event's digital folder, and
        /// also asks the shell to open it with its associated program; a failure to open is only
        /// logged. An empty folder makes First throw, and the exception message becomes the reply.
        /// </summary>
        private static string iWillSayWhatIsTheFullePathOfTheLastBackgroundOfASocialEvent(string parametres)
        {
            var result = "wrongNumberOfParameters, I need (name of the event)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                try
                {
                    var eventName = WebUtility.UrlDecode(param[0]);
                    var directoryPath = Path.Combine(Constants.mosaicDirectory, eventName, Constants.digitalDirectory);
                    if (Directory.Exists(directoryPath))
                    {
                        var directory = new DirectoryInfo(directoryPath);
                        FileInfo[] files = directory.GetFiles();
                        if (files != null)
                        {
                            result = files.OrderByDescending(f => f.LastWriteTime).First().FullName;
                            try
                            {
                                Process.Start(result);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Simulate --> " + ex.Message);
                            }
                        }
                    }
                    else result = "Path to backgrounds does not exist";





                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            }

            return result;
        }

        /// <summary>
        /// The first true flag wins, checked in the order digitals, tiles, sources, simulation,
        /// cropped; with none set, the URL is empty. For example, the tiles flag with "a.jpg" gives
        /// awsURL/UniqueID/event/{tiles folder}/a.jpg. Simulation files sit directly under the
        /// event prefix.
        /// </summary>
        public static string getURLWithBothNames(string eventName, string filename, bool digitals, bool tiles, bool sources, bool simulation, bool cropped)
        {
            if (digitals)
            {
                return Constants.awsURL + "/" + UniqueID + "/" + eventName + "/" + Constants.digitalDirectory + "/" + filename;
            }
            else if (tiles)
            {
                return Constants.awsURL + "/" + UniqueID + "/" + eventName + "/" + Constants.tilesDirectory + "/" + filename;
            }
            else if (sources)
            {
                return Constants.awsURL + "/" + UniqueID + "/" + eventName + "/" + Constants.awsSourcesDirectory + "/" + filename;
            }
            else if (simulation)
            {
                return Constants.awsURL + "/" + UniqueID + "/" + eventName + "/" + filename;
            }
            else if (cropped)
            {
                return Constants.awsURL + "/" + UniqueID + "/" + eventName + "/" + Constants.awsCroppedDirectory + "/" + filename;
            }
            else return string.Empty;
        }


        /// <summary>
        /// Same rules as the variant taking both names, but the event name comes from TheEvent, so
        /// a null TheEvent throws here.
        /// </summary>
        public static string getURLWithName(string filename, bool digitals, bool tiles, bool sources, bool simulation, bool cropped)
        {
            if (digitals)
            {
                return Constants.awsURL + "/" + UniqueID + "/" + TheEvent.Name + "/" + Constants.digitalDirectory + "/" + filename;
            }
            else if (tiles)
            {
                return Constants.awsURL + "/" + UniqueID + "/" + TheEvent.Name + "/" + Constants.tilesDirectory + "/" + filename;
            }
            else if (sources)
            {
                return Constants.awsURL + "/" + UniqueID + "/" + TheEvent.Name + "/" + Constants.awsSourcesDirectory + "/" + filename;
            }
            else if (simulation)
            {
                return Constants.awsURL + "/" + UniqueID + "/" + TheEvent.Name + "/" + filename;
            }
            else if (cropped)
            {
                return Constants.awsURL + "/" + UniqueID + "/" + TheEvent.Name + "/" + Constants.awsCroppedDirectory + "/" + filename;
            }
            else return string.Empty;
        }

        /// <summary>
        /// Maps a file name to the local digital, tile or simulation folder of TheEvent. It returns
        /// an empty string when no flag is set or when TheEvent is null.
        /// </summary>
        public static string getLocalPathWithName(string filename, bool digitals, bool tiles, bool simulation)
        {
            if (digitals && TheEvent != null)
            {
                return Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.digitalDirectory, filename);
            }
            else if (tiles && TheEvent != null)
            {
                return Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.tilesDirectory, filename);
            }
            else if (simulation && TheEvent != null)
            {
                return Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.simulationsDirectory, filename);
            }
            else return string.Empty;
        }
        /// <summary>
        /// Same mapping for an explicitly named event, independent of TheEvent.
        /// </summary>
        public static string getLocalPathWithBothNames(string eventName, string filename, bool digitals, bool tiles, bool simulation)
        {
            if (digitals)
            {
                return Path.Combine(Constants.mosaicDirectory, eventName, Constants.digitalDirectory, filename);
            }
            else if (tiles)
            {
                return Path.Combine(Constants.mosaicDirectory, eventName, Constants.tilesDirectory, filename);
            }
            else if (simulation)
            {
                return Path.Combine(Constants.mosaicDirectory, eventName, Constants.simulationsDirectory, filename);
            }
            else return string.Empty;
        }

        /// <summary>
        /// Latest digital background of the watched event, by last write time, with its S3 URL. An
        /// empty folder makes First throw, which is caught and replied as an error carrying the
        /// message.
        /// </summary>
        private static string iWillSayWhatIsTheFullPathOfTheLastBackground()
        {
            GenericAnswer<Object> data = null;
            try
            {
                if (Watcher == null || (Watcher != null && Watcher.OnPause))
                {
                    data = new GenericAnswer<Object>
                    {
                        Status = "error",
                        Response = string.Empty
                    };
                }
                else
                {
                    var directory = new DirectoryInfo(Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.digitalDirectory));
                    FileInfo[] files = directory.GetFiles();
                    if (files != null)
                    {
                        var res = files.OrderByDescending(f => f.LastWriteTime).First();

                        LastBackground toSend = new LastBackground
                        {
                            LocalPath = res.FullName,
                            URL = getURLWithName(res.Name, true, false, false, false, false)
                        };
                        data = new GenericAnswer<Object>
                        {
                            Status = "success",
                            Response = toSend
                        };
                    }
                    else
                    {
                        data = new GenericAnswer<Object>
                        {
                            Status = "error",
                            Response = "No backgrounds"
                        };
                    }
                }


                return JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                data = new GenericAnswer<Object>
                {
                    Status = "error",
                    Response = ex.Message
                };
                return JsonConvert.SerializeObject(data);
            }
        }

        /// <summary>
        /// Same as the watcher-based variant, but for any event named in the body, and with no
        /// watcher required.
        /// </summary>
        private static string iWillSayWhatIsTheFullPathOfTheLastBackground(string parametres)
        {
            GenericAnswer<Object> data = null;
            try
            {
                string[] param = whatAreTheParameters(parametres);
                if (param.Length == 1)
                {
                    var eventName = WebUtility.UrlDecode(param[0]);
                    var directory = new DirectoryInfo(Path.Combine(Constants.mosaicDirectory, eventName, Constants.digitalDirectory));
                    FileInfo[] files = directory.GetFiles();
                    if (files != null)
                    {
                        var res = files.OrderByDescending(f => f.LastWriteTime).First();

                        LastBackground toSend = new LastBackground
                        {
                            LocalPath = res.FullName,
                            URL = getURLWithBothNames(eventName, res.Name, true, false, false, false, false)
                        };
                        data = new GenericAnswer<Object>
                        {
                            Status = "success",
                            Response = toSend
                        };
                    }
                    else
                    {
                        data = new GenericAnswer<Object>
                        {
                            Status = "error",
                            Response = "No backgrounds"
                        };
                    }
                }
                else data = new GenericAnswer<Object>
                {
                    Status = "error",
                    Response = "wrongNumberOfParameters need (name of event)"
                };
                return JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                data = new GenericAnswer<Object>
                {
                    Status = "error",
                    Response = ex.Message
                };
                return JsonConvert.SerializeObject(data);
            }
        }

        /// <summary>
        /// Finds every tile cut from the named source image in the current event. Each .txt in the
        /// tile folder holds a source path, and those whose file-name part matches the parameter
        /// are kept. A tile is reported only if a digital background file carries its name. Column
        /// and Row are shifted from zero-based to one-based, so (0, 2) is reported as column 1, row
        /// 3.
        /// </summary>
        private static string iWillSayWhatTilesAndBackgroundsWereGeneratedFromImage(string parametres)
        {
            GenericAnswer<Object> data = null;
            try
            {
                if (Watcher == null || (Watcher != null && Watcher.OnPause))
                {
                    data = new GenericAnswer<Object>
                    {
                        Status = "error",
                        Response = "no event running"
                    };
                }
                else
                {
                    var result = "wrongNumberOfParameters need (name of image)";
                    string[] param = whatAreTheParameters(parametres);
                    if (param.Length == 1)
                    {
                        var fileName = WebUtility.UrlDecode(param[0]);
                        var tilePath = Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.tilesDirectory);
                        var directory = new DirectoryInfo(tilePath);
                        FileInfo[] files = directory.GetFiles("*.txt");
                        var steps = new List<TileAndBackgroundFromImage>();
                        var tileName = string.Empty;
                        var original = string.Empty;
                        foreach (FileInfo file in files)
                        {
                            var source = File.ReadAllText(file.FullName);
                            // Only the file-name part is compared, so two sources with the same
                            // name in different folders both match.
                            if (Path.GetFileName(source).Equals(fileName))
                            {
                                var directory2 = new DirectoryInfo(Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.digitalDirectory));
                                var tileWithoutExtension = file.Name.Replace(file.Extension, string.Empty);
                                var tileFullPath = file.FullName.Replace(file.Extension, ".WT");
                                FileInfo[] files2 = directory2.GetFiles("*" + tileWithoutExtension + "_*.jpg");
                                if (files2.Length > 0)
                                {
                                    var columnAndRow = FolderWatcher.extractColumnAndRowFromName(tileWithoutExtension);
                                    if (columnAndRow.Item1)
                                    {
                                        var res = new TileAndBackgroundFromImage
                                        {
                                            SourceFullPath = source,
                                            TileFullPath = Path.Combine(tilePath, tileWithoutExtension + ".WT"),
                                            BackgroundFullPath = files2[0].FullName,
                                            Column = columnAndRow.Item2.Item1 + 1,
                                            Row = columnAndRow.Item2.Item2 + 1,
                                            BackgroundURL = getURLWithName(files2[0].Name, true, false, false, false, false),
                                            TileURL = getURLWithName(tileWithoutExtension + "_" + getMD5(tileFullPath) + ".jpg", false, true, false, false, false),
                                            SourceURL = getURLWithName(tileWithoutExtension + "_" + getMD5(source) + ".jpg", false, false, true, false, false)
                                        };
                                        steps.Add(res);

                                        tileName = tileWithoutExtension;
                                        original = file.FullName;
                                    }
                                }

                            }
                        }

                        if (steps.Count > 0)
                        {
                            var final = new AWSURLsAndLocalPathsFromImage();
                            final.ImageURL = getURLWithName(tileName + "_" + getMD5(original), false, false, true, false, false);
                            final.StepsFromImage = steps;


                            // The reply carries the list of steps.
                            data = new GenericAnswer<Object>
                            {
                                Status = "success",
                                Response = steps
                            };
                        }
                        else
                        {
                            data = new GenericAnswer<Object>
                            {
                                Status = "error",
                                Response = "no tile From image"
                            };
                        }
                    }
                    else data = new GenericAnswer<Object>
                    {
                        Status = "error",
                        Response = result
                    };
                }


                return JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                data = new GenericAnswer<Object>
                {
                    Status = "error",
                    Response = ex.Message
                };
                return JsonConvert.SerializeObject(data);
            }
        }

        /// <summary>
        /// Reports tile and digital background sizes from the reduced background next to
        /// TheEvent.Background, using integer division; for example, 1918 × 1080 with 7 columns and
        /// 6 rows gives 274 × 180 tiles.
        /// </summary>
        private static string iWillSayTheWidthsAndHeightsOfTheTilesAndDigitalBackgrounds()
        {
            GenericAnswer<Object> data = null;
            try
            {
                if (Watcher == null || (Watcher != null && Watcher.OnPause))
                {
                    data = new GenericAnswer<Object>
                    {
                        Status = "error",
                        Response = string.Empty
                    };
                }
                else
                {
                    MagickImage image = new MagickImage(Path.Combine(Path.GetDirectoryName(TheEvent.Background), Constants.backgroundForDigitals));
                    var width = (int)image.Width / TheEvent.Columns;
                    var height = (int)image.Height / TheEvent.Rows;
                    data = new GenericAnswer<Object>
                    {
                        Status = "success",
                        Response = new MinimumMosaicEventParameters
                        {
                            TileWidth = width,
                            TileHeight = height,
                            DigitalBackgroundHeight = (int)image.Height,
                            DigitalBackgroundWidth = (int)image.Width
                        }
                    };


                }

                return JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                data = new GenericAnswer<Object>
                {
                    Status = "error",
                    Response = ex.Message
                };
                return JsonConvert.SerializeObject(data);
            }
        }

        private static string iWillSetTheUniqueID(string parametres)
        {
            var result = "wrongNumberOfParameters need (uniqueID)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                // Stored as received, without URL-decoding, unlike most other parameters.
                UniqueID = param[0];
                result = "done";
            }
            return result;
        }

        /// <summary>
        /// Replies "WIDTHxHEIGHT" in pixels, for example "6000x4000"; an empty or missing path is
        /// reported without opening anything.
        /// </summary>
        private static string iWillGetTheSizeOfTheImage(string parametres)
        {
            var result = "wrongNumberOfParameters need (path of an image)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                try
                {
                    var path = WebUtility.UrlDecode(param[0]);
                    if (path != null && !path.Equals(string.Empty) && File.Exists(path))
                    {
                        MagickImage image = new MagickImage(path);

                        result = image.Width.ToString() + "x" + image.Height.ToString();

                        image.Dispose();
                    }
                    else result = "path null or empty";
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the reduced digital background at the requested width, defaulting to 1920 when
        /// the width does not parse, and replies with the new size text.
        /// </summary>
        private static string iWillChangeTheSizeOfTheImage(string parametres)
        {
            var result = "wrongNumberOfParameters need (background, size)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                try
                {
                    var path = WebUtility.UrlDecode(param[0]);
                    var sizeWidth = 1920;
                    try
                    {
                        sizeWidth = int.Parse(WebUtility.UrlDecode(param[1]));
                    }
                    catch (Exception)
                    {

                    }


                    return createBackgroundForDigitalFromBackground(path, sizeWidth);

                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes a copy of the background scaled to the given width, keeping the aspect ratio,
        /// into the same folder under the reduced background file name. For example, 5000 × 4000 at
        /// width 1918 gives 1918 × 1534, the height truncated from 1534.4. The reply describes the
        /// new size.
        /// </summary>
        public static string createBackgroundForDigitalFromBackground(string background, int sizeWidth)
        {
            MagickImage image = new MagickImage(background);
            var imageWidth = image.Width;
            var imageHeigth = image.Height;
            var calculateNewHeight = (int)((sizeWidth * imageHeigth) * 1.0 / imageWidth);
            MagickImage resized = FilteredImage.ResizeImage(image, sizeWidth, calculateNewHeight);
            resized.Write(Path.Combine(Path.GetDirectoryName(background), Constants.backgroundForDigitals));
            resized.Dispose();
            return "The new size of the image is: " + sizeWidth.ToString() + "x" + calculateNewHeight.ToString();
        }

        /// <summary>
        /// Reads the whole stream as text, saves that text to a fixed log file, and reports whether
        /// it contains "cmyk" in any letter case. Disposing the reader closes the stream passed in.
        /// </summary>
        public static bool isByteACMYK(Stream image)
        {
            using (StreamReader reader = new StreamReader(image))
            {
                var res = reader.ReadToEnd();
                File.WriteAllText(@"C:\Mosaic\ACMYK.txt", res);
                if (res.ToLower().Contains("cmyk"))
                {
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// An image counts as CMYK when the names of its flags include YCCK, or when either the
        /// CMYK or the YCCK colour-space bit is set in Flags. Enum.Parse of the numeric text yields
        /// the combined flags, whose ToString lists names such as "ColorSpaceYcck, HasRealDpi".
        /// </summary>
        public static bool isFileACMYKJpeg(System.Drawing.Image image)
        {
            var flags = (ImageFlags)Enum.Parse(typeof(ImageFlags), image.Flags.ToString());
            if (flags.ToString().ToLower().IndexOf("ycck") == -1)
            {
                bool IsCMYKImage = false;
                try
                {
                    var isCMYK = image.Flags & (int)ImageFlags.ColorSpaceCmyk;
                    var isYCCK = image.Flags & (int)ImageFlags.ColorSpaceYcck;
                    IsCMYKImage = isCMYK > 0 || isYCCK > 0;
                }
                catch (Exception)
                {
                }
                return IsCMYKImage;
            }
            return true;
        }


        /// <summary>
        /// Strict comparison with the CMYK colour space, as used by isRgbJpg and the image copy
        /// below.
        /// </summary>
        public static bool IsCmyk(MagickImage image)
        {
            return image.ColorSpace.Equals(ColorSpace.CMYK);
        }


        /// <summary>
        /// Copies any file, replacing an existing destination and creating the destination folder.
        /// The destination is first passed to MosaicPreview.ensureInside with the mosaic directory
        /// as the root; the source path is not passed through it.
        /// </summary>
        private static string iWillCopyFileFromSourceToDestination(string parametres)
        {
            var result = "wrongNumberOfParameters need (source, destination)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                try
                {
                    var source = WebUtility.UrlDecode(param[0]);
                    var destination = WebUtility.UrlDecode(param[1]);
                    MosaicPreview.ensureInside(Constants.mosaicDirectory, destination);
                    if (File.Exists(source))
                    {
                        var path = Path.GetDirectoryName(destination);
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        if (File.Exists(destination))
                        {
                            File.Delete(destination);
                        }
                        File.Copy(source, destination);
                        result = "done";
                    }
                    else result = "sourceDoesNotExist";
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            }

            return result;
        }
        /// <summary>
        /// Like the plain file copy, but it refuses CMYK images and does not create the destination
        /// folder, so a missing folder comes back as the copy exception's message.
        /// </summary>
        private static string iWillCopyImageFromSourceToDestination(string parametres)
        {
            var result = "wrongNumberOfParameters need (source, destination)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                try
                {
                    var source = WebUtility.UrlDecode(param[0]);
                    var destination = WebUtility.UrlDecode(param[1]);
                    MosaicPreview.ensureInside(Constants.mosaicDirectory, destination);
                    if (File.Exists(source))
                    {
                        // The whole image is decoded just to read its colour space before the copy
                        // is allowed.
                        if (IsCmyk(new MagickImage(source)))
                        {
                            result = "File is CMYK formatted. Please convert to RGB.";
                        }
                        else
                        {
                            if (File.Exists(destination))
                            {
                                File.Delete(destination);
                            }
                            File.Copy(source, destination);
                            result = "done";
                        }

                    }
                    else result = "sourceDoesNotExist";
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            }

            return result;
        }

        /// <summary>
        /// Joins segments 2 onward into a relative path; each keeps its trailing '/', so
        /// "/html/a/b.html" becomes "a/b.html". readHTML passes the path to ensureInside before
        /// reading it.
        /// </summary>
        private static byte[] iWillGiveTheHtmlFile(HttpListenerResponse reponse, string[] whatImage)
        {
            var webPath = string.Empty;

            for (int c = 2; c < whatImage.Length; c++)
            {
                webPath = webPath + WebUtility.UrlDecode(whatImage[c]);
            }

            if (!webPath.Equals(string.Empty))
            {
                return readHTML(reponse, webPath);
            }
            else return Encoding.UTF8.GetBytes("FileName missing");
        }

        /// <summary>
        /// Resolves an image path from the URL. "/image/{event}/overlay" and
        /// "/image/{event}/background", with no trailing slash on the last segment, map to the
        /// event's fixed overlay or background files. "/image/qrcode/{name}" maps to the shared QR
        /// folder. Anything else is read as a path built by joining the decoded segments. The
        /// response type is chosen by extension: .png, or .jpg and .WT as JPEG; other names give
        /// "NoFile".
        /// </summary>
        private static byte[] iWillGiveTheImage(HttpListenerResponse reponse, string[] whatImage)
        {
            var webPath = string.Empty;
            // The kind is compared against the last segment without a slash, while the qrcode test
            // on segment 2 includes its slash, because only the last segment loses it.
            if (whatImage.Length == 4 && whatImage[3].Equals("overlay"))
            {
                webPath = Path.Combine(Constants.mosaicDirectory, WebUtility.UrlDecode(whatImage[2]), "Overlay.jpg");
            }
            else if (whatImage.Length == 4 && whatImage[3].Equals("background"))
            {

                webPath = Path.Combine(Constants.mosaicDirectory, WebUtility.UrlDecode(whatImage[2]), "Background.jpg");
            }
            else if (whatImage.Length == 4 && whatImage[2].Equals("qrcode/"))
            {
                webPath = Path.Combine(Constants.mosaicDirectory, Constants.qRCodesDirectory, WebUtility.UrlDecode(whatImage[3]) + ".jpg");
            }
            if (webPath.Equals(string.Empty))
            {

                for (int c = 2; c < whatImage.Length; c++)
                {
                    webPath = webPath + WebUtility.UrlDecode(whatImage[c]);
                }
            }

            if (webPath.ToLower().Contains(".png"))
            {
                return readPNG(reponse, webPath);
            }
            else if (webPath.ToLower().Contains(".jpg") || webPath.ToUpper().Contains(".WT"))
            {
                return readJPG(reponse, webPath);
            }
            else return Encoding.UTF8.GetBytes("NoFile");
        }

        /// <summary>
        /// The content type is set before the containment check, so it is already on the response
        /// if the check stops the read.
        /// </summary>
        private static byte[] readPNG(HttpListenerResponse reponse, string nameOfFile)
        {
            // set the content type and the ratio
            reponse.ContentType = "image/png";
            MosaicPreview.ensureInside(Constants.mosaicDirectory, nameOfFile);
            return File.ReadAllBytes(nameOfFile);
        }

        private static byte[] readJPG(HttpListenerResponse reponse, string nameOfFile)
        {
            // set the content type and the ratio
            reponse.ContentType = "image/jpeg";
            MosaicPreview.ensureInside(Constants.mosaicDirectory, nameOfFile);
            return File.ReadAllBytes(nameOfFile);
        }
        private static byte[] readHTML(HttpListenerResponse reponse, string path)
        {
            // set the content type and the ratio
            reponse.ContentType = "text/html";
            MosaicPreview.ensureInside(Constants.mosaicDirectory, path);
            var text = File.ReadAllText(path);
            return Encoding.UTF8.GetBytes(text);
        }
        /// <summary>
        /// Counts files whose extension is exactly ".jpg"; the comparison is case-sensitive, so
        /// ".JPG" files are not counted. An unreadable folder replies with the exception message.
        /// </summary>
        private static string iWillSayHowManyTilesAreCreated(string parametres)
        {
            var result = "wrongNumberOfParameters need (MosaicEvent)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                try
                {
                    DirectoryInfo directory = new DirectoryInfo(WebUtility.UrlDecode(param[0]));
                    var createdTiles = directory.GetFiles().Where(file => file.Extension.Equals(".jpg")).Count();
                    result = createdTiles.ToString();
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
            }
            else return result;
            return result;
        }

        /// <summary>
        /// Kills every process sharing this executable's name, other running instances included;
        /// this one ends during the loop.
        /// </summary>
        private static void iWillKillMyself()
        {
            foreach (var process in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
            {
                process.Kill();
            }
        }

        /// <summary>
        /// A path that is either an existing folder or an existing file answers "yes".
        /// </summary>
        private static string iWillSayIfDirectoryOrFileExists(string parametres)
        {
            var result = "wrongNumberOfParameters need (directory or file path)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                var path = WebUtility.UrlDecode(param[0]);
                if (Directory.Exists(path))
                {
                    return "yes";
                }
                else if (File.Exists(path))
                {
                    return "yes";
                }
                else return "no";
            }
            return result;
        }

        /// <summary>
        /// Three parameters: the event name, whether to create the digital part, and whether to
        /// create the long-run part; each flag defaults to true when it does not parse. Folders are
        /// created as needed. A normal event gets the embedded default overlay and background when
        /// those are missing. A long-run event gets twenty levels of each, and the level-0 files
        /// become its overlay and background.
        /// </summary>
        private static string iWillCreateEventDirectories(string parametres)
        {
            var result = "wrongNumberOfParameters need (name)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 3)
            {
                var name = WebUtility.UrlDecode(param[0]);
                bool create = true;
                try
                {
                    create = bool.Parse(WebUtility.UrlDecode(param[1]));
                }
                catch (Exception)
                {

                }
                bool createLongRun = true;
                try
                {
                    createLongRun = bool.Parse(WebUtility.UrlDecode(param[2]));
                }
                catch (Exception)
                {

                }

                var eventFolder = Path.Combine(Constants.mosaicDirectory, name);
                var eventTilesFolder = Path.Combine(Constants.mosaicDirectory, name, Constants.tilesDirectory);
                var eventDigitalFolder = Path.Combine(Constants.mosaicDirectory, name, Constants.digitalDirectory);
                var eventOverlaysAndBackgroundsFolder = Path.Combine(Constants.mosaicDirectory, name, Constants.OverlaysAndBackgrounds);

                if (!Directory.Exists(eventFolder))
                {
                    Directory.CreateDirectory(eventFolder);
                }
                if (!Directory.Exists(eventTilesFolder))
                {
                    Directory.CreateDirectory(eventTilesFolder);
                }
                if (create && !Directory.Exists(eventDigitalFolder))
                {
                    Directory.CreateDirectory(eventDigitalFolder);
                }
                if (createLongRun && !Directory.Exists(eventOverlaysAndBackgroundsFolder))
                {
                    Directory.CreateDirectory(eventOverlaysAndBackgroundsFolder);
                }

                //Create a temporary overlay

                var sizeToCreate = 2112;
                if (!createLongRun)
                {
                    if (!File.Exists(Path.Combine(eventFolder, Constants.overlayFileName)))
                    {
                        iWillTryToCopyOverlay(Path.Combine(eventFolder, Constants.overlayFileName));
                    }
                    if (create && !File.Exists(Path.Combine(eventFolder, Constants.backgroundFileName)))
                    {
                        iWillTryToCopyBackground(Path.Combine(eventFolder, Constants.backgroundFileName));
                    }
                }
                else
                {
                    // The default overlay and background are copied only when all the long-run
                    // levels were extracted; the level-0 images written there serve as the event's
                    // starting files.
                    result = createOverlaysAndBackgroundsForLongRun(eventOverlaysAndBackgroundsFolder, name);
                    if (result.Equals("done"))
                    {
                        if (!File.Exists(Path.Combine(eventFolder, Constants.overlayFileName)))
                        {
                            iWillTryToCopyOverlayForLongRun(Path.Combine(eventFolder, Constants.overlayFileName));
                        }
                        if (create && !File.Exists(Path.Combine(eventFolder, Constants.backgroundFileName)))
                        {
                            iWillTryToCopyBackgroundForLongRun(Path.Combine(eventFolder, Constants.backgroundFileName));
                        }
                    }
                    sizeToCreate = 1920;
                }

                // The reduced digital background is 2112 pixels wide for a normal event and 1920
                // for a long-run one. It is built from the event's Background.jpg and only when
                // the reduced file does not exist yet.
                if (create && !File.Exists(Path.Combine(eventFolder, Constants.backgroundForDigitals)))
                {
                    createBackgroundForDigitalFromBackground(Path.Combine(eventFolder, Constants.backgroundFileName), sizeToCreate);
                }
                // The reply is set to "done" here whatever the long-run extraction returned above.
                result = "done";

            }
            return result;
        }

        /// <summary>
        /// Validates the event in the JSON parameter and creates its base and tile folders. The
        /// overlay must exist and Columns and Rows must be non-zero. For non-print events, the
        /// overlay width and height must be divisible by Columns and Rows. For print events, the
        /// overlay must equal the size given by whatMustTheOverlaySizeBe. The background checks
        /// follow, and "ok" means everything passed.
        /// </summary>
        private static string iWillVerifyEvent(string parametres)
        {
            var result = "wrongNumberOfParameters, need (json of mosaic event)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));
                if (TheEvent != null)
                {

                    string folder = TheEvent.Folder;
                    string overlay = TheEvent.Overlay;
                    string whereToSaveMosaic = TheEvent.WhereToSaveMosaic;
                    string backgroundPath = TheEvent.Background;

                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);

                    }
                    if (!Directory.Exists(whereToSaveMosaic))
                    {
                        Directory.CreateDirectory(whereToSaveMosaic);

                    }
                    if (File.Exists(overlay))
                    {
                        if (TheEvent.Rows == 0 && TheEvent.Columns == 0)
                        {
                            return "The directories and the overlay are set but something is wrong with the number of columns " +
                                "and rows (both are equals to zero).";
                        }
                        else if (TheEvent.Columns == 0)
                        {
                            return "The directories and the overlay are set but something is wrong with the number of columns.";
                        }
                        else if (TheEvent.Rows == 0)
                        {
                            return "The directories and the overlay are set but something is wrong with the number of rows.";
                        }
                        else
                        {
                            MagickImage image = new MagickImage(overlay);

                            if (image != null)
                            {
                                // The combined failure is tested first, so when both dimensions
                                // fail, one message names both.
                                if ((!TheEvent.IsItAPrintEvent && image.Width % TheEvent.Columns != 0) && (!TheEvent.IsItAPrintEvent && image.Height % TheEvent.Rows != 0))
                                {
                                    image.Dispose();
                                    return "The directories and the overlay are set but the width of the overlay must be a multiple of the number of columns and the height must be a multiple of the number of rows.";
                                }
                                else if (!TheEvent.IsItAPrintEvent && image.Width % TheEvent.Columns != 0)
                                {
                                    image.Dispose();
                                    return "The directories and the overlay are set but the width of the overlay must be a multiple of the number of columns.";
                                }
                                else if (!TheEvent.IsItAPrintEvent && image.Height % TheEvent.Rows != 0)
                                {
                                    image.Dispose();
                                    return "The directories and the overlay are set but the height of the overlay must be a multiple of the number of rows.";
                                }
                                else
                                {
                                    (int, int) overlaySize = (-1, -1);
                                    // For non-print events the required size stays (-1, -1), so
                                    // all three size checks below are skipped.
                                    if (TheEvent.IsItAPrintEvent)
                                    {
                                        overlaySize = TheEvent.whatMustTheOverlaySizeBe;
                                    }
                                    var width = (int)image.Width;
                                    var height = (int)image.Height;
                                    image.Dispose();

                                    if (overlaySize.Item1 != -1 || overlaySize.Item2 != -1)
                                    {
                                        // The checks run in the order both wrong, width wrong,
                                        // height wrong. For example, a required 3000 × 2000 with
                                        // an overlay of 3000 × 1999 passes the first two checks
                                        // and gets the height message.
                                        if (width != overlaySize.Item1 && height != overlaySize.Item2)
                                        {
                                            return "The overlay must be of size " + overlaySize.Item1.ToString() + "x" + overlaySize.Item2.ToString();
                                        }
                                    };
                                    if (overlaySize.Item1 != -1 || overlaySize.Item2 != -1)
                                    {
                                        if (width != overlaySize.Item1)
                                        {
                                            return "The overlay width must be equals to " + overlaySize.Item1.ToString() + ". The height is correct.";
                                        }
                                    };
                                    if (overlaySize.Item1 != -1 || overlaySize.Item2 != -1)
                                    {


                                        if (height != overlaySize.Item2)
                                        {
                                            return "The overlay height must be equals to " + overlaySize.Item2.ToString() + ". The width is correct.";
                                        }
                                    }

                                    return isTheBackgoundOK(backgroundPath, TheEvent.Columns, TheEvent.Rows, TheEvent.IsItADigitalEvent, width, height);
                                }
                            }
                            else return "The directories and the overlay are set but something is wrong with the overlay.";
                        }
                    }
                    else return "The directories are set but the overlay is missing.";
                }
                else return "Event null after deserialisation";
            }
            return result;
        }

        /// <summary>
        /// Applies only to digital events. The background must exist, be divisible by the grid and
        /// match the overlay size exactly, and the error message says which rule failed. On success
        /// it also makes sure the reduced background exists, with a width that is the largest
        /// multiple of the column count not above 1920; for example, 12 columns gives 160 × 12 =
        /// 1920.
        /// </summary>
        private static string isTheBackgoundOK(string backgroundPath, int columns, int rows, bool isItADigitalEvent, int overlayWidth, int overlayHeight)
        {
            if (isItADigitalEvent && File.Exists(backgroundPath))

            {
                MagickImage image = new MagickImage(backgroundPath);

                if (image != null)
                {

                    if (image.Width % columns != 0 && image.Height % rows != 0)
                    {
                        image.Dispose();
                        return "The directories, the overlay and the background are set but the width of the background must be a multiple of the number of columns and the height must be a multiple of the number of rows.";
                    }
                    else if (image.Width != overlayWidth || image.Height != overlayHeight)
                    {
                        image.Dispose();
                        return "The width and the height of the background must be equals to the width and the height of the overlay. The background must be of size " + overlayWidth.ToString() + "x" + overlayHeight.ToString() + ".";
                    }
                    else if (image.Width % columns != 0)
                    {
                        image.Dispose();
                        return "The directories, the overlay and the background are set but the width of the background must be a multiple of the number of columns.";
                    }
                    else if (image.Height % rows != 0)
                    {
                        image.Dispose();
                        return "The directories, the overlay and the background are set but the height of the background must be a multiple of the number of rows.";
                    }
                    else
                    {
                        image.Dispose();
                        var sizeWidth = 1920 / columns * columns;
                        if (!File.Exists(Path.Combine(Path.GetDirectoryName(backgroundPath), Constants.backgroundForDigitals)))
                        {
                            createBackgroundForDigitalFromBackground(Path.Combine(Path.GetDirectoryName(backgroundPath), Constants.backgroundFileName), sizeWidth);
                        }
                        else
                        {
                            image = new MagickImage(Path.Combine(Path.GetDirectoryName(backgroundPath), Constants.backgroundForDigitals));
                            // An existing reduced background is rebuilt only when both its
                            // dimensions fail divisibility; one failing dimension alone leaves it
                            // as it is.
                            if (image.Width % columns != 0 && image.Height % rows != 0)
                            {
                                sizeWidth = 1920 / columns * columns;
                                image.Dispose();
                                createBackgroundForDigitalFromBackground(Path.Combine(Path.GetDirectoryName(backgroundPath), Constants.backgroundFileName), sizeWidth);
                            }
                        }
                        return "ok";
                    }

                }
                else return "The directories, the overlay and the background are set but something is wrong with the background.";
            }
            else if (isItADigitalEvent) return "The directories and the overlay are set but the background is missing.";
            else return "ok";
        }




        /// <summary>
        /// Writes the embedded default overlay to the given path as JPEG. A missing resource writes
        /// nothing and still replies "done"; only exceptions change the reply.
        /// </summary>
        public static string iWillTryToCopyOverlay(string overlay)
        {
            var res = "done";
            try
            {
                var _assembly = Assembly.GetExecutingAssembly();
                Stream stream = _assembly.GetManifestResourceStream("MosaicManagerServer.DefaultEvent.Overlay.jpg");
                if (stream != null)
                {
                    MagickImage sampleImage = new MagickImage(stream);
                    sampleImage.Write(overlay, MagickFormat.Jpeg);
                    sampleImage.Dispose();
                    Console.WriteLine("Overlay copie'");
                }
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Same as the default overlay copy, using the long-run set's level-0 overlay.
        /// </summary>
        public static string iWillTryToCopyOverlayForLongRun(string overlay)
        {
            var res = "done";
            try
            {
                var _assembly = Assembly.GetExecutingAssembly();
                Stream stream = _assembly.GetManifestResourceStream("MosaicManagerServer.DefaultFilesForLongRun.Overlay0.jpg");
                if (stream != null)
                {
                    MagickImage sampleImage = new MagickImage(stream);
                    sampleImage.Write(overlay, MagickFormat.Jpeg);
                    sampleImage.Dispose();
                }
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }
            return res;
        }
        /// <summary>
        /// Same as the default overlay copy, using the long-run set's level-0 background.
        /// </summary>
        public static string iWillTryToCopyBackgroundForLongRun(string background)
        {
            var res = "done";
            try
            {
                var _assembly = Assembly.GetExecutingAssembly();
                Stream stream = _assembly.GetManifestResourceStream("MosaicManagerServer.DefaultFilesForLongRun.Background0.jpg");
                if (stream != null)
                {
                    MagickImage sampleImage = new MagickImage(stream);
                    sampleImage.Write(background, MagickFormat.Jpeg);
                    sampleImage.Dispose();
                }
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Same as the default overlay copy, for the default background.
        /// </summary>
        public static string iWillTryToCopyBackground(string background)
        {
            var res = "done";
            try
            {
                var _assembly = Assembly.GetExecutingAssembly();
                Stream stream = _assembly.GetManifestResourceStream("MosaicManagerServer.DefaultEvent.Background.jpg");
                if (stream != null)
                {
                    MagickImage sampleImage = new MagickImage(stream);
                    sampleImage.Write(background, MagickFormat.Jpeg);
                    sampleImage.Dispose();
                }
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Unlike the copies above, the output format follows the target file's extension, and a
        /// missing resource is reported as "null stream" instead of being ignored.
        /// </summary>
        private static string copyFileFromAssetsToDisk(Stream stream, string path)
        {
            var res = "done";
            try
            {
                if (stream != null)
                {
                    MagickImage sampleImage = new MagickImage(stream);
                    sampleImage.Write(path);
                    sampleImage.Dispose();
                }
                else res = "null stream";
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Extracts the embedded long-run set in this order: Background0 to 19,
        /// BackgroundForSimulation, Overlay0 to 19, OverlayForSimulation. Each level that succeeds
        /// leaves a marker file in AppLocalFolderPath. Extraction stops at the first failure and
        /// replies with its text, so earlier files stay on disk; success replies "done".
        /// </summary>
        public static string createOverlaysAndBackgroundsForLongRun(string folder, string name)
        {
            var _assembly = Assembly.GetExecutingAssembly();

            //Backgrounds
            bool isGood = true;
            var res = string.Empty;
            for (int c = 0; c <= 19 && isGood; c++)
            {
                Stream stream = _assembly.GetManifestResourceStream(string.Format("MosaicManagerServer.DefaultFilesForLongRun.Background{0}.jpg", c));
                res = copyFileFromAssetsToDisk(stream, Path.Combine(folder, string.Format("Background{0}.jpg", c)));
                if (res.Equals("done"))
                {
                    File.WriteAllText(Path.Combine(AppLocalFolderPath, string.Format("{0}_Background{1}.txt", name, c)), string.Empty);
                }
                else
                {
                    isGood = false;
                }
            }
            if (!isGood)
            {
                return res;
            }
            Stream stream2 = _assembly.GetManifestResourceStream("MosaicManagerServer.DefaultFilesForLongRun.BackgroundForSimulation.jpg");
            res = copyFileFromAssetsToDisk(stream2, Path.Combine(folder, "BackgroundForSimulation.jpg"));
            isGood = res.Equals("done");
            if (!isGood)
            {
                return res;
            }

            //Overlays
            for (int c = 0; c <= 19 && isGood; c++)
            {
                Stream stream = _assembly.GetManifestResourceStream(string.Format("MosaicManagerServer.DefaultFilesForLongRun.Overlay{0}.jpg", c));
                res = copyFileFromAssetsToDisk(stream, Path.Combine(folder, string.Format("Overlay{0}.jpg", c)));
                if (res.Equals("done"))
                {
                    File.WriteAllText(Path.Combine(AppLocalFolderPath, string.Format("{0}_Overlay{1}.txt", name, c)), string.Empty);
                }
                else
                {
                    isGood = false;
                }
            }
            if (!isGood)
            {
                return res;
            }
            Stream stream3 = _assembly.GetManifestResourceStream("MosaicManagerServer.DefaultFilesForLongRun.OverlayForSimulation.jpg");
            res = copyFileFromAssetsToDisk(stream3, Path.Combine(folder, "OverlayForSimulation.jpg"));

            return res;
        }

        /// <summary>
        /// Writes the embedded sample images 1.jpg to 10.jpg into the simulation folder, skipping
        /// files already there. An error on one image does not stop the others; the last error
        /// message becomes the reply.
        /// </summary>
        public static string iWillCopyPixForSimulation()
        {
            var res = "done";
            var _assembly = Assembly.GetExecutingAssembly();
            if (!Directory.Exists(Constants.simulationPixDirectory))
            {
                Directory.CreateDirectory(Constants.simulationPixDirectory);
            }

            for (int c = 1; c <= 10; c++)
            {
                try
                {
                    Stream stream = _assembly.GetManifestResourceStream("MosaicManagerServer.DefaultEvent." + c.ToString() + ".jpg");
                    if (stream != null)
                    {
                        MagickImage sampleImage = new MagickImage(stream);
                        var fullPath = Path.Combine(Constants.simulationPixDirectory, c.ToString() + ".jpg");
                        if (!File.Exists(fullPath))
                        {
                            sampleImage.Write(fullPath, MagickFormat.Jpeg);

                        }
                    }
                }
                catch (Exception ex)
                {
                    res = ex.Message;
                }


            }
            return res;
        }

        /// <summary>
        /// Replies "done" even when there is no watcher and nothing was copied.
        /// </summary>
        private static string iWillPickAndCopyAnImageRandomly()
        {
            if (Watcher != null)
            {
                Watcher.PickAndCopyAnImageRandomly();
            }
            return "done";
        }
        private static string iWillSetTheNumberOfTilesPerPicture(string parametres)
        {
            var result = "wrongNumberOfParameters need (number of tiles per picture)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                // Only replaces TheEvent from the JSON; nothing else is set here.
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));
                if (TheEvent != null)
                {
                    result = "done";
                }
                else result = "Event null after deserialization";
            }
            return result;
        }

        /// <summary>
        /// The count comes from the watcher's remaining crops; without a watcher, the reply is a
        /// text message, not a number.
        /// </summary>
        private static string iWillSayHowManyTilesAreLeft()
        {
            var result = "No mosaic event running";
            if (Watcher != null)
            {
                return Watcher.howManyCropsAreLeft().ToString();
            }
            return result;
        }

        private static string iWillPauseWatching(string atTheEnd = null)
        {
            if (Watcher != null)
            {
                Watcher.pauseWatching();
                if (atTheEnd != null)
                {
                    Watcher.Dispose();
                    Watcher = null;
                }
                return "done";
            }
            else return "nothing to pause";
        }

        private static string iWillRestartWatching()
        {
            if (Watcher != null)
            {
                Watcher.restartWatching();
                return "done";
            }
            else return "nothing to restart";
        }

        /// <summary>
        /// "yes" only when a paused watcher has exactly the same folder and tile folder; the string
        /// comparisons are ordinal and case-sensitive.
        /// </summary>
        private static string iWillSayIfTheSameMosaicEventIsOnPause(string parametres)
        {
            var result = "wrongNumberOfParameters need (folder, folder of tiles)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 2)
            {
                var path = WebUtility.UrlDecode(param[0]);
                var tilesPath = WebUtility.UrlDecode(param[1]);
                if (Watcher == null)
                {
                    result = "no";
                    return result;
                }
                else if (Watcher.OnPause && Watcher.Path.Equals(path) && Watcher.TilesPath.Equals(tilesPath))
                {
                    result = "yes";
                    return result;
                }
                else
                {
                    result = "no";
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes "{name}.jpg", the name taken without its extension, from TheEvent's QR folder
        /// when exactly one file matches; every error, including a missing folder or a null
        /// TheEvent, is ignored.
        /// </summary>
        private static void deleteQRCode(string name)
        {
            try
            {
                name = Path.GetFileNameWithoutExtension(name);
                DirectoryInfo directory = new DirectoryInfo(Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.qRCodesDirectory));
                var files = directory.GetFiles().Where(file => file.Name.Equals(name + ".jpg")).ToArray();
                if (files.Count() == 1)
                {
                    files[0].Delete();
                }
            }
            catch (Exception)
            {

            }


        }

        /// <summary>
        /// Removes one tile. When the watcher is running on this event, digital events refuse and
        /// print events delegate to the watcher, re-covering the tile when covering is on.
        /// Otherwise files are removed by hand: the tile, its .WT, its .txt, the source named
        /// inside that .txt, and the cropped copy. Digital events also lose that tile's background.
        /// Finally the watcher is told, if it is on the same folders.
        /// </summary>
        private static string deleteATile(string name, string tilesPath)
        {

            try
            {
                if (Watcher != null && Watcher.TilesPath.Equals(tilesPath) && Watcher.Path.Equals(TheEvent.Folder) && (!Watcher.OnPause))
                {
                    if (TheEvent.IsItADigitalEvent)
                    {
                        return "running digital event cannot delete a tile.";
                    }
                    else
                    {
                        if (Watcher.deleteACrop(name))
                        {
                            CleanTheBackgrounds.CoverTilePath = string.Empty;
                            if (TheEvent.IsCoverToggled)
                            {
                                return Watcher.CoverATile(name);
                            }
                            else return "done";
                        }
                        else return "error";

                    }
                }
                else
                {
                    if (File.Exists(Path.Combine(tilesPath, name)))
                    {
                        File.Delete(Path.Combine(tilesPath, name));
                    }
                    // Sibling files share the tile's base name: for "X.jpg" they are "X.WT" and
                    // "X.txt".
                    if (File.Exists(Path.Combine(tilesPath, name.Replace(Path.GetExtension(name), ".WT"))))
                    {
                        File.Delete(Path.Combine(tilesPath, name.Replace(Path.GetExtension(name), ".WT")));
                    }
                    if (File.Exists(Path.Combine(tilesPath, name.Replace(Path.GetExtension(name), ".txt"))))
                    {
                        // The .txt holds the source image's full path; that source is deleted
                        // before its record.
                        var text = File.ReadAllText(Path.Combine(tilesPath, name.Replace(Path.GetExtension(name), ".txt")));
                        if (File.Exists(text))
                        {
                            File.Delete(text);
                        }

                        File.Delete(Path.Combine(tilesPath, name.Replace(Path.GetExtension(name), ".txt")));

                        // The cropped copy is located by replacing the tile folder name inside the
                        // tiles path with the cropped folder name, then adding the source's file
                        // name.
                        var croppedPath = Path.Combine(tilesPath.Replace(Constants.tilesDirectory, Constants.croppedDirectory), Path.GetFileName(text));
                        if (File.Exists(croppedPath))
                        {
                            File.Delete(croppedPath);
                        }
                    }


                    if (TheEvent.IsItADigitalEvent)
                    {

                        //If event is digital then it's not running get the last iteration

                        var res = iWillTryToDeleteBackground(name, TheEvent.Background);
                        // The (hidden iteration, newest iteration) pair from the background
                        // deletion is handed to CleanTheBackgrounds together with the tile name
                        // before the backgrounds are cleaned, followed by the QR deletion and the
                        // S3 cache deletion.
                        CleanTheBackgrounds.CoverTilePath = string.Empty;
                        CleanTheBackgrounds.saveData(res, TheEvent.Background, name);
                        CleanTheBackgrounds.iWillCleanTheBackgrounds(name);
                        deleteQRCode(name);
                        AmazonS3Deletion.DeleteCacheOnS3(TheEvent.Name);

                    }

                    if (Watcher != null && Watcher.TilesPath.Equals(tilesPath) && Watcher.Path.Equals(TheEvent.Folder))
                    {
                        Watcher.deleteACropWithoutRunning(name);
                        if (TheEvent.IsCoverToggled)
                        {
                            return Watcher.CoverATile(name);
                        }
                    }
                    // With covering on but no matching watcher, the reply is the constant telling
                    // the client that the event was not running, so no cover was applied.
                    if (TheEvent.IsCoverToggled)
                    {
                        return Constants.eventWasNotRunningBefore;
                    }
                    return "done";

                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Deletes the first digital background whose name contains "_{tile}_". It returns that
        /// background's iteration plus one, together with the iteration of the newest background.
        /// For example, deleting "Background_T1_4.jpg" while "Background_T9_7.jpg" is newest gives
        /// (5, 7). When nothing matches, First throws and the catch returns (0, 0).
        /// </summary>
        private static (int, int) iWillTryToDeleteBackground(string name, string backgroundPath, bool needToCover = false)
        {
            try
            {


                var directory = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(backgroundPath), Constants.digitalDirectory));
                FileInfo[] files = directory.GetFiles();
                if (files != null)
                {
                    var res = files.Where(file => file.Name.Contains("_" + Path.GetFileNameWithoutExtension(name) + "_")).First();
                    if (res != null)
                    {
                        var deletedIteration = getIteration(res.Name);
                        var lastBackground = files.OrderByDescending(f => f.LastWriteTime).First();
                        var itOfTheLast = getIteration(lastBackground.Name);
                        var notVisibleIteration = deletedIteration + 1;
                        File.Delete(res.FullName);
                        Console.WriteLine("On supprime : " + res.Name);

                        return (notVisibleIteration, itOfTheLast);
                    }
                    else return (0, 0);

                }
                else return (0, 0);
            }
            catch (Exception)
            {
                return (0, 0);
            }


        }

        /// <summary>
        /// Reads the number between the last '_' and the extension. For example,
        /// "Background_T1_12.jpg" gives 12. Text that is not a number gives 0, and so does a name
        /// without '_', where everything before the extension is tried.
        /// </summary>
        public static int getIteration(string filename)
        {
            int iteration = 0;
            var lastUnderscoreIndex = filename.LastIndexOf("_");
            var extensionIndex = filename.LastIndexOf(Path.GetExtension(filename));
            var iterationAsString = filename.Substring(lastUnderscoreIndex + 1, extensionIndex - lastUnderscoreIndex - 1);
            try
            {
                iteration = int.Parse(iterationAsString);
            }
            catch (Exception)
            {

            }
            return iteration;
        }

        /// <summary>
        /// Three parameters: the tile file name, the tile folder and the event JSON; the event
        /// becomes TheEvent before the deletion runs.
        /// </summary>
        private static string iWillDeleteAStep(string parametres)
        {
            var result = "wrongNumberOfParameters need (filename, tilesPath, mosaicEvent)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 3)
            {
                var name = WebUtility.UrlDecode(param[0]);
                var tilesPath = WebUtility.UrlDecode(param[1]);
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[2]));
                if (TheEvent != null)
                {
                    return deleteATile(name, tilesPath);
                }
                else result = "Event null after deserialization";

            }
            return result;
        }

        /// <summary>
        /// Resets an event. A paused watcher on its folders is emptied first. The files are cleared
        /// from the tile, digital, QR and cropped folders, and from the event folder except the
        /// overlay, the background and the reduced background. Long-run events get their level-0
        /// overlay and background copied back over the current ones.
        /// </summary>
        private static string iWillDeleteAllTiles(string parametres)
        {
            var result = "wrongNumberOfParameters need (tilesPath)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));
                if (TheEvent != null)
                {
                    if (Watcher != null && Watcher.TilesPath.Equals(TheEvent.WhereToSaveMosaic) && Watcher.Path.Equals(TheEvent.Folder) && Watcher.OnPause)
                    {
                        Watcher.Empty();
                    }
                    CleanDirectory(TheEvent.WhereToSaveMosaic);

                    CleanDirectory(Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.digitalDirectory));
                    CleanDirectory(Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.qRCodesDirectory));
                    CleanDirectory(Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.croppedDirectory));

                    CleanDirectoryButTheseFiles(TheEvent.Folder, TheEvent.Overlay, TheEvent.Background, Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.backgroundForDigitals));

                    if (TheEvent.IsItLongRun)
                    {
                        var overlaysAndBackgrounds = Path.Combine(Constants.mosaicDirectory, TheEvent.Name, Constants.OverlaysAndBackgrounds);
                        var tempOverlay = Path.Combine(overlaysAndBackgrounds, "Overlay0.jpg");
                        var tempBackground = Path.Combine(overlaysAndBackgrounds, "Background0.jpg");

                        if (File.Exists(tempOverlay))
                        {
                            File.Delete(TheEvent.Overlay);
                            File.Copy(tempOverlay, TheEvent.Overlay);
                        }
                        if (File.Exists(tempBackground))
                        {
                            File.Delete(TheEvent.Background);
                            File.Copy(tempBackground, TheEvent.Background);
                        }

                    }
                    result = "done";
                }
                else result = "Event null after deserialization";

            }
            return result;
        }

        /// <summary>
        /// Deletes only the files directly inside the folder; subfolders and the folder itself
        /// stay.
        /// </summary>
        private static void CleanDirectory(string fullpath)
        {
            if (Directory.Exists(fullpath))
            {
                DirectoryInfo directory = new DirectoryInfo(fullpath);
                foreach (FileInfo file in directory.GetFiles())
                {
                    file.Delete();
                }
            }
        }

        private static void CleanDirectoryButTheseFiles(string fullpath, string file1, string file2, string file3)
        {
            if (Directory.Exists(fullpath))
            {
                DirectoryInfo directory = new DirectoryInfo(fullpath);
                foreach (FileInfo file in directory.GetFiles())
                {
                    // Full paths are compared as exact strings, so a kept path given in another
                    // form, such as different case or separators, does not protect its file.
                    if (!file.FullName.Equals(file1) && !file.FullName.Equals(file2) && !file.FullName.Equals(file3))
                    {
                        file.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Lowercase hex MD5 of the file content without dashes, 32 characters; any failure to open
        /// or read returns "nofile", which then appears in the URLs built from it.
        /// </summary>
        public static string getMD5(string filepath)
        {
            try
            {
                MD5 md5 = MD5.Create();
                FileStream filein = File.OpenRead(filepath);
                var ret = BitConverter.ToString(md5.ComputeHash(filein)).Replace("-", "").ToLower();
                filein.Close();

                return ret;
            }
            catch (Exception)
            {
                return "nofile";
            }
        }

        /// <summary>
        /// Builds a simulation from the overlay and the simulation folder of the event in the JSON
        /// parameter, replies with what createSimulation returns, and asks the shell to open that
        /// result; a failure to open is only logged. A zero column or row count is refused before
        /// any work.
        /// </summary>
        private static string iWillSimulateMosaic(string parametres)
        {
            var result = "wrongNumberOfParameters: I need (MosaicEvent)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));

                if (TheEvent == null)
                {
                    result = "Event null after serialization";
                }
                else if (TheEvent.Columns != 0 && TheEvent.Rows != 0)
                {
                    MosaicSimulation simulation = new MosaicSimulation(TheEvent.Overlay, TheEvent.SimulationFolder, TheEvent.Rows, TheEvent.Columns, TheEvent.Parameter1, TheEvent.Parameter2);
                    result = simulation.createSimulation();
                    simulation.Dispose();
                    try
                    {
                        Process.Start(result);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Simulate --> " + ex.Message);
                    }
                }
                else
                {
                    result = "Columns and Rows are equals to zero. I cannot simulate.";
                }

            }
            return result;
        }

        /// <summary>
        /// Builds the simulation from the event's actual tiles. A background is passed only for a
        /// digital event with a non-empty background path; otherwise the simulation gets an empty
        /// background.
        /// </summary>
        private static string iWillSimulateMosaicWithItsTiles(string parametres)
        {
            var result = "wrongNumberOfParameters: I need (MosaicEvent)";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));

                if (TheEvent == null)
                {
                    result = "Event null after deserialization";
                }
                else if (TheEvent.Columns != 0 && TheEvent.Rows != 0)
                {
                    var background = string.Empty;
                    if(TheEvent.Background !=  null && !TheEvent.Background.Equals(string.Empty))
                    {
                        background = TheEvent.Background;
                    }
                    if (!TheEvent.IsItADigitalEvent)
                    {
                        background = string.Empty;
                    }

                    MosaicSimulation simulation = new MosaicSimulation(TheEvent.Overlay, TheEvent.WhereToSaveMosaic, TheEvent.Rows, TheEvent.Columns, TheEvent.Parameter1, TheEvent.Parameter2,background);
                    result = simulation.createSimulationWithItsTiles();
                    simulation.Dispose();
                    try
                    {
                        Process.Start(result);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Simulate --> " + ex.Message);
                    }
                }
                else
                {
                    result = "Columns and Rows are equals to zero. I cannot simulate.";
                }

            }
            return result;
        }

        private static string iWillSetPrintOptions(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {

                // Options are replaced from the JSON. If the batch file they name is missing, its
                // folder is created and the file is written with the default content from
                // Serialization.Constants, so printing always has a script to run.
                PrintOptions = JsonConvert.DeserializeObject<PrintOptions>(WebUtility.UrlDecode(param[0]));
                //test if the bat file exists
                var path = Path.Combine(PrintOptions.BatFilePath, PrintOptions.BatFileName);
                if (!File.Exists(path))
                {
                    if (!Directory.Exists(PrintOptions.BatFilePath))
                    {
                        Directory.CreateDirectory(PrintOptions.BatFilePath);
                    }
                    File.WriteAllText(path, Serialization.Constants.BatFilePrintContent);
                }
                result = "done";
            }
            return result;
        }

        private static string iWillSetTileOptions(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                TileOptions = JsonConvert.DeserializeObject<TileOptions>(WebUtility.UrlDecode(param[0]));
                result = "done";
            }
            return result;
        }

        private static string iWillSetID(string parametres)
        {
            var result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parametres);
            if (param.Length == 1)
            {
                ID = JsonConvert.DeserializeObject<Identification>(WebUtility.UrlDecode(param[0]));
                result = "done";
            }
            return result;
        }

        /// <summary>
        /// Starts the print script without waiting for it. The script path is passed to
        /// ensureInside with the mosaic directory as the root. Its arguments are: the quoted file,
        /// 1, False, False, the quoted script folder and the quoted printer name. Quotes are
        /// stripped from the values so that each stays one argument. "done" means only that the
        /// process started.
        /// </summary>
        public static void iWillTryToPrint(string fileToPrint, ref string res)
        {
            var batFileName = string.Empty;
            var batParam = string.Empty;

            try
            {
                batFileName = Path.Combine(PrintOptions.BatFilePath, PrintOptions.BatFileName);
                MosaicPreview.ensureInside(Constants.mosaicDirectory, batFileName);
                batParam = string.Format("\"{0}\" {1} {2} {3} \"{4}\" \"{5}\"", (fileToPrint ?? string.Empty).Replace("\"", string.Empty), 1, false, false, (PrintOptions.BatFilePath ?? string.Empty).Replace("\"", string.Empty), (PrintOptions.PrinterName ?? string.Empty).Replace("\"", string.Empty));
                Console.WriteLine("In iWillPrint --> " + batParam);
                Console.WriteLine("iWillPrint with --> " + batFileName);

                ProcessStartInfo info = new ProcessStartInfo(batFileName);
                info.CreateNoWindow = true;
                info.UseShellExecute = false;
                info.WorkingDirectory = PrintOptions.BatFilePath;
                info.Arguments = string.Format("{0}", batParam);
                Process.Start(info);
                res = "done";


            }
            catch (Exception ex)
            {
                Console.WriteLine("Erreur = " + ex.Message);
                // On failure the reply shows the script path and its arguments, so the client can
                // see what would have run.
                res = batFileName + " " + batParam + " failed";
            }
        }

        /// <summary>
        /// Two parameters: the file name relative to the event's tile folder, then the event JSON.
        /// Without print options, nothing runs and the reply keeps its initial text.
        /// </summary>
        private static string iWillPrint(string parameters)
        {
            string result = "wrongNumberOfParameters";
            string[] param = whatAreTheParameters(parameters);
            if (param.Length == 2)
            {
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[1]));
                if (TheEvent == null)
                {
                    result = "Event null after deserialization";
                }
                else
                {
                    var fileToPrint = WebUtility.UrlDecode(param[0]);
                    if (PrintOptions != null && TheEvent != null)
                    {
                        iWillTryToPrint(Path.Combine(TheEvent.WhereToSaveMosaic, fileToPrint), ref result);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Stops the watcher and drops it; this route assumes a watcher exists.
        /// </summary>
        private static string iWillStopWatching()
        {
            Watcher.stopWatching();
            Watcher = null;
            return "done";
        }

        /// <summary>
        /// Starts or resumes watching the event in the JSON parameter. A paused watcher on the same
        /// folder and tile folder is updated and restarted. Any other case creates a new
        /// FolderWatcher for the event.
        /// </summary>
        private static string iWillStartWatching(string parameters)
        {
            Console.WriteLine(parameters);
            string result = "I need one parameter (mosaicEvent)";
            string[] param = whatAreTheParameters(parameters);
            Console.WriteLine("Parameters: " + param.Length);
            if (param.Length == 1)
            {
                TheEvent = MosaicEvent.FromJSONString(WebUtility.UrlDecode(param[0]));
                if (TheEvent != null)
                {
                    MagickImage image = new MagickImage(TheEvent.Overlay);
                    // Tile size is the overlay size divided by the grid, for example 1920 / 10 =
                    // 192. A zero column or row count throws here, before any watcher is touched.
                    Width = (int)image.Width / TheEvent.Columns;
                    Height = (int)image.Height / TheEvent.Rows;
                    Console.WriteLine("Watching folder:" + TheEvent.Folder);               
                    Console.WriteLine("Image = " + image.Width.ToString() + " " + image.Height.ToString());
                    if (Watcher != null && Watcher.OnPause && Watcher.TilesPath.Equals(TheEvent.WhereToSaveMosaic) && Watcher.Path.Equals(TheEvent.Folder))
                    {
                        Watcher.Path = TheEvent.Folder;
                        Watcher.TilesPath = TheEvent.WhereToSaveMosaic;
                        Watcher.Parameter1 = TheEvent.Parameter1;
                        Watcher.Parameter2 = TheEvent.Parameter2;
                        if (!LongRun)
                        {
                            // In normal mode the shared crop list is resized only when the grid
                            // size has changed since the last run.
                            if (FolderWatcher.GetNumberOfCrops != (TheEvent.Columns * TheEvent.Rows))
                            {
                                FolderWatcher.ResizeCrops(TheEvent.Columns, TheEvent.Rows);
                            }
                        }
                        else
                        {
                            // In long-run mode the watcher adjusts its step first, and the tile
                            // size is then recomputed from the base grid plus IncreaseStep.
                            Watcher.setIncreaseStepRight();
                            Width = (int)image.Width / (TheEvent.Columns + IncreaseStep);
                            Height = (int)image.Height / (TheEvent.Rows + IncreaseStep);
                        }

                        Watcher.restartWatching();
                    }
                    else
                    {
                        Watcher = new FolderWatcher(TheEvent.Folder, TheEvent.WhereToSaveMosaic, TheEvent.Parameter1, TheEvent.Parameter2, TheEvent.Overlay);
                        if (LongRun)
                        {
                            Width = (int)image.Width / (TheEvent.Columns + IncreaseStep);
                            Height = (int)image.Height / (TheEvent.Rows + IncreaseStep);
                        }



                    }
                    image.Dispose();
                    result = "done";
                }
                else result = "Event null after deserialization";
            }
            return result;
        }



        /// <summary>
        /// Turns an "a=1&amp;b=2" body into positional values ["1", "2"], ignoring the names. A
        /// pair without exactly one '=' gives an empty value; for example, "a=b=c" gives "". An
        /// empty body yields one empty value, so single-parameter handlers accept it. Values are
        /// still URL-encoded at this point, so an encoded "%3D" survives the split and is decoded
        /// later by the handler.
        /// </summary>
        private static string[] whatAreTheParameters(string parametres)
        {
            char[] tokenToSplit = new char[]
            {
                '&'
            };
            string[] pairs = parametres.Split(tokenToSplit);
            string[] values = new string[pairs.Length];
            for (int i = 0; i < pairs.Length; i++)
            {
                char[] tokenToSplit2 = new char[]
                    {
                    '='
                    };
                string[] nameAndValue = pairs[i].Split(tokenToSplit2);
                if (nameAndValue.Length == 2)
                {
                    values[i] = nameAndValue[1];
                }
                else
                {
                    values[i] = string.Empty;
                }
            }
            return values;
        }
    }
}
