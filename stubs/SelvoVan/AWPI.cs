// Stand-in for the maker's AWPI libraries (AWPIBase, AWPICommon, AWPIServer, AWPIConfiguration),
// which can't be had: the base classes, attributes and test types that a host and its plug-ins
// share, with only the members that the plug-in calls.
using System;
using SelvoVan.AWPIConfiguration.AWPIBaseConfiguration;
using SelvoVan.CommonNetworking;
using SelvoVan.CommonXmlObjects;

namespace SelvoVan.AWPIConfiguration.AWPIBaseConfiguration
{
    public class AWPIBaseConfiguration
    {
    }

    public class TestSettings
    {
    }

    public class TestResultsEventArgs : EventArgs
    {
        public TestResultsEventArgs(bool success, string caption, string message)
        {
            this.Success = success;
            this.Caption = caption;
            this.Message = message;
        }

        public bool Success { get; private set; }

        public string Caption { get; private set; }

        public string Message { get; private set; }
    }
}

namespace SelvoVan.AWPI.AWPIBase
{
    public abstract class AWPIBase
    {
        public AWPIBaseConfiguration Configuration { get; set; }

        public abstract Type ConfigurationType { get; }

        public abstract void Start();

        public abstract void Stop();
    }
}

namespace SelvoVan.AWPI.AWPICommon
{
    public abstract class AWPIObjectFactory
    {
        public abstract AWPIBase.AWPIBase CreateObject(AWPIBaseConfiguration awpiBaseConfiguration);

        public abstract AWPIBase.AWPIBase CreateObject();

        public abstract Type GetConfigurationType();
    }

    public interface ITestableAWPIObject
    {
        TestResultsEventArgs DoTest(TestSettings testSettings);
    }
}

namespace SelvoVan.AWPI.AWPIServer
{
    /// <summary>
    /// A plug-in that streams objects from a server to its host.
    /// </summary>
    public abstract class AWPIServer : AWPIBase.AWPIBase
    {
        public abstract event ReceivedObjectEvent OnReceivedObjectEvent;

        public abstract event XmlErrorObjectEvent OnXmlErrorObjectEvent;

        public abstract event ConnectionEvent OnConnectionEvent;

        public abstract ConnectionStatus ConnectionStatus { get; }
    }

    /// <summary>
    /// Marks a server class of a plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AWPIServerAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks the factory that a host looks for in a plug-in to create its server.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AWPIServerObjectFactoryAttribute : Attribute
    {
    }
}
