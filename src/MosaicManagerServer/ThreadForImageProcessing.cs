using System.Threading;

namespace MosaicManagerServer {
    /// <summary>
    /// This class contains the thread used for processing images.
    /// </summary>
    public class ThreadForImageProcessing {
        private Thread thread;

        /// <summary>
        /// It explains if the thread finished without any exception or not.
        /// </summary>
        public bool DidItFinishGreat { get; set; }
        public string ExceptionError { get; set; }

        /// <summary>
        /// Starts the thread.
        /// </summary>
        public void Start() {
            // Each call replaces the previous thread, so Join waits only for the latest.
            thread = new Thread(() => ImageProcessing.Run(this));
            thread.Start();
        }

        /// <summary>
        /// It calls Thread.Join method.
        /// </summary>
        public void Join() {
            // Start must run first; until then the field is null and this call throws.
            thread.Join();
        }
    }
}
