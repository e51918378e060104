// Stand-in for System.DirectoryServices.ActiveDirectory over the LDIF directory (see
// Directory.cs). The current domain is the one named by USERDNSDOMAIN, as Windows sets it on a
// machine joined to a domain; unset, the machine is in no domain. Each domain is its own forest,
// and its trusts are its trustedDomain entries (trustPartner, trustDirection 1, 2 or 3).
using System.Collections;
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Domain = 0
    }

    public enum TrustDirection
    {
        Inbound = 1,
        Outbound = 2,
        Bidirectional = 3
    }

    public class DirectoryContext
    {
        /// <summary>
        /// contextType is ignored here, whereas the real DirectoryContext keeps it as its
        /// ContextType property.
        /// </summary>
        public DirectoryContext(DirectoryContextType contextType, string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Domain : IDisposable
    {
        private readonly Directory _directory;
        private readonly LdifEntry _entry;

        private Domain(Directory directory, LdifEntry entry)
        {
            _directory = directory;
            _entry = entry;
        }

        public string Name
        {
            get { return _entry.Domain; }
        }

        public Forest Forest
        {
            get { return new Forest(this); }
        }

        public static Domain GetCurrentDomain()
        {
            string name = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            if (string.IsNullOrEmpty(name))
            {
                throw new ActiveDirectoryOperationException("Current security context is not associated with an Active Directory domain or forest.");
            }
            return GetDomain(new DirectoryContext(DirectoryContextType.Domain, name));
        }

        public static Domain GetDomain(DirectoryContext context)
        {
            Directory directory = Directory.Load();
            LdifEntry entry = directory.FindDomain(context.Name);
            if (entry == null)
            {
                throw new ActiveDirectoryObjectNotFoundException("The specified domain does not exist or cannot be contacted.");
            }
            return new Domain(directory, entry);
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + _entry.Dn);
        }

        public TrustRelationshipInformationCollection GetAllTrustRelationships()
        {
            return new TrustRelationshipInformationCollection(_directory.Subtree(_entry).Where(e => e.Is("trustedDomain")).Select(e =>
                new TrustRelationshipInformation(Name, e.Text("trustPartner")[0].ToLower(), (TrustDirection)int.Parse(e.Text("trustDirection")[0]))));
        }

        public void Dispose()
        {
        }
    }

    public class Forest
    {
        private readonly Domain _root;

        internal Forest(Domain root)
        {
            _root = root;
        }

        public string Name
        {
            get { return _root.Name; }
        }

        public static Forest GetCurrentForest()
        {
            return Domain.GetCurrentDomain().Forest;
        }

        public TrustRelationshipInformationCollection GetAllTrustRelationships()
        {
            // Here the forest's trusts are the same list as its root domain's trusts, whereas in
            // .NET the forest's call returns only the forest's trusts with other forests.
            return _root.GetAllTrustRelationships();
        }
    }

    /// <summary>
    /// Unlike the .NET class, this one has no TrustType property.
    /// </summary>
    public class TrustRelationshipInformation
    {
        internal TrustRelationshipInformation(string sourceName, string targetName, TrustDirection trustDirection)
        {
            SourceName = sourceName;
            TargetName = targetName;
            TrustDirection = trustDirection;
        }

        public string SourceName { get; private set; }

        public string TargetName { get; private set; }

        public TrustDirection TrustDirection { get; private set; }
    }

    public class TrustRelationshipInformationCollection : ReadOnlyCollectionBase
    {
        internal TrustRelationshipInformationCollection(System.Collections.Generic.IEnumerable<TrustRelationshipInformation> trusts)
        {
            InnerList.AddRange(trusts.ToList());
        }
    }

    public class ActiveDirectoryOperationException : Exception
    {
        public ActiveDirectoryOperationException(string message)
            : base(message)
        {
        }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message)
            : base(message)
        {
        }
    }
}
