using System;

namespace ElveRix.HttpServer
{
    /// <summary>
    /// The request of the store's web page to check the subscriptions now
    /// </summary>
    public class HttpNotifyCommand
    {
        public string Name
        {
            get { return "tsnotify"; }
        }
    }

    public class RequestEventArgs : EventArgs
    {
    }
}
