/*
 * Declares the dual COM interface for an assembly's component definition, with typed access to its
 * occurrences, owning document, BOM structure, bounding box, parameters, ray search and BOM.
 * Members are bound by vtable position, which the gap methods between them keep aligned, and by
 * the dispatch IDs in their DispId attributes. Both must match the COM object.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor;

[Guid("aa044aa1-d685-11d3-b7a0-0060b0f159ef")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier]
public interface AssemblyComponentDefinition
{
    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap1_3();

    [DispId(67113268)]
    ComponentOccurrences Occurrences
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(67113268)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }

    /// <summary>
    /// This is marshalled as IDispatch and typed object, so callers must cast it or late-bind to
    /// reach the document's members.
    /// </summary>
    [DispId(67113270)]
    object Document
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(67113270)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        get;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap2_4();

    /// <summary>
    /// Assigning this writes through to the COM object. The value crosses as its underlying int, so
    /// it must be one of the numbers BOMStructureEnum lists.
    /// </summary>
    [DispId(67113282)]
    BOMStructureEnum BOMStructure
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(67113282)]
        get;
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(67113282)]
        set;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap3_1();

    [DispId(67113285)]
    Box RangeBox
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(67113285)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }

    /// <summary>
    /// Reserves 11 slots, so Parameters sits 11 entries after RangeBox's getter in the vtable.
    /// </summary>
    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap4_11();

    [DispId(100663810)]
    Parameters Parameters
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100663810)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap5_2();

    /// <summary>
    /// This returns nothing directly. Found entities and location points come back through the two
    /// out enumerators, and FindFirstOnly is false when a caller leaves it out.
    /// </summary>
    [DispId(100663813)]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void FindUsingRay([In] [MarshalAs(UnmanagedType.Interface)] Point RayStartPoint, [In] [MarshalAs(UnmanagedType.Interface)] UnitVector RayDirection, [In] double Radius, [MarshalAs(UnmanagedType.Interface)] out ObjectsEnumerator FoundEntities, [MarshalAs(UnmanagedType.Interface)] out ObjectsEnumerator LocationPoints, [In] bool FindFirstOnly = false);

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap6_14();

    [DispId(100663825)]
    BOM BOM
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100663825)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }
}
