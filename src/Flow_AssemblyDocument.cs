/*
 * Declares the dual COM interface for an assembly document. It covers the object type, parent
 * application, full file name, an update call, the selection set, highlight-set creation and the
 * component definition that leads on to occurrences and the BOM. Gap methods keep each member at
 * its vtable offset, and DispId values give the late-bound route.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor;

/// <summary>
/// Makes Type, which carries dispatch ID 0, the default member for late-bound and reflection
/// lookups.
/// </summary>
[Guid("29f0d465-c114-11d2-b77f-0060b0f159ef")]
[DefaultMember("Type")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier]
public interface AssemblyDocument
{
    [DispId(0)]
    ObjectTypeEnum Type
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(0)]
        get;
    }

    /// <summary>
    /// This is marshalled as IDispatch but typed Application, so the runtime casts the returned
    /// dispatch pointer to that interface.
    /// </summary>
    [DispId(2130706434)]
    Application Parent
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(2130706434)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        get;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap1_12();

    /// <summary>
    /// Both accessors pass the name as a BSTR, and the setter writes it straight through to the COM
    /// object.
    /// </summary>
    [DispId(50332162)]
    string FullFileName
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(50332162)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(50332162)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap2_45();

    [DispId(50332206)]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void Update();

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap3_9();

    [DispId(50332218)]
    SelectSet SelectSet
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(50332218)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap4_9();

    [DispId(50332247)]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.Interface)]
    HighlightSet CreateHighlightSet();

    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
    void _VtblGap5_39();

    /// <summary>
    /// Returns the AssemblyComponentDefinition interface, the entry point to the Occurrences,
    /// Parameters and BOM members declared there.
    /// </summary>
    [DispId(100663554)]
    AssemblyComponentDefinition ComponentDefinition
    {
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [DispId(100663554)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }
}
