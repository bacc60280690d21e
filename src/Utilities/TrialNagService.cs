using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using PropertyTools.Properties;

namespace PropertyTools.Utilities
{
    internal static class TrialNagService
    {
        public static void CheckAndNag()
        {
        }
    }
}
