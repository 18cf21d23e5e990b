/*
 * Keeps a streaming HTTP request open to a results server over a reconnecting TCP socket and turns
 * what arrives into events for subscribers. Start builds the object factory, the HTTP message
 * parser and the socket, wires their handlers and starts the socket; Stop unhooks them again. Each
 * time the socket reports ServerConnectionEnabled, the connection handler sends a GET for the
 * results stream with host, authorization and language headers, and starts a one-second timer.
 * Received bytes go to the parser, whose messages come back through the handler wired in Start.
 * The timer restarts the socket when the recorded keep-alive time is more than 30 seconds old,
 * reading that time under a mutex.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using SelvoVan.ActiveAlertUserManagement;
using SelvoVan.AlarmWatchHealthMonitorSource;
using SelvoVan.AWPI.AWPIBase;
using SelvoVan.AWPI.AWPICommon;
using SelvoVan.AWPI.AWPIServer;
using SelvoVan.AWPIConfiguration.AWPIBaseConfiguration;
using SelvoVan.AWPISHttpSocket.AWPISHttpSocketConfiguration;
using SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties;
using SelvoVan.CommonClasses;
using SelvoVan.CommonNetworking;
using SelvoVan.CommonXmlObjects;
using SelvoVan.GeneralPurposeLibraries.HttpMessageParser;
using SelvoVan.StreamingTcpSockets;
using SelvoVan.XmlObjectInterfaceVersion1_2;
using System.Diagnostics;

namespace SelvoVan.AWPISHttpSocket.AWPISHttpSocket
{
    [
      AWPIServerAttribute]
    public partial class AWPISHttpSocket : AWPIServer, ITestableAWPIObject
    {
        /// <summary>
        /// Request line of the stream request: {0} takes the camera value, {1} alarms or events,
        /// and {2} the key-frame suffix or nothing.
        /// </summary>
        private const string ResultsString = "GET /streamResults.xml?camera={0}&{1}{2} HTTP/1.1";
        private const string Alarms = "alarms";
        private const string Events = "events";
        private const string KeyFrames = "=:keyframes";
        private const string KeepAlive = "keep_alive";
        /// <summary>
        /// Created on the first ServerConnectionEnabled and kept from then on; Stop and a
        /// Disconnected event only stop it.
        /// </summary>
        private System.Timers.Timer keepAliveMonitorTimer;
        /// <summary>
        /// Guards latestKeepAlive inside the LatestKeepAlive property; it is created together with
        /// the timer, so the property needs a connection to have happened first.
        /// </summary>
        private System.Threading.Mutex mutexKeepAliveTime;
        /// <summary>
        /// Subscriber lists behind the three public events; they are raised through
        /// EventsHelper.Fire.
        /// </summary>
        private ReceivedObjectEvent onReceivedObjectEvent;
        private XmlErrorObjectEvent onXmlErrorObjectEvent;
        private ConnectionEvent onConnectionEvent;
        private System.DateTime latestKeepAlive = System.DateTime.Now;
        private SelvoVan.AlarmWatchHealthMonitorSource.MonitorSource monitorSource = new SelvoVan.AlarmWatchHealthMonitorSource.MonitorSource();
        private SelvoVan.CommonXmlObjects.XmlObjectFactory xmlObjectFactory;
        /// <summary>
        /// Last status reported by the socket, or ServerConnectionFailed after a rejected command
        /// status.
        /// </summary>
        private SelvoVan.CommonNetworking.ConnectionStatus connectionStatus = SelvoVan.CommonNetworking.ConnectionStatus.Disconnected;
        private SelvoVan.GeneralPurposeLibraries.HttpMessageParser.HttpMessageParser httpMessageParser;
        private SelvoVan.GeneralPurposeLibraries.HttpMessageParser.HttpMessageReceived httpMessageReceived;
        private SelvoVan.StreamingTcpSockets.StreamingTcpReconnectingClientSocket reconnectingSocket;
        private SelvoVan.CommonNetworking.ConnectionEvent connectionEvent;
        private SelvoVan.StreamingTcpSockets.ReceivedDataEvent receivedDataEvent;
        private int runId = 1;

        public override event ReceivedObjectEvent OnReceivedObjectEvent
        {
            // Synchronized accessors lock on this instance, so concurrent subscribe and
            // unsubscribe calls cannot lose a handler while the delegates are combined.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.onReceivedObjectEvent = (ReceivedObjectEvent)Delegate.Combine(this.onReceivedObjectEvent, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.onReceivedObjectEvent = (ReceivedObjectEvent)Delegate.Remove(this.onReceivedObjectEvent, value);
            }
        }

        public override event XmlErrorObjectEvent OnXmlErrorObjectEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.onXmlErrorObjectEvent = (XmlErrorObjectEvent)Delegate.Combine(this.onXmlErrorObjectEvent, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.onXmlErrorObjectEvent = (XmlErrorObjectEvent)Delegate.Remove(this.onXmlErrorObjectEvent, value);
            }
        }

        public override SelvoVan.CommonNetworking.ConnectionStatus ConnectionStatus
        {
            get
            {
                return this.connectionStatus;
            }
        }

        public override event ConnectionEvent OnConnectionEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.onConnectionEvent = (ConnectionEvent)Delegate.Combine(this.onConnectionEvent, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.onConnectionEvent = (ConnectionEvent)Delegate.Remove(this.onConnectionEvent, value);
            }
        }

        public AWPISHttpSocket(AWPISHttpSocketConfiguration.AWPISHttpSocketConfiguration serverConfiguration)
        {
            this.Configuration = serverConfiguration;
        }

        /// <summary>
        /// Yields null when Configuration holds another configuration type, so Start and the
        /// connection handler depend on it being this module's type.
        /// </summary>
        private AWPISHttpSocketConfiguration.AWPISHttpSocketConfiguration awpisHttpSocketConfiguration
        {
            get
            {
                return this.Configuration as AWPISHttpSocketConfiguration.AWPISHttpSocketConfiguration;
            }
        }

        public override void Start()
        {
            // Stop first unhooks the handlers from any parser and socket left by an earlier Start,
            // so those stop feeding this object before the fields are replaced.
            this.Stop();
            this.xmlObjectFactory = new SelvoVan.CommonXmlObjects.XmlObjectFactory(this.awpisHttpSocketConfiguration.ObjectLibraryDirectory);
            // The delegates are kept in fields so Stop can remove the very instances that are
            // added here.
            this.httpMessageReceived = new HttpMessageReceived(httpMessageParser_OnHttpMessageReceived);
            this.connectionEvent = new ConnectionEvent(this.reconnectingSocket_OnConnectionEvent);
            this.receivedDataEvent = new ReceivedDataEvent(this.reconnectingSocket_OnReceivedDataEvent);
            this.httpMessageParser = new SelvoVan.GeneralPurposeLibraries.HttpMessageParser.HttpMessageParser(this.awpisHttpSocketConfiguration.Encoding);
            this.reconnectingSocket = new SelvoVan.StreamingTcpSockets.StreamingTcpReconnectingClientSocket(this.awpisHttpSocketConfiguration.HostNameOrAddress, this.awpisHttpSocketConfiguration.Port, this.awpisHttpSocketConfiguration.ServerReconnectFrequencySeconds);
            // Handlers are attached before the socket starts, so the first connection event and
            // the first data are not missed.
            this.httpMessageParser.OnHttpMessageReceived += this.httpMessageReceived;
            this.reconnectingSocket.OnConnectionEvent += this.connectionEvent;
            this.reconnectingSocket.OnReceivedDataEvent += this.receivedDataEvent;
            this.reconnectingSocket.Start();
        }

        private void keepAliveMonitorTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
			// Runs every second. Example: a keep-alive recorded at 12:00:00 triggers a restart on
			// the first tick after 12:00:30. If the mutex wait times out, LatestKeepAlive returns
			// DateTime.MinValue, which also triggers a restart.
			if (this.LatestKeepAlive + TimeSpan.FromSeconds(30.0) < System.DateTime.Now)
			{
				System.Diagnostics.Trace.WriteLine(string.Format("{0}: No keep alives received for 30 seconds - restarting socket", this.reconnectingSocket.HostNameOrAddress));
				// Reset so that a tick firing before the socket is back does not restart it again;
				// the timer itself resumes only when the connection handler sees
				// ServerConnectionEnabled.
				this.latestKeepAlive = System.DateTime.Now;
				this.keepAliveMonitorTimer.Stop();
				this.reconnectingSocket.Stop();
				this.reconnectingSocket.Start();
			}
        }

        private void reconnectingSocket_OnReceivedDataEvent(SelvoVan.StreamingTcpSockets.ReceivedDataEventArgs e)
        {
            // Bytes go into the parser, and complete messages come back through the handler
            // subscribed in Start.
            this.httpMessageParser.Add(e.Buffer);
        }

        public override void Stop()
        {
            // Each part may still be null when Stop runs before the first Start, or before the
            // first connection has created the timer.
            if (this.keepAliveMonitorTimer != null)
            {
                this.keepAliveMonitorTimer.Stop();
            }
            if (this.httpMessageParser != null)
            {
                this.httpMessageParser.OnHttpMessageReceived -= this.httpMessageReceived;
            }
            if (this.reconnectingSocket != null)
            {
                this.reconnectingSocket.OnConnectionEvent -= this.connectionEvent;
                this.reconnectingSocket.OnReceivedDataEvent -= this.receivedDataEvent;
                // The socket object stays in its field; the next Start replaces it with a new one.
                this.reconnectingSocket.Stop();
            }
        }

        public override System.Type ConfigurationType
        {
            get
            {
                return typeof(AWPISHttpSocketConfiguration.AWPISHttpSocketConfiguration);
            }
        }

        private System.DateTime LatestKeepAlive
        {
            get
            {
                // MinValue is what the caller gets when the mutex is not obtained within 10
                // seconds.
                System.DateTime keepAliveTime = System.DateTime.MinValue;
                bool owned = false;
                try
                {
                    owned = this.mutexKeepAliveTime.WaitOne(System.TimeSpan.FromSeconds(10.0), false);
                    if (owned)
                    {
                        keepAliveTime = this.latestKeepAlive;
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("{0}: LatestKeepAlive prop mutex timeout was not released", this.reconnectingSocket.HostNameOrAddress));
                    }
                }
                finally
                {
                    // Only a wait that succeeded owns the mutex and may release it.
                    if (owned)
                    {
                        this.mutexKeepAliveTime.ReleaseMutex();
                    }
                }
                return keepAliveTime;
            }
            set
            {
                bool owned = false;
                try
                {
                    owned = this.mutexKeepAliveTime.WaitOne(System.TimeSpan.FromSeconds(10.0), false);
                    if (owned)
                    {
                        // On a timeout the new value is dropped and only a trace line is written.
                        this.latestKeepAlive = value;
                        System.Diagnostics.Trace.WriteLine(string.Format("Updated keepAlive of {0} at {1}", this.reconnectingSocket.HostNameOrAddress, this.latestKeepAlive.ToString("MM/dd/yyyy HH:mm:ss.fff")));
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("{0}: LatestKeepAlive prop mutex timeout was not released", this.reconnectingSocket.HostNameOrAddress));
                    }
                }
                finally
                {
                    if (owned)
                    {
                        this.mutexKeepAliveTime.ReleaseMutex();
                    }
                }
            }
        }

        private void HandleCommandStatus(SelvoVan.XmlObjectInterfaceVersion1_2.ICommandStatus iCommandStatus)
        {
            // Any code other than 200 or 0 shuts the connection down and reports
            // ServerConnectionFailed. Stop also halts the keep-alive timer, so the monitor no
            // longer restarts the socket until Start is called again.
            if (iCommandStatus.Code != 200 && iCommandStatus.Code != 0)
            {
                this.Stop();
                this.connectionStatus = ConnectionStatus.ServerConnectionFailed;
                EventsHelper.Fire(this.onConnectionEvent, new object[] { new ConnectionEventArgs(ConnectionStatus.ServerConnectionFailed) });
                System.Diagnostics.Trace.WriteLine(iCommandStatus.Message);
            }
        }

        private void reconnectingSocket_OnConnectionEvent(SelvoVan.CommonNetworking.ConnectionEventArgs e)
        {
            // The status is stored before subscribers are told, so a handler that reads
            // ConnectionStatus sees the new value.
            this.connectionStatus = e.ConnectionStatus;
            EventsHelper.Fire(this.onConnectionEvent, new object[] { new ConnectionEventArgs(this.connectionStatus) });
            if (e.ConnectionStatus == SelvoVan.CommonNetworking.ConnectionStatus.ServerConnectionEnabled)
            {
                // The timer and the mutex are created once, on the first successful connection;
                // later connections reuse them.
                if (this.keepAliveMonitorTimer == null)
                {
                    // Starting the keep-alive clock at now gives the server 30 seconds to send its
                    // first keep-alive.
                    this.latestKeepAlive = System.DateTime.Now;
                    this.keepAliveMonitorTimer = new System.Timers.Timer(1000.0);
                    this.keepAliveMonitorTimer.Elapsed += new ElapsedEventHandler(this.keepAliveMonitorTimer_Elapsed);
                    this.mutexKeepAliveTime = new System.Threading.Mutex(false);
                }
                this.keepAliveMonitorTimer.Start();
                // The Accept-Language value comes from the registry "language" entry, opened only
                // for reading. It falls back to en-US when the key or the value is absent.
                Microsoft.Win32.RegistryKey activeAlertKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\selvovan\Active Alert", false);
                string languageName = activeAlertKey == null ? "en-US" : activeAlertKey.GetValue("language", "en-US").ToString();
                if (activeAlertKey != null)
                {
                    activeAlertKey.Close();
                }
                // The request head is the request line, a Host header with this machine's name,
                // the line from ShaAuthentication.CreateAuthorization, then Accept-Language, and
                // an empty line that ends the headers.
                string data = this.CreateConnectionString() + "\r\n" 
                    + "Host: " + System.Environment.MachineName + "\r\n" + ShaAuthentication.CreateAuthorization(this.reconnectingSocket.HostNameOrAddress, awpisHttpSocketConfiguration.Username, awpisHttpSocketConfiguration.Password) 
                    + "\r\n" + "Accept-Language: " + languageName + "\r\n" 
                    + "\r\n";

                this.reconnectingSocket.Send(data);
            }
            else if (e.ConnectionStatus == SelvoVan.CommonNetworking.ConnectionStatus.Disconnected && this.keepAliveMonitorTimer != null)
            {
                this.keepAliveMonitorTimer.Stop();
            }
        }

        private string CreateConnectionString()
        {
            // Camera is always -1. Example: Alarms true and KeyFrames true give "GET
            // /streamResults.xml?camera=-1&alarms=:keyframes HTTP/1.1", while both false give "GET
            // /streamResults.xml?camera=-1&events HTTP/1.1".
            string data = string.Format(AWPISHttpSocket.ResultsString, -1, awpisHttpSocketConfiguration.ResultsStream.Alarms ? Alarms : Events, awpisHttpSocketConfiguration.ResultsStream.KeyFrames ? KeyFrames : string.Empty);
            System.Diagnostics.Trace.WriteLine(string.Format("{0}: ConnectionString: {1}", this.reconnectingSocket.HostNameOrAddress, data));
            return data;
        }

        public SelvoVan.AWPIConfiguration.AWPIBaseConfiguration.TestResultsEventArgs DoTest(SelvoVan.AWPIConfiguration.AWPIBaseConfiguration.TestSettings testSettings)
        {
            // A new tester is made for each call, because its completion event is never reset. The
            // call blocks for up to 10 seconds, and the settings must be this module's
            // TestSettings type or the cast throws.
            ActiveAlertServerTest activeAlertServerTest = new ActiveAlertServerTest();
            return activeAlertServerTest.DoTest(this.awpisHttpSocketConfiguration.ObjectLibraryDirectory, (SelvoVan.AWPISHttpSocket.AWPISHttpSocketConfiguration.TestSettings)testSettings);
        }
    }
}
