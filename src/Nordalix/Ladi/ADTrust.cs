/*
 * Holds one trust relationship between two domains and compares trusts without regard to case or
 * to which domain is source and which is target.
 */
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;

namespace Nordalix.Ladi
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(false)]
    public class ADTrust
    {
        private string _sourceDomain;
        private string _targetDomain;
        private TrustDirection _direction;
        public ADTrust(string SourceDomain, string TargetDomain, TrustDirection Direction)
        {
            _sourceDomain = SourceDomain;
            _targetDomain = TargetDomain;
            _direction = Direction;
        }
        public string SourceDomain
        {
            get { return _sourceDomain; }
        }
        public string TargetDomain
        {
            get { return _targetDomain; }
        }
        public TrustDirection Direction
        {
            get { return _direction; }
        }

        public bool IsEqual(ADTrust Trust)
        {
            return IsEqual(Trust.SourceDomain, Trust.TargetDomain);
        }
        /// <summary>
        /// The direction is ignored. For example, a trust from a to b equals one from B to A. A
        /// null argument throws at ToLower.
        /// </summary>
        public bool IsEqual(string SourceDomain, string TargetDomain)
        {
            return (SourceDomain.ToLower() == _sourceDomain.ToLower() &&
                TargetDomain.ToLower() == _targetDomain.ToLower())
                ||
                (SourceDomain.ToLower() == _targetDomain.ToLower() &&
                TargetDomain.ToLower() == _sourceDomain.ToLower());
        }
    }
}
