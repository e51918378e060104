/*
 * Serialises a Group or User as one XML element carrying cn, displayName, distinguishedName,
 * domain, objectSid and sAMAccountName, appended under the document's root. The three methods
 * differ only in the element name: group, memberof or user.
 */
using System.Xml;
using Nordalix.Ladi;
using System.Runtime.InteropServices;

namespace Extensions
{
    [ComVisible(false)]
    [ClassInterface(ClassInterfaceType.None)]
    public static class XmlDocumentExtensions
    {
        public static void AddGroup(this XmlDocument xmlDoc, Group grp)
        {
            XmlElement xElement = xmlDoc.CreateElement("group");
            xElement.SetAttribute("cn", grp.CN);
            xElement.SetAttribute("displayName", grp.DisplayName);
            xElement.SetAttribute("distinguishedName", grp.DistinguishedName);
            xElement.SetAttribute("domain", grp.Domain);
            xElement.SetAttribute("objectSid", grp.ObjectSid);
            xElement.SetAttribute("sAMAccountName", grp.SAMAccountName);
            // DocumentElement is null until the document has a root element, so the caller must
            // create or load one before any of these calls.
            xmlDoc.DocumentElement.AppendChild(xElement);
        }

        /// <summary>
        /// Writes the same six attributes as AddGroup under the element name memberof, so readers
        /// tell the two apart only by that name.
        /// </summary>
        public static void AddMemberOf(this XmlDocument xmlDoc, Group grp)
        {
            XmlElement xElement = xmlDoc.CreateElement("memberof");
            xElement.SetAttribute("cn", grp.CN);
            xElement.SetAttribute("displayName", grp.DisplayName);
            xElement.SetAttribute("distinguishedName", grp.DistinguishedName);
            xElement.SetAttribute("domain", grp.Domain);
            xElement.SetAttribute("objectSid", grp.ObjectSid);
            xElement.SetAttribute("sAMAccountName", grp.SAMAccountName);
            xmlDoc.DocumentElement.AppendChild(xElement);
        }

        /// <summary>
        /// Unlike XmlElementExtensions.SetDefaultAttributes, no windowsAccount attribute is written
        /// here.
        /// </summary>
        public static void AddUser(this XmlDocument xmlDoc, User usr)
        {
            XmlElement xElement = xmlDoc.CreateElement("user");
            xElement.SetAttribute("cn", usr.CN);
            xElement.SetAttribute("displayName", usr.DisplayName);
            xElement.SetAttribute("distinguishedName", usr.DistinguishedName);
            xElement.SetAttribute("domain", usr.Domain);
            xElement.SetAttribute("objectSid", usr.ObjectSid);
            xElement.SetAttribute("sAMAccountName", usr.SAMAccountName);
            xmlDoc.DocumentElement.AppendChild(xElement);
        }

    }
}
