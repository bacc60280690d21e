/*
 * Declares an enumerable COM collection of Asset objects with a Count and a VARIANT-typed indexer
 * at dispatch ID 0. foreach uses the IEnumerable side, while Count and the indexer allow
 * positional access.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor;

[Guid("505bb0ca-670e-4d54-ab26-f66a64dbb72c")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier]
public interface AssetsEnumerator : IEnumerable
{
    /// <summary>
    /// Two reserved slots come before Count.
    /// </summary>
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

    [DispId(0)]
    Asset this[[In] [MarshalAs(UnmanagedType.Struct)] object Index] {[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)][DispId(0)][return: MarshalAs(UnmanagedType.Interface)] get; }
}
