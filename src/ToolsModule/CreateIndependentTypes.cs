/*
 * Immutable records that carry Vault service handles, a numbering scheme choice, and a request
 * naming an assembly, its occurrence, a new file path and copy options.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml.XPath;

namespace ToolsModule
{
    internal sealed record VaultServiceContext(object DocumentService, object NumberingService);

    internal sealed record VaultScheme(long Id, string Name, bool IsDefault)
    {
        /// <summary>
        /// Returns only Name, so text formatting of a scheme shows its name instead of the record's
        /// default listing of Id, Name and IsDefault.
        /// </summary>
        public override string ToString() => Name;
    }

    internal sealed record CreateIndependentRequest(
        Inventor.AssemblyDocument AssemblyDocument,
        Inventor.ComponentOccurrence Occurrence,
        string NewFilePath,
        bool CopyDrawing,
        bool ReplaceAllOccurrences,
        bool UseVaultNumbering,
        bool KeepCopiedDrawingOpen);
}
