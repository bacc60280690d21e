using Inventor;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Rules and formatting for the mass shown by the panel and the tooltips.
    /// </summary>
    internal static class MassDisplayFormatter
    {
        /// <summary>
        /// Only parts and assemblies have a mass.
        /// </summary>
        internal static bool IsSupportedMassDocument(Document document)
        {
            try
            {
                return document?.DocumentType is DocumentTypeEnum.kPartDocumentObject or DocumentTypeEnum.kAssemblyDocumentObject;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
        }
    }
}
