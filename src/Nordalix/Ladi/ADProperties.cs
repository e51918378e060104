/*
 * Maps a property name, matched without regard to case, to the attribute spelling used in
 * directory searches and in the XML that this code builds. A name that is not listed yields an
 * empty string.
 */
using System;

namespace Nordalix.Ladi
{
    public static class ADProperties
    {
        public static string GetName(string property)
        {
            // ToLower uses the current culture, and a null property throws here. Most cases only
            // restore the expected capitalisation: for example "DISPLAYNAME" and "displayname"
            // both return "displayName".
            switch (property.ToLower())
            {
                case "adspath": return "adspath";
                case "cn": return "cn";
                case "co": return "co";
                case "company": return "company";
                case "department": return "department";
                case "description": return "description";
                case "displayname": return "displayName";
                case "distinguishedname": return "distinguishedName";
                case "facsimiletelephonenumber": return "facsimileTelephoneNumber";
                case "fullname": return "FullName";
                case "givenname": return "givenName";
                case "homephone": return "homePhone";
                case "initials": return "initials";
                case "ipphone": return "ipphone";
                case "l": return "l";
                case "mail": return "mail";
                case "memberof": return "memberOf";
                case "mobile": return "mobile";
                case "name": return "name";
                case "none": return "none";
                // This is the one entry whose result is a different word from its key: "notes"
                // becomes the "info" attribute.
                case "notes": return "info";
                case "objectclass": return "objectClass";
                case "objectguid": return "objectGUID";
                case "objectsid": return "objectSid";
                case "pager": return "pager";
                case "path": return "Path";
                case "physicaldeliveryofficename": return "physicalDeliveryOfficeName";
                case "postalcode": return "postalCode";
                case "postofficebox": return "postOfficeBox";
                case "primarygroupid": return "PrimaryGroupID";
                case "samaccountname": return "sAMAccountName";
                case "sn": return "sn";
                case "st": return "st";
                case "streetaddress": return "streetAddress";
                case "telephonenumber": return "telephoneNumber";
                case "title": return "title";
                case "userprincipalname": return "userPrincipalName";
                case "wwwhomepage": return "wWWHomePage";
                // Any unlisted name, including an empty one, gives string.Empty, so callers get no
                // exception for an unknown property.
                default: return string.Empty;
            }
        }
    }
}
