// Stand-in for System.DirectoryServices.DirectorySearcher over the LDIF directory (see
// Directory.cs): searches the subtree of its root's entry with an LDAP filter (an LDAP:// root
// within its own domain, a GC:// root into the child domains too, as a global catalog does), and
// returns the loaded properties that each entry has, plus adspath, under lowercase names.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace System.DirectoryServices
{
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            _searchRoot = searchRoot;
            PropertiesToLoad = new StringCollection();
        }

        public bool CacheResults { get; set; }

        /// <summary>
        /// Has no default here, whereas the real searcher starts with (objectClass=*).
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// PageSize and CacheResults are stored but never read: FindAll returns every match at
        /// once, whereas a real search without a page size stops at the server's page limit.
        /// </summary>
        public int PageSize { get; set; }

        public StringCollection PropertiesToLoad { get; private set; }

        public int SizeLimit { get; set; }

        public SearchResultCollection FindAll()
        {
            Directory directory = _searchRoot._directory;
            Func<LdifEntry, bool> test = directory.ParseFilter(Filter);
            string scheme = _searchRoot.Path.Substring(0, _searchRoot.Path.IndexOf("://") + 3);
            IEnumerable<LdifEntry> found = directory.Subtree(_searchRoot._entry).Where(e => scheme == "GC://" || e.Domain == _searchRoot._entry.Domain).Where(test);
            if (SizeLimit > 0)
            {
                found = found.Take(SizeLimit);
            }
            return new SearchResultCollection(found.Select(e => new SearchResult(directory, e, scheme + e.Dn, PropertiesToLoad.Cast<string>())).ToList());
        }

        public SearchResult FindOne()
        {
            SearchResultCollection results = FindAll();
            return results.Count == 0 ? null : results[0];
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : ReadOnlyCollectionBase, IDisposable
    {
        internal SearchResultCollection(List<SearchResult> results)
        {
            InnerList.AddRange(results);
        }

        public SearchResult this[int index]
        {
            get { return (SearchResult)InnerList[index]; }
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        internal SearchResult(Directory directory, LdifEntry entry, string path, IEnumerable<string> propertiesToLoad)
        {
            Properties = new ResultPropertyCollection();
            foreach (string name in propertiesToLoad.Select(n => n.ToLower()).Distinct())
            {
                List<object> values = directory.Values(entry, name);
                if (values.Count > 0)
                {
                    Properties.Add(name, new ResultPropertyValueCollection(values));
                }
            }
            Properties.Add("adspath", new ResultPropertyValueCollection(new List<object> { path }));
        }

        public ResultPropertyCollection Properties { get; private set; }
    }

    public class ResultPropertyCollection : DictionaryBase
    {
        public ResultPropertyValueCollection this[string name]
        {
            get { return (ResultPropertyValueCollection)InnerHashtable[name.ToLower()] ?? new ResultPropertyValueCollection(new List<object>()); }
        }

        public bool Contains(string propertyName)
        {
            return InnerHashtable.Contains(propertyName.ToLower());
        }

        internal void Add(string name, ResultPropertyValueCollection values)
        {
            InnerHashtable[name] = values;
        }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(List<object> values)
        {
            InnerList.AddRange(values);
        }

        public object this[int index]
        {
            get { return InnerList[index]; }
        }

        public bool Contains(object value)
        {
            return InnerList.Contains(value);
        }
    }
}
