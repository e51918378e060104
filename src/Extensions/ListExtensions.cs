/*
 * Appends the named attribute of every node that an XPath query selects in an XML string to a
 * string list; a null or empty string adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.InteropServices;

namespace Extensions
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(false)]
    public static class ListExtensions
	{
        public static void AddFromXml(this List<string> list, string xml, string xpath, string attribute)
        {
            if (!String.IsNullOrEmpty(xml))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                // The path is evaluated from the document node, so "attributes/attribute" matches
                // attribute children of an attributes root element.
                foreach (XmlNode node in doc.SelectNodes(xpath))
                {
                    list.Add(node.Attributes[attribute].Value);
                }
            }
        }
    }
}
