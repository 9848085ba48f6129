/*
 * Watches a source folder for .jpg files that are created or renamed into place and copies each
 * into a target folder on a background task. Before copying, a free name is chosen by adding "x"
 * before the extension until no file of that name exists. The copy happens only once the source
 * file is readable. stopWatching turns off events and releases the watcher.
 */
using System;
using System.IO;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;
using Serialization;

namespace MosaicManagerServer
{
    public class CheckingIfThereIsAPictureToSendToEventFolder
    {
        private FileSystemWatcher Watcher { get;  set; }
        private String ToPath { get; set; }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public CheckingIfThereIsAPictureToSendToEventFolder(String fromPath, String toPath)
        {
            this.Watcher = new FileSystemWatcher();
            this.Watcher.Path = fromPath;
            // Watching file-name changes lets renames raise events; LastWrite and LastAccess are
            // included in the same filter.
            this.Watcher.NotifyFilter = NotifyFilters.LastAccess
                                 | NotifyFilters.LastWrite 
                                 | NotifyFilters.FileName
                                 | NotifyFilters.DirectoryName
                                 ;
            this.Watcher.Filter = "*.jpg";
            // A 64 KB buffer lets more events queue up during a burst of new files before the
            // watcher overflows.
            this.Watcher.InternalBufferSize = 65536;
            this.ToPath = toPath;
            this.Watcher.Created += new FileSystemEventHandler(Watcher_Created);
            // Renamed is handled too, so a file written under another name and then renamed to
            // .jpg is also copied.
            this.Watcher.Renamed += new RenamedEventHandler(Watcher_Renamed);
            this.Watcher.EnableRaisingEvents = true;
        }

        private void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            Console.WriteLine("Renamed: " + e.Name);
            Task.Run(() =>
            {
                try
                {
                    string destinationFile = Path.Combine(ToPath, e.Name);
                    string destinationName = e.Name;
                    // Example: with "a.jpg" and "ax.jpg" already in the target, the copy is named
                    // "axx.jpg". The name is chosen before waiting, so a file arriving meanwhile
                    // under that name makes File.Copy throw.
                    while (File.Exists(destinationFile))
                    {
                        destinationName = Path.GetFileNameWithoutExtension(destinationName) + "x" + Path.GetExtension(destinationName);
                        destinationFile = Path.Combine(ToPath, destinationName);
                    }
                    Console.WriteLine("Waiting for file to be ready");
                    int i = 1;
                    // i starts at 1, so there are at most 999 sleeps of 10 ms. If the file is
                    // still not ready when i reaches 1000, the copy is skipped.
                    for (; !FolderWatcher.IsFileReady(e.FullPath) && i < 1000; i++)
                    {
                        Thread.Sleep(10);
                    }
                    if (i < 1000) File.Copy(e.FullPath, destinationFile);
                }
                catch (Exception ex)
                {
                    // Failures are only logged; the file is not retried.
                    Console.WriteLine("ERROR copying file : " + ex.Message);
                }
            });

        }

        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            Console.WriteLine("Created: " + e.Name);
            Task.Run(() =>
            {
                try
                {
                    string destinationFile = Path.Combine(ToPath, e.Name);
                    string destinationName = e.Name;
                    while (File.Exists(destinationFile))
                    {
                        destinationName = Path.GetFileNameWithoutExtension(destinationName) + "x" + Path.GetExtension(destinationName);
                        destinationFile = Path.Combine(ToPath, destinationName);
                    }
                    Console.WriteLine("Waiting for file to be ready");
                    int i = 1;
                    for(;!FolderWatcher.IsFileReady(e.FullPath) && i < 1000; i++)
                    {
                        Thread.Sleep(10);
                    }
                    if (i<1000) File.Copy(e.FullPath, destinationFile);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR copying file : " + ex.Message);
                }
            });
        }

        public void stopWatching()
        {
            this.Watcher.EnableRaisingEvents = false;
            this.Watcher = null;
        }
    }
}
