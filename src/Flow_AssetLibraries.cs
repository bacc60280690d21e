/*
 * Declares an enumerable COM collection of asset libraries with a Count and an indexer at dispatch
 * ID 0, so it can also be indexed late-bound.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor;

[Guid("df8c6267-186f-4a45-8bd4-2545484b102e")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier]
public interface AssetLibraries : IEnumerable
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
    /// The index is marshalled as a VARIANT, so callers can pass any boxed value, and the COM
    /// object decides which values it accepts.
    /// </summary>
    [DispId(0)]
    AssetLibrary this[[In] [MarshalAs(UnmanagedType.Struct)] object Index] {[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)][DispId(0)][return: MarshalAs(UnmanagedType.Interface)] get; }
}
