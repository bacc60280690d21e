using System;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using PropertyTools.Properties;
using PropertyTools.UI;

namespace PropertyTools.Utilities
{
    internal static class TrialNagService
    {
        private const string RegistryPath = @"Software\Autodesk\InventorConfig\PropertyExtensions";
        private const string LastNagValueName = "LastNagDate";

        /// <summary>
        /// In Freeware, reminds the user once a day, on a document activation, of what a donation unlocks: the
        /// start-up splash shows again unless it is still open. The day of the last reminder is kept per user.
        /// </summary>
        public static void CheckAndNag()
        {
            if (LicenseHelper.CurrentWorkingState != AddonWorkingState.Freeware)
            {
                return;
            }

            // Days are counted in UTC, so the reminder resets at UTC midnight, not local midnight.
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            try
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                if (string.Equals(key?.GetValue(LastNagValueName) as string, today, StringComparison.Ordinal))
                {
                    return;
                }

                // The date is stored before the open-splash check below, so the day counts as
                // reminded even when no new splash is shown. If the key is null, nothing is stored
                // and the reminder can show on every activation.
                key?.SetValue(LastNagValueName, today, RegistryValueKind.String);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
            {
                // Only these registry errors are caught; any other exception reaches the caller.
                PropertyToolsLog.Write(nameof(TrialNagService), "The reminder date could not be kept; no reminder shown.", ex);
                return;
            }

            foreach (Form form in Application.OpenForms)
            {
                if (form is TrialSplashScreen)
                {
                    return;
                }
            }

            new TrialSplashScreen(AddonWorkingState.Freeware, LicenseHelper.LastLoadedLicense).Show();
        }
    }
}
