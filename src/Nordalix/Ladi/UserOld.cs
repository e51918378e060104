/*
 * Gives the old ADObjectOld base class a user type with one constructor for each of the base's
 * lookups: by path, by domain and user name, or by binary SID.
 */
using Nordalix.Ladi;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace Nordalix.Ladi
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(false)]
    public class UserOld : ADObjectOld
    {
        public UserOld(string path)
            : base(path)
        {
        }
        public UserOld(string domain, string username)
            : base(domain, username)
        {
        }
        public UserOld(byte[] sid)
            : base(sid)
        {
        }

    }
}
