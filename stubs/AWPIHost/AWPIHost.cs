// Stand-in for the AWPI host program, which can't be had: it loads the plug-in, finds its factory
// by [AWPIServerObjectFactory], creates the server from a configuration made of its arguments,
// and prints all that the server reports until Enter; or, asked for a test, prints what DoTest
// returns.
using System;
using System.Linq;
using System.Reflection;
using SelvoVan.ActiveAlertUserManagement;
using SelvoVan.AWPI.AWPICommon;
using SelvoVan.AWPI.AWPIServer;
using SelvoVan.AWPISHttpSocket.AWPISHttpSocketConfiguration;

namespace AWPIHost
{
    internal static class AWPIHost
    {
        private static int Main(string[] args)
        {
            bool test = args.FirstOrDefault() == "test";
            args = args.Skip(test ? 1 : 0).ToArray();
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: AWPIHost.exe [test] <host> <port> <user> <password> [alarms|events] [keyframes] [reconnectSeconds]");
                return 2;
            }
            Type factoryType = Assembly.Load("AWPISHttpSocket").GetTypes().First(type => type.IsDefined(typeof(AWPIServerObjectFactoryAttribute), false));
            AWPIObjectFactory factory = (AWPIObjectFactory)Activator.CreateInstance(factoryType);
            AWPISHttpSocketConfiguration configuration = (AWPISHttpSocketConfiguration)Activator.CreateInstance(factory.GetConfigurationType());
            configuration.HostNameOrAddress = args[0];
            configuration.Port = int.Parse(args[1]);
            configuration.Username = args[2];
            configuration.Password = args[3];
            foreach (string option in args.Skip(4))
            {
                int seconds;
                if (int.TryParse(option, out seconds))
                {
                    configuration.ServerReconnectFrequencySeconds = seconds;
                }
                else if (option == "keyframes")
                {
                    configuration.ResultsStream.KeyFrames = true;
                }
                else
                {
                    configuration.ResultsStream.Alarms = option == "alarms";
                }
            }
            AWPIServer server = (AWPIServer)factory.CreateObject(configuration);
            if (test)
            {
                TestSettings testSettings = new TestSettings { ServerConfiguration = new ServerConfiguration { HostNameOrAddress = args[0], Port = configuration.Port, Username = args[2], Password = args[3] } };
                var results = ((ITestableAWPIObject)server).DoTest(testSettings);
                Console.WriteLine("{0}: {1}{2}{3}", results.Success, results.Caption, Environment.NewLine, results.Message);
                return results.Success ? 0 : 1;
            }
            server.OnConnectionEvent += e => Console.WriteLine("Connection: " + e.ConnectionStatus);
            server.OnReceivedObjectEvent += (sender, e) => Console.WriteLine("Object: " + e.ReceivedObject.Element.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            server.OnXmlErrorObjectEvent += (sender, e) => Console.WriteLine("Error: " + e.XmlErrorObject.Element.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            server.Start();
            Console.WriteLine("Started; Enter stops.");
            Console.ReadLine();
            server.Stop();
            return 0;
        }
    }
}
