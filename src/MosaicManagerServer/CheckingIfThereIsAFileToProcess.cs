using System;
using System.Threading.Tasks;

namespace MosaicManagerServer
{
    public class CheckingIfThereIsAFileToProcess
    {
        public static Boolean IsRunning { get; set; }
        private static FolderWatcher Watcher { get; set; }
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
            IsRunning = true;
            while (IsRunning)
            {
                Boolean man = false;
                (bool Val, FileToProcess toPro) = Watcher.TellsIfThereIsAFile();
                man = Val;
                if (!man)
                {
                    Task.Delay(1000).Wait();
                }
                else
                {
                    Watcher.processingFile(toPro);
                }
            }
        }
    }
}
