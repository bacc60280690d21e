/*
 * Declares the dual COM interface for one BOM view: its rows as a BOMRowsEnumerator and its view
 * type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor;

[Guid("5538440b-e168-4c38-b817-56f50b538c96")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier]
public interface BOMView
{
    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap1_6();

    [DispId(100674313)]
    BOMRowsEnumerator BOMRows
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100674313)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }

    /// <summary>
    /// This is read-only. Compare it against BOMViewTypeEnum to pick the structured or parts-only
    /// view before reading BOMRows.
    /// </summary>
    [DispId(100674314)]
    BOMViewTypeEnum ViewType
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100674314)]
        get;
    }
}
