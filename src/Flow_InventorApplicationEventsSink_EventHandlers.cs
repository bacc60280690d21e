/*
 * Declares delegate types for the application's open, ready and save events. Each is identified by
 * scope and name for type equivalence, so handlers built on them match the COM event sink's
 * signatures.
 */
using System.Runtime.InteropServices;

namespace Inventor;

/// <summary>
/// HandlingCode is an out parameter, so every handler must assign it before returning.
/// BeforeOrAfter tells the handler which timing it is being called for.
/// </summary>
[TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.ApplicationEventsSink_OnOpenDocumentEventHandler")]
public delegate void ApplicationEventsSink_OnOpenDocumentEventHandler([In][MarshalAs(UnmanagedType.Interface)] _Document DocumentObject, [In][MarshalAs(UnmanagedType.BStr)] string FullDocumentName, [In] EventTimingEnum BeforeOrAfter, [In][MarshalAs(UnmanagedType.Interface)] NameValueMap Context, out HandlingCodeEnum HandlingCode);

[TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.ApplicationEventsSink_OnReadyEventHandler")]
public delegate void ApplicationEventsSink_OnReadyEventHandler([In] EventTimingEnum BeforeOrAfter, [In][MarshalAs(UnmanagedType.Interface)] NameValueMap Context, out HandlingCodeEnum HandlingCode);

[TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.ApplicationEventsSink_OnSaveDocumentEventHandler")]
public delegate void ApplicationEventsSink_OnSaveDocumentEventHandler([In][MarshalAs(UnmanagedType.Interface)] _Document DocumentObject, [In] EventTimingEnum BeforeOrAfter, [In][MarshalAs(UnmanagedType.Interface)] NameValueMap Context, out HandlingCodeEnum HandlingCode);
