/*
 * Declares an enumerable COM collection of BOM rows with a Count and an int-indexed accessor at
 * dispatch ID 0. BOMView.BOMRows and BOMRow.ChildRows both return it.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor;

[Guid("bcdd5058-e7d5-4e88-8ef8-8d6370e0cba3")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier]
public interface BOMRowsEnumerator : IEnumerable
{
    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap1_2();

    [DispId(2130706438)]
    int Count
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(2130706438)]
        get;
    }

    /// <summary>
    /// Unlike the asset collections, the index here is a plain int, so lookups are positional only.
    /// </summary>
    [DispId(0)]
    BOMRow this[[In] int Index] {[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)][DispId(0)][return: MarshalAs(UnmanagedType.Interface)] get; }
}
