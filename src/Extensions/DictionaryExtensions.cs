/*
 * Keeps dictionaries of Group and User objects keyed by distinguished name, so callers add and
 * test by object rather than by key. A null object, an empty name or a name already present is
 * silently skipped, so the first object added under a name wins.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Nordalix.Ladi;
namespace Extensions
{
    [ComVisible(false)]
    [ClassInterface(ClassInterfaceType.None)]
    public static class DictionaryExtensions
    {
        public static void Add(this Dictionary<string, Group> dict, Group group)
        {
            if (group != null && !string.IsNullOrEmpty(group.DistinguishedName) && !(dict.ContainsKey(group.DistinguishedName)))
                dict.Add(group.DistinguishedName, group);
        }

        public static bool Contains(this Dictionary<string, Group> dict, Group group)
        {
            return group != null && !string.IsNullOrEmpty(group.DistinguishedName) && dict.ContainsKey(group.DistinguishedName);
        }

        public static void Add(this Dictionary<string, User> dict, User user)
        {
            if (user != null && !string.IsNullOrEmpty(user.DistinguishedName) && !(dict.ContainsKey(user.DistinguishedName)))
                dict.Add(user.DistinguishedName, user);
        }
	}
}
