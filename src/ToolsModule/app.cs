using System.Buffers.Binary;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml.XPath;

namespace ToolsModule
{
    internal sealed record VaultServiceContext(object DocumentService, object NumberingService);
}
