// Stand-in for an Active Alert server, which can't be had: a console program on loopback that
// checks each request's Authorization line against the users it was started with, answers the
// results-stream request and the own-permissions request, sends keep-alives, and streams each
// result that its operator types, one XML element a line, to the clients that asked for its kind.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using SelvoVan.ActiveAlertUserManagement;

namespace ActiveAlertServer
{
    public class ActiveAlertServer
    {
        private readonly TcpListener listener;
        private readonly Dictionary<string, string[]> users;
        private readonly List<Subscriber> subscribers = new List<Subscriber>();
        private readonly Timer keepAliveTimer;

        /// <summary>
        /// Each user is "name:password:permission,…"; keep-alives go out every keepAliveSeconds,
        /// none when it is 0.
        /// </summary>
        public ActiveAlertServer(int port, int keepAliveSeconds, IEnumerable<string> users)
        {
            this.users = users.Select(user => user.Split(':')).ToDictionary(user => user[0]);
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            new Thread(this.Accept) { IsBackground = true }.Start();
            if (keepAliveSeconds > 0)
            {
                this.keepAliveTimer = new Timer(state => this.Broadcast(subscriber => "<keep_alive/>"), null, 0, keepAliveSeconds * 1000);
            }
        }

        public int Port
        {
            get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// The request lines answered so far.
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ActiveAlertServer.exe <port> <keepAliveSeconds, 0 for none> [name:password:permission,…]…");
                Environment.Exit(2);
            }
            ActiveAlertServer server = new ActiveAlertServer(int.Parse(args[0]), int.Parse(args[1]), args.Skip(2));
            Console.WriteLine("Listening on 127.0.0.1:{0}; type one result a line, such as <alarm id=\"1\"><keyFrame/></alarm>", server.Port);
            for (string line; (line = Console.ReadLine()) != null;)
            {
                try
                {
                    server.Feed(line);
                }
                catch (XmlException exception)
                {
                    Console.WriteLine("Not sent: " + exception.Message);
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// An alarm goes to the clients that asked for alarms, an event to those that asked for
        /// events, anything else to all; key frames only to those that asked for them.
        /// </summary>
        public void Feed(string xml)
        {
            XElement result = XElement.Parse(xml);
            string kind = result.Name.LocalName;
            this.Broadcast(subscriber =>
            {
                if ((kind == "alarm" && !subscriber.Alarms) || (kind == "event" && subscriber.Alarms))
                {
                    return null;
                }
                XElement copy = new XElement(result);
                if (!subscriber.KeyFrames)
                {
                    copy.Descendants("keyFrame").Remove();
                }
                return copy.ToString(SaveOptions.DisableFormatting);
            });
        }

        public void Stop()
        {
            this.listener.Stop();
            if (this.keepAliveTimer != null)
            {
                this.keepAliveTimer.Dispose();
            }
            lock (this.subscribers)
            {
                this.subscribers.ForEach(subscriber => subscriber.Stream.Close());
                this.subscribers.Clear();
            }
        }

        private static void Send(Stream stream, string body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            byte[] message = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + content.Length + "\r\n\r\n")
                .Concat(content).ToArray();
            stream.Write(message, 0, message.Length);
        }

        private void Broadcast(Func<Subscriber, string> bodyFor)
        {
            lock (this.subscribers)
            {
                foreach (Subscriber subscriber in this.subscribers.ToArray())
                {
                    string body = bodyFor(subscriber);
                    try
                    {
                        if (body != null)
                        {
                            Send(subscriber.Stream, body);
                        }
                    }
                    catch (IOException)
                    {
                        this.subscribers.Remove(subscriber);
                    }
                }
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            List<string> request = new List<string>();
            for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
            {
                Console.WriteLine(line);
                request.Add(line);
            }
            if (request.Count == 0)
            {
                client.Close();
                return;
            }
            string user = this.Authorize(request);
            string path = request[0].Split(' ')[1];
            if (path.StartsWith("/streamResults.xml?") && user != null)
            {
                lock (this.subscribers)
                {
                    Send(stream, "<commandStatus><code>200</code><message>OK</message></commandStatus>");
                    this.subscribers.Add(new Subscriber { Stream = stream, Alarms = path.Contains("&alarms"), KeyFrames = path.EndsWith("=:keyframes") });
                }
            }
            else if (path.StartsWith("/streamResults.xml?"))
            {
                Send(stream, "<commandStatus><code>401</code><message>Unknown user or wrong password</message></commandStatus>");
                client.Close();
            }
            else
            {
                Send(stream, user == null
                    ? "<error><code>401</code><message>Unknown user or wrong password</message></error>"
                    : new XElement("userPermissions", new XElement("user", new XAttribute("name", user), new XAttribute("permissions", this.users[user].ElementAtOrDefault(2) ?? string.Empty))).ToString());
                client.Close();
            }
            lock (this.Requests)
            {
                this.Requests.Add(request[0]);
            }
        }

        /// <summary>
        /// The user whose digest the Authorization line holds, for this server as localhost or
        /// 127.0.0.1; null for any other line.
        /// </summary>
        private string Authorize(List<string> request)
        {
            string authorization = request.FirstOrDefault(line => line.StartsWith("Authorization: SHA "));
            string name = authorization == null ? null : authorization.Substring("Authorization: SHA ".Length).Split(':')[0];
            string[] user;
            if (name == null || !this.users.TryGetValue(name, out user))
            {
                return null;
            }
            return new[] { "localhost", "127.0.0.1" }.Any(host => ShaAuthentication.CreateAuthorization(host, name, user.ElementAtOrDefault(1)) == authorization) ? name : null;
        }

        private class Subscriber
        {
            public Stream Stream { get; set; }

            public bool Alarms { get; set; }

            public bool KeyFrames { get; set; }
        }
    }
}
