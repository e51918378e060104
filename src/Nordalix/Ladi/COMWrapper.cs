/*
 * Exposes directory lookups to COM clients as methods that take and return XML strings. The search
 * methods check the domain, escape the search text into an LDAP prefix filter and pass it to
 * ADSearch with an ADDomain path; failures are logged through Logger and rethrown as
 * InvalidProgramException wrapping the cause. The membership methods parse group and attribute
 * lists and expand nested groups. They then credit each user to the group it reaches through
 * nesting and serialise the users.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Xml;
using Extensions;
namespace Nordalix.Ladi
{
    [GuidAttribute("E5821FB1-A8A0-4FEE-99E9-FEF4AE6AC715")]
    [ComVisibleAttribute(true)]
    [ClassInterfaceAttribute(ClassInterfaceType.AutoDual)]
    public class COMWrapper
    {
        /// <summary>
        /// COM activation creates the object through this public parameterless constructor; the
        /// class holds no state, so each call stands alone.
        /// </summary>
        public COMWrapper()
        {
        }

        public string FindGroups(string Domain, string Search)
        {
            string result = string.Empty;
            string message;

            if (!ADDomain.DomainExists(Domain))
            {
                message = "The domain '" + Domain + "' is not available.";
                Logger.LogError(message);
                throw new ArgumentException(message);
            }

            // Names matching ADDomain.GetLocalComputer are rejected here, whereas FindUsers routes
            // them to a local search.
            if (!ADDomain.DomainExists(Domain) || (Domain.ToLower() == ADDomain.GetLocalComputer()))
            {
                message = "Searching for local groups is not supported.";
                Logger.LogError(message);
                throw new ArgumentException(message);
            }

            string search = EscapeLdapFilterValue(Search);
            // Each term ends in *, which makes the query a prefix match on account name, display
            // name or name, ORed together and limited to groups.
            string groupsFilter = "(&(objectClass=group)(|(sAMAccountName=" + search + "*)(displayName=" + search + "*)(name=" + search + "*)))";

            try
            {
                result = ADSearch.FindGroupsXML(ADDomain.GetADPath(Domain), groupsFilter, 100);
            }
            catch (Exception x)
            {
                // The message carries the full filter, so the log shows exactly which query
                // failed.
                message = "The search \"" + groupsFilter + "\" in " + Domain + " failed.";
                Logger.LogError(message + " (" + x.Message + ")");
                throw new InvalidProgramException(message, x);
            }


            return result;
        }


        public string FindUsers(string Domain, string Search)
        {
            string result = string.Empty;

            if ((Domain.ToLower() == ADDomain.GetLocalComputer()) ||
                (Domain.ToLower() == Global.LOCALHOST_NAME) ||
                (Domain.ToLower() == Global.LOCALHOST_IP))
            {
                result = ADSearch.FindLocalUsersXML(Search);
            }
            else
            {
                string message;

                if (!ADDomain.DomainExists(Domain))
                {
                    message = "The domain '" + Domain + "' is not available.";
                    Logger.LogError(message);
                    throw new ArgumentException(message);
                }

                string search = EscapeLdapFilterValue(Search);
                string usersFilter = "(&(objectCategory=person)(objectClass=user)(|(sAMAccountName=" + search + "*)(displayName=" + search + "*)(name=" + search + "*)))";

                try
                {
                    result = ADSearch.FindUsersXML(ADDomain.GetADPath(Domain), usersFilter, 100, new List<string> { Global.AD_MEMBEROF });
                }
                catch (Exception x)
                {
                    message = "The search \"" + usersFilter + "\" in " + Domain + " failed.";
                    Logger.LogError(message + " (" + x.Message + ")");
                    throw new InvalidProgramException(message, x);
                }
            }

            return result;
        }

        public string GetActiveDirectoryDomains()
        {
            string result = string.Empty;

            try
            {
                result = ADDomain.GetDomains();
            }
            catch (Exception x)
            {
                string message = "Failed to list all the domains available for this LIME Pro Server.";
                Logger.LogError(message + " (" + x.Message + ")");
                throw new InvalidProgramException(message, x);
            }

            return result;
        }

        public string GetActiveDirectoryGroupMembers(string Groups, string Attributes)
        {
            // memberOf and PrimaryGroupID head every property list. Names from Attributes, XML
            // such as <attributes><attribute name="mail"/></attributes>, are appended after them,
            // and a null or empty Attributes adds none.
            List<string> loadProperties = new List<string>() {
                Global.AD_MEMBEROF,
                Global.AD_PRIMARYGROUPID};
            loadProperties.AddFromXml(Attributes, "attributes/attribute", "name");
            Dictionary<string, Group> limeGroups = new Dictionary<string, Group>();
            if (!String.IsNullOrEmpty(Groups))
            {
                var doc = new XmlDocument();
                doc.LoadXml(Groups);

                // Groups is expected as <groups><group objectSid="..." syncusers="..."/></groups>.
                // A group whose objectSid is blank is skipped, and the extension Add keeps only
                // the first group per distinguished name.
                foreach (XmlNode node in doc.SelectNodes("groups/group"))
                {
                    if (!(string.IsNullOrWhiteSpace(node.Attributes[Global.XML_OBJECTSID].Value)))
                    {
                        Group lg = new Group(node.Attributes[Global.XML_OBJECTSID].Value, 24)
                        {
                            AutoCreateUsers = Convert.ToInt32(node.Attributes["syncusers"].Value) == 1
                        };
                        limeGroups.Add(lg);
                    }
                }
            }

            // Nested groups are collected apart from limeGroups because limeGroups.Values is being
            // enumerated, and a Dictionary changed during enumeration throws.
            Dictionary<string, Group> innerLimeGroups = new Dictionary<string, Group>();

            foreach (Group grp in limeGroups.Values)
            {
                grp.PopulateAllMembers(loadProperties);
                foreach (Group grpChild in grp.GroupMembers.Values)
                {
                    innerLimeGroups.Add(grpChild);
                }
            }

            foreach (Group grp in innerLimeGroups.Values)
            {
                // A nested group that is also listed keeps its listed entry; only new ones are
                // populated with user members and added.
                if (!limeGroups.Contains(grp))
                {
                    grp.PopulateUserMembers(loadProperties);
                    limeGroups.Add(grp);
                }
                // The flag is set on whichever entry limeGroups holds under that name, so a listed
                // group also inherits AutoCreateUsers when it is nested inside a syncing group.
                if (grp.Parent.AutoCreateUsers)
                {
                    limeGroups[grp.DistinguishedName].AutoCreateUsers = true;
                }
            }

            // Where is lazy, so this filter runs in the loop below and sees every flag set above.
            var autoCreateUsersLimeGroups = limeGroups.Values.Where(group => group.AutoCreateUsers == true);

            Dictionary<string, User> limeUsers = new Dictionary<string, User>();

            foreach (Group limeGrp in autoCreateUsersLimeGroups)
            {
                foreach (User user in limeGrp.UserMembers.Values)
                {
                    // A user reached through several syncing groups is stored once, under its
                    // distinguished name, but is credited to each of those groups.
                    limeUsers.Add(user);
                    user.AddLimeGroup(limeGrp);
                }
            }

            foreach (User user in limeUsers.Values)
            {
                foreach (Group grp in limeGroups.Values)
                {
                    // Every user is then checked against every known group. A match on a group
                    // that has a Parent is recorded against that Parent instead.
                    if (user.IsMemberOf(grp))
                    {
                        user.AddLimeGroup(grp.Parent ?? grp);
                    }
                }
            }

            // Two extra slots hold the root's opening and closing tags: 3 users give an array of
            // 5, joined with no separator.
            string[] result = new string[limeUsers.Count + 2];
            result[0] = "<?xml version=\"1.0\"?><users>";
            result[result.Length - 1] = "</users>";

            int i = 1;
            foreach (User user in limeUsers.Values)
            {
                result[i++] = user.XMLNode.OuterXml;
            }

            return string.Join(string.Empty, result);

        }

        public string GetActiveDirectoryUser(string Sid, string Groups, string Attributes)
        {
            // The raw arguments are logged at debug level, so the file log shows them only when
            // the registry debug value is 2.
            Logger.LogDebug("GetActiveDirectoryUser. Sid: " + Sid + "; Groups: " + Groups + "; Attributes" + Attributes);
            
            List<string> loadProperties = new List<string>() {
                Global.AD_MEMBEROF,
                Global.AD_PRIMARYGROUPID};
            loadProperties.AddFromXml(Attributes, "attributes/attribute", "name");

            Dictionary<string, Group> limeGroups = new Dictionary<string, Group>();
            if (!String.IsNullOrEmpty(Groups))
            {
                var doc = new XmlDocument();
                doc.LoadXml(Groups);

                foreach (XmlNode node in doc.SelectNodes("groups/group"))
                {
                    if (!(string.IsNullOrWhiteSpace(node.Attributes[Global.XML_OBJECTSID].Value)))
                    {
                        // syncusers is not read here; the groups serve only to find which ones
                        // this user belongs to.
                        Group lg = new Group(node.Attributes[Global.XML_OBJECTSID].Value, 24);
                        limeGroups.Add(lg);
                    }
                }
            }

            // This is a lazy query over limeGroups.Values. Nested groups therefore go into
            // innerLimeGroups and join limeGroups only after this loop ends, because adding to a
            // dictionary mid-enumeration throws.
            var parentGroups = limeGroups.Values.Where(group => group.Parent == null);
            Dictionary<string, Group> innerLimeGroups = new Dictionary<string, Group>();
            foreach (Group grp in parentGroups)
            {
                grp.PopulateGroupMembers();
                foreach (Group grpChild in grp.GroupMembers.Values)
                {
                    innerLimeGroups.Add(grpChild);
                }
            }

            foreach (Group grp in innerLimeGroups.Values)
            {
                limeGroups.Add(grp);
            }

            User user = new User(Sid, loadProperties);
            foreach (Group grp in limeGroups.Values)
            {
                if (user.IsMemberOf(grp))
                {
                    // A match on a group with a Parent is recorded against that Parent instead.
                    user.AddLimeGroup(grp.Parent ?? grp);
                }
            }

            // The user node follows the declaration directly, with no wrapping root element.
            string result = "<?xml version=\"1.0\"?>" + user.XMLNode.OuterXml;

            return result;
        }

        public string GetGroup(string account)
        {
            Group grp = new Group(account, 24);
            return grp.XML;
        
        }

        public string GetUser(string account)
        {
            User usr = new User(account);
            return usr.XML;
        
        }

        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // Null or empty input comes back unchanged. Concatenated into a filter, either one
                // becomes nothing, so a term like "sAMAccountName=*" then matches every object.
                return value;
            }

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                // Backslash, parentheses and NUL are written as a backslash plus two hex digits,
                // the escaped form that LDAP filters accept, so "a(b)" becomes "a\28b\29". Every
                // other character, including *, is copied as is.
                switch (c)
                {
                    case '\\':
                        escaped.Append(@"\5c");
                        break;
                    case '(':
                        escaped.Append(@"\28");
                        break;
                    case ')':
                        escaped.Append(@"\29");
                        break;
                    case '\0':
                        escaped.Append(@"\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }

            return escaped.ToString();
        }
    }

}
