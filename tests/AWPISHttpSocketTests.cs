/*
 * Tests the HTTP socket plugin against an in-process fake server whose constructor takes a list of
 * "user:password:permission" entries. Each test builds that server, creates plugin instances
 * through Start, and reads what reaches the host from the three queues the plugin's event handlers
 * fill. Since results arrive on other threads, assertions poll with WaitFor instead of checking
 * once. Factory locates the plugin's factory by its attribute, so no test names the concrete
 * factory type.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SelvoVan.ActiveAlertUserManagement;
using SelvoVan.AWPI.AWPICommon;
using SelvoVan.AWPI.AWPIServer;
using SelvoVan.AWPISHttpSocket.AWPISHttpSocketConfiguration;
using SelvoVan.CommonNetworking;
using Xunit;
using AWPIBaseConfiguration = SelvoVan.AWPIConfiguration.AWPIBaseConfiguration.AWPIBaseConfiguration;
using Server = ActiveAlertServer.ActiveAlertServer;
using TestResultsEventArgs = SelvoVan.AWPIConfiguration.AWPIBaseConfiguration.TestResultsEventArgs;

namespace AWPISHttpSocket.Tests
{
    public class AWPISHttpSocketTests
    {
        /// <summary>
        /// Event handlers may run on the plugin's own threads, so these queues must be safe to fill
        /// from one thread while the test thread reads them.
        /// </summary>
        private readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<ConnectionStatus> connections = new ConcurrentQueue<ConnectionStatus>();

        [Fact]
        public void FactoryFoundByItsAttributeKeepsTheConfigurationAndRefusesAnother()
        {
            AWPISHttpSocketConfiguration configuration = new AWPISHttpSocketConfiguration { Port = 1234 };
            // Assert.Same requires the exact instance to be kept, not an equal copy.
            Assert.Same(configuration, Factory().CreateObject(configuration).Configuration);
            // A configuration of the base type, not the socket one, must give null instead of an
            // object.
            Assert.Null(Factory().CreateObject(new AWPIBaseConfiguration()));
        }

        [Fact]
        public void ResultsOfTheAskedKindReachTheHostUntilStop()
        {
            // One server feeds two plugins, so each request line shows which result kind each
            // plugin asked for.
            Server server = new Server(0, 0, new[] { "alice:secret:Pull" });
            AWPIServer alarms = this.Start(server, "secret", true, true);
            AWPIServer events = this.Start(server, "secret", false, false);
            Assert.True(WaitFor(() => server.Requests.Count == 2));
            Assert.Contains("GET /streamResults.xml?camera=-1&alarms=:keyframes HTTP/1.1", server.Requests);
            Assert.Contains("GET /streamResults.xml?camera=-1&events HTTP/1.1", server.Requests);
            server.Feed("<alarm id=\"1\"><keyFrame/></alarm>");
            server.Feed("<event id=\"2\"><keyFrame/></event>");
            Assert.True(WaitFor(() => this.received.Count == 2));
            // The two connections can deliver in either order, so results are sorted before
            // comparing. The event is expected without its keyFrame child, since its plugin asked
            // for no key frames.
            Assert.Equal(new[] { "<alarm id=\"1\"><keyFrame /></alarm>", "<event id=\"2\" />" }, this.received.OrderBy(result => result));
            alarms.Stop();
            events.Stop();
            // Items fed after Stop, including an error object, must reach no handler.
            server.Feed("<alarm id=\"3\"/>");
            server.Feed("<error><code>500</code></error>");
            // The pause gives a late delivery time to show up before the counts are checked.
            Thread.Sleep(500);
            Assert.Equal(2, this.received.Count);
            Assert.Empty(this.errors);
            server.Stop();
        }

        [Fact]
        public void WrongPasswordFailsTheConnectionWithoutReconnecting()
        {
            Server server = new Server(0, 0, new[] { "alice:secret:Pull" });
            AWPIServer plugin = this.Start(server, "wrong", true, false);
            Assert.True(WaitFor(() => this.connections.Contains(ConnectionStatus.ServerConnectionFailed)));
            // With the one-second reconnect interval set in Start, 2.5 seconds would allow at
            // least two retries, so a single request proves none was made.
            Thread.Sleep(2500);
            Assert.Single(server.Requests);
            Assert.Equal(ConnectionStatus.ServerConnectionFailed, plugin.ConnectionStatus);
            server.Stop();
        }

        [Fact]
        public void ThirtySecondsWithoutKeepAlivesRestartTheLink()
        {
            // The two servers differ only in their second constructor argument, and only the
            // silent one is expected to see a second request.
            Server keepingAlive = new Server(0, 1, new[] { "alice:secret:Pull" });
            Server silent = new Server(0, 0, new[] { "alice:secret:Pull" });
            this.Start(keepingAlive, "secret", true, false);
            AWPIServer plugin = this.Start(silent, "secret", true, false);
            // The 40-second limit leaves margin beyond the thirty-second window the test name
            // refers to.
            Assert.True(WaitFor(() => silent.Requests.Count == 2, 40));
            Assert.Single(keepingAlive.Requests);
            // The restarted link must still deliver results.
            silent.Feed("<alarm id=\"1\"/>");
            Assert.True(WaitFor(() => this.received.Count == 1));
            plugin.Stop();
            keepingAlive.Stop();
            silent.Stop();
        }

        [Fact]
        public void ErrorObjectReachesTheHostAsAnError()
        {
            Server server = new Server(0, 0, new[] { "alice:secret:Pull" });
            AWPIServer plugin = this.Start(server, "secret", false, false);
            Assert.True(WaitFor(() => server.Requests.Count == 1));
            server.Feed("<error><code>500</code><message>disk full</message></error>");
            Assert.True(WaitFor(() => this.errors.Count == 1));
            // The handler in Start joins code and message with a space, so code 500 and "disk
            // full" give "500 disk full".
            Assert.Equal("500 disk full", this.errors.Single());
            Assert.Empty(this.received);
            plugin.Stop();
            server.Stop();
        }

        [Fact]
        public void DoTestTellsWhetherTheUserMayPull()
        {
            // Bob logs in correctly but his permission field is empty.
            Server server = new Server(0, 0, new[] { "alice:secret:Pull", "bob:pw:" });
            // Port 0 lets the system pick a free port; stopping the listener right away leaves a
            // port where the connection should be refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            ITestableAWPIObject plugin = (ITestableAWPIObject)Factory().CreateObject();
            Func<int, string, string, TestResultsEventArgs> test = (port, user, password) => plugin.DoTest(new TestSettings
            {
                ServerConfiguration = new ServerConfiguration { HostNameOrAddress = "localhost", Port = port, Username = user, Password = password }
            });
            TestResultsEventArgs verified = test(server.Port, "alice", "secret");
            Assert.True(verified.Success);
            Assert.Equal("Server Verified", verified.Caption);
            Assert.Equal(Tuple.Create(false, "Permission Error"), Outcome(test(server.Port, "bob", "pw")));
            Assert.Equal(Tuple.Create(false, "Login Failed"), Outcome(test(server.Port, "alice", "wrong")));
            TestResultsEventArgs noServer = test(closedPort, "alice", "secret");
            Assert.Equal(Tuple.Create(false, "Connection Error"), Outcome(noServer));
            // A failed connection's message starts with "Error: " and ends with a full stop.
            Assert.Matches(@"Error: .+\.$", noServer.Message);
            server.Stop();
        }

        private static AWPIObjectFactory Factory()
        {
            // Single throws if no type, or more than one, in the plugin's assembly carries the
            // factory attribute.
            Type factoryType = typeof(AWPISHttpSocketConfiguration).Assembly.GetTypes().Single(type => type.IsDefined(typeof(AWPIServerObjectFactoryAttribute), false));
            return (AWPIObjectFactory)Activator.CreateInstance(factoryType);
        }

        private static Tuple<bool, string> Outcome(TestResultsEventArgs results)
        {
            return Tuple.Create(results.Success, results.Caption);
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds or the time runs out. The last check is
        /// returned, so a condition met just at the deadline still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        private AWPIServer Start(Server server, string password, bool alarms, bool keyFrames)
        {
            // Every plugin logs in as alice; only the password varies. Reconnecting every second
            // keeps the retry tests short.
            AWPISHttpSocketConfiguration configuration = new AWPISHttpSocketConfiguration { Port = server.Port, Username = "alice", Password = password, ServerReconnectFrequencySeconds = 1 };
            configuration.ResultsStream = new ResultsStream { Alarms = alarms, KeyFrames = keyFrames };
            AWPIServer plugin = (AWPIServer)Factory().CreateObject(configuration);
            // DisableFormatting gives the compact one-line form the assertions compare against,
            // such as "<keyFrame />".
            plugin.OnReceivedObjectEvent += (sender, e) => this.received.Enqueue(e.ReceivedObject.Element.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            plugin.OnXmlErrorObjectEvent += (sender, e) => this.errors.Enqueue(e.XmlErrorObject.Code + " " + e.XmlErrorObject.Message);
            plugin.OnConnectionEvent += e => this.connections.Enqueue(e.ConnectionStatus);
            plugin.Start();
            return plugin;
        }
    }
}
