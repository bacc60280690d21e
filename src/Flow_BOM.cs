/*
 * Declares the dual COM interface for a bill of materials: its BOMViews collection and two
 * read-write flags for the parts-only and structured views. BOMView, declared in this namespace,
 * exposes the rows.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor;

[Guid("8af6db71-b75d-4d21-a837-4a6699e972bc")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier]
public interface BOM
{
    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap1_4();

    [DispId(100673794)]
    BOMViews BOMViews
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100673794)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }

    /// <summary>
    /// Both accessors share one dispatch ID, and the value crosses as a COM boolean.
    /// </summary>
    [DispId(100673795)]
    bool PartsOnlyViewEnabled
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100673795)]
        get;
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100673795)]
        set;
    }

    /// <summary>
    /// One reserved slot sits between the two flags, so their accessors are not adjacent in the
    /// vtable.
    /// </summary>
    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap2_1();

    [DispId(100673797)]
    bool StructuredViewEnabled
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100673797)]
        get;
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100673797)]
        set;
    }
}
