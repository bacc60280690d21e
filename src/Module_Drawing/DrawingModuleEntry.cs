/*
 * Adds one Make Drawing button to the host ribbon. Initialize must run first, because it stores
 * the host that the button descriptor, its icon path and its enable check all read. The button is
 * enabled for parts and assemblies, and its action hands the active model to MakeDrawingCommand.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Modules;

namespace DrawingModule
{
    /// <summary>The Drawing module: one button that makes a drawing of the active part or assembly.</summary>
    public sealed class DrawingModuleEntry : IPropertyToolsModule
    {
        private IModuleHost m_host;

        public string ModuleId => "Drawing";
        public string DisplayName => "Drawing";

        public void Initialize(IModuleHost host)
        {
            m_host = host;
        }

        /// <summary>
        /// When ShouldEnable gets a null document, the check falls back to Inventor's active
        /// document.
        /// </summary>
        public IReadOnlyList<ModuleButtonDescriptor> GetRibbonButtons() => new[]
        {
            new ModuleButtonDescriptor
            {
                InternalName = "Drawing:MakeDrawing",
                Label = "Make Drawing",
                Tooltip = "Makes a drawing of the active part or assembly from the steps you keep.",
                IconFilePath = System.IO.Path.Combine(m_host.GetModuleDirectory(ModuleId), "MakeDrawing.png"),
                Execute = MakeDrawing,
                ShouldEnable = document => IsModel(document ?? m_host.InventorApp.ActiveDocument),
                RibbonPanelName = "Drawing",
                RibbonPanelInternalName = "Drawing:Panel"
            }
        };

        public Control CreateSettingsPage() => null;

        public void Dispose()
        {
        }

        /// <summary>
        /// The active document is read and checked again when the button runs, so nothing happens
        /// if it is not a part or assembly at that moment.
        /// </summary>
        private void MakeDrawing()
        {
            Document model = m_host.InventorApp.ActiveDocument;
            if (IsModel(model))
            {
                new MakeDrawingCommand(m_host.InventorApp, model).Run();
            }
        }

        private static bool IsModel(object document) => document is PartDocument || document is AssemblyDocument;
    }
}
