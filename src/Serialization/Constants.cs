using System;
using System.IO;

namespace Serialization
{
    /// <summary>
    /// Noms des dossiers et des fichiers partagés par le serveur.
    /// Folder and file names shared by the server.
    /// </summary>
    public static class Constants
    {
        // C:\Mosaic sous Windows, ~/Mosaic ailleurs
        public static readonly string mosaicDirectory = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? @"C:\Mosaic"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Mosaic");

        public static readonly string simulationsDirectory = Path.Combine(mosaicDirectory, "Simulations");
        public static readonly string simulationPixDirectory = Path.Combine(mosaicDirectory, "SimulationPix");

        public const string tilesDirectory = "Tiles";
        public const string digitalDirectory = "digital";
        public const string ignoredDirectory = "Ignored";
        public const string croppedDirectory = "Cropped";
        public const string qRCodesDirectory = "QRCodes";
        public const string infoDirectory = "Info";
        public const string preview = "Preview";
        public const string OverlaysAndBackgrounds = "OverlaysAndBackgrounds";
        public const string jsonDirectoryForSocialVideo = "JsonForSocialVideo";
        public const string allBackgrounds = "AllBackgrounds";
        public const string videoDirectory = "Videos";
        public const string dashboardDirectory = "Dashboards";

        public const string overlayFileName = "Overlay.jpg";
        public const string backgroundFileName = "Background.jpg";
        public const string backgroundForDigitals = "BackgroundForDigitals.jpg";
        public const string ConfigJson = "config.json";
        public const string NameFormat = "C{0}R{1}";

        // Amazon S3 (bucket example-app-data)
        public const string awsURL = "https://example-app-data.s3.eu-west-1.amazonaws.com";
        public const string awsSourcesDirectory = "sources";
        public const string awsCroppedDirectory = "cropped";
        public const string awsCacheDirectory = "cache";

        // Fichiers individuels d'un événement social, {0} = nom de l'événement
        public static readonly string individualOverlay = Path.Combine(mosaicDirectory, "{0}", "individual", "overlay.png");
        public static readonly string individualIntro = Path.Combine(mosaicDirectory, "{0}", "individual", "intro.mp4");
        public static readonly string individualOutro = Path.Combine(mosaicDirectory, "{0}", "individual", "outro.mp4");
        public static readonly string individualSound = Path.Combine(mosaicDirectory, "{0}", "individual", "sound.mp3");

        public const string noSteps = "There is no step to upload.";
        public const string eventWasNotRunningBefore = "The event was not running before: the tile can't be covered.";

        // %1 = file to print, %6 = printer name
        public const string BatFilePrintContent =
            "@echo off\r\n" +
            "rem %1 = file to print, %2 = copies, %5 = folder of this file, %6 = printer name\r\n" +
            "rundll32.exe C:\\Windows\\System32\\shimgvw.dll,ImageView_PrintTo /pt \"%~1\" \"%~6\"\r\n";
    }
}
