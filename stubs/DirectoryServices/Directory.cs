// Stand-in for Active Directory and ADSI, which are not on this machine: the directory is the
// LDIF file named by the setting LADI_DIRECTORY ("dn: ..." then "attribute: value" lines, a blank
// line between entries). Entries whose DN has no DC= part are the local accounts of this machine.
// objectSid is written as text and served as the binary SID; memberOf is the back-link of the
// groups' member values; name and the RDN attribute come from the DN, as in Active Directory.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    internal class LdifEntry
    {
        public string Dn;
        public Dictionary<string, List<string>> Attributes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public string Name
        {
            get { return Dn.Split(',')[0].Split(new[] { '=' }, 2)[1]; }
        }

        public string Domain
        {
            get { return string.Join(".", Dn.Split(',').Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3))).ToLower(); }
        }

        public bool Is(string objectClass)
        {
            return Text("objectClass").Any(c => c.Equals(objectClass, StringComparison.OrdinalIgnoreCase));
        }

        public List<string> Text(string attribute)
        {
            List<string> values;
            return Attributes.TryGetValue(attribute, out values) ? values : new List<string>();
        }
    }

    internal class Directory
    {
        public List<LdifEntry> Entries = new List<LdifEntry>();

        public static Directory Load()
        {
            Directory directory = new Directory();
            LdifEntry entry = null;
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("LADI_DIRECTORY")))
            {
                int colon = line.IndexOf(": ");
                if (line.StartsWith("#") || colon < 0)
                {
                    entry = line.Trim().Length == 0 ? null : entry;
                    continue;
                }
                string name = line.Substring(0, colon), value = line.Substring(colon + 2);
                if (name == "dn")
                {
                    entry = new LdifEntry { Dn = value };
                    directory.Entries.Add(entry);
                    string[] rdn = value.Split(',')[0].Split(new[] { '=' }, 2);
                    entry.Attributes["name"] = new List<string> { rdn[1] };
                    entry.Attributes[rdn[0]] = new List<string> { rdn[1] };
                }
                else if (entry != null)
                {
                    if (!entry.Attributes.ContainsKey(name))
                    {
                        entry.Attributes[name] = new List<string>();
                    }
                    entry.Attributes[name].Add(value);
                }
            }
            return directory;
        }

        public LdifEntry Find(string dn)
        {
            return Entries.FirstOrDefault(e => e.Dn.Equals(dn, StringComparison.OrdinalIgnoreCase));
        }

        public LdifEntry FindDomain(string name)
        {
            return Entries.FirstOrDefault(e => e.Dn.Split(',').All(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)) && e.Domain == name.ToLower());
        }

        public LdifEntry FindLocal(string name)
        {
            return Entries.FirstOrDefault(e => e.Domain.Length == 0 && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolves an LDAP:// or GC:// path (a domain name or a DN) to its entry; a domain or
        /// object that the file lacks fails as ADSI does.
        /// </summary>
        public LdifEntry Resolve(string path)
        {
            string target = path.Substring(path.IndexOf("://") + 3);
            LdifEntry entry = target.Contains("=") ? Find(target) : FindDomain(target);
            if (entry == null)
            {
                string domain = target.Contains("=") ? new LdifEntry { Dn = target }.Domain : target;
                throw new COMException(FindDomain(domain) == null ? "The server is not operational." : "There is no such object on the server.");
            }
            return entry;
        }

        public IEnumerable<LdifEntry> Subtree(LdifEntry root)
        {
            return Entries.Where(e => e == root || e.Dn.EndsWith("," + root.Dn, StringComparison.OrdinalIgnoreCase));
        }

        public List<LdifEntry> Members(LdifEntry group)
        {
            return group.Text("member").Select(Find).Where(e => e != null).ToList();
        }

        /// <summary>
        /// The values as ADSI gives them: objectSid binary, primaryGroupID an int, memberOf the
        /// back-link, distinguishedName the DN, the rest as strings.
        /// </summary>
        public List<object> Values(LdifEntry entry, string attribute)
        {
            switch (attribute.ToLower())
            {
                case "distinguishedname":
                    return new List<object> { entry.Dn };
                case "memberof":
                    return Entries.Where(g => g.Text("member").Any(m => m.Equals(entry.Dn, StringComparison.OrdinalIgnoreCase))).Select(g => (object)g.Dn).ToList();
                case "objectsid":
                    return entry.Text(attribute).Select(s => (object)SidToBinary(s)).ToList();
                case "primarygroupid":
                    return entry.Text(attribute).Select(s => (object)int.Parse(s)).ToList();
                default:
                    return entry.Text(attribute).Cast<object>().ToList();
            }
        }

        public static byte[] SidToBinary(string sid)
        {
            string[] parts = sid.Split('-');
            byte[] binary = new byte[8 + 4 * (parts.Length - 3)];
            binary[0] = byte.Parse(parts[1]);
            binary[1] = (byte)(parts.Length - 3);
            byte[] authority = BitConverter.GetBytes(long.Parse(parts[2]));
            for (int i = 0; i < 6; i++)
            {
                binary[7 - i] = authority[i];
            }
            for (int i = 3; i < parts.Length; i++)
            {
                BitConverter.GetBytes(uint.Parse(parts[i])).CopyTo(binary, 8 + 4 * (i - 3));
            }
            return binary;
        }

        public static string SidToText(byte[] binary)
        {
            StringBuilder text = new StringBuilder("S-" + binary[0]);
            long authority = 0;
            for (int i = 2; i < 8; i++)
            {
                authority = (authority << 8) | binary[i];
            }
            text.Append("-" + authority);
            for (int i = 8; i + 4 <= binary.Length; i += 4)
            {
                text.Append("-" + BitConverter.ToUInt32(binary, i));
            }
            return text.ToString();
        }

        /// <summary>
        /// Builds a test from an LDAP filter: &amp;, |, equality, presence and substrings, with
        /// \hh escapes, compared without regard to case. A binary value also matches its SID text.
        /// </summary>
        public Func<LdifEntry, bool> ParseFilter(string filter)
        {
            int position = 0;
            return ParseFilter(filter, ref position);
        }

        private Func<LdifEntry, bool> ParseFilter(string filter, ref int position)
        {
            Func<LdifEntry, bool> test;
            char op = filter[++position];
            if (op == '&' || op == '|')
            {
                List<Func<LdifEntry, bool>> parts = new List<Func<LdifEntry, bool>>();
                position++;
                while (filter[position] == '(')
                {
                    parts.Add(ParseFilter(filter, ref position));
                }
                test = op == '&' ? (Func<LdifEntry, bool>)(e => parts.All(p => p(e))) : e => parts.Any(p => p(e));
            }
            else
            {
                int end = filter.IndexOf(')', position);
                string item = filter.Substring(position, end - position);
                position = end;
                string attribute = item.Substring(0, item.IndexOf('='));
                string value = item.Substring(attribute.Length + 1);
                Regex pattern = new Regex("^" + string.Join(".*", value.Split('*').Select(p => Regex.Escape(Unescape(p)))) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                test = e => Values(e, attribute).Any(v => pattern.IsMatch(v is byte[] ? SidToText((byte[])v) : v.ToString()));
            }
            position++;
            return test;
        }

        private static string Unescape(string value)
        {
            return Regex.Replace(value, @"\\([0-9a-fA-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
        }
    }
}
