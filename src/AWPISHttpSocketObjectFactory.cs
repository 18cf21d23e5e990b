/*
 * Creates AWPISHttpSocket instances for the AWPI server framework, either from a given
 * configuration or from a fresh default one, and reports which configuration type they take.
 */
using System;
using SelvoVan.AWPI.AWPIBase;
using SelvoVan.AWPI.AWPICommon;
using SelvoVan.AWPIConfiguration.AWPIBaseConfiguration;

namespace SelvoVan.AWPISHttpSocket.AWPISHttpSocket
{
    [AWPI.AWPIServer.AWPIServerObjectFactory]
    public class AWPISHttpSocketObjectFactory : AWPIObjectFactory
    {
        public override AWPIBase CreateObject(AWPIBaseConfiguration awpiBaseConfiguration)
        {
            // A configuration of any other type yields null instead of an object.
            if (!(awpiBaseConfiguration is AWPISHttpSocketConfiguration.AWPISHttpSocketConfiguration))
            {
                return null;
            }
            return new AWPISHttpSocket((AWPISHttpSocketConfiguration.AWPISHttpSocketConfiguration)awpiBaseConfiguration);

        }

        public override AWPIBase CreateObject()
        {
            // Without a configuration, a new default one is built.
            AWPISHttpSocketConfiguration.AWPISHttpSocketConfiguration serverConfiguration = 
                new AWPISHttpSocketConfiguration.AWPISHttpSocketConfiguration();
            return new AWPISHttpSocket(serverConfiguration);

        }

        public override Type GetConfigurationType()
        {
            return typeof(AWPISHttpSocketConfiguration.AWPISHttpSocketConfiguration);

        }
    }
}
