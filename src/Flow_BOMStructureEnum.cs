/*
 * Lists the BOM structure values as consecutive ints. The numbers must match the COM side, because
 * enum values cross as their underlying int.
 */
using System.Runtime.InteropServices;

namespace Inventor;

[Guid("7c5a0bcf-3bcf-4b9e-97ff-cc90751155e0")]
[TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.BOMStructureEnum")]
public enum BOMStructureEnum
{
    kDefaultBOMStructure = 51969,
    kNormalBOMStructure = 51970,
    kPhantomBOMStructure = 51971,
    kReferenceBOMStructure = 51972,
    kPurchasedBOMStructure = 51973,
    kInseparableBOMStructure = 51974,
    kVariesBOMStructure = 51975,
}
