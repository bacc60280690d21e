/*
 * Declares the dual COM interface for one asset library: its object type, a read-write display
 * name and an enumerator over its material assets, which yields Asset items through its indexer.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor;

/// <summary>
/// Type has dispatch ID 0, which matches DefaultMember, so late-bound callers that read the
/// object's default value get Type.
/// </summary>
[Guid("be5f1900-c9e6-49b4-ba3a-1bc7ff49dcd0")]
[DefaultMember("Type")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier]
public interface AssetLibrary
{
    [DispId(0)]
    ObjectTypeEnum Type
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(0)]
        get;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap1_3();

    [DispId(50447875)]
    string DisplayName
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(50447875)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(50447875)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap2_4();

    /// <summary>
    /// This is read-only, and each read returns an AssetsEnumerator over the library's material
    /// assets.
    /// </summary>
    [DispId(50447879)]
    AssetsEnumerator MaterialAssets
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(50447879)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }
}
