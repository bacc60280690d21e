// Stand-in for the Inventor program: InventorHost.exe [add-in manifest.addin] [documents...]
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace InventorHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string manifest = args.FirstOrDefault(a => a.EndsWith(".addin", StringComparison.OrdinalIgnoreCase))
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "addin", "PropertyTools.addin");
            string[] documents = args.Where(a => !a.EndsWith(".addin", StringComparison.OrdinalIgnoreCase)).ToArray();
            Application.EnableVisualStyles();
            Application.Run(new HostForm(manifest, documents));
        }
    }
}
