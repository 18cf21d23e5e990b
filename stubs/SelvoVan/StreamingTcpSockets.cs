// Stand-in for the maker's StreamingTcpSockets library, which can't be had: a TCP client that,
// while started, connects, hands on every read and tries again after each failure or drop.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SelvoVan.CommonClasses;
using SelvoVan.CommonNetworking;

namespace SelvoVan.StreamingTcpSockets
{
    public delegate void ReceivedDataEvent(ReceivedDataEventArgs e);

    public class ReceivedDataEventArgs : EventArgs
    {
        public ReceivedDataEventArgs(byte[] buffer)
        {
            this.Buffer = buffer;
        }

        /// <summary>
        /// The bytes of one read, no more.
        /// </summary>
        public byte[] Buffer { get; private set; }
    }

    public class StreamingTcpReconnectingClientSocket
    {
        private readonly int port;
        private readonly int reconnectSeconds;
        private TcpClient client;
        private ManualResetEvent stopped;

        public StreamingTcpReconnectingClientSocket(string hostNameOrAddress, int port, int reconnectSeconds)
        {
            this.HostNameOrAddress = hostNameOrAddress;
            this.port = port;
            this.reconnectSeconds = reconnectSeconds;
        }

        public event ConnectionEvent OnConnectionEvent;

        public event ReceivedDataEvent OnReceivedDataEvent;

        public string HostNameOrAddress { get; private set; }

        /// <summary>
        /// Each start runs on a background thread of its own, until the next Stop.
        /// </summary>
        public void Start()
        {
            lock (this)
            {
                this.Stop();
                ManualResetEvent run = this.stopped = new ManualResetEvent(false);
                new Thread(() => this.Run(run)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Ends the current run and closes its connection; nothing more is raised for that run.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (this.stopped != null)
                {
                    this.stopped.Set();
                }
                if (this.client != null)
                {
                    this.client.Close();
                    this.client = null;
                }
            }
        }

        /// <summary>
        /// Without a connection nothing is sent; a caller sends again when the next one is up.
        /// </summary>
        public void Send(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            lock (this)
            {
                if (this.client != null)
                {
                    this.client.GetStream().Write(bytes, 0, bytes.Length);
                }
            }
        }

        private void Run(ManualResetEvent stopped)
        {
            do
            {
                TcpClient connection = new TcpClient();
                try
                {
                    connection.Connect(this.HostNameOrAddress, this.port);
                }
                catch (SocketException exception)
                {
                    connection.Close();
                    if (!stopped.WaitOne(0))
                    {
                        EventsHelper.Fire(this.OnConnectionEvent, new ConnectionEventArgs(ConnectionStatus.ServerConnectionFailed, exception));
                    }
                    continue;
                }
                lock (this)
                {
                    if (stopped.WaitOne(0))
                    {
                        connection.Close();
                        return;
                    }
                    this.client = connection;
                }
                EventsHelper.Fire(this.OnConnectionEvent, new ConnectionEventArgs(ConnectionStatus.ServerConnectionEnabled));
                try
                {
                    byte[] buffer = new byte[8192];
                    int count;
                    while ((count = connection.GetStream().Read(buffer, 0, buffer.Length)) > 0 && !stopped.WaitOne(0))
                    {
                        byte[] read = new byte[count];
                        Array.Copy(buffer, read, count);
                        EventsHelper.Fire(this.OnReceivedDataEvent, new ReceivedDataEventArgs(read));
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                connection.Close();
                if (!stopped.WaitOne(0))
                {
                    EventsHelper.Fire(this.OnConnectionEvent, new ConnectionEventArgs(ConnectionStatus.Disconnected));
                }
            }
            while (!stopped.WaitOne(TimeSpan.FromSeconds(this.reconnectSeconds)));
        }
    }
}
