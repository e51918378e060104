/*
 * Checks account lookups by SID and by name: the machine's local users, SID to domain, account and
 * type, and the legacy UserOld, GroupOld and ADObjectOld objects built from a binary SID, a domain
 * and account name, a directory path or a group's XML. Each test starts from Reset, so
 * USERDNSDOMAIN is example.local, the registry domain list is empty and the memory cache is
 * cleared.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Xunit;
using static Nordalix.Ladi.Tests.TestEnvironment;

namespace Nordalix.Ladi.Tests
{
    /// <summary>
    /// The jobs that look accounts up through LookupAccountSid (the advapi32 stand-in): local
    /// users (J3), SIDs to accounts (J11) and the legacy account objects (J12).
    /// </summary>
    public class AccountTests
    {
        /// <summary>
        /// The machine's own name, which the lookups return as the domain of local accounts and of
        /// the built-in Users group.
        /// </summary>
        private readonly string _machine = ADDomain.GetLocalComputer();

        public AccountTests()
        {
            Reset();
        }

        [Fact]
        public void FindUsersOnThisMachineListsTheUsersOfTheUsersGroup()
        {
            XElement users = XElement.Parse(new COMWrapper().FindUsers("localhost", ""));
            // Both members of the local Users group come back in this order, alice first, so
            // Element picks her for the next two checks.
            Assert.Equal(new[] { "alice", "albert" }, users.Elements("user").Select(u => (string)u.Attribute("sAMAccountName")));
            Assert.Equal("Alice Andersson", (string)users.Element("user").Attribute("displayName"));
            Assert.Equal(LocalSid + "-1001", (string)users.Element("user").Attribute("objectSid"));
            // The machine name matches regardless of case, and so does the prefix ALB, which
            // leaves albert alone.
            Assert.Single(XElement.Parse(new COMWrapper().FindUsers(_machine.ToUpper(), "ALB")).Elements("user"));
        }

        [Fact]
        public void SidsResolveToTheirAccounts()
        {
            string domain = null, account = null, type = null;
            ADSearch.GetAccountFromSid(ExampleSid + "-1101", ref domain, ref account, ref type);
            Assert.Equal(new[] { "EXAMPLE", "jsmith", "user" }, new[] { domain, account, type });

            ADSearch.GetGroupFromSid(Global.SID_USERS, ref domain, ref account);
            Assert.Equal(new[] { _machine, "Users" }, new[] { domain, account });
            Assert.Equal("OTHER", ADSearch.GetDomainFromSid(OtherSid + "-513"));
            // A user's SID is refused where a group is asked for.
            Assert.Throws<InvalidOperationException>(() => ADSearch.GetGroupFromSid(LocalSid + "-1001", ref domain, ref account));

            // An unknown SID raises a plain Exception whose message starts with the failing call
            // and the SID.
            Exception x = Assert.Throws<Exception>(() => ADSearch.GetDomainFromSid(ExampleSid + "-9999"));
            Assert.StartsWith("LookupAccountSid failed. The object \"" + ExampleSid + "-9999\" was not found", x.Message);
        }

        [Fact]
        public void LegacyObjectsComeFromASidALocalAccountAPathOrXml()
        {
            UserOld alice = new UserOld(new SID(LocalSid + "-1001").ToBinary());
            Assert.Equal(new[] { "alice", "Alice Andersson" }, new[] { alice.SAMAccountName, alice.DisplayName });
            Assert.True(alice.IsLocalAccount());

            GroupOld sales = new GroupOld(new SID(ExampleSid + "-1201").ToBinary());
            // From a SID the domain is the short EXAMPLE, and WindowsAccount joins it to the name
            // with a backslash; from the group's XML below, the domain is example.local instead.
            Assert.Equal(new[] { "EXAMPLE", "Sales", @"EXAMPLE\Sales" }, new[] { sales.Domain, sales.SAMAccountName, sales.WindowsAccount });
            // UserOld refuses a SID that resolves to a group, while the general ADObjectOld
            // accepts it.
            Assert.Throws<ArgumentException>(() => new UserOld(new SID(ExampleSid + "-1201").ToBinary()));
            Assert.Equal("Sales", new ADObjectOld(new SID(ExampleSid + "-1201").ToBinary()).SAMAccountName);

            UserOld albert = new UserOld(_machine.ToUpper(), "albert");
            Assert.Equal(new[] { LocalSid + "-1002", _machine, "Albert Ahl" }, new[] { albert.SID.ToString(), albert.Domain, albert.DisplayName });
            Assert.Equal("jsmith", new UserOld("example.local", "jsmith").SAMAccountName);
            // An unknown local account raises InvalidProgramException, not ArgumentException.
            Assert.Throws<InvalidProgramException>(() => new UserOld(_machine, "nobody"));

            Assert.Equal("CN=Sales,DC=example,DC=local", new GroupOld("LDAP://CN=Sales,DC=example,DC=local").DistinguishedName);
            Assert.Equal("WinNT://vm/Users", new GroupOld("WinNT://vm/Users").DistinguishedName);

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(new COMWrapper().GetGroup("Sales"));
            GroupOld fromXml = new GroupOld(xml.DocumentElement);
            Assert.Equal(new[] { ExampleSid + "-1201", "example.local", "Sales" }, new[] { fromXml.SID.ToString(), fromXml.Domain, fromXml.SAMAccountName });
        }
    }
}
