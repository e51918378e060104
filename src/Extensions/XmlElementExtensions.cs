/*
 * Copies seven identity fields of any ADObject onto an existing element: the six that
 * XmlDocumentExtensions writes plus windowsAccount. The attribute names come from the Global XML
 * constants.
 */
using System.Xml;
using Nordalix.Ladi;
using System.Runtime.InteropServices;

namespace Extensions
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(false)]
    public static class XmlElementExtensions
    {
        public static void SetDefaultAttributes(this XmlElement xmlElement, ADObject obj)
        {
            // SetAttribute replaces a value already present, so calling this twice on one element
            // still leaves one copy of each attribute.
            xmlElement.SetAttribute(Global.XML_DOMAIN, obj.Domain);
            xmlElement.SetAttribute(Global.XML_SAMACCOUNTNAME, obj.SAMAccountName);
            xmlElement.SetAttribute(Global.XML_DISTINGUISHEDNAME, obj.DistinguishedName);
            xmlElement.SetAttribute(Global.XML_CN, obj.CN);
            xmlElement.SetAttribute(Global.XML_OBJECTSID, obj.ObjectSid);
            xmlElement.SetAttribute(Global.XML_DISPLAYNAME, obj.DisplayName);
            xmlElement.SetAttribute(Global.XML_WINDOWSACCOUNT, obj.WindowsAccount);
        }
    }
}
