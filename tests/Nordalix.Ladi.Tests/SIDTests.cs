/*
 * Checks SID conversions between text, binary, LDAP-escaped and primary-group forms.
 */
using Xunit;

namespace Nordalix.Ladi.Tests
{
    public class SIDTests
    {
        private const string DomainUsers = "S-1-5-21-1004336348-1177238915-682003330-513";

        [Fact]
        public void TextAndBinaryConvertBothWays()
        {
            byte[] users = SID.ConvertSIDText2Binary(Global.SID_USERS);
            Assert.Equal(new byte[] { 1, 2, 0, 0, 0, 0, 0, 5, 32, 0, 0, 0, 0x21, 2, 0, 0 }, users);
            Assert.Equal(Global.SID_USERS, SID.ConvertSIDBinary2Text(users));

            byte[] domain = new SID(DomainUsers).ToBinary();
            // Five sub-authorities follow S-1-5, so an 8-byte header plus 5 × 4 bytes gives 28,
            // and byte 1 holds the count 5.
            Assert.Equal(28, domain.Length);
            Assert.Equal(5, domain[1]);
            Assert.Equal(DomainUsers, new SID(domain).ToString());
        }

        [Fact]
        public void LdapFormEscapesEveryByte()
        {
            // Every one of the 16 bytes becomes a backslash and two hex digits.
            Assert.Equal(@"\01\02\00\00\00\00\00\05\20\00\00\00\21\02\00\00", new SID(Global.SID_USERS).ToBinaryForLDAP());
        }

        [Fact]
        public void PrimaryGroupIdIsTheLastSubAuthority()
        {
            Assert.Equal(513, new SID(DomainUsers).ToPrimaryGroupID());
            // The last sub-authority, 1105, is replaced by 513, giving the Domain Users SID of the
            // same domain.
            Assert.Equal(DomainUsers, SID.ConvertPrimaryGroupID2SIDText("S-1-5-21-1004336348-1177238915-682003330-1105", 513));
        }
    }
}
