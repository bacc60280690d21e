/*
 * Registers a query-only ribbon button that opens the About dialog. The tab name from the
 * configuration store goes into its description and tooltip. Its icons are made from the embedded
 * About.png, tinted with the current ribbon colour at 16 and 32 pixels.
 */
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.UI;
using PropertyTools.Utilities;

#nullable enable

namespace PropertyTools.Commands
{
    /// <summary>
    /// Represents the About ribbon button command.
    /// </summary>
    internal sealed class AboutButton : CommandButton
    {
        /// <summary>
        /// The tab name is read once here and passed to the base constructor. RefreshAppearance
        /// only replaces icons, so it does not update this text.
        /// </summary>
        public AboutButton(string clientId)
            : base(
                "About",
                "PropertyTools:PropertyTools:AboutCmd",
                CommandTypesEnum.kQueryOnlyCmdType,
                clientId,
                "Shows information about " + PropertyToolsConfigurationStore.GetRibbonTabName(),
                $"About {PropertyToolsConfigurationStore.GetRibbonTabName()}",
                ButtonDisplayEnum.kDisplayTextInLearningMode)
        {
            // The shorter base constructor registers the definition without icons, so the themed
            // icons are applied here once the definition exists.
            RefreshAppearance();
        }

        internal void RefreshAppearance()
        {
            System.Drawing.Color ribbonColor = ThemeHelper.GetRibbonIconColor(InventorApplication);

            using var sourceBitmap = ThemeImageHelper.LoadResourceBitmap("About.png");
            // If the resource cannot be loaded or no definition exists, the current icons are left
            // as they are and nothing is thrown.
            if (sourceBitmap is null || ButtonDefinition is null)
            {
                return;
            }

            // Both sizes come from the same source and colour. The using declarations dispose all
            // three bitmaps when the method returns.
            using var standardBitmap = ThemeImageHelper.CreateThemedBitmap(sourceBitmap, 16, ribbonColor);
            using var largeBitmap = ThemeImageHelper.CreateThemedBitmap(sourceBitmap, 32, ribbonColor);

            ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standardBitmap);
            ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(largeBitmap);
        }

        /// <summary>
        /// Shows the dialog modally, blocking until it closes, and then disposes it.
        /// </summary>
        protected override void OnExecute(NameValueMap context)
        {
            using var aboutDialog = new AboutDialog();
            aboutDialog.ShowDialog();
        }
    }
}
