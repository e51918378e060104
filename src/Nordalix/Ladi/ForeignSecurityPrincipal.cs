namespace Nordalix.Ladi
{
	/// <summary>
	/// Plain holder for a principal that belongs to another domain; values are set once in the
	/// constructor.
	/// </summary>
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.ComVisible(false)]
	public class ForeignSecurityPrincipal
	{
		protected string _cn = string.Empty;
		protected string _distinguishedName = string.Empty;
		protected string _domain = string.Empty;
		protected string _objectSid = string.Empty;

		public ForeignSecurityPrincipal(string distinguishedName, string cn, string sid, string domain)
		{
			_cn = cn;
			_distinguishedName = distinguishedName;
			_domain = domain;
			_objectSid = sid;
		}

		public string CN
		{
			get { return _cn; }
		}

		public string DistinguishedName
		{
			get { return _distinguishedName; }
		}

		public string Domain
		{
			get { return _domain; }
		}

		protected string LDAPPath
		{
			get { return @"LDAP://dc=" + Domain.Replace(".", ",dc="); }
		}

		public string ObjectSid
		{
			get { return _objectSid; }
		}
	}
}
