/*
 * Holds constants shared across the library: directory attribute names in their usual and
 * lowercase spellings, registry key and value names, XML attribute names, cache keys and localhost
 * aliases. Its methods store and read the configured domain list as a registry multi-string and
 * load XML resources embedded in the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Win32;
namespace Nordalix.Ladi
{
    public class Global
    {
        /// <summary>
        /// AD Fields
        /// </summary>
        public const string AD_ADSPATH = "adspath";
        public const string AD_CN = "cn";
        public const string AD_CO = "co";
        public const string AD_COMPANY = "company";
        public const string AD_DEPARTMENT = "department";
        public const string AD_DESCRIPTION = "description";
        public const string AD_DISPLAYNAME = "displayName";
        public const string AD_DISTINGUISHEDNAME = "distinguishedName";
        public const string AD_FACSIMILETELEPHONENUMBER = "facsimileTelephoneNumber";
        public const string AD_FULLNAME = "FullName";
        public const string AD_GIVENNAME = "givenName";
        public const string AD_HOMEPHONE = "homePhone";
        public const string AD_INITIALS = "initials";
        public const string AD_IPPHONE = "ipphone";
        public const string AD_L = "l";
        public const string AD_MAIL = "mail";
        public const string AD_MEMBEROF = "memberOf";
        public const string AD_MOBILE = "mobile";
        public const string AD_NAME = "name";
        public const string AD_NONE = "none";
        public const string AD_NOTES = "info";
        public const string AD_OBJECTCLASS = "objectClass";
        public const string AD_OBJECTGUID = "objectGUID";
        public const string AD_OBJECTSID = "objectSid";
        public const string AD_PAGER = "pager";
        public const string AD_PATH = "Path";
        public const string AD_PHYSICALDELIVERYOFFICENAME = "physicalDeliveryOfficeName";
        public const string AD_POSTALCODE = "postalCode";
        public const string AD_POSTOFFICEBOX = "postOfficeBox";
        public const string AD_PRIMARYGROUPID = "PrimaryGroupID";
        public const string AD_SAMACCOUNTNAME = "sAMAccountName";
        public const string AD_SN = "sn";
        public const string AD_ST = "st";
        public const string AD_STREETADDRESS = "streetAddress";
        public const string AD_TELEPHONENUMBER = "telephoneNumber";
        public const string AD_TITLE = "title";
        public const string AD_USERPRINCIPALNAME = "userPrincipalName";
        public const string AD_WWWHOMEPAGE = "wWWHomePage";

        /// <summary>
        /// These are lowercase forms of the names above, for matching names that have been passed
        /// through ToLower. For most of them, such as distinguishedName and distinguishedname, only
        /// case differs.
        /// </summary>
        public const string AD_ADSPATH_LOWER = "adspath";
        public const string AD_CN_LOWER = "cn";
        public const string AD_CO_LOWER = "co";
        public const string AD_COMPANY_LOWER = "company";
        public const string AD_DEPARTMENT_LOWER = "department";
        public const string AD_DESCRIPTION_LOWER = "description";
        public const string AD_DISPLAYNAME_LOWER = "displayname";
        public const string AD_DISTINGUISHEDNAME_LOWER = "distinguishedname";
        public const string AD_FACSIMILETELEPHONENUMBER_LOWER = "facsimiletelephonenumber";
        public const string AD_FULLNAME_LOWER = "fullname";
        public const string AD_GIVENNAME_LOWER = "givenname";
        public const string AD_HOMEPHONE_LOWER = "homephone";
        public const string AD_INITIALS_LOWER = "initials";
        public const string AD_IPPHONE_LOWER = "ipphone";
        public const string AD_L_LOWER = "l";
        public const string AD_MAIL_LOWER = "mail";
        public const string AD_MEMBEROF_LOWER = "memberof";
        public const string AD_MOBILE_LOWER = "mobile";
        public const string AD_NAME_LOWER = "name";
        public const string AD_NONE_LOWER = "none";
        public const string AD_NOTES_LOWER = "notes";
        public const string AD_OBJECTCLASS_LOWER = "objectclass";
        public const string AD_OBJECTGUID_LOWER = "objectguid";
        public const string AD_OBJECTSID_LOWER = "objectsid";
        public const string AD_PAGER_LOWER = "pager";
        public const string AD_PATH_LOWER = "path";
        public const string AD_PHYSICALDELIVERYOFFICENAME_LOWER = "physicaldeliveryofficename";
        public const string AD_POSTALCODE_LOWER = "postalcode";
        public const string AD_POSTOFFICEBOX_LOWER = "postofficebox";
        public const string AD_PRIMARYGROUPID_LOWER = "primarygroupid";
        public const string AD_SAMACCOUNTNAME_LOWER = "samaccountname";
        public const string AD_SN_LOWER = "sn";
        public const string AD_ST_LOWER = "st";
        public const string AD_STREETADDRESS_LOWER = "streetaddress";
        public const string AD_TELEPHONENUMBER_LOWER = "telephonenumber";
        public const string AD_TITLE_LOWER = "title";
        public const string AD_USERPRINCIPALNAME_LOWER = "userprincipalname";
        public const string AD_WWWHOMEPAGE_LOWER = "wwwhomepage";

        /// <summary>
        /// Registry paths
        /// </summary>
        public const string REG_KEYPATH = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Nordalix\\Nordalix Active Directory Integration";
        /// <summary>
        /// REG_KEYPATH is a full path that starts with the hive name, the form the static
        /// Registry.GetValue and SetValue expect. Debug holds the log level that Logger reads, and
        /// Domains holds the domain list.
        /// </summary>
        public const string REG_VALUE_DEBUG = "Debug";
        public const string REG_VALUE_DOMAINS = "Domains";
        public const string REG_VALUE_TIMEOUT = "Timeout";

        /// <summary>
        /// SIDs
        /// </summary>
        public const string SID_USERS = "S-1-5-32-545";


        /// <summary>
        /// XML Element names
        /// </summary>
        public const string XML_CN = "cn";
        /// <summary>
        /// These XML attribute names are written by XmlElementExtensions.SetDefaultAttributes and
        /// read by COMWrapper. They match the AD spelling except for domain and windowsAccount,
        /// which have no AD_ counterpart here.
        /// </summary>
        public const string XML_DISPLAYNAME = "displayName";
        public const string XML_DISTINGUISHEDNAME = "distinguishedName";
        public const string XML_DOMAIN = "domain";
        public const string XML_OBJECTSID = "objectSid";
        public const string XML_SAMACCOUNTNAME = "sAMAccountName";
        public const string XML_WINDOWSACCOUNT = "windowsAccount";

        /// <summary>
        /// Cache names
        /// </summary>
        public const string CACHE_DOMAINS = "Domains";
        public const string CACHE_FINDGROUPSXML = "FindGroupsXML";
        public const string CACHE_FINDUSERSXML = "FindUsersXML";
        public const string CACHE_MEMBEROFNESTEDXML = "MemberOfNestedXML";
        public const string CACHE_MEMBEROFXML = "MemberOfXML";
        public const string CACHE_PROPERTYXML = "PropertyXML";
        public const string CACHE_TIMEOUT = "Timeout";
        public const string CACHE_XML = "XML";

        /// <summary>
        /// Localhost aliases
        /// </summary>
        public const string LOCALHOST_NAME = "localhost";
        /// <summary>
        /// FindUsers treats these aliases, along with the local computer name, as requests for
        /// local accounts instead of a domain search.
        /// </summary>
        public const string LOCALHOST_IP = "127.0.0.1";


        /// <summary>
        /// An empty list is written as an empty string rather than an empty multi-string.
        /// GetDomainsFromRegistry accepts only string[], so reading it back yields an empty list
        /// either way.
        /// </summary>
        public static void SetDomainsInRegistry(List<string> domains)
        {
            if (domains.Count == 0)
            {
                Registry.SetValue(REG_KEYPATH, REG_VALUE_DOMAINS, string.Empty);
            }
            else
            {
                // Registry.SetValue creates the key if it is missing and stores the list as
                // REG_MULTI_SZ.
                Registry.SetValue(REG_KEYPATH, REG_VALUE_DOMAINS, domains.ToArray(), RegistryValueKind.MultiString);
            }
        }

        /// <summary>
        /// Returns each non-empty entry lowercased, in stored order. A missing key or value, or a
        /// value of any other type, gives an empty list rather than an error.
        /// </summary>
        public static List<string> GetDomainsFromRegistry()
        {
            //Return the domains as lowercase
            List<string> result = new List<string>();

            try
            {
                // With a null default, a missing value and a missing key both return null.
                Object registryObj = Registry.GetValue(REG_KEYPATH, REG_VALUE_DOMAINS, null);

                // Matching the runtime type's lowercased name accepts only a multi-string value. A
                // single string, such as the one SetDomainsInRegistry writes for an empty list, is
                // ignored.
                if ((registryObj != null) && (registryObj.GetType().ToString().ToLower() == "system.string[]"))
                {
                    string[] domains = (string[])registryObj;

                    for (int i = 0; i < domains.GetLength(0); i++)
                    {
                        if (domains[i].Length > 0)
                        {
                            result.Add(domains[i].ToLower());
                        }
                    }
                }
            }
            catch (Exception x)
            {
                string message = @"The registry value for """ + REG_KEYPATH + @"\" + REG_VALUE_DOMAINS + @" is invalid.";
                Logger.LogError(message + " (" + x.Message + ").");
                // Failures, such as an access error on the key, are logged and rethrown as
                // InvalidOperationException with the cause inside.
                throw new InvalidOperationException(message, x);
            }

            return result;
        }


        /// <summary>
        /// Loads an XML resource embedded in this assembly; FileName is appended to the
        /// Nordalix.Ladi prefix, so it must include any subfolder path in dotted form.
        /// </summary>
        public static XmlDocument GetResourceXML(string FileName)
        {
            XmlDocument xResults = null;

            try
            {
                // typeof(ADDomain).Assembly fixes which assembly's manifest is searched.
                System.Reflection.Assembly assm = typeof(ADDomain).Assembly;

                // Manifest names are case-sensitive, and an unmatched name returns a null stream,
                // which makes Load throw into the catch below.
                Stream xmlStream = assm.GetManifestResourceStream("Nordalix.Ladi." + FileName);

                xResults = new XmlDocument();
                xResults.Load(xmlStream);
                xmlStream.Close();
                xmlStream.Dispose();
            }
            catch (Exception x)
            {
                string message = "Could not load resource \"Nordalix.Ladi." + FileName + "\".";
                Logger.LogError(message + " (" + x.Message + ")");
                throw new InvalidProgramException(message, x);
            }


            // Returns only a fully loaded document; every failure throws instead of returning
            // null.
            return xResults;
        }
    }
}
