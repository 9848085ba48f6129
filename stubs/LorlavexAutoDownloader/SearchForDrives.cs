// Stand-in for LorlavexAutoDownloader.SearchForDrives (Lorlavex's downloader library is not served).
// alwaysSearching starts a background task that, while iWantTheTaskToRun, looks at the drives every
// second; the .jpg photos of each drive that is not in AlreadyKnownDrives are copied into distantPath
// (a name already taken there gets an "x" before its extension), then the drive becomes known.
// InProcess names the drive being copied, and the file C:\Temp\inProgress.txt exists while it copies.
// sizes is not used by this stand-in: every .jpg of the new drive is copied.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LorlavexAutoDownloader
{
    public static class SearchForDrives
    {
        private const string InProgressFile = @"C:\Temp\inProgress.txt";

        public static bool iWantTheTaskToRun { get; set; }
        public static bool running { get; set; }
        public static bool TaskRunning { get; set; }
        public static string AlreadyKnownDrives { get; set; } = string.Empty;
        public static string InProcess { get; set; } = string.Empty;

        public static void alwaysSearching(string sizes, string distantPath)
        {
            if (TaskRunning)
                return;
            TaskRunning = true;
            Task.Run(() =>
            {
                try
                {
                    while (iWantTheTaskToRun)
                    {
                        foreach (DriveInfo drive in DriveInfo.GetDrives())
                        {
                            if (!iWantTheTaskToRun)
                                break;
                            if (!AlreadyKnownDrives.Split(' ').Contains(drive.Name))
                                copyTheDrive(drive.Name, distantPath);
                        }
                        Thread.Sleep(1000);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("SearchForDrives: " + ex.Message);
                }
                finally
                {
                    TaskRunning = false;
                }
            });
        }

        private static void copyTheDrive(string drive, string distantPath)
        {
            running = true;
            InProcess = drive;
            try
            {
                var folder = Path.GetDirectoryName(InProgressFile);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.WriteAllText(InProgressFile, drive);
                Directory.CreateDirectory(distantPath);
                foreach (var file in Directory.EnumerateFiles(drive, "*.*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)))
                {
                    var destination = Path.Combine(distantPath, Path.GetFileName(file));
                    while (File.Exists(destination))
                        destination = Path.Combine(distantPath, Path.GetFileNameWithoutExtension(destination) + "x" + Path.GetExtension(destination));
                    File.Copy(file, destination);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SearchForDrives: " + drive + ": " + ex.Message);
            }
            finally
            {
                AlreadyKnownDrives = AlreadyKnownDrives + " " + drive;
                File.Delete(InProgressFile);
                InProcess = string.Empty;
                running = false;
            }
        }
    }
}
