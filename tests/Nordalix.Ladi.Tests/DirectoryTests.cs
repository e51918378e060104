/*
 * Drives domain discovery, user and group searches and group-member loading through COMWrapper,
 * ADSearch, ADDomain and COMADGroupMembers against the LDIF directory that LADI_DIRECTORY names.
 * Each test begins with Reset, which sets USERDNSDOMAIN to example.local, writes the given domains
 * to the registry and clears the memory cache, so no cached result from one test serves another.
 * Groups lists three group SIDs of which only the one ending -1201 has syncusers set, and
 * Attributes asks for mail as an extra user attribute; the membership and single-user tests share
 * both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Extensions;
using Xunit;
using static Nordalix.Ladi.Tests.TestEnvironment;

namespace Nordalix.Ladi.Tests
{
    /// <summary>
    /// J2 to J7 through COMWrapper and COMADGroupMembers, over the sample directory.
    /// </summary>
    public class DirectoryTests
    {
        private const string Groups = "<groups><group objectSid=\"" + ExampleSid + "-1201\" syncusers=\"1\"/><group objectSid=\"" + ExampleSid + "-1203\" syncusers=\"0\"/><group objectSid=\"" + ExampleSid + "-513\" syncusers=\"0\"/></groups>";
        private const string Attributes = "<attributes><attribute name=\"mail\"/></attributes>";
        private readonly COMWrapper _wrapper = new COMWrapper();

        public DirectoryTests()
        {
            Reset();
        }

        /// <summary>
        /// Collects one attribute from every element of the given name, the root included through
        /// DescendantsAndSelf so a lone user document counts too, and sorts the values so directory
        /// order doesn't matter; a missing attribute yields null.
        /// </summary>
        private static string[] Names(string xml, string element, string attribute)
        {
            return XDocument.Parse(xml).Root.DescendantsAndSelf(element).Select(e => (string)e.Attribute(attribute)).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void DomainsComeFromTheRegistryWithTheirSids()
        {
            // With names in the registry only those are listed; they come back lowercased,
            // example.local first, and that first entry carries default 1.
            Reset("Other.local", "example.local");
            XElement domains = XElement.Parse(_wrapper.GetActiveDirectoryDomains());
            Assert.Equal(new[] { "example.local", "other.local" }, domains.Elements("domain").Select(d => (string)d.Attribute("name")));
            // Each domain found in the directory carries its domain SID as objectsid.
            Assert.Equal(new[] { ExampleSid, OtherSid }, domains.Elements("domain").Select(d => (string)d.Attribute("objectsid")));
            Assert.Equal("1", (string)domains.Element("domain").Attribute("default"));
        }

        [Fact]
        public void DomainsAreDiscoveredFromTheJoinedDomainAndItsTrusts()
        {
            string machine = ADDomain.GetLocalComputer();
            XElement domains = XElement.Parse(_wrapper.GetActiveDirectoryDomains());
            // With an empty registry list the joined domain, its trusted other.local and the
            // machine itself are listed, the machine last with group 0.
            Assert.Equal(new[] { "example.local", "other.local", machine }, domains.Elements("domain").Select(d => (string)d.Attribute("name")));
            Assert.Equal("0", (string)domains.Elements("domain").Last().Attribute("group"));

            XElement all = XElement.Parse(ADDomain.GetAllDomains());
            Assert.Equal(3, all.Elements("domain").Count());
            // The first trust entry of the full map is two-way.
            Assert.Equal("Bidirectional", (string)all.Element("trust").Attribute("direction"));

            Reset();
            // Without USERDNSDOMAIN no domain is joined, so the machine is the only entry and
            // becomes the default.
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", null);
            domains = XElement.Parse(_wrapper.GetActiveDirectoryDomains());
            Assert.Equal(machine, (string)domains.Element("domain").Attribute("name"));
            Assert.Equal("1", (string)domains.Element("domain").Attribute("default"));
            Assert.Single(domains.Elements("domain"));
        }

        [Fact]
        public void AnUnreachableDomainIsListedWithoutItsSid()
        {
            Reset("missing.local", "example.local");
            XElement domains = XElement.Parse(_wrapper.GetActiveDirectoryDomains());
            // missing.local has no entry in the directory, so it is still listed but with an empty
            // objectsid, after example.local.
            Assert.Equal(new[] { ExampleSid, "" }, domains.Elements("domain").Select(d => (string)d.Attribute("objectsid")));
        }

        [Fact]
        public void AllDomainsFollowTheTrustsOfEveryDomainFound()
        {
            // b.local trusts c.local, which trusts a.local (sorted before it), which trusts the
            // unreachable x.local.
            string sample = Environment.GetEnvironmentVariable("LADI_DIRECTORY"), directory = Path.Combine(Root, "trusts.ldif");
            // Each LDIF record ends with a blank line; each trustedDomain record sits under
            // CN=System of the trusting domain and names the partner in trustPartner, so the walk
            // has to pass from b to c to a to reach x.
            File.WriteAllText(directory, "dn: DC=b,DC=local\nobjectSid: S-1-5-21-2\n\ndn: DC=c,DC=local\nobjectSid: S-1-5-21-3\n\ndn: DC=a,DC=local\nobjectSid: S-1-5-21-1\n\n"
                + "dn: CN=c,CN=System,DC=b,DC=local\nobjectClass: trustedDomain\ntrustPartner: c.local\ntrustDirection: 3\n\n"
                + "dn: CN=a,CN=System,DC=c,DC=local\nobjectClass: trustedDomain\ntrustPartner: a.local\ntrustDirection: 3\n\n"
                + "dn: CN=x,CN=System,DC=a,DC=local\nobjectClass: trustedDomain\ntrustPartner: x.local\ntrustDirection: 2\n");
            Environment.SetEnvironmentVariable("LADI_DIRECTORY", directory);
            // The walk starts from b.local as the joined domain; USERDNSDOMAIN needs no restoring
            // because the next test's Reset sets it again.
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", "b.local");
            try
            {
                XElement all = XElement.Parse(ADDomain.GetAllDomains());
                Assert.Contains(all.Elements("trust"), t => (string)t.Attribute("source") == "a.local" && (string)t.Attribute("target") == "x.local");
                // x.local is only named as a partner and has no record of its own, so it appears
                // with an empty objectsid.
                Assert.Equal("", (string)all.Elements("domain").Single(d => (string)d.Attribute("name") == "x.local").Attribute("objectsid"));
            }
            finally
            {
                // Puts the sample directory back so later tests don't read the trust file.
                Environment.SetEnvironmentVariable("LADI_DIRECTORY", sample);
            }
        }

        [Fact]
        public void FindUsersMatchesThePrefixInADomain()
        {
            // The prefix J is matched without regard to case, and the result lists groups as well
            // as users.
            string users = _wrapper.FindUsers("example.local", "J");
            Assert.Equal(new[] { "jbeam", "jdoe", "jsmith" }, Names(users, "user", "sAMAccountName"));
            Assert.Contains("CN=Support,OU=Groups,DC=example,DC=local", Names(users, "group", "distinguishedName"));
            // anna finds aberg, so the prefix is not matched against sAMAccountName alone.
            Assert.Equal(new[] { "aberg" }, Names(_wrapper.FindUsers("example.local", "anna"), "user", "sAMAccountName"));
            // Filter characters inside the prefix don't widen the search to every account; nothing
            // matches.
            Assert.Empty(Names(_wrapper.FindUsers("example.local", "j)(sAMAccountName=*"), "user", "sAMAccountName"));
            // A domain absent from the directory raises ArgumentException.
            Assert.Throws<ArgumentException>(() => _wrapper.FindUsers("missing.local", "j"));
        }

        [Fact]
        public void SearchesWithAnotherLimitOrOtherAttributesAreNotServedFromTheCache()
        {
            string root = "LDAP://example.local";
            // The same filter first with a limit of 1 and then with none must give different
            // counts, so the limited result can't come back from the cache; likewise, asking for
            // mail must give all four users that attribute.
            Assert.Single(Names(ADSearch.FindGroupsXML(root, "(objectClass=group)", 1), "group", "sAMAccountName"));
            Assert.Equal(4, Names(ADSearch.FindGroupsXML(root, "(objectClass=group)"), "group", "sAMAccountName").Length);
            Assert.Single(Names(ADSearch.FindUsersXML(root, "(objectClass=user)", 1), "user", "sAMAccountName"));
            Assert.Equal(4, Names(ADSearch.FindUsersXML(root, "(objectClass=user)", 0, new List<string> { "mail" }), "user", "mail").Count(m => m != null));
        }

        [Fact]
        public void FindGroupsMatchesThePrefixButNotOnThisMachine()
        {
            Assert.Equal(new[] { "Sales", "Sales Managers" }, Names(_wrapper.FindGroups("example.local", "sales"), "group", "sAMAccountName"));
            // FindGroups refuses the local machine outright, even with an empty prefix.
            ArgumentException x = Assert.Throws<ArgumentException>(() => _wrapper.FindGroups(ADDomain.GetLocalComputer(), ""));
            Assert.Equal("Searching for local groups is not supported.", x.Message);
        }

        [Fact]
        public void GroupMembersOfSyncingGroupsComeInBatches()
        {
            // BatchSize is 1, yet the first GetBatch returns all three members and moves Index to
            // 3, the end.
            COMADGroupMembers members = new COMADGroupMembers { BatchSize = 1 };
            members.Load(Groups, Attributes);

            Assert.Equal(3, members.Count);
            XElement batch = XElement.Parse(members.GetBatch());
            Assert.True(members.IsEndOfFile);
            Assert.Equal(3, members.Index);
            Assert.Equal(new[] { "jdoe", "jsmith", "onord" }, Names(batch.ToString(), "user", "sAMAccountName"));
            // onord comes from other.local and carries the mail attribute asked for in Attributes.
            Assert.Equal("olle.nord@other.local", (string)batch.Elements("user").Single(u => (string)u.Attribute("sAMAccountName") == "onord").Attribute("mail"));
            XElement jdoe = batch.Elements("user").Single(u => (string)u.Attribute("sAMAccountName") == "jdoe");
            // jdoe carries four groups, among them Sales Managers, which isn't one of the three in
            // Groups.
            Assert.Equal(new[] { "Domain Users", "Sales", "Sales Managers", "Support" }, jdoe.Elements("group").Select(g => (string)g.Attribute("sAMAccountName")).OrderBy(n => n));
            // Past the end, another GetBatch gives an empty root rather than failing.
            Assert.Empty(XElement.Parse(members.GetBatch()).Elements());
            // Xml keeps every loaded member, whatever batches have been read.
            Assert.Equal(3, XElement.Parse(members.Xml).Elements("user").Count());
        }

        [Fact]
        public void OneUserCarriesTheGivenGroupsItBelongsTo()
        {
            string user = _wrapper.GetActiveDirectoryUser(ExampleSid + "-1102", Groups, Attributes);
            XElement jdoe = XElement.Parse(user);
            Assert.Equal("jane.doe@example.local", (string)jdoe.Attribute("mail"));
            // Unlike the batch above, this single-user lookup shows only memberships listed in
            // Groups, so Sales Managers (-1202) is absent.
            Assert.Equal(new[] { "Domain Users", "Sales", "Support" }, jdoe.Elements("group").Select(g => (string)g.Attribute("sAMAccountName")).OrderBy(n => n));

            // A local SID is answered from the machine's accounts, and a null attribute list is
            // accepted.
            XElement local = XElement.Parse(_wrapper.GetActiveDirectoryUser(LocalSid + "-1001", Groups, null));
            Assert.Equal("alice", (string)local.Attribute("sAMAccountName"));
            Assert.Equal("Alice Andersson", (string)local.Attribute("displayName"));

            Assert.Equal("jsmith", (string)XElement.Parse(_wrapper.GetUser(ExampleSid + "-1101")).Attribute("sAMAccountName"));

            // With only sub.example.local in the registry, a user of that child domain resolves,
            // and with no group list its memberships come under a memberof element.
            Reset("sub.example.local");
            XElement ssub = XElement.Parse(_wrapper.GetActiveDirectoryUser("S-1-5-21-4000000001-4000000002-4000000003-1101", null, null));
            Assert.Equal(new[] { "CN=Sub Staff,CN=Users,DC=sub,DC=example,DC=local" }, ssub.Element("memberof").Elements("group").Select(g => (string)g.Attribute("distinguishedName")));
        }

        [Fact]
        public void OneGroupIsFoundByDistinguishedNameSidOrAccountName()
        {
            // The distinguished name, the SID and the account name all resolve to the same group.
            foreach (string account in new[] { "CN=Sales Managers,OU=Groups,DC=example,DC=local", ExampleSid + "-1202", "Sales Managers" })
            {
                XElement group = XElement.Parse(_wrapper.GetGroup(account));
                Assert.Equal(ExampleSid + "-1202", (string)group.Attribute("objectSid"));
            }
            // FindOne returns an entry whose Path is the LDAP URL of the match.
            Assert.Equal("LDAP://CN=Sales,OU=Groups,DC=example,DC=local", ADSearch.FindOne("LDAP://example.local", "(sAMAccountName=Sales)").GetProperty(ADProperty.Path));
        }
    }
}
