/*
 * Declares the dual COM interface for one BOM row: the component definitions and occurrences it
 * covers, its item quantity as an int, its total quantity as a read-write string, and its child
 * rows. ChildRows returns the same BOMRowsEnumerator type as BOMView.BOMRows, so a walk over a
 * structured BOM can recurse row by row.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor;

[Guid("148682b7-6b44-4ff0-8c10-ab21d276602e")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier]
public interface BOMRow
{
    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap1_8();

    [DispId(100674819)]
    ComponentDefinitionsEnumerator ComponentDefinitions
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100674819)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap2_4();

    [DispId(100674822)]
    int ItemQuantity
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100674822)]
        get;
    }

    /// <summary>
    /// Unlike ItemQuantity, this is a string, so callers must parse it before doing any arithmetic.
    /// The setter sends a BSTR back.
    /// </summary>
    [DispId(100674823)]
    string TotalQuantity
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100674823)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100674823)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap3_2();

    /// <summary>
    /// Recursing through ChildRows, and then through each child's ChildRows, reaches every level
    /// below this row.
    /// </summary>
    [DispId(100674826)]
    BOMRowsEnumerator ChildRows
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100674826)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap4_3();

    [DispId(100674831)]
    ComponentOccurrencesEnumerator ComponentOccurrences
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100674831)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }
}
