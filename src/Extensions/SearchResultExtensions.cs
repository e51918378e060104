/*
 * Reads one value of a directory search result attribute as text. The enum member is mapped to an
 * attribute name, a binary SID is turned into text form, and the primary group SID is built from
 * the object's own SID plus its numeric group ID.
 */
namespace Extensions
{
    using System;
    using System.DirectoryServices;
    using System.Runtime.InteropServices;
    using Nordalix.Ladi;
    
    [ComVisible(false), ClassInterface(ClassInterfaceType.None)]
    public static class SearchResultExtensions
    {
        /// <summary>
        /// Returns an empty string when the attribute is absent; index picks which value of a
        /// multi-valued attribute is read and is not range-checked here.
        /// </summary>
        public static string GetProperty(this SearchResult sr, ADProperty property, int index = 0)
        {
            string propertyName = string.Empty;
            switch (property)
            {
                case ADProperty.CN:
                    propertyName = "cn";
                    break;
                case ADProperty.DisplayName:
                    propertyName = "displayName";
                    break;
                case ADProperty.DistinguishedName:
                    propertyName = "distinguishedName";
                    break;
                case ADProperty.FullName:
                    propertyName = "FullName";
                    break;
                case ADProperty.MemberOf:
                    propertyName = "memberOf";
                    break;
                case ADProperty.Name:
                    propertyName = "name";
                    break;
                case ADProperty.ObjectSid:
                    propertyName = "objectSid";
                    break;
                case ADProperty.Path:
                    propertyName = "ADsPath";
                    break;
                case ADProperty.PrimaryGroupSID:
                    propertyName = "PrimaryGroupID";
                    break;
                case ADProperty.SAMAccountName:
                    propertyName = "sAMAccountName";
                    break;
            }

            if (sr.Properties.Contains(propertyName))
            {
                if (property == ADProperty.ObjectSid)
                {
                    return SID.ConvertSIDBinary2Text((byte[]) sr.Properties[propertyName][index]);
                }
                else if (property == ADProperty.PrimaryGroupSID)
                {
                    // The user's text SID is fetched first with the same index and then combined
                    // with the numeric PrimaryGroupID value.
                    var objectSid = sr.GetProperty(ADProperty.ObjectSid, index);
                    return SID.ConvertPrimaryGroupID2SIDText(objectSid, (int) sr.Properties[propertyName][index]);
                }
                else
                {
                    // Any other attribute goes through ToString, so non-string values come back in
                    // their default text form.
                    return sr.Properties[propertyName][index].ToString();
                }
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
