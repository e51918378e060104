/*
 * Describes an account that lives either in a domain or in the local machine's account database.
 * It can be built from a path, a binary SID, a domain plus account name, or a saved XML node. Only
 * for local accounts do the SID and name constructors bind a WinNT entry to fill in the path, SID
 * and display name. IsLocalAccount decides this by comparing Domain with the machine name and
 * remembers the answer, so Domain must be set before its first call. Type is taken from the
 * runtime class name and lets subclasses reuse the constructors while still checking the account
 * kind.
 */
using System;
using System.Xml;

namespace Nordalix.Ladi
{
	[System.Runtime.InteropServices.ComVisible(false)]
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	public class ADObjectOld
	{
		private string _displayName = string.Empty;
		private string _distinguishedName = string.Empty;
		private System.DirectoryServices.DirectoryEntry _directoryEntry;
		private string _domain = string.Empty;
		private string _domainPath = string.Empty;
		private bool _isLocalAccount;
		private bool _isLocalAccountInit;
		private string _sAMAccountName = string.Empty;
		protected SID _SID;

		public ADObjectOld(string path)
		{
			if (path.Length > 8 && path.Substring(0, 8) == "WinNT://")
			{
				DistinguishedName = path;
			}
			else if (path.Length > 7 && path.Substring(0, 7).ToUpper() == "LDAP://")
			{
				DistinguishedName = path.Substring(7, path.Length - 7);
			}
			else
			{
				DistinguishedName = path;
			}
		}

		public ADObjectOld(byte[] sid)
		{
			SID = new SID(sid);
			string type = string.Empty;
			// _domain and _sAMAccountName are passed by ref, which lets the lookup fill them
			// before IsLocalAccount below reads Domain.
			ADSearch.GetAccountFromSid(SID.ToString(), ref _domain, ref _sAMAccountName, ref type);
			// The base type name "adobjectold" accepts any kind of account; a subclass only accepts
			// a SID of its own kind.
			if (Type != "adobjectold" && Type != type + "old")
			{
				string errorMessage = "The object \"" + new SID(sid).ToString() + "\" is a " + type + " and not a " + Type + ".";
				Logger.LogError(errorMessage);
				throw new ArgumentException(errorMessage);
			}
			if (IsLocalAccount())
			{
				_directoryEntry = new System.DirectoryServices.DirectoryEntry("WinNT://" + Domain + "/" + SAMAccountName);
				DistinguishedName = _directoryEntry.Path;
				DisplayName = _directoryEntry.Properties["FullName"][0].ToString();
			}
		}

		public ADObjectOld(string domain, string username)
		{
			Domain = domain;
			SAMAccountName = username;
			Logger.LogDebug("Creating " + Type + "... (Domain='" + domain + "', username='" + SAMAccountName + "')");
			try
			{
				if (IsLocalAccount())
				{
					_directoryEntry = new System.DirectoryServices.DirectoryEntry("WinNT://" + Domain + "/" + SAMAccountName);
					SID = new SID((byte[])_directoryEntry.Properties["objectSid"][0]);
					// Replaces the caller's domain with the lowercased machine name, because
					// GetDomain maps any WinNT path to the local computer.
					Domain = GetDomain(_directoryEntry);
					DistinguishedName = _directoryEntry.Path;
					DisplayName = _directoryEntry.Properties["FullName"][0].ToString();
				}
			}
			catch (Exception ex)
			{
				// A failure while binding or reading the entry, such as a missing FullName value,
				// is logged and rethrown with the original exception as inner exception.
				string errorMessage = "Failed to create the " + Type + ".";
				Logger.LogError(errorMessage + " (" + ex.Message + ")");
				throw new InvalidProgramException(errorMessage, ex);
			}
			Logger.LogDebug("The " + Type + " (Domain='" + domain + "', username='" + SAMAccountName + "') was successfully created." + "SID: " + SID + ", Domain: " + Domain + ", DistinguishedName: " + DistinguishedName + ", DisplayName: " + DisplayName);
		}

		public ADObjectOld(XmlNode node)
		{
			// A null node leaves every string at its empty default and leaves SID null.
			if (node != null)
			{
				SID = new SID(node.Attributes["objectSid"].Value);
				DistinguishedName = node.Attributes["distinguishedName"].Value;
				Domain = node.Attributes["domain"].Value;
				SAMAccountName = node.Attributes["sAMAccountName"].Value;
				DisplayName = node.Attributes["displayName"].Value;
			}
		}

		protected string ADPath
		{
			get
			{
				string ADPath = string.Empty;
				if (IsLocalAccount())
				{
					ADPath = @"WinNT://" + Domain;
				}
				else
				{
					ADPath = Domain.Replace(".", @",DC=");
					if (ADPath.Length >= 3 && ADPath.Substring(0, 3).ToLower() == "dc=")
					{
						ADPath = @"LDAP://" + ADPath;
					}
					else
					{
						ADPath = @"LDAP://DC=" + ADPath;
					}
				}
				return ADPath;
			}
		}

		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}
		public string DistinguishedName
		{
			get { return _distinguishedName; }
			set { _distinguishedName = value; }
		}

		public string Domain
		{
			get { return _domain; }
			set { _domain = value; }
		}

		public string ForeignDistinguishedName(string domain)
		{
			// Names this object's entry in another domain, so "example.local" gives "CN=<SID
			// text>,CN=ForeignSecurityPrincipals,DC=example,DC=local". SID must be set before this
			// is called.
			return "CN=" + SID.ToString() + @",CN=ForeignSecurityPrincipals,DC=" + domain.Replace(".", ",DC=");
		}

		public string SAMAccountName
		{
			get { return _sAMAccountName; }
			set { _sAMAccountName = value; }
		}

		public SID SID
		{
			get { return _SID; }
			set { _SID = value; }
		}

		public string WindowsAccount
		{

			get { return Extensions.stringExtensions.Extract(Domain, ".", 0) + @"\" + SAMAccountName; }

		}

		private string GetDomain(System.DirectoryServices.DirectoryEntry directoryEntry)
		{
			string domain = string.Empty;
			if (directoryEntry.Path.Length > 8 && directoryEntry.Path.Substring(0, 8).ToUpper() == "WINNT://")
			{
				domain = ADDomain.GetLocalComputer();
			}
			else
			{
				string distinguishedName = directoryEntry.Properties["distinguishedName"][0].ToString();
				// IndexOf finds the first ",DC=", so everything after the first DC label becomes
				// the domain, e.g. "CN=x,DC=a,DC=b" gives "a.b".
				int first_dc = distinguishedName.ToUpper().IndexOf(",DC=");
				domain = distinguishedName.Substring(0 + first_dc + 4, distinguishedName.Length - first_dc - 4);
				domain = domain.Replace(",DC=", ".");
			}
			return domain;
		}

		public string Type
		{
			get
			{
				// Yields the last dot-separated part of the lowercased full type name, so
				// "nordalix.ladi.groupold" gives "groupold". Reversing, taking part 0 and
				// reversing back avoids counting the dots.
				string className = this.GetType().ToString().ToLower();
				className = Extensions.stringExtensions.Reverse(className);
				return Extensions.stringExtensions.Reverse(Extensions.stringExtensions.Extract(className, ".", 0));

			}


		}

		public bool IsLocalAccount()
		{
			// The result is computed once, so changing Domain afterwards does not change it.
			if (!_isLocalAccountInit)
			{
				_isLocalAccountInit = true;
				_isLocalAccount = (ADDomain.GetLocalComputer() == Domain.ToLower());
			}
			return _isLocalAccount;
		}
	}
}
