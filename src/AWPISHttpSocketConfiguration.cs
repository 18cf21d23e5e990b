using System;
using System.Text;
using SelvoVan.ActiveAlertUserManagement;
using SelvoVan.AWPIConfiguration.AWPIBaseConfiguration;

namespace SelvoVan.AWPISHttpSocket.AWPISHttpSocketConfiguration
{
    /// <summary>
    /// Where the Active Alert server is, who logs in to it and which results stream is asked for.
    /// </summary>
    public class AWPISHttpSocketConfiguration : AWPIBaseConfiguration
    {
        /// <summary>
        /// Alarms without key frames from a server on this machine, tried again every 10 seconds.
        /// </summary>
        public AWPISHttpSocketConfiguration()
        {
            this.HostNameOrAddress = "localhost";
            this.Port = 80;
            this.ServerReconnectFrequencySeconds = 10;
            this.Username = string.Empty;
            this.Password = string.Empty;
            this.Encoding = Encoding.UTF8;
            this.ObjectLibraryDirectory = AppDomain.CurrentDomain.BaseDirectory;
            this.ResultsStream = new ResultsStream { Alarms = true };
        }

        public string HostNameOrAddress { get; set; }

        public int Port { get; set; }

        public int ServerReconnectFrequencySeconds { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public Encoding Encoding { get; set; }

        public string ObjectLibraryDirectory { get; set; }

        public ResultsStream ResultsStream { get; set; }
    }

    /// <summary>
    /// Alarms, or events when Alarms is false; KeyFrames adds their key frames.
    /// </summary>
    public class ResultsStream
    {
        public bool Alarms { get; set; }

        public bool KeyFrames { get; set; }
    }

    public class TestSettings : SelvoVan.AWPIConfiguration.AWPIBaseConfiguration.TestSettings
    {
        /// <summary>
        /// The server and user whose permissions are checked.
        /// </summary>
        public ServerConfiguration ServerConfiguration { get; set; }
    }
}
