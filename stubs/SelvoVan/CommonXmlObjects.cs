// Stand-in for the maker's CommonXmlObjects and XmlObjectInterface libraries, which can't be had:
// the objects that the XML documents of an Active Alert server become, and the factory that
// makes them.
using System;
using System.Linq;
using System.Xml.Linq;
using SelvoVan.ActiveAlertUserManagement;
using SelvoVan.XmlObjectInterfaceVersion1_2;
using SelvoVan.XmlObjectInterfaceVersion1_3;

namespace SelvoVan.XmlObjectInterfaceVersion1_2
{
    public interface ICommandStatus
    {
        int Code { get; }

        string Message { get; }
    }
}

namespace SelvoVan.XmlObjectInterfaceVersion1_3
{
    public interface IUserPermissions
    {
        IUser[] Users { get; }
    }

    public interface IUser
    {
        bool HasActiveAlertPermission(ActiveAlertPermission permission);
    }
}

namespace SelvoVan.CommonXmlObjects
{
    public delegate void ReceivedObjectEvent(object sender, ReceivedObjectEventArgs e);

    public delegate void XmlErrorObjectEvent(object sender, XmlErrorObjectEventArgs eventArgs);

    public class ReceivedObjectEventArgs : EventArgs
    {
        public ReceivedObjectEventArgs(XmlObject receivedObject)
        {
            this.ReceivedObject = receivedObject;
        }

        public XmlObject ReceivedObject { get; private set; }
    }

    public class XmlErrorObjectEventArgs : EventArgs
    {
        public XmlErrorObjectEventArgs(XmlErrorObject xmlErrorObject)
        {
            this.XmlErrorObject = xmlErrorObject;
        }

        public XmlErrorObject XmlErrorObject { get; private set; }
    }

    /// <summary>
    /// A document read from the server; its root element's name tells what it is.
    /// </summary>
    public class XmlObject
    {
        public XmlObject(XElement element)
        {
            this.Element = element;
        }

        public XElement Element { get; private set; }

        public string Name
        {
            get { return this.Element.Name.LocalName; }
        }
    }

    /// <summary>
    /// A document with a &lt;code&gt; and a &lt;message&gt;: an error or a command status.
    /// </summary>
    public abstract class CodeAndMessageObject : XmlObject
    {
        protected CodeAndMessageObject(XElement element) : base(element)
        {
        }

        public int Code
        {
            get { return (int)this.Element.Element("code"); }
        }

        public string Message
        {
            get { return (string)this.Element.Element("message"); }
        }
    }

    public class XmlErrorObject : CodeAndMessageObject
    {
        public XmlErrorObject(XElement element) : base(element)
        {
        }
    }

    public class CommandStatus : CodeAndMessageObject, ICommandStatus
    {
        public CommandStatus(XElement element) : base(element)
        {
        }
    }

    /// <summary>
    /// &lt;userPermissions&gt;&lt;user name="…" permissions="Pull,…"/&gt;…&lt;/userPermissions&gt;
    /// </summary>
    public class UserPermissions : XmlObject, IUserPermissions
    {
        public UserPermissions(XElement element) : base(element)
        {
        }

        public IUser[] Users
        {
            get { return this.Element.Elements("user").Select(user => (IUser)new User(user)).ToArray(); }
        }

        private class User : IUser
        {
            private readonly string[] permissions;

            public User(XElement user)
            {
                this.permissions = ((string)user.Attribute("permissions") ?? string.Empty).Split(',');
            }

            public bool HasActiveAlertPermission(ActiveAlertPermission permission)
            {
                return this.permissions.Contains(permission.ToString());
            }
        }
    }

    public class XmlObjectFactory
    {
        /// <summary>
        /// The maker's factory loads its object types from the libraries in that directory; this
        /// one has them built in.
        /// </summary>
        public XmlObjectFactory(string objectLibraryDirectory)
        {
        }

        public XmlObject CreateXmlObject(string xml)
        {
            XElement element = XElement.Parse(xml);
            switch (element.Name.LocalName)
            {
                case "commandStatus":
                    return new CommandStatus(element);
                case "error":
                    return new XmlErrorObject(element);
                case "userPermissions":
                    return new UserPermissions(element);
                default:
                    return new XmlObject(element);
            }
        }
    }
}
