/*
 * Runs a blocking polling loop that asks the shared FolderWatcher for pending files and processes
 * them one at a time. saveData must supply the watcher before Run is called. Either stopChecking
 * or a later Run call ends an older loop.
 */
using System;
using System.Threading.Tasks;

namespace MosaicManagerServer
{
    public class CheckingIfThereIsAFileToProcess
    {
        public static Boolean IsRunning { get; set; }
        private static FolderWatcher Watcher { get; set; }
        private static int Generation { get; set; }
        public static void saveData(FolderWatcher watcher)
        {
            IsRunning = false;
            Watcher = watcher;
        }
        public static void stopChecking()
        {
            IsRunning = false;
        }

        public static void Run()
        {
            // Each Run takes a new generation number, so an earlier loop still running exits at
            // its next check even when IsRunning is true again.
            int generation = ++Generation;
            IsRunning = true;
            while (IsRunning && generation == Generation)
            {
                (bool thereIsAFile, FileToProcess fileToProcess) = Watcher.TellsIfThereIsAFile();
                if (!thereIsAFile)
                {
                    // Sleeps one second only when nothing is waiting; a found file is processed
                    // and the loop checks again at once.
                    Task.Delay(1000).Wait();
                }
                else
                {
                    Watcher.processingFile(fileToProcess);
                }
            }
        }
    }
}
