namespace PropertyTools.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal static class Resources {
        
        internal static string ConfigurationDialog_ColourHelpText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_ColourHelpText", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string ConfigurationDialog_ListsHelpText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_ListsHelpText", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string ConfigurationDialog_PropertiesHelpText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_PropertiesHelpText", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string ConfigurationDialog_FreewareThemeInfoText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_FreewareThemeInfoText", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string ConfigurationDialog_DonationThemeInfoText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_DonationThemeInfoText", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string ConfigurationDialog_LicensedThemeInfoText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_LicensedThemeInfoText", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string ConfigurationDialog_ExpiredPremiumThemeInfoText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_ExpiredPremiumThemeInfoText", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string DocCategoryControl_GroupsHelpText {
            get {
                return s_resourceManager.GetString("DocCategoryControl_GroupsHelpText", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string DocCategoryControl_CategoriesHelpText {
            get {
                return s_resourceManager.GetString("DocCategoryControl_CategoriesHelpText", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string DonationButton_DisplayName {
            get {
                return s_resourceManager.GetString("DonationButton_DisplayName", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string DonationButton_Description {
            get {
                return s_resourceManager.GetString("DonationButton_Description", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string DonationButton_Tooltip {
            get {
                return s_resourceManager.GetString("DonationButton_Tooltip", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        internal static string DonationDialog_Title {
            get {
                return s_resourceManager.GetString("DonationDialog_Title", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
        
        private static readonly global::System.Resources.ResourceManager s_resourceManager = new global::System.Resources.ResourceManager("PropertyTools.Properties.Resources", typeof(Resources).Assembly);
    }
}
