using SelvoVan.CommonClasses;
using SelvoVan.CommonXmlObjects;
using SelvoVan.XmlObjectInterfaceVersion1_2;

namespace SelvoVan.AWPISHttpSocket.AWPISHttpSocket
{
    public partial class AWPISHttpSocket
    {
        /// <summary>
        /// Each complete HTTP message holds one XML document: a keep-alive, the status of the
        /// stream request, an error, or a result for the host.
        /// </summary>
        private void httpMessageParser_OnHttpMessageReceived(string headers, string body)
        {
            XmlObject xmlObject = this.xmlObjectFactory.CreateXmlObject(body);
            if (xmlObject.Name == KeepAlive)
            {
                this.LatestKeepAlive = System.DateTime.Now;
            }
            else if (xmlObject is ICommandStatus)
            {
                this.HandleCommandStatus((ICommandStatus)xmlObject);
            }
            else if (xmlObject is XmlErrorObject)
            {
                EventsHelper.Fire(this.onXmlErrorObjectEvent, new object[] { this, new XmlErrorObjectEventArgs((XmlErrorObject)xmlObject) });
            }
            else
            {
                EventsHelper.Fire(this.onReceivedObjectEvent, new object[] { this, new ReceivedObjectEventArgs(xmlObject) });
            }
        }
    }
}
