/*
 * Writes iLogic rule text to a fixed folder under the user's temp path and runs it against an
 * Inventor document through the iLogic add-in's late-bound automation object. The path
 * EnsureExternalRuleFile returns suits TryRunExternalRule, which rejects files that do not exist.
 * Run failures come back as false plus a message rather than exceptions; only null or blank
 * arguments throw.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Inventor;
using File = System.IO.File;
using Path = System.IO.Path;

namespace PropertyTools.Utilities
{
    public static class ILogicAutomationHelper
    {
        private const string ILogicAddInClsid = "{3BDD8D79-2179-4B11-8A5A-257B1C0263AC}";
        /// <summary>
        /// Passing false omits the byte-order mark, so rule files start directly with their text.
        /// </summary>
        private static readonly UTF8Encoding s_utf8NoBom = new(false);

        public static string EnsureExternalRuleFile(string ruleFileName, string ruleContent)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(ruleFileName);
            ArgumentException.ThrowIfNullOrWhiteSpace(ruleContent);

            var rootPath = Path.Combine(Path.GetTempPath(), "Prop-tools", "iLogic");
            Directory.CreateDirectory(rootPath);

            var rulePath = Path.Combine(rootPath, ruleFileName.Trim());
            // The file is rewritten only when missing or when its text differs by ordinal
            // comparison, so content differing only in letter case still triggers a write, while
            // identical content leaves the file and its timestamp untouched.
            if (!File.Exists(rulePath) || !string.Equals(File.ReadAllText(rulePath), ruleContent, StringComparison.Ordinal))
            {
                File.WriteAllText(rulePath, ruleContent, s_utf8NoBom);
            }

            return rulePath;
        }

        public static bool TryRunExternalRule(Application inventorApplication, Document document, string rulePath, out string errorMessage)
        {
            ArgumentNullException.ThrowIfNull(inventorApplication);
            ArgumentNullException.ThrowIfNull(document);
            ArgumentException.ThrowIfNullOrWhiteSpace(rulePath);

            errorMessage = string.Empty;
            if (!File.Exists(rulePath))
            {
                errorMessage = $"External iLogic rule not found: {rulePath}";
                return false;
            }

            ApplicationAddIn ilogicAddIn;
            try
            {
                ilogicAddIn = inventorApplication.ApplicationAddIns.get_ItemById(ILogicAddInClsid);
            }
            catch (COMException ex)
            {
                errorMessage = ex.Message;
                return false;
            }

            if (ilogicAddIn == null)
            {
                errorMessage = "iLogic add-in is not available.";
                return false;
            }

            var automation = ilogicAddIn.Automation;
            if (automation == null)
            {
                errorMessage = "iLogic automation is not available.";
                return false;
            }

            try
            {
                // RunExternalRule is called by name through reflection on the COM automation
                // object, passing the document and the full rule path; true means only that the
                // call raised no exception.
                automation.GetType().InvokeMember(
                    "RunExternalRule",
                    BindingFlags.InvokeMethod,
                    null,
                    automation,
                    new object[] { document, rulePath });
                return true;
            }
            catch (MissingMethodException ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            catch (ArgumentException ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            catch (TargetInvocationException ex)
            {
                // Errors thrown inside the invoked member arrive wrapped, so the inner message is
                // reported when there is one.
                errorMessage = ex.InnerException?.Message ?? ex.Message;
                return false;
            }
            catch (COMException ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
