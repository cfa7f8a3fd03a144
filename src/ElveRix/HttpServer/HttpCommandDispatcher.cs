/*
 * Answers local HTTP GET requests whose path names a registered command with the fixed image, and
 * raises RequestReceived for each one before answering; any other path gets 404. Start binds the
 * first port of the comma-separated list that works, and each accepted request re-arms the
 * asynchronous accept, so the loop runs until End closes the listener. A matched request waits in
 * waitingRequests while the handlers run. Answer takes the request out under the lock before
 * writing, so whichever of OnRequest's finally block and OnSubscriptionRequestCompleted gets there
 * first answers it, and the other skips it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using com.quadaro.commons;

namespace ElveRix.HttpServer
{
    /// <summary>
    /// Listens on localhost for GET /command requests and answers them with an image
    /// </summary>
    public class HttpCommandDispatcher
    {
        private readonly byte[] imgbytes;
        private readonly string ports;
        private readonly HashSet<string> commands = new HashSet<string>();
        /// <summary>
        /// Requests that have been accepted but not yet answered. Every access locks the list,
        /// since the listener's callbacks and OnSubscriptionRequestCompleted can run on different
        /// threads.
        /// </summary>
        private readonly List<HttpListenerContext> waitingRequests = new List<HttpListenerContext>();
        private HttpListener listener;

        public event EventHandler<RequestEventArgs> RequestReceived;

        public HttpCommandDispatcher(byte[] imgbytes, string ports)
        {
            this.imgbytes = imgbytes;
            this.ports = ports;
        }

        public void AddCommand(HttpNotifyCommand command)
        {
            commands.Add(command.Name);
        }

        public bool CommandExists(string name)
        {
            return commands.Contains(name);
        }

        /// <summary>
        /// Listens on the first port of the list that can be bound
        /// </summary>
        public void Start()
        {
            foreach (string port in ports.Split(','))
            {
                HttpListener candidate = new HttpListener();
                candidate.Prefixes.Add(string.Format("http://localhost:{0}/", port.Trim()));
                try
                {
                    // Throws when the prefix cannot be bound; then the next port is tried, and if
                    // none works, listener stays null and no request is served.
                    candidate.Start();
                    listener = candidate;
                    listener.BeginGetContext(OnRequest, listener);
                    Log4NetHelper.LogInstance.InfoFormat("Listening for web page requests on port {0}", port);
                    return;
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Warn("Cannot listen on port " + port, ex);
                    candidate.Close();
                }
            }
            Log4NetHelper.LogInstance.ErrorFormat("None of the ports {0} can be listened on", ports);
        }

        public void End()
        {
            if (listener != null)
            {
                listener.Close();
                listener = null;
            }
        }

        /// <summary>
        /// Answers the requests still waiting
        /// </summary>
        public void OnSubscriptionRequestCompleted(int subscs)
        {
            List<HttpListenerContext> contexts;
            lock (waitingRequests)
            {
                // Works on a snapshot because Answer removes each context from the list. A context
                // that OnRequest answers meanwhile fails Answer's Remove check and is skipped.
                contexts = new List<HttpListenerContext>(waitingRequests);
            }
            contexts.ForEach(Answer);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListener current = (HttpListener)ar.AsyncState;
            HttpListenerContext context;
            try
            {
                context = current.EndGetContext(ar);
                // Re-armed before this request is handled, so the next one can be accepted while
                // the handlers run.
                current.BeginGetContext(OnRequest, current);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Debug("Stopped listening for web page requests", ex);
                return;
            }

            // Both "/tsnotify" and "/tsnotify/" give "tsnotify"; the query string is not part of
            // AbsolutePath.
            string command = context.Request.Url.AbsolutePath.Trim('/');
            if (!CommandExists(command))
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.Close();
                return;
            }

            lock (waitingRequests)
            {
                waitingRequests.Add(context);
            }
            try
            {
                if (RequestReceived != null)
                {
                    RequestReceived(this, new RequestEventArgs());
                }
            }
            finally
            {
                // A throwing handler still leaves the client answered, unless
                // OnSubscriptionRequestCompleted took the request first.
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            lock (waitingRequests)
            {
                if (!waitingRequests.Remove(context))
                {
                    return;
                }
            }
            try
            {
                context.Response.ContentType = "image/gif";
                context.Response.ContentLength64 = imgbytes.Length;
                context.Response.OutputStream.Write(imgbytes, 0, imgbytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Warn("Error answering the web page request", ex);
                context.Response.Abort();
            }
        }
    }
}
