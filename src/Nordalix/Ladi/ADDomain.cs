using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Nordalix.Ladi
{
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.ComVisible(false)]
	public class ADDomain
	{
		public ADDomain() { }
		/// <summary>
		/// Checks if a domain exists.
		/// </summary>
		/// <param name="Domain">
		/// The domain to check.
		/// </param>
		/// <returns>
		/// True if the domain exists, false if it does not.
		/// </returns>
		public static bool DomainExists(string Domain)
		{
			/* Check the XML from the registry/AD */
			XmlDocument xml = new XmlDocument();
			xml.LoadXml(GetDomains());
			// XPath 1.0 has no lower-case function, so translate folds the stored name to match
			// the lowercased argument. The name is inserted unescaped, so a quote in it breaks the
			// expression.
			XmlNode domainRoot = xml.SelectSingleNode("domains/domain[translate(@name, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')='" + Domain.ToLower() + "']");
			if (domainRoot == null)
			{
				return false;
			}
			else
			{
				return true;
			}
		}
		/// <summary>
		///  Gives the ADPath for the domain.
		/// </summary>
		/// <param name="Domain">
		///  The domain to give the ADPath for
		/// </param>
		/// <returns>
		///  The ADPath for the specified domain
		/// </returns>
		public static string GetADPath(string Domain)
		{
			string ADPath = string.Empty;
			// The machine name, alone or followed by a dot, is treated as local, so "pc1" and
			// "pc1.example.local" both map to the WinNT provider for "pc1".
			if (Domain.ToLower() == GetLocalComputer() || Domain.ToLower().StartsWith(GetLocalComputer() + "."))
			{
				ADPath = @"WinNT://" + GetLocalComputer();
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
		/// <summary>
		/// Returns a string with XML representations of all the domains (that are possible to access)
		/// </summary>
		public static string GetAllDomains()
		{
			SortedList domainList = new SortedList();
			// The value marks whether a domain's trusts still need listing: 1 means done, 0 means
			// pending for IterateDomains. The local machine has no trusts, so it starts at 1.
			domainList.Add(GetLocalComputer(), 1);
			bool hasFullAccess = false;
			// Only a machine joined to a domain gets trust discovery; otherwise the list holds
			// just the machine.
			if (GetCurrentDomain().Length > 0 && !domainList.ContainsKey(GetCurrentDomain()))
			{
				domainList.Add(GetCurrentDomain(), 0);
				hasFullAccess = true;
			}
			ADTrusts trusts = new ADTrusts();
			if (hasFullAccess)
			{
				/* Get domains in the current forest */
				try
				{
					// Keys are lowercased before lookup because SortedList keys here are case
					// sensitive and trust names may differ in case.
					TrustRelationshipInformationCollection relationshipCollection = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().GetAllTrustRelationships();
					foreach (TrustRelationshipInformation relationship in relationshipCollection)
					{
						trusts.AddIfNotExists(relationship);
						if (!domainList.ContainsKey(relationship.SourceName.ToLower()))
						{
							domainList.Add(relationship.SourceName.ToLower(), 0);
						}
						if (!domainList.ContainsKey(relationship.TargetName.ToLower()))
						{
							domainList.Add(relationship.TargetName.ToLower(), 0);
						}
					}
				}
				catch (Exception e)
				{
					string errorMessage = "Failed to list domain trusts in current forest.";
					Logger.LogError(errorMessage + " (" + e.Message + ").");
					throw new InvalidProgramException(errorMessage, e);
				}
				/* Get outside trusts in the current and other forests */
				try
				{
					TrustRelationshipInformationCollection relationshipCollection = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest().GetAllTrustRelationships();
					foreach (TrustRelationshipInformation relationship in relationshipCollection)
					{
						trusts.AddIfNotExists(relationship);
						if (!domainList.ContainsKey(relationship.SourceName.ToLower()))
						{
							domainList.Add(relationship.SourceName.ToLower(), 0);
						}
						if (!domainList.ContainsKey(relationship.TargetName.ToLower()))
						{
							domainList.Add(relationship.TargetName.ToLower(), 0);
						}
					}
				}
				catch (Exception e)
				{
					string errorMessage = "Failed to list domain trusts in external forests.";
					Logger.LogError(errorMessage + " (" + e.Message + ").");
					throw new InvalidProgramException(errorMessage, e);
				}
				/* Iterate through found domains to check if all of their trusts has been listed */
				IterateDomains(trusts, domainList);
			}
			XmlDocument xml = Global.GetResourceXML("domain.xml");
			for (int i = 0; i < domainList.Count; i++)
			{
				XmlElement e = xml.CreateElement("domain");
				object key = domainList.GetKey(i);
				e.SetAttribute("name", key.ToString().ToLower());
				string sid = string.Empty;
				// Every other domain is contacted to read its SID; an unreachable domain is listed
				// without it.
				if (key.ToString().ToLower() != GetLocalComputer().ToLower())
				{
					DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, key.ToString());
					try
					{
						System.DirectoryServices.ActiveDirectory.Domain remoteDomain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(context);
						System.DirectoryServices.DirectoryEntry remoteDomainEntry = remoteDomain.GetDirectoryEntry();
						sid = SID.ConvertSIDBinary2Text((byte[])remoteDomainEntry.Properties["objectSid"].Value);
						remoteDomainEntry.Dispose();
						remoteDomain.Dispose();
					}
					catch (Exception ex)
					{
						Logger.LogError("The SID of the domain " + key + " could not be read (" + ex.Message + ").");
					}
				}
				e.SetAttribute("objectsid", sid);
				xml.DocumentElement.AppendChild(e);
			}
			for (int i = 0; i < trusts.Count; i++)
			{
				XmlElement element = xml.CreateElement("trust");
				element.SetAttribute("source", trusts[i].SourceDomain);
				element.SetAttribute("target", trusts[i].TargetDomain);
				element.SetAttribute("direction", trusts[i].Direction.ToString());
				xml.DocumentElement.AppendChild(element);
			}

			// Unlike GetDomains, this result is not cached and also lists trust elements.
			return xml.InnerXml;
		}
		/// <summary>
		/// Gives the current domain of the machine that runs the script
		/// </summary>
		/// <returns>
		/// The current domain (else returns empty string)
		/// </returns>
		public static string GetCurrentDomain()
		{
			string domain = string.Empty;
			try
			{
				domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name.ToLower();
			}
			catch (Exception e)
			{
				string error = "The current domain name could not be retrieved,";
				// Failure is expected when the machine is not in a domain, so it is logged at
				// debug level and an empty string is returned.
				Logger.LogDebug(string.Format("{0}, {1}", error, e.Message));
			}
			return domain;
		}
		/// <summary>
		///  Gives the name of the current forest
		/// </summary>
		/// <returns>
		///  The forest name
		/// </returns>
		public static string GetCurrentForest()
		{
			string forest = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Forest.Name;
			return forest;
		}
		/// <summary>
		/// Gives the topdomain for the current domain
		/// </summary>
		/// <returns>
		/// If the domain is "sub.example.local", "example.local" is returned
		/// </returns>
		public static string GetCurrentTopDomain()
		{
			return GetTopDomain(GetCurrentDomain());
		}
		/// <summary>
		/// Gets the domain name that fits with the specified sid
		/// </summary>
		/// <param name="sid">
		/// The sid to check agains
		/// </param>
		/// <returns>
		/// If a domain fits, the domain name is returned (else string.Empty)
		/// </returns>
		public static string GetDomain(string sid)
		{
			string domain = string.Empty;
			// Drops the final RID to get the domain SID, e.g. "S-1-5-21-1-2-3-500" gives
			// "S-1-5-21-1-2-3".
			string sid_strip = sid.Substring(0, sid.LastIndexOf("-"));
			XmlDocument xml = new XmlDocument();
			xml.LoadXml(GetDomains());
			XmlNode domainRoot = xml.SelectSingleNode("domains/domain[@objectsid='" + sid_strip + "']");
			if (domainRoot != null)
			{
				domain = domainRoot.Attributes["name"].Value;
			}
			return domain;
		}

		/// <summary>
		/// Return the domain name from a DirectoryEntry object.
		/// </summary>
		/// <param name="directoryEntry">
		/// A DirectoryEntry object containing a path to a object in Active Directory
		/// </param>
		/// <returns>
		/// The domain name of the object
		/// </returns>
		public static string GetDomain(DirectoryEntry directoryEntry)
		{
			string domain = string.Empty;
			// For WinNT entries the domain is always the local machine; LDAP entries read their
			// distinguished name.
			if (directoryEntry.Path.Length >= 8 && directoryEntry.Path.Substring(0, 8).ToUpper() == "WINNT://")
			{
				domain = GetLocalComputer();
			}
			else
			{
				string distinguishedName = directoryEntry.Properties["distinguishedName"][0].ToString();
				int first_dc = distinguishedName.ToUpper().IndexOf(",DC=");
				domain = distinguishedName.Substring(0 + first_dc + 4, distinguishedName.Length - first_dc - 4);
				domain = domain.Replace(",DC=", ".");
			}
			return domain.ToLower();
		}

		/// <summary>
		/// Finds the domain in distinguished name
		/// </summary>
		/// <param name="DistinguishedName">
		/// The Distinguished Name to check against
		/// </param>
		/// <returns>
		/// The domain name in the distinguised name
		/// </returns>
		public static string GetDomainFromDistinguishedName(string DistinguishedName)
		{
			string Domain = DistinguishedName.ToLower();
			// Uses the first ",dc=", so "cn=x,ou=y,dc=a,dc=b" gives "a.b". With no ",dc=" the
			// index is -1 and the first three characters are dropped.
			int first_dc = Domain.IndexOf(",dc=");
			Domain = Domain.Substring(0 + first_dc + 4, Domain.Length - 4 - first_dc);
			Domain = Domain.Replace(",dc=", ".");
			return Domain;
		}

		/// <summary>
		/// Gives all domains from the registry. If no registry is found, returns all the relevant domains (could be multiple) or the local machine.
		/// </summary>
		/// <returns>
		/// XML in the form of "&lt;domains&gt;&lt;domain name="example" default="1" user="1" group="0" /&gt;&lt;/domains&gt;"
		/// </returns>
		public static string GetDomains()
		{
			// The built XML is cached under "Domains"; an empty cached value is treated as not yet
			// built.
			string domains = Cache.GetString(Global.CACHE_DOMAINS);
			if (domains.Length == 0)
			{
				SortedList domainList = new SortedList();
				try
				{
					/* Retrieve the domains from the registry */
					object o = Microsoft.Win32.Registry.GetValue(Global.REG_KEYPATH, Global.REG_VALUE_DOMAINS, null);
					// Only a multi-string registry value is used; any other type is ignored, and
					// an empty list falls back to discovery.
					if (o != null && o.GetType().ToString().ToLower() == "system.string[]")
					{
						string[] temp = (string[])o;
						for (int i = 0; i < temp.GetLength(0); i++)
						{
							if (temp[i].Length > 0)
							{
								// The value here is the default flag, unlike GetAllDomains: "1"
								// marks the machine's current domain as default.
								string val = (temp[i].ToLower() == GetCurrentDomain() ? "1" : "0");
								domainList.Add(temp[i].ToLower(), val);
							}
						}
					}
				}
				catch (Exception e)
				{
					string errorMessage = @"The registry value for ""HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Nordalix\Nordalix Active Directory Integration\Domains is invalid.";
					Logger.LogError(errorMessage + " (" + e.Message + ").");
					throw new InvalidOperationException(errorMessage, e);
				}
				if (domainList.Count == 0)
				{
					/* No registry found */
					domainList.Add(GetLocalComputer(), (GetCurrentDomain().Length > 0 ? "0" : "1"));
					bool hasAdRights = false;
					if (GetCurrentDomain().Length > 0 && !domainList.ContainsKey(GetCurrentDomain()))
					{
						domainList.Add(GetCurrentDomain(), "1");
						hasAdRights = true;
					}
					if (hasAdRights)
					{
						/* Get domains in the current forest */
						try
						{
							TrustRelationshipInformationCollection relationshipCollection = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().GetAllTrustRelationships();
							foreach (TrustRelationshipInformation relationship in relationshipCollection)
							{
								// Only two-way trusts are added here, and no further domains are
								// followed beyond the current domain and forest.
								if (!domainList.ContainsKey(relationship.SourceName.ToLower()) && relationship.TrustDirection == TrustDirection.Bidirectional)
								{
									domainList.Add(relationship.SourceName.ToLower(), "0");
								}
								if (!domainList.ContainsKey(relationship.TargetName.ToLower()) && relationship.TrustDirection == TrustDirection.Bidirectional)
								{
									domainList.Add(relationship.TargetName.ToLower(), "0");
								}
							}
						}
						catch (Exception e)
						{
							string errorMessage = "Failed to list domain trusts in current forest.";
							Logger.LogError(errorMessage + " (" + e.Message + ").");
							throw new InvalidProgramException(errorMessage, e);
						}
						/* Get outside trusts in the current and other forests */
						try
						{
							TrustRelationshipInformationCollection relationshipCollection = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest().GetAllTrustRelationships();
							foreach (TrustRelationshipInformation relationship in relationshipCollection)
							{
								if (!domainList.ContainsKey(relationship.SourceName.ToLower()) && relationship.TrustDirection == TrustDirection.Bidirectional)
								{
									domainList.Add(relationship.SourceName.ToLower(), "0");
								}
								if (!domainList.ContainsKey(relationship.TargetName.ToLower()) && relationship.TrustDirection == TrustDirection.Bidirectional)
								{
									domainList.Add(relationship.TargetName.ToLower(), "0");
								}
							}
						}
						catch (Exception e)
						{
							string errorMessage = "Failed to list domain trusts in external forests.";
							Logger.LogError(errorMessage + " (" + e.Message + ").");
							throw new InvalidProgramException(errorMessage, e);
						}
					}
				}
				XmlDocument xml = Global.GetResourceXML("domain.xml");
				for (int i = 0; i < domainList.Count; i++)
				{
					XmlElement e = xml.CreateElement("domain");
					string name = domainList.GetKey(i).ToString().ToLower();
					e.SetAttribute("name", name);
					string sid = string.Empty;
					// An unreachable domain is listed without its SID, so the other domains still work.
					if (name != GetLocalComputer().ToLower())
					{
						DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, name);
						try
						{
							System.DirectoryServices.ActiveDirectory.Domain remoteDomain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(context);
							System.DirectoryServices.DirectoryEntry remoteDomainEntry = remoteDomain.GetDirectoryEntry();
							sid = SID.ConvertSIDBinary2Text((byte[])remoteDomainEntry.Properties["objectSid"].Value);
							remoteDomainEntry.Dispose();
							remoteDomain.Dispose();
						}
						catch (Exception ex)
						{
							Logger.LogError("The SID of the domain " + name + " could not be read (" + ex.Message + ").");
						}
					}
					e.SetAttribute("objectsid", sid);
					if (domainList.GetByIndex(i).ToString() == "1")
					{
						e.SetAttribute("default", "1");
					}
					e.SetAttribute("user", "1");
					// The local machine gets group="0"; this compares the lowercased key with the
					// lowercase machine name.
					if (domainList.GetKey(i).ToString() != GetLocalComputer())
					{
						e.SetAttribute("group", "1");
					}
					else
					{
						e.SetAttribute("group", "0");
					}
					xml.DocumentElement.AppendChild(e);
				}
				domains = xml.InnerXml;
				Cache.SetString(Global.CACHE_DOMAINS, domains);
			}
			return domains;
		}

		public static List<string> GetDomainsList()
		{
			List<string> domainsList = new List<string>();
			XDocument xmlDomains = XDocument.Parse(GetDomains());

			xmlDomains.Descendants("domain")
				.Select(domain => domain.Attribute("name"))
				.Where(name => name.Value != GetLocalComputer())
				.ToList()
				.ForEach(name => domainsList.Add(name.Value));

			return domainsList;
		}

		/// <summary>
		/// Returns the name of the local machine
		/// </summary>
		/// <returns>
		/// The name of the local machine in lowercase
		/// </returns>
		public static string GetLocalComputer()
		{
			return System.Environment.MachineName.ToLower();
		}
		/// <summary>
		///  Extracts the top domain of the domain. Ie. sub.example.local returns example.local.
		/// </summary>
		/// <param name="sDomain">
		///  The domain to extract from
		/// </param>
		/// <returns>
		///  The domain without its first part, if it has more than two parts
		/// </returns>
		public static string GetTopDomain(string sDomain)
		{
			// Only a name with two or more dots loses its first label, so "example.local" stays as
			// it is.
			if (Extensions.stringExtensions.CharacterCount(sDomain, ".") > 1)
			{
				string extract = Extensions.stringExtensions.Extract(sDomain, ".", 0);
				sDomain = sDomain.Substring(extract.Length + 1, sDomain.Length - extract.Length - 1);
			}
			return sDomain.ToLower();
		}
		/// <summary>
		/// Finds all domains, by using trusts
		/// </summary>
		/// <param name="trusts">
		/// The ADTrusts object containing all found trusts
		/// </param>
		/// <param name="domainList">
		/// A sortedlist with all found domains to check
		/// </param>
		public static void IterateDomains(ADTrusts trusts, SortedList domainList)
		{
			/* If the domain has not yet been checked for trusts */
			for (int i = 0; i < domainList.Count; i++)
			{
				object key = domainList.GetKey(i);
				object value = domainList[key];
				string domain = key.ToString();
				if (Convert.ToInt32(value) == 0)
				{
					DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, domain);
					try
					{
						TrustRelationshipInformationCollection relationshipCollection = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(context).GetAllTrustRelationships();
						foreach (TrustRelationshipInformation relationship in relationshipCollection)
						{
							trusts.AddIfNotExists(relationship);
							if (!domainList.ContainsKey(relationship.SourceName.ToLower()))
							{
								domainList.Add(relationship.SourceName.ToLower(), 0);
							}
							if (!domainList.ContainsKey(relationship.TargetName.ToLower()))
							{
								domainList.Add(relationship.TargetName.ToLower(), 0);
							}
						}
					}
					catch (Exception)
					{
						/* Could not access the domain, maybe because it's offline */
					}
					/* Domain checked */
					domainList[key] = 1;
					// A domain found here may sort before this one, so the scan starts over.
					i = -1;
				}
			}
		}
	}
}
