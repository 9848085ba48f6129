/*
 * Pairs a file-system event with a flag recording whether it has been handled.
 */
using System.IO;

namespace MosaicManagerServer
{
    public class FileToProcess
    {
        public FileSystemEventArgs FileEvent { get; set; }
        public bool Processed { get; set; }
    }
}
