/*
 * Lists the directory attributes the search-result reader understands, numbered from 1.
 */
namespace Extensions
{
    public enum ADProperty
    {
        CN = 1,
        DisplayName = 2,
        DistinguishedName = 3,
        FullName = 4,
        MemberOf = 5,
        Name = 6,
        ObjectSid = 7,
        Path = 8,
        PrimaryGroupSID = 9,
        SAMAccountName = 10
    }
}
