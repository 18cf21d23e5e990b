// Stand-in for the maker's ActiveAlertUserManagement library, which can't be had: it signs
// requests for an Active Alert server and asks the server for a user's own permissions.
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SelvoVan.CommonClasses;
using SelvoVan.CommonNetworking;
using SelvoVan.CommonXmlObjects;
using SelvoVan.GeneralPurposeLibraries.HttpMessageParser;
using SelvoVan.XmlObjectInterfaceVersion1_3;

namespace SelvoVan.ActiveAlertUserManagement
{
    public enum ActiveAlertPermission
    {
        Pull
    }

    public delegate void ReceivedUserPermissions(object sender, IUserPermissions userPermissions);

    /// <summary>
    /// An Active Alert server and the user who logs in to it.
    /// </summary>
    public class ServerConfiguration
    {
        public string HostNameOrAddress { get; set; }

        public int Port { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }

    public static class ShaAuthentication
    {
        /// <summary>
        /// The whole header line, without its line end: the user name, then the SHA-256 digest of
        /// the server's host, the user name and the password.
        /// </summary>
        public static string CreateAuthorization(string hostNameOrAddress, string username, string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(hostNameOrAddress + ":" + username + ":" + password));
                return "Authorization: SHA " + username + ":" + BitConverter.ToString(digest).Replace("-", string.Empty);
            }
        }
    }

    public class UserManagement
    {
        private readonly XmlObjectFactory xmlObjectFactory;

        public UserManagement(string objectLibraryDirectory)
        {
            this.xmlObjectFactory = new XmlObjectFactory(objectLibraryDirectory);
        }

        public event ReceivedUserPermissions OnReceivedUserPermissions;

        public event XmlErrorObjectEvent OnXmlErrorObjectReceived;

        public event ConnectionEvent OnConnectionEvent;

        /// <summary>
        /// Asks on a background thread and raises exactly one event: the permissions, the error
        /// object of a server that refused the user, or ServerConnectionFailed with the exception.
        /// </summary>
        public void RequestOwnPermissions(ServerConfiguration serverConfiguration)
        {
            new Thread(() => this.Request(serverConfiguration)) { IsBackground = true }.Start();
        }

        private void Request(ServerConfiguration server)
        {
            XmlObject reply;
            try
            {
                reply = this.xmlObjectFactory.CreateXmlObject(Ask(server));
            }
            catch (Exception exception) when (exception is IOException || exception is SocketException)
            {
                EventsHelper.Fire(this.OnConnectionEvent, new ConnectionEventArgs(ConnectionStatus.ServerConnectionFailed, exception));
                return;
            }
            if (reply is IUserPermissions)
            {
                EventsHelper.Fire(this.OnReceivedUserPermissions, this, reply);
            }
            else
            {
                EventsHelper.Fire(this.OnXmlErrorObjectReceived, this, new XmlErrorObjectEventArgs(reply as XmlErrorObject));
            }
        }

        private static string Ask(ServerConfiguration server)
        {
            using (TcpClient client = new TcpClient(server.HostNameOrAddress, server.Port))
            {
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.UTF8.GetBytes("GET /ownPermissions.xml HTTP/1.1\r\nHost: " + Environment.MachineName + "\r\n"
                    + ShaAuthentication.CreateAuthorization(server.HostNameOrAddress, server.Username, server.Password) + "\r\n\r\n");
                stream.Write(request, 0, request.Length);
                string body = null;
                HttpMessageParser parser = new HttpMessageParser(Encoding.UTF8);
                parser.OnHttpMessageReceived += (headers, received) => body = received;
                byte[] buffer = new byte[8192];
                int count;
                while (body == null && (count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] read = new byte[count];
                    Array.Copy(buffer, read, count);
                    parser.Add(read);
                }
                if (body == null)
                {
                    throw new IOException("The server closed the connection without an answer.");
                }
                return body;
            }
        }
    }
}
