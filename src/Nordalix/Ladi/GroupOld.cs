/*
 * Adds group member enumeration to ADObjectOld. The base Type check accepts a SID here only when
 * it resolves to type "group".
 */
using System;
using System.DirectoryServices;
using System.Xml;

using ActiveDs;

namespace Nordalix.Ladi
{
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.ComVisible(false)]
	public class GroupOld : ADObjectOld
	{
		public GroupOld(string path) : base(path) { }
		public GroupOld(string domain, string username) : base(domain, username) { }
		public GroupOld(byte[] sid) : base(sid) { }
		public GroupOld(XmlNode node) : base(node) { }

		/// <summary>
		/// Populates the group with all members
		/// </summary>
		private void PopulateMembers()
		{
			if (IsLocalAccount())
			{
				// For a local group, DistinguishedName holds its WinNT path, which is bound here
				// before calling the ADSI members method.
				Object members = new System.DirectoryServices.DirectoryEntry(DistinguishedName).Invoke("members", new object[0]);
				IADsMembers objMembers = members as IADsMembers;
				foreach (IADs Member in objMembers)
				{
					string name = Member.ADsPath;
					int chars = Extensions.stringExtensions.CharacterCount(name, "/");
					if (chars == 3 && Extensions.stringExtensions.Extract(name, "/", 2).ToLower() != ADDomain.GetLocalComputer().ToLower())
					{
						name = name.Substring(8, name.Length - 8);
						name = name.Replace('/', '\\');
						NameTranslate XltName = (NameTranslate)Activator.CreateInstance(System.Type.GetTypeFromCLSID(new Guid("274FAE1F-3626-11D1-A3A4-00C04FB950DC")));
						XltName.Init(3, "");
						XltName.Set(3, name);
						name = XltName.Get(1);
						name = name.Replace('\\', '/');
						name = @"LDAP://" + name;
					}
					else
					{
						name = @"WinNT://" + Extensions.stringExtensions.Extract(name, "/", chars - 1) + "/" + Extensions.stringExtensions.Extract(name, "/", chars);
					}
				}
			}
		}
	}
}
