/*
 * Represents a directory group and the members found for it. The constructors either search for
 * the group, by account name, SID or distinguished name, or take values they are given, then fill
 * the inherited properties and build a <group/> XML node. The Populate methods run further
 * searches, using memberOf and the primary group, and fill dictionaries of subgroups, users and
 * foreign principals. The severalDomains flag, set only by the account-and-options constructor,
 * decides whether member searches use the global catalog path and whether foreign security
 * principals are resolved.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using Extensions;

namespace Nordalix.Ladi
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(false)]
    public class Group : ADObject
    {
        public enum GroupOptions
        {
            ExtendedProperties = 1 << 0,
            MemberOf = 1 << 1,
            UserMembers = 1 << 2,
            GroupMembers = 1 << 3,
            ForeignSecurityPrincipals = 1 << 4
        }

        public Group(string account, Int32 options)
		{
            SearchResult result = null;

            List<Tuple<string, string>> searchOptions = ADSearch.GetSearchOptionsList(account);
            foreach(Tuple<string, string> searchOption in searchOptions)
            {
                // Each domain's (root, filter) pair is tried in turn, and the loop stops at the
                // first hit. If none is found, result stays null, Initialize does nothing, and the
                // group is left without properties or XML.
                result = ADSearch.FindOne(searchOption.Item1, searchOption.Item2, null);
                if(result != null)
                {
                    if(searchOption.Item1.Substring(7) != ADDomain.GetCurrentDomain() || searchOptions.Count <= 1)
                    {
                        break;
                    }
                    else
                    {
                        severalDomains = true;
                        break;
                    }
                }
            }
			Initialize(result);
		}

        public Group(string domain, string account, List<string> attributeList = null)
        {
            string domainFilter = string.Empty;
            if(string.IsNullOrEmpty(domain))
            {
                domain = ADDomain.GetCurrentDomain();
            }
            // The filter attribute is chosen the same way ADSearch.GetSearchOptions chooses it,
            // but here only the single given or current domain is searched.
            if(account.ToLower().StartsWith("s-1-"))
            {
                domainFilter = string.Format("(&(objectClass=group)(objectSid={0}))", ADSearch.EscapeFilterValue(account));
            }
            else if(account.ToLower().StartsWith("cn="))
            {
                domainFilter = string.Format("(&(objectClass=group)(distinguishedName={0}))", ADSearch.EscapeFilterValue(account));
                if(domain.Length == 0)
                {
                    domain = ADDomain.GetDomainFromDistinguishedName(account);
                }
            }
            else
            {
                domainFilter = string.Format("(&(objectClass=group)(sAMAccountName={0}))", ADSearch.EscapeFilterValue(account));
            }
            string ldapPath = string.Format("LDAP://{0}", domain);
            SearchResult result = ADSearch.FindOne(ldapPath, domainFilter, attributeList);

            Initialize(result);
        }

        /// <summary>
        /// This builds only the XML from the distinguished name and runs no search.
        /// SetDefaultProperties uses it for memberOf entries.
        /// </summary>
        public Group(string distinguishedName)
        {
            _distinguishedName = distinguishedName;
            InitializeXML();
        }

        public Group(SearchResult result)
        {
            Initialize(result);
        }

        public Group(string distinguishedName, string cn, string displayName, string objectSid, string sAMAccountName)
        {
            _distinguishedName = distinguishedName;
            if (cn != null)
            {
                _cn = cn;
            }
            if (displayName != null)
            {
                _displayName = displayName;
            }
            if (objectSid != null)
            {
                _objectSid = objectSid;
            }
            if(sAMAccountName != null)
            {
                _sAMAccountName = sAMAccountName;
            }
            InitializeXML();
        }
        private bool _autoCreateUsers = false;
        public bool AutoCreateUsers
        {
            get { return _autoCreateUsers; }
            set { _autoCreateUsers = value; }
        }

        private Dictionary<string, ForeignSecurityPrincipal> _foreignSecurityPrincipals =
            new Dictionary<string, ForeignSecurityPrincipal>();

        private Dictionary<string, Group> _groups =
            new Dictionary<string, Group>();

        private Dictionary<string, User> _users =
            new Dictionary<string, User>();

        public Dictionary<string, Group> GroupMembers
        {
            get { return _groups; }
        }

        /// <summary>
        /// A null result is ignored, so a lookup that found nothing leaves _xmlDoc unset.
        /// </summary>
        private void Initialize(SearchResult result)
        {
            if (result != null)
            {
                SetDefaultProperties(result);
                InitializeXML();
            }
        }

        private void InitializeXML()
        {
            _xmlDoc = new XmlDocument();
            _xmlDoc.LoadXml("<?xml version=\"1.0\"?><group/>");

            _xmlDoc.DocumentElement.SetDefaultAttributes(this);
        }

        private Group _parent = null;
        public Group Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        private bool severalDomains = false;

        public void PopulateForeignSecurityPrincipals(List<string> attributeList, Int32 options)
        {
            string filter = string.Format("(&(objectCategory=foreignsecurityprincipal)(memberOf={0}))", ADSearch.EscapeFilterValue(DistinguishedName));
            SearchResultCollection results = ADSearch.FindAll(GCPath, filter, 0, null);

            foreach (SearchResult result in results)
            {
                string distinguishedName = result.Properties["distinguishedName"][0].ToString();
                if (!_foreignSecurityPrincipals.ContainsKey(distinguishedName))
                {
                    // The principal's SID decides which domain to look in. The global catalog is
                    // then searched for the real account by its SID.
                    string objectSid = SID.ConvertSIDBinary2Text((byte[])result.Properties["objectSid"][0]);
                    string domain = ADDomain.GetDomain(objectSid);
                    string ldapPath = string.Format("GC://{0}", domain);
                    filter = string.Format("({0}={1})", ADProperties.GetName("objectsid"), objectSid);

                    List<string> attList = new List<string>(attributeList ?? new List<string>());
                    // A copy of the list is made so that adding objectClass never changes the
                    // caller's list. objectClass is needed to choose between group and user.
                    attList.Add("objectClass");

                    SearchResult res = ADSearch.FindOne(ldapPath, filter, attList);

                    // An orphaned principal, whose account is gone, is not found and is skipped.
                    if (res != null && res.Properties["objectClass"].Contains("group") && (options & (int)GroupOptions.GroupMembers) > 0)
                    {
                        Group group = new Group(res);
                        group.Parent = this;
                        _groups.Add(group);
                    }
                    else if (res != null && res.Properties["objectClass"].Contains("user") && (options & (int)GroupOptions.UserMembers) > 0)
                    {
                        _users.Add(new User(res));
                    }
                }
            }
            results.Dispose();
        }

        private string SplitDC(string dc)
        {
            string withDC = "";
            dc.Split('.').ToList().ForEach(s => withDC += "DC=" + s + ",");
            return withDC.TrimEnd(',');
        }

        public void PopulateGroupMembers()
        {
            string filter = string.Format("(&(objectCategory=group)(memberOf={0}))", ADSearch.EscapeFilterValue(DistinguishedName));
            SearchResultCollection results = ADSearch.FindAll(GCPath, filter, 0, null);

            foreach (SearchResult result in results)
            {
                string distinguishedName = result.Properties["distinguishedName"][0].ToString();
                // A subgroup whose distinguished name is already a key is skipped, so running this
                // method again does not add duplicates.
                if (!_groups.ContainsKey(distinguishedName))
                {
                    Group group = new Group(result);
                    group.Parent = this;

                    _groups.Add(group);
                }
            }
            results.Dispose();
        }

        /// <summary>
        /// Foreign security principals are resolved only when the group was found in the current
        /// domain and several domains were tried.
        /// </summary>
        public void PopulateAllMembers(List<string> attributeList = null, bool isSubGroup = false)
        {
            PopulateGroupMembers();
            PopulateUserMembers(attributeList);
            if (severalDomains)
            {
                PopulateForeignSecurityPrincipals(attributeList, (int)(GroupOptions.GroupMembers | GroupOptions.UserMembers));
            }
        }

        public void PopulateUserMembers(List<string> attributeList = null)
        {
            // This matches users who have the group as their primary group, or who list it in
            // memberOf. The primaryGroupID value comes from the group's SID through the SID
            // helper.
            string filter = string.Format(
                "(&(objectCategory=person)(objectClass=user)(|(primaryGroupID={0})(memberOf={1})))",
                SID.ConvertSIDText2PrimaryGroupID(_objectSid),
                ADSearch.EscapeFilterValue(DistinguishedName));
            SearchResultCollection results = null;

            if (severalDomains)
            {
                results = ADSearch.FindAll(GCPath, filter, 0, attributeList);
            }
            else
            {
                results = ADSearch.FindAll(LDAPPath, filter, 0, attributeList);
            }

            foreach (SearchResult result in results)
            {
                // Across the global catalog the primaryGroupID RID is this group's only in its own
                // domain, so a user of another domain counts only through memberOf.
                if (!severalDomains || ADDomain.GetDomainFromDistinguishedName(result.GetProperty(ADProperty.DistinguishedName)) == Domain || result.Properties["memberOf"].Contains(DistinguishedName))
                {
                    _users.Add(new User(result));
                }
            }
            results.Dispose();
        }

        protected override void SetDefaultProperties(SearchResult result, string[] properties = null)
        {
            base.SetDefaultProperties(result, properties);

            // Each parent group gets a lightweight Group that holds only its distinguished name,
            // so no further directory search runs here.
            if (result.Properties.Contains("memberOf"))
            {
                _memberOf = new Dictionary<string, Group>();
                for (int i = 0; i < result.Properties["memberOf"].Count; i++)
                {
                    string distinguishedName = result.GetProperty(ADProperty.MemberOf, i);
                    _memberOf.Add(distinguishedName, new Group(distinguishedName));
                }
            }
        }

        public Dictionary<string, User> UserMembers 
        {
            get { return _users; } 
        }
        public string XML
        {
            get { return _xmlDoc.InnerXml; }
        }
        public XmlNode XMLNode
        {
            get { return _xmlDoc.DocumentElement; }
        }
    }
}
