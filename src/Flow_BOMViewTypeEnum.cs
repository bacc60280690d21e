/*
 * Lists the view types that BOMView.ViewType reports, as consecutive ints fixed by the COM side.
 */
using System.Runtime.InteropServices;

namespace Inventor;

[Guid("d2315994-0fa7-4d9e-8196-14cb2ef6ce1d")]
[TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.BOMViewTypeEnum")]
public enum BOMViewTypeEnum
{
    kModelDataBOMViewType = 62465,
    kStructuredBOMViewType = 62466,
    kPartsOnlyBOMViewType = 62467,
}
