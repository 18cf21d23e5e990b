// Stand-in for the maker's CommonNetworking and CommonClasses libraries, which can't be had: the
// connection status that sockets report, and the helper that raises events.
using System;

namespace SelvoVan.CommonNetworking
{
    public enum ConnectionStatus
    {
        Disconnected,
        ServerConnectionEnabled,
        ServerConnectionFailed
    }

    public delegate void ConnectionEvent(ConnectionEventArgs e);

    public class ConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// The exception tells why a connection failed; it is null for any other status.
        /// </summary>
        public ConnectionEventArgs(ConnectionStatus connectionStatus, Exception exception = null)
        {
            this.ConnectionStatus = connectionStatus;
            this.Exception = exception;
        }

        public ConnectionStatus ConnectionStatus { get; private set; }

        public Exception Exception { get; private set; }
    }
}

namespace SelvoVan.CommonClasses
{
    public static class EventsHelper
    {
        /// <summary>
        /// Calls every subscriber of the delegate in turn with the arguments; a null delegate has
        /// none.
        /// </summary>
        public static void Fire(Delegate del, params object[] args)
        {
            if (del == null)
            {
                return;
            }
            foreach (Delegate sink in del.GetInvocationList())
            {
                sink.DynamicInvoke(args);
            }
        }
    }
}
