/*
 * Runs directory queries and SID lookups, and turns the results into XML strings and search
 * parameters. FindAll and FindOne build a DirectorySearcher over a root path, always load a fixed
 * set of attributes and add any extras the caller asks for. FindGroupsXML and FindUsersXML wrap
 * each hit in Group or User objects, join their XML nodes into one document and store the text in
 * Cache under a key made from every input. The local-account methods use the WinNT provider
 * instead of LDAP. GetAccountFromSid calls the Win32 LookupAccountSid, and GetDomainFromSid and
 * GetGroupFromSid add checks on top of it. GetSearchOptions and GetSearchOptionsList choose the
 * filter attribute from the form of the account string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using ActiveDs;

namespace Nordalix.Ladi
{
    public static class ADSearch
    {
        /// <summary>
        /// The numbering starts at 1 so that the values line up with the type codes
        /// LookupAccountSid writes to peUse.
        /// </summary>
        enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        /// <summary>
        /// SetLastError lets the Win32Exception created after a failed call pick up the native
        /// error code.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountSid(string lpSystemName, [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
            System.Text.StringBuilder lpName, ref uint cchName, System.Text.StringBuilder ReferencedDomainName, 
            ref uint cchReferencedDomainName, out SID_NAME_USE peUse);

        /// <summary>
        /// Escapes the characters that have a meaning in LDAP filters as a backslash and two hex
        /// digits. For example, a*(b) becomes a\2a\28b\29. Each character is handled once, so an
        /// inserted backslash is never escaped a second time. Null or empty input is returned
        /// unchanged.
        /// </summary>
        internal static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// The caller owns the returned collection and must dispose it. Both XML builders in this
        /// class do so once they have wrapped every result.
        /// </summary>
        public static SearchResultCollection FindAll(
            string root,
            string filter,
            int sizeLimit = 0,
            List<string> attributeList = null)
        {
            DirectoryEntry searchRoot = new DirectoryEntry(root);
            DirectorySearcher searcher = new DirectorySearcher(searchRoot);
            searcher.Filter = filter;
            searcher.CacheResults = true;
            // A page size makes the searcher page through results, so a query can return more
            // entries than the server allows in a single reply.
            searcher.PageSize = 1000;
            // A sizeLimit of zero or less leaves the searcher's default in place rather than
            // setting a limit.
            if (sizeLimit > 0)
            {
                searcher.SizeLimit = sizeLimit;
            }
            
            
            // These six attributes are always loaded, because the Group and User wrappers built
            // from the results read them.
            searcher.PropertiesToLoad.Add("cn");
            searcher.PropertiesToLoad.Add("displayName");
            searcher.PropertiesToLoad.Add("distinguishedName");
            searcher.PropertiesToLoad.Add("name");
            searcher.PropertiesToLoad.Add("objectSid");
            searcher.PropertiesToLoad.Add("sAMAccountName");

            if (attributeList != null)
            {
                foreach (string att in attributeList)
                {
                    searcher.PropertiesToLoad.Add(att);
                }
            }
            SearchResultCollection results = searcher.FindAll();
            searcher.Dispose();
            searchRoot.Dispose();
            return results;
        }

        public static XmlNodeList FindGroups(string Root, string Filter)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Parses the cached or freshly built XML text, so it shares FindGroupsXML's cache
            // entry.
            xmlDoc.LoadXml(FindGroupsXML(Root, Filter));

            XmlNodeList xmlNodeList = xmlDoc.SelectNodes("groups/group");
            return xmlNodeList;
        }

        public static string FindGroupsXML(string Root, string Filter, int SizeLimit = 0)
        {
            // The cache key joins root, filter, size limit and method name. An empty cached string
            // counts as a miss, so an empty result is never served from the cache.
            string cacheKey = Root + ";" + Filter + ";" + SizeLimit + ";" + Global.CACHE_FINDGROUPSXML;
            string result = Cache.GetString(cacheKey);
            if (result.Length == 0)
            {
                SearchResultCollection groups = FindAll(Root, Filter, SizeLimit);
                Group[] groupArray = new Group[groups.Count];
                for (int i = 0; i < groups.Count; i++)
                {
                    groupArray[i] = new Group(groups[i]);
                }
                groups.Dispose();

                // The array holds one slot for the opening tag, one per group and one for the
                // closing tag. For example, 3 groups need 5 slots, at indexes 0 to 4.
                string[] strings = new string[groupArray.Count() + 2];
                strings[0] = "<?xml version=\"1.0\"?><groups>";

                for (int i = 0; i < groupArray.Count(); i++)
                {
                    strings[i + 1] = groupArray[i].XMLNode.OuterXml;
                }
                strings[groupArray.Count() + 1] = "</groups>";

                result = string.Join(string.Empty, strings);
                Cache.SetString(cacheKey, result);
            }
            return result;
        }

        public static string FindLocalUsersXML(string Search)
        {
            // The users.xml resource supplies the document, and each matching user is appended
            // under its root element.
            XmlDocument xmlDoc = Global.GetResourceXML("users.xml");

            string localDomain = string.Empty;
            string localGroup = string.Empty;
            // The group is resolved from its well-known SID, so its real name is used on any
            // system language. This throws if the SID does not resolve to a group.
            GetGroupFromSid(Global.SID_USERS, ref localDomain, ref localGroup); // Sid for built-in Users group
            DirectoryEntry localGroupEntry = null;
            object members = null;
            try
            {
                localGroupEntry = new DirectoryEntry("WinNT://" + ADDomain.GetLocalComputer() + "/" + localGroup + ",group");
                members = localGroupEntry.Invoke("members", new object[0]);

            }
            catch
            {
                // Any failure to bind the group or list its members is replaced by this single
                // message, and the original exception is not kept.
                throw new Exception("The local group \"Users\" could not be found.");
            }

            IADsMembers objMembers = members as IADsMembers;
            foreach (IADs objMember in objMembers)
            {
                if (objMember.Class.ToLower() == "user")
                {
                    DirectoryEntry User = new DirectoryEntry(objMember);
                    XmlElement userElement = xmlDoc.CreateElement("user");
                    string name = User.Properties["Name"].Value.ToString();

                    // This is a case-insensitive prefix match. For example, Search "ad" matches
                    // "Admin". An empty Search matches every user, because Substring(0, 0) is
                    // empty.
                    if (Search.Length <= name.Length && 
                        name.Substring(0, Search.Length).ToLower() == Search.ToLower()) // StartsWith is case sensitive
                    {
                        userElement.SetAttribute(ADProperties.GetName("samaccountname"), name);
                        userElement.SetAttribute("domain", Environment.MachineName);
                        // Local accounts have no distinguished name, so the attribute is written
                        // as empty to keep the same shape as directory users.
                        userElement.SetAttribute(ADProperties.GetName("distinguishedname"), string.Empty);
                        userElement.SetAttribute(ADProperties.GetName("displayname"), User.Properties["FullName"][0].ToString());
                        userElement.SetAttribute(ADProperties.GetName("objectsid"), new SID( (byte[]) User.Properties["objectSid"].Value).ToString());
                        
                        xmlDoc.DocumentElement.AppendChild(userElement);
                    }
                    User.Dispose();
                }

            }
            localGroupEntry.Dispose();
            return xmlDoc.InnerXml;
        }

        /// <summary>
        /// Walks every child of the local computer entry and compares its SID text with sid as an
        /// exact, case-sensitive string. If nothing matches, the result is a bare &lt;user/&gt;
        /// element.
        /// </summary>
        public static string FindLocalUserBySidXML(string sid)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml("<?xml version=\"1.0\"?><user/>");

            string localComputerPath = string.Format("WinNT://{0},computer", ADDomain.GetLocalComputer());

            using (var localComputerEntry = new DirectoryEntry(localComputerPath))
            {
                foreach (DirectoryEntry userEntry in localComputerEntry.Children)
                {
                    if (userEntry.SchemaClassName == "User")
                    {
                        string userEntrySid = new SID((byte[])userEntry.Properties["objectSid"].Value).ToString();
                        if (userEntrySid == sid)
                        {
                            string sAMAccountName = userEntry.Properties["Name"].Value.ToString();

                            xmlDoc.DocumentElement.SetAttribute(ADProperties.GetName("samaccountname"), sAMAccountName);
                            xmlDoc.DocumentElement.SetAttribute("windowsAccount", string.Format("{0}\\{1}", Environment.MachineName, sAMAccountName));
                            xmlDoc.DocumentElement.SetAttribute("domain", Environment.MachineName);
                            xmlDoc.DocumentElement.SetAttribute(ADProperties.GetName("distinguishedname"), string.Empty);
                            xmlDoc.DocumentElement.SetAttribute(ADProperties.GetName("displayname"), userEntry.Properties["FullName"][0].ToString());
                            xmlDoc.DocumentElement.SetAttribute(ADProperties.GetName("objectsid"), sid);
                            
                            // This entry is disposed here because the break skips the Dispose call
                            // at the end of the loop.
                            userEntry.Dispose();
                            break;
                        }


                    }
                    userEntry.Dispose();
                }


                

            }
            return xmlDoc.InnerXml;
        }

        public static SearchResult FindOne(
            string root,
            string filter,
            List<string> attributeList = null)
        {
            DirectoryEntry searchRoot = new DirectoryEntry(root);
            DirectorySearcher searcher = new DirectorySearcher(searchRoot);
            searcher.Filter = filter;
            searcher.CacheResults = true;
            // A limit of 2 returns a result even when the filter is ambiguous, and FindOne gives
            // back only the first hit, or null if there is none.
            searcher.SizeLimit = 2;

            searcher.PropertiesToLoad.Add("cn");
            searcher.PropertiesToLoad.Add("displayName");
            searcher.PropertiesToLoad.Add("distinguishedName");
            searcher.PropertiesToLoad.Add("name");
            searcher.PropertiesToLoad.Add("objectSid");
            searcher.PropertiesToLoad.Add("sAMAccountName");

            if (attributeList != null)
            {
                foreach (string att in attributeList)
                {
                    searcher.PropertiesToLoad.Add(att);
                }
            }

            SearchResult result = searcher.FindOne();
            searcher.Dispose();
            searchRoot.Dispose();

            return result;
        }

        public static XmlNodeList FindUsers(string Root, string Filter, List<string> attributeList = null)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(FindUsersXML(Root, Filter, 0, attributeList));

            XmlNodeList xmlNodeList = xmlDoc.SelectNodes("users/user");
            return xmlNodeList;
        }

        public static string FindUsersXML(string Root, string Filter, int SizeLimit = 0, List<string> attributeList = null)
        {
            // The attribute list is part of the key, so the same query with different extra
            // attributes is cached separately. A null list and an empty list produce the same key.
            string cacheKey = Root + ";" + Filter + ";" + SizeLimit + ";" + string.Join(",", attributeList ?? new List<string>()) + ";" + Global.CACHE_FINDUSERSXML;
            string result = Cache.GetString(cacheKey);
            if (result.Length == 0)
            {
                SearchResultCollection users = FindAll(Root, Filter, SizeLimit, attributeList);
                User[] userArray = new User[users.Count];
                for (int i = 0; i < users.Count; i++)
                {
                    userArray[i] = new User(users[i]);
                }
                users.Dispose();

                // The document is laid out the same way as in FindGroupsXML: an opening tag, one
                // node per user, then a closing tag.
                string[] strings = new string[userArray.Count() + 2];
                strings[0] = "<?xml version=\"1.0\"?><users>";

                for (int i = 0; i < userArray.Count(); i++)
                {
                    strings[i + 1] = userArray[i].XMLNode.OuterXml;
                }
                strings[userArray.Count() + 1] = "</users>";

                result = string.Join(string.Empty, strings);
                Cache.SetString(cacheKey, result);
            }
            return result;
        }

        /// <summary>
        /// The three outputs are cleared first, so they stay empty when the lookup throws. A null
        /// lpSystemName makes the lookup run on the local system.
        /// </summary>
        public static void GetAccountFromSid(string sid, ref string domain, ref string account, ref string type)
        {
            domain = string.Empty;
            account = string.Empty;
            type = string.Empty;

            // Buffer size of objectname
            StringBuilder accountBuf = new StringBuilder(64);
            uint accountLength = (uint)accountBuf.Capacity;

            // Buffer size of domainname
            StringBuilder domainBuf = new StringBuilder(64);
            uint domainLength = (uint)domainBuf.Capacity;

            // Object type
            SID_NAME_USE sidType = SID_NAME_USE.SidTypeUnknown;

            byte[] sidBinary = new SID(sid).ToBinary();

            if (LookupAccountSid(null, sidBinary, accountBuf, ref accountLength, domainBuf, ref domainLength, out sidType))
            {
                account = accountBuf.ToString();
                domain = domainBuf.ToString();

                // Set name of local computer if object is a local group
                if (domain.ToLower() == "builtin")
                {
                    domain = ADDomain.GetLocalComputer();
                }

                switch (sidType)
                {
                    case SID_NAME_USE.SidTypeUser:
                        type = "user";
                        break;
                    case SID_NAME_USE.SidTypeGroup:
                        type = "group";
                        break;
                    case SID_NAME_USE.SidTypeDomain:
                        break;
                    // Alias SIDs, such as local groups, are reported as "group" just like domain
                    // groups. Domain and all other SID types leave type empty.
                    case SID_NAME_USE.SidTypeAlias:
                        type = "group";
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Win32Exception with no arguments reads the last Win32 error set by the failed
                // call. That is why it must be created before any other native call runs.
                Win32Exception ex = new Win32Exception();
                string errorMessage = "LookupAccountSid failed. The object \"" + sid + "\" was not found in the directory (" + ex.NativeErrorCode + ", " + ex.Message + ").";
                Logger.LogError(errorMessage);
                throw new Exception(errorMessage);
            }

        }

        public static string GetDomainFromSid(string sid)
        {
            string domain = string.Empty;
            string account = string.Empty;
            string type = string.Empty;

            GetAccountFromSid(sid, ref domain, ref account, ref type);
            // This covers a lookup that succeeds but names no domain. A failed lookup has already
            // thrown inside GetAccountFromSid.
            if (domain.Length == 0)
            {
                throw (new InvalidOperationException("A domain for \"" + sid + "\" could not be found."));
            }
            return domain;
        }

        public static void GetGroupFromSid(string sid, ref string domain, ref string group)
        {
            string type = string.Empty;
            GetAccountFromSid(sid, ref domain, ref group, ref type);

            // Any SID that resolves to something other than a user or alias type, including a
            // user, ends up here.
            if (type != "group")
            {
                throw new InvalidOperationException("The object \"" + sid + "\" is not a group.");
            }
        }

        public static void GetSearchOptions(string account, ref string root, ref string filter)
        {
            string type = string.Empty;
            // An account that starts with "cn=" is treated as a distinguished name, so the search
            // root is taken from the name itself. For example, account "sales" gives the filter
            // (&(objectClass=group)(sAMAccountName=sales)) under the current domain.
            if (account.ToLower().StartsWith("cn="))
            {
                root = "LDAP://" + ADDomain.GetDomainFromDistinguishedName(account);
                type = ADProperties.GetName("distinguishedname");
            }
            else
            {
                root = "LDAP://" + ADDomain.GetCurrentDomain();
                // Text that begins with "s-1-", in any case, is matched on objectSid. Everything
                // else is matched on sAMAccountName.
                if (account.ToLower().StartsWith("s-1-"))
                {
                    type = ADProperties.GetName("objectsid");
                }
                else
                {
                    type = ADProperties.GetName("samaccountname");
                }
            }
            filter = string.Format("(&(objectClass=group)({0}={1}))", type, EscapeFilterValue(account));

        }

        /// <summary>
        /// Returns one (root, filter) pair for each domain from ADDomain.GetDomainsList, in that
        /// order. A distinguished name gives exactly one pair, rooted at its own domain. Callers
        /// try the pairs in order.
        /// </summary>
        public static List<Tuple<string, string>> GetSearchOptionsList(string account)
        {
            string root;
            string type = string.Empty;
            List<Tuple<string, string>> result = new List<Tuple<string, string>>();

            if (account.ToLower().StartsWith("cn="))
            {
                root = "LDAP://" + ADDomain.GetDomainFromDistinguishedName(account);
                type = ADProperties.GetName("distinguishedname");
                string filter = string.Format("(&(objectClass=group)({0}={1}))", type, EscapeFilterValue(account));
                result.Add(new Tuple<string, string>(root, filter));
            }
            else
            {
                List<string> domainList = ADDomain.GetDomainsList();

                foreach (string domain in domainList)
                {
                    root = "LDAP://" + domain;
                    if (account.ToLower().StartsWith("s-1-"))
                    {
                        type = ADProperties.GetName("objectsid");
                    }
                    else
                    {
                        type = ADProperties.GetName("samaccountname");
                    }
                    string filter = string.Format("(&(objectClass=group)({0}={1}))", type, EscapeFilterValue(account));
                    result.Add(new Tuple<string, string>(root, filter));
                }
            }
            return result;
        }
    }
}
