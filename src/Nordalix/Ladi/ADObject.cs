/*
 * Holds the common attributes of a directory object. SetDefaultProperties fills them in one pass
 * from a SearchResult, and they are then exposed read-only. Domain, LDAPPath, GCPath and
 * WindowsAccount are not stored: they are recomputed from the distinguished name on every read, so
 * they are only meaningful once SetDefaultProperties has set it.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Xml;

namespace Nordalix.Ladi
{
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.ComVisible(false)]
	public class ADObject
	{
		protected string _cn = string.Empty;
		protected string _displayName = string.Empty;
		protected string _distinguishedName = string.Empty;
		protected Dictionary<string, Group> _memberOf = new Dictionary<string, Group>();
		protected string _name = string.Empty;
		protected string _objectSid = string.Empty;
		protected string _sAMAccountName = string.Empty;
		protected XmlDocument _xmlDoc;

		public ADObject() { }

		public string CN
		{
			get { return _cn; }
		}

		public string DisplayName
		{
			get { return _displayName; }
		}
		public string DistinguishedName
		{
			get { return _distinguishedName; }
		}

		/// <summary>
		/// Takes everything after the first ",dc=" in the lowercased distinguished name and turns
		/// the separators into dots. For example, "CN=Ann,OU=Staff,DC=Sub,DC=Example,DC=Local"
		/// gives "sub.example.local".
		/// </summary>
		public string Domain
		{
			get
			{
				return ADDomain.GetDomainFromDistinguishedName(DistinguishedName);
			}
		}

		protected string LDAPPath
		{
			get { return @"LDAP://dc=" + Domain.Replace(".", ",dc="); }
		}

		protected string GCPath
		{
			get { return @"GC://dc=" + Domain.Replace(".", ",dc="); }
		}

		protected Dictionary<string, Group> MemberOf
		{
			get { return _memberOf; }
		}

		public string ObjectSid
		{
			get { return _objectSid; }
		}

		public string SAMAccountName
		{
			get { return _sAMAccountName; }
		}

		public string WindowsAccount
		{
			get { return Extensions.stringExtensions.Extract(Domain, ".", 0) + @"\" + SAMAccountName; }
		}

		/// <summary>
		/// Each field takes the first value of its attribute as GetProperty returns it. Subclasses
		/// can override this to read further attributes.
		/// </summary>
		protected virtual void SetDefaultProperties(SearchResult result, string[] properties = null)
		{
			_cn = Extensions.SearchResultExtensions.GetProperty(result, Extensions.ADProperty.CN, 0);
			_displayName = Extensions.SearchResultExtensions.GetProperty(result, Extensions.ADProperty.DisplayName, 0);
			_distinguishedName = Extensions.SearchResultExtensions.GetProperty(result, Extensions.ADProperty.DistinguishedName, 0);
			_name = Extensions.SearchResultExtensions.GetProperty(result, Extensions.ADProperty.Name, 0);
			_objectSid = Extensions.SearchResultExtensions.GetProperty(result, Extensions.ADProperty.ObjectSid, 0);
			_sAMAccountName = Extensions.SearchResultExtensions.GetProperty(result, Extensions.ADProperty.SAMAccountName, 0);
		}
	}
}
