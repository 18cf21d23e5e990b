/*
 * Checks a server login by asking for the user's own permissions and waiting for a callback to
 * record a result. DoTest starts the request, then blocks on a manual-reset event that the
 * permission, XML-error and failed-connection handlers set after they fill results. A Pull
 * permission on the first returned user counts as success. Missing permission, an XML error, a
 * failed connection or no answer within 10 seconds each count as failure, each with its own
 * caption and message.
 */
using System;
using System.Globalization;
using System.Threading;
using SelvoVan.ActiveAlertUserManagement;
using SelvoVan.AWPIConfiguration.AWPIBaseConfiguration;
using SelvoVan.AWPISHttpSocket.AWPISHttpSocketConfiguration;
using SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties;
using SelvoVan.CommonNetworking;
using SelvoVan.CommonXmlObjects;
using SelvoVan.XmlObjectInterfaceVersion1_3;
using Microsoft.Win32;

namespace SelvoVan.AWPISHttpSocket.AWPISHttpSocket
{
    internal class ActiveAlertServerTest
    {
        /// <summary>
        /// Once signalled it stays set and is never reset, so each instance answers one DoTest.
        /// </summary>
        private System.Threading.ManualResetEvent testComplete = new System.Threading.ManualResetEvent(false);
        private TestResultsEventArgs results;
        private CultureInfo cultureInfo;
        private CultureInfo uiCultureInfo;

        internal TestResultsEventArgs DoTest(string objectLibraryDirectory, AWPISHttpSocketConfiguration.TestSettings testSettings)
        {
            // The caller's cultures are saved here because callbacks arrive on other threads. Each
            // callback copies them back so the resource strings come out in the caller's language.
            cultureInfo = Thread.CurrentThread.CurrentCulture;
            uiCultureInfo = Thread.CurrentThread.CurrentUICulture;

            UserManagement userManagement = new UserManagement(objectLibraryDirectory);
            userManagement.OnReceivedUserPermissions += new ReceivedUserPermissions(userManagement_OnReceivedUserPermissions);
            userManagement.OnXmlErrorObjectReceived += new XmlErrorObjectEvent(userManagement_OnXmlErrorObjectReceived);
            userManagement.OnConnectionEvent += new ConnectionEvent(userManagement_OnConnectionEvent);
            userManagement.RequestOwnPermissions(testSettings.ServerConfiguration);

            // With no callback within 10 seconds, the outcome is reported as a login failure.
            if (!this.testComplete.WaitOne(TimeSpan.FromSeconds(10.0), false))
            {
                this.results = new TestResultsEventArgs(false, SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties.ResourcesAWPISHttpSocket.LoginFailedCaption, SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties.ResourcesAWPISHttpSocket.LoginFailedMessage);
            }

            return this.results;
        }

        private void userManagement_OnConnectionEvent(ConnectionEventArgs e)
        {
            SetThreadCulture();
            // Other statuses leave the wait running; only a failed connection ends the test here.
            if (e.ConnectionStatus == ConnectionStatus.ServerConnectionFailed)
            {
                // The exception's message fills the message format, or an empty string when no
                // exception came with the event.
                this.results = new TestResultsEventArgs(false, SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties.ResourcesAWPISHttpSocket.ConnectionErrorCaption, string.Format(SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties.ResourcesAWPISHttpSocket.ConnectionErrorMessage, (e.Exception != null ? e.Exception.Message : string.Empty)));
                this.testComplete.Set(); 
            }
        }

        private void SetThreadCulture()
        {
            // Each takes the caller's own; the UI culture is what resource lookups use.
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = uiCultureInfo;
        }

        private void userManagement_OnXmlErrorObjectReceived(object sender, XmlErrorObjectEventArgs eventArgs)
        {
            SetThreadCulture();
            // Any XML error object from the server is treated as a failed login.
            this.results = new TestResultsEventArgs(false, SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties.ResourcesAWPISHttpSocket.LoginFailedCaption, SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties.ResourcesAWPISHttpSocket.LoginFailedMessage);
            this.testComplete.Set();
        }

        private void userManagement_OnReceivedUserPermissions(object sender, SelvoVan.XmlObjectInterfaceVersion1_3.IUserPermissions userPermissions)
        {
            SetThreadCulture();
            // Only the first entry of Users decides the result.
            if (userPermissions.Users[0].HasActiveAlertPermission(ActiveAlertPermission.Pull))
            {
                this.results = new TestResultsEventArgs(true, SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties.ResourcesAWPISHttpSocket.ServerVerifiedCaption, SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties.ResourcesAWPISHttpSocket.ServerVerifiedMessage);
            }
            else
            {
                this.results = new TestResultsEventArgs(false, SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties.ResourcesAWPISHttpSocket.UserPermissionInsufficientCaption, SelvoVan.AWPISHttpSocket.AWPISHttpSocket.Properties.ResourcesAWPISHttpSocket.UserPermissionInsufficientMessage);
            }
            // Set after results is assigned, so DoTest returns the value written here.
            this.testComplete.Set();
        }        
    }
}
