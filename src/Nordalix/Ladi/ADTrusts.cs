/*
 * Keeps a list of trusts without duplicates, where ADTrust.IsEqual decides what counts as a
 * duplicate.
 */
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;

namespace Nordalix.Ladi
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(false)]
    public class ADTrusts : List<ADTrust>
    {
        /// <summary>
        /// This is a linear scan, and it returns false without adding when an equal trust is
        /// already present. The first trust stored keeps its direction.
        /// </summary>
        public bool AddIfNotExists(ADTrust Trust)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i].IsEqual(Trust))
                    return false;
            }

            Add(Trust);
            return true;
        }


        public bool AddIfNotExists(string SourceDomain, string TargetDomain, TrustDirection Direction)
        {
            return AddIfNotExists(new ADTrust(SourceDomain, TargetDomain, Direction));
        }
        public bool AddIfNotExists(TrustRelationshipInformation tri)
        {
            return AddIfNotExists(tri.SourceName, tri.TargetName, tri.TrustDirection);
        }
    }
}
