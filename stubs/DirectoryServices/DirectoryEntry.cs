// Stand-in for System.DirectoryServices.DirectoryEntry over the LDIF directory (see Directory.cs).
// LDAP:// and GC:// paths reach the domains' entries; WinNT://MACHINE/NAME[,class] and
// WinNT://MACHINE,computer reach the local accounts, with the properties Name, FullName and
// objectSid. Invoke("members") on a local group gives objects that pass as ADSI's IADsMembers
// and IADs, which this assembly cannot reference, through a RealProxy.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal readonly Directory _directory = Directory.Load();
        internal readonly LdifEntry _entry;
        private readonly bool _local;

        public DirectoryEntry(string path)
        {
            Path = path;
            _local = path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase);
            if (!_local)
            {
                // The path is resolved and fails at once here, whereas the real DirectoryEntry
                // binds lazily and throws only when the object is first used.
                _entry = _directory.Resolve(path);
            }
            else if (!path.EndsWith(",computer", StringComparison.OrdinalIgnoreCase))
            {
                string name = path.Substring(8).Split(',')[0].Split('/').Last();
                _entry = _directory.FindLocal(name);
                if (_entry == null)
                {
                    throw new Runtime.InteropServices.COMException("The user name could not be found.");
                }
            }
        }

        public DirectoryEntry(object adsObject)
            : this(((AdsObject)RemotingServices.GetRealProxy(adsObject)).Entry.Path)
        {
        }

        public string Path { get; private set; }

        /// <summary>
        /// The class of a local account, as WinNT gives it.
        /// </summary>
        public string SchemaClassName
        {
            get { return _entry.Is("group") ? "Group" : "User"; }
        }

        public PropertyCollection Properties
        {
            get
            {
                PropertyCollection properties = new PropertyCollection();
                if (_local)
                {
                    properties.Add("Name", new List<object> { _entry.Name });
                    properties.Add("FullName", _directory.Values(_entry, "fullName"));
                    properties.Add("objectSid", _directory.Values(_entry, "objectSid"));
                }
                else
                {
                    foreach (string name in _entry.Attributes.Keys.Concat(new[] { "distinguishedName" }))
                    {
                        properties.Add(name, _directory.Values(_entry, name));
                    }
                }
                return properties;
            }
        }

        public IEnumerable Children
        {
            get
            {
                // Every local account of the machine is listed whatever this entry is, whereas the
                // real property gives this entry's own children.
                string machine = Path.Substring(8).Split(',')[0];
                return _directory.Entries.Where(e => e.Domain.Length == 0).Select(e => new DirectoryEntry("WinNT://" + machine + "/" + e.Name)).ToList();
            }
        }

        public object Invoke(string methodName, params object[] args)
        {
            // Only "members" on a local group is served, and any other call throws
            // NotSupportedException, whereas the real Invoke calls the named ADSI method.
            if (methodName != "members" || !_local || !_entry.Is("group"))
            {
                throw new NotSupportedException(methodName);
            }
            string prefix = Path.Substring(0, Path.LastIndexOf('/') + 1);
            return new AdsObject(null, _directory.Members(_entry).Select(m => new DirectoryEntry(prefix + m.Name))).GetTransparentProxy();
        }

        /// <summary>
        /// Does nothing here, whereas the real Dispose releases the bound ADSI object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> _properties = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                return _properties.TryGetValue(propertyName, out values) ? values : new PropertyValueCollection(new List<object>());
            }
        }

        internal void Add(string propertyName, List<object> values)
        {
            _properties[propertyName] = new PropertyValueCollection(values);
        }
    }

    public class PropertyValueCollection : CollectionBase
    {
        internal PropertyValueCollection(List<object> values)
        {
            values.ForEach(v => InnerList.Add(v));
        }

        public object this[int index]
        {
            get { return InnerList[index]; }
        }

        /// <summary>
        /// Null without values, the value itself for one, an array for several.
        /// </summary>
        public object Value
        {
            get { return Count == 0 ? null : Count == 1 ? InnerList[0] : InnerList.ToArray(); }
        }
    }

    /// <summary>
    /// An ADSI object as the COM caller sees it: an entry (IADs: Class) or a group's
    /// members (IADsMembers: GetEnumerator).
    /// </summary>
    internal class AdsObject : RealProxy, IRemotingTypeInfo
    {
        public readonly DirectoryEntry Entry;
        private readonly IEnumerable<DirectoryEntry> _members;

        public AdsObject(DirectoryEntry entry, IEnumerable<DirectoryEntry> members)
            : base(typeof(MarshalByRefObject))
        {
            Entry = entry;
            _members = members;
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.Name == (_members == null ? "IADs" : "IADsMembers");
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            object result;
            switch (call.MethodName)
            {
                case "get_Class":
                    result = Entry.SchemaClassName;
                    break;
                case "GetEnumerator":
                    result = _members.Select(m => new AdsObject(m, null).GetTransparentProxy()).ToList().GetEnumerator();
                    break;
                default:
                    throw new NotSupportedException(call.MethodName);
            }
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
