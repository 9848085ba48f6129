/*
 * Runs a small HTTP server: the constructor registers the prefixes and starts listening, Run
 * accepts requests in a thread-pool loop and hands each one to the responder callback on its own
 * work item, and Stop ends listening.
 */
using Serialization;
using System;
using System.Net;
using System.Threading;

namespace MosaicManagerServer
{
    public class MosaicEventServer
    {
        private readonly HttpListener _listener;
        private readonly Action<HttpListenerRequest, HttpListenerResponse> _responderMethod;

        /// <summary>
        /// Rejects an empty prefix list or a null callback with ArgumentException. The listener is
        /// already started when construction returns, so Run only has to begin accepting.
        /// </summary>
        public MosaicEventServer(string[] prefixes, Action<HttpListenerRequest, HttpListenerResponse> method)
        {
            _listener = new HttpListener();
            if (!HttpListener.IsSupported)
            {
                throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");
            }
            if (prefixes == null || prefixes.Length == 0)
                throw new ArgumentException("prefixes" );
            if (method == null)
                throw new ArgumentException("method");
            foreach (string s in prefixes)
                _listener.Prefixes.Add(s);
            _responderMethod = method;
            _listener.Start();
            
        }
        /// <summary>
        /// Same as the other constructor with the arguments swapped, so prefixes can be passed as a
        /// params list.
        /// </summary>
        public MosaicEventServer(Action<HttpListenerRequest, HttpListenerResponse> method, params string[] prefixes)
             : this(prefixes, method) { }

        public void Run()
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                Console.WriteLine("Webserver running...");
                try
                {
                    while (_listener.IsListening)
                    {
                        // GetContext blocks until a request arrives and is evaluated before the
                        // work item is queued. The loop therefore accepts one request at a time,
                        // while the handling runs in parallel.
                        ThreadPool.QueueUserWorkItem((c) =>
                        {
                            var ctx = c as HttpListenerContext;
                            // Marks the handling thread as a foreground thread while the responder
                            // runs.
                            System.Threading.Thread.CurrentThread.IsBackground = false;
                            try
                            { 
                                _responderMethod(ctx.Request, ctx.Response);
                            }
                            catch(Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }
                            finally
                            {
                                // always close the stream
                                try
                                {
                                    // A close failure is only logged, so it cannot escape the work
                                    // item.
                                    ctx.Response.OutputStream.Close();
                                }
                                catch (HttpListenerException e)
                                {
                                    Console.WriteLine("Unable to close the stream: " + e.Message);
                                }
                            }
                            return;
                        }, _listener.GetContext());
                    }
                }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
            });
        }
        /// <summary>
        /// After Stop, the GetContext call blocked in Run's loop throws; the outer catch logs the
        /// message and the loop ends.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
