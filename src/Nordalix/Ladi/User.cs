/*
 * Represents one directory user as an XML document built from a search result. A user can be found
 * by account name, by SID, falling back to a local-machine lookup when no domain search succeeds,
 * or from an existing result; the result's attributes become attributes of a user root element.
 * Its primary group and its memberOf groups, the latter filtered by the domains allowed in the
 * registry, are collected by distinguished name, and extra groups can be attached with
 * AddLimeGroup. Reading XML or XMLNode appends group and memberof elements only while none exist
 * yet.
 */
namespace Nordalix.Ladi
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Xml;
    using Extensions;
    using Members = System.Collections.Generic.Dictionary<string, Group>;

    [ComVisible(false), ClassInterface(ClassInterfaceType.None)]
    public class User : ADObject
    {
        /// <summary>
        /// Extra groups keyed by distinguished name; LimeGroups returns this same dictionary, not a
        /// copy.
        /// </summary>
        private Dictionary<string, Group> _limeGroups = new Dictionary<string, Group>();

        public enum UserOptions
        {
            ExtendedProperties = 1,
            MemberOf = 2
        }

        /// <summary>
        /// An empty domain falls back to the current domain. The account name is escaped before it
        /// goes into the filter, and when nothing matches, no document is built.
        /// </summary>
        public User(string domain, string account, List<string> attributeList = null)
        {
            if (string.IsNullOrEmpty(domain))
            {
                domain = ADDomain.GetCurrentDomain();
            }

            string path = "LDAP://" + domain;

            string filter = "(&(objectCategory=person)(objectClass=user)(sAMAccountName=" + EscapeFilterValue(account) +"))";
            SearchResult result = ADSearch.FindOne(path, filter, attributeList);
            this.Initialize(result);
        }

        /// <summary>
        /// The domain is derived from the SID. When it is empty, or the domain search finds no
        /// user, the SID is looked up on the local machine and the returned XML, if not empty,
        /// becomes the document.
        /// </summary>
        public User(string sid, List<string> attributeList = null)
        {
            string domain = ADDomain.GetDomain(sid);
            string filter = "(&(objectCategory=person)(objectClass=user)(objectSid=" + EscapeFilterValue(sid) + "))";
            SearchResult result = null;

            if (domain.Length > 0)
            {
                // The user belongs to an AD-domain.
                string path = string.Format("LDAP://{0}", domain);
                result = ADSearch.FindOne(path, filter, attributeList);
                this.Initialize(result);
            }

            // Failure, maybe the user belongs to a local machine?
            if (string.IsNullOrEmpty(domain) || result == null)
            {
                string userXml = ADSearch.FindLocalUserBySidXML(sid);
                this.Initialize(userXml);
            }
        }

        public User(SearchResult result)
        {
            Initialize(result);
        }

        /// <summary>
        /// Replaces backslash, asterisk, parentheses and NUL with a backslash and two hex digits so
        /// they match as literal characters instead of acting as filter syntax; for example "Smith
        /// (adm)*" becomes "Smith \28adm\29\2a". Each input character is handled once, so the
        /// backslashes added here are not escaped again.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    case '*':
                        sb.Append("\\2a");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '\0':
                        sb.Append("\\00");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The first group with a given distinguished name wins. Once a read of XML or XMLNode has
        /// written group elements, later additions are not written to the document.
        /// </summary>
        public void AddLimeGroup(Group grp)
        {
            if (!_limeGroups.ContainsKey(grp.DistinguishedName))
            {
                _limeGroups.Add(grp.DistinguishedName, grp);
            }
        }

        /// <summary>
        /// Runs on every XML read; the group check stops the groups being appended again after
        /// the first read.
        /// </summary>
        private void AddLimeGroupsToXml()
        {
            if (_limeGroups.Count > 0 && _xmlDoc.SelectNodes("user/group").Count == 0)
            {
                foreach (KeyValuePair<string, Group> grp in _limeGroups)
                {
                    XmlElement el = _xmlDoc.CreateElement("group");
                    el.SetDefaultAttributes(grp.Value);
                    _xmlDoc.DocumentElement.AppendChild(el);
                }
            }
        }

        /// <summary>
        /// Loads a ready-made user XML string; a null or empty string leaves the current document
        /// unchanged.
        /// </summary>
        private void Initialize(string xml)
        {
            if (!string.IsNullOrEmpty(xml))
            {
                _xmlDoc = new XmlDocument();
                _xmlDoc.LoadXml(xml);
            }
        }

        /// <summary>
        /// Adds one memberof element holding a group element per collected membership, only when
        /// the document has none yet. A group that fails to convert is logged and skipped, and the
        /// memberof element is still appended with the rest.
        /// </summary>
        private void AddMembersToXml()
        {
            if (_memberOf.Count > 0 && _xmlDoc.SelectNodes("user/memberof").Count == 0)
            {
                XmlElement xelMemOf = _xmlDoc.CreateElement("memberof");
                foreach (KeyValuePair<string, Group> member in _memberOf)
                {
                    try
                    {
                        XmlElement el = _xmlDoc.CreateElement("group");

                        el.SetDefaultAttributes(member.Value);
                        xelMemOf.AppendChild(el);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug(string.Format("Failed to add group to memberof node. {0}", ex.Message));    
                    }
                }
                _xmlDoc.DocumentElement.AppendChild(xelMemOf);
            }
        }

        /// <summary>
        /// Fills the default properties first so the domain, SID and account are known for the root
        /// attributes, then copies the other returned attributes onto the user element.
        /// </summary>
        private void Initialize(SearchResult result)
        {
            if (result != null)
            {
                SetDefaultProperties(result);

                // Adds all the other values.
                _xmlDoc = new XmlDocument();
                _xmlDoc.LoadXml("<?xml version=\"1.0\"?><user/>");
                _xmlDoc.DocumentElement.SetAttribute("domain", Domain);
                _xmlDoc.DocumentElement.SetAttribute("objectSid", ObjectSid);
                _xmlDoc.DocumentElement.SetAttribute("windowsAccount", WindowsAccount);

                IDictionaryEnumerator ienum = result.Properties.GetEnumerator();
                while (ienum != null && ienum.MoveNext())
                {
                    DictionaryEntry de = (DictionaryEntry)ienum.Current;
                    string name = ADProperties.GetName(de.Key.ToString()); // In case their are Schema-Extensions we need the friendly name!!! // This is usually the case for ExtensionAttribute 1-15)
                    // Memberships are written later as memberof elements and the SID already sits
                    // on the root, so these attributes are not copied.
                    switch (name.ToLower())
                    {
                        case "memberof":
                        case "objectclass":
                        case "objectguid":
                        case "objectsid":
                        case "primarygroupid":
                            continue;
                    }

                    string value = string.Empty;
                    // Only single-valued attributes keep their text; an attribute with two or more
                    // values is written with an empty value.
                    if (((ResultPropertyValueCollection)de.Value).Count == 1)
                    {
                        value = ((ResultPropertyValueCollection)de.Value)[0].ToString();
                    }

                    // SetAttribute replaces an attribute of the same name, so a returned attribute
                    // named like a root attribute overwrites it.
                    this._xmlDoc.DocumentElement.SetAttribute(name, value);
                }
            }
        }

        /// <summary>
        /// Checks only the collected memberships by distinguished name; groups added with
        /// AddLimeGroup are not consulted.
        /// </summary>
        public bool IsMemberOf(Group group)
        {
            return this.MemberOf.ContainsKey(group.DistinguishedName);
        }

        public Members LimeGroups
        {
            get { return _limeGroups; }
        }

        /// <summary>
        /// Adds the primary group first, then each memberOf group. The primary group SID is
        /// resolved to a distinguished name through the cache; on a miss the group is looked up in
        /// the user's domain and the SID is cached against its name for later users. Only memberOf
        /// groups pass the allowed-domain check.
        /// </summary>
        protected override void SetDefaultProperties(SearchResult result, string[] properties = null)
        {
            base.SetDefaultProperties(result, properties);

            // Determines memberOf to process.
            if (result.Properties.Contains("PrimaryGroupID"))
            {
                string gid = result.GetProperty(ADProperty.PrimaryGroupSID);
                if (!string.IsNullOrEmpty(gid))
                {
                    string name = Cache.GetString(gid);
                    if (string.IsNullOrEmpty(name))
                    {
                        var group = new Group(this.Domain, gid, null);
                        _memberOf.Add(group.DistinguishedName, group);
                        Cache.SetString(gid, group.DistinguishedName);
                    }
                    else
                    {
                        _memberOf.Add(name, new Group(name));
                    }
                }
            }
            if (result.Properties.Contains("memberOf"))
            {
                for (int i = 0; i < result.Properties["memberOf"].Count; i++)
                {
                    string name = result.GetProperty(ADProperty.MemberOf, i);

                    // Check if the group's domain is allowed
                    string[] parts = name.Split(',');
                    string domainName = string.Empty;
                    foreach (string part in parts)
                    {
                        if (part.StartsWith("DC="))
                        {
                            // Each DC= part adds its value and a dot, and the trailing dot is
                            // trimmed below: "CN=Sales,OU=Groups,DC=corp,DC=example,DC=com" gives
                            // "corp.example.com".
                            domainName += part.Replace("DC=", "") + ".";
                        }
                    }
                    domainName = domainName.Trim('.');

                    // The allowed domains are read from the registry again for every memberOf
                    // value.
                    var allowedDomains = Global.GetDomainsFromRegistry();
                    // An empty allowed list accepts every domain. Otherwise the group's domain must
                    // be one of them, compared without regard to case.
                    if ((allowedDomains.Count == 0) || allowedDomains.Any(d => d.Equals(domainName, StringComparison.OrdinalIgnoreCase)))
                    {
                        _memberOf.Add(name, new Group(name));
                    }
                }
            }
        }

        /// <summary>
        /// Each read appends lime groups and memberships only if they are not yet in the document,
        /// then returns the whole document as text.
        /// </summary>
        public string XML
        {
            get
            {
                this.AddLimeGroupsToXml();
                this.AddMembersToXml();
                return this._xmlDoc.InnerXml;
            }
        }

        /// <summary>
        /// Returns the live root element of the internal document, so changes to it show up in
        /// later XML reads.
        /// </summary>
        public XmlNode XMLNode
        {
            get
            {
                this.AddLimeGroupsToXml();
                this.AddMembersToXml();
                return this._xmlDoc.DocumentElement;
            }
        }

    }
}
