/*
 * Declares COM interfaces for Active Directory Service Interfaces: a directory object exposing its
 * class and path, a member collection, and a name translator that is set up with Init and Set
 * before Get returns a converted name. The gap methods hold vtable slots so that each declared
 * member keeps its COM position.
 */
namespace ActiveDs
{
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Collections;

    [ComImport, Guid("FD8256D0-FD15-11CE-ABC4-02608C9E7553"), TypeIdentifier()]
    public interface IADs
    {
        void _VtblGap1_1();
        [DispId(3)]
        string Class { [return: MarshalAs(UnmanagedType.BStr)] get; }
        void _VtblGap2_1();
        [DispId(5)]
        string ADsPath { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }
    
    [ComImport, TypeIdentifier, Guid("451A0030-72EC-11CF-B03B-00AA006E0975")]
    public interface IADsMembers : IEnumerable
    {
        void _VtblGap1_1();
        /// <summary>
        /// The custom marshaler turns the COM enumeration object into a .NET IEnumerator, so
        /// members can be walked with foreach.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    [ComImport, TypeIdentifier, Guid("B1B272A3-3625-11D1-A3A4-00C04FB950DC"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface NameTranslate
    {
        [DispId(2)]
        void Init(int lnSetType, [MarshalAs(UnmanagedType.BStr)] string bstrADsPath);
        [DispId(4)]
        void Set(int lnSetType, [MarshalAs(UnmanagedType.BStr)] string bstrADsPath);
        [DispId(5)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string Get(int lnFormatType);
    }
}
