/*
 * Registers a query-only ribbon button that opens the donation dialog. Its display name,
 * description and tooltip come from string resources. Its icons are made from the embedded
 * coffee.png, tinted with the ribbon colour at 16 and 32 pixels, using the same steps as the other
 * buttons.
 */
using Inventor;
using PropertyTools.UI;
using PropertyTools.Utilities;

#nullable enable

namespace PropertyTools.Commands
{
    /// <summary>
    /// Represents the donation ribbon button command.
    /// </summary>
    internal sealed class DonationButton : CommandButton
    {
        /// <summary>
        /// Unlike the About and Configuration buttons, this button's text comes from resources and
        /// not from the configured tab name.
        /// </summary>
        public DonationButton(string clientId)
            : base(
                Properties.Resources.DonationButton_DisplayName,
                "PropertyTools:PropertyTools:DonateCmd",
                CommandTypesEnum.kQueryOnlyCmdType,
                clientId,
                Properties.Resources.DonationButton_Description,
                Properties.Resources.DonationButton_Tooltip,
                ButtonDisplayEnum.kDisplayTextInLearningMode)
        {
            // The icons are applied after the base constructor has created the definition without
            // any.
            RefreshAppearance();
        }

        internal void RefreshAppearance()
        {
            System.Drawing.Color ribbonColor = ThemeHelper.GetRibbonIconColor(InventorApplication);

            using var sourceBitmap = ThemeImageHelper.LoadResourceBitmap("coffee.png");
            // A missing resource or definition leaves the icons unchanged and does not throw.
            if (sourceBitmap is null || ButtonDefinition is null)
            {
                return;
            }

            // Both bitmaps are disposed when the method returns.
            using var standardBitmap = ThemeImageHelper.CreateThemedBitmap(sourceBitmap, 16, ribbonColor);
            using var largeBitmap = ThemeImageHelper.CreateThemedBitmap(sourceBitmap, 32, ribbonColor);

            ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standardBitmap);
            ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(largeBitmap);
        }

        /// <summary>
        /// Opens the same donation dialog that the configuration dialog can request.
        /// </summary>
        protected override void OnExecute(NameValueMap context)
        {
            AboutDialog.ShowDonationDialog();
        }
    }
}
