/*
 * Declares a dual COM interface for an asset that can be walked with foreach through IEnumerable.
 * It exposes a read-write display name and a read-only name, each bound to a fixed dispatch ID.
 * Gap methods reserve vtable slots so each accessor lands at the offset the COM object uses.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor;

[Guid("766A9447-A604-43c8-9393-2D2709837D1E")]
[DefaultMember("Item")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier]
public interface Asset : IEnumerable
{
    /// <summary>
    /// Holds 12 vtable slots ahead of DisplayName, so changing the count moves every later accessor
    /// to a different slot.
    /// </summary>
    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap1_12();

    [DispId(50448645)]
    string DisplayName
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(50448645)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(50448645)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap2_4();

    [DispId(50448650)]
    string Name
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(50448650)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
    }
}
