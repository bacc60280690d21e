/*
 * Declares every control and piece of working state of the configuration dialog as fields, and
 * gives the constructor that builds the dialog. The constructor checks the panel manager, stores
 * the licensing options and hands the Inventor application to the document category control. It
 * then runs a fixed sequence: lay out the components, add the module tabs, load the settings,
 * apply the theme and show the General tab. Each stage is logged and can report progress through
 * an optional callback. Any exception during construction is logged with its details and rethrown,
 * so the caller gets no dialog.
 */
using Inventor;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : Form
    {
        /// <summary>
        /// Every control is created as the field initialisers run, before the constructor body.
        /// Because the fields are readonly, each reference stays the same for the dialog's lifetime
        /// and only the control's properties and contents change.
        /// </summary>
        private readonly CheckBox m_allowEditingReadOnlyCheckBox = new CheckBox();
        private readonly Button m_browseButton = new Button();
        private readonly Button m_aboutDialogLogoAutoButton = new Button();
        private readonly Button m_aboutDialogLogoBrowseButton = new Button();
        private readonly Label m_aboutDialogLogoLabel = new Label();
        private readonly TextBox m_aboutDialogLogoTextBox = new TextBox();
        private readonly Button m_cancelButton = new Button();
        private readonly Button m_applyButton = new Button();
        private readonly Button m_okButton = new Button();
        private readonly Button m_helpButton = new Button();
        private readonly Label m_configurationFolderLabel = new Label();
        private readonly CheckBox m_enableLoggingCheckBox = new CheckBox();
        private readonly LinkLabel m_logFolderLinkLabel = new LinkLabel();
        private readonly Label m_themeModeInfoLabel = new Label();
        private readonly TableLayoutPanel m_otherLayout = new TableLayoutPanel();
        private readonly Button m_saveButton = new Button();
        private readonly Label m_tabNameLabel = new Label();
        private readonly Panel m_tabBodyBorderPanel = new Panel();
        private readonly Panel m_tabContentPanel = new Panel();
        private readonly FlowLayoutPanel m_tabHeaderPanel = new FlowLayoutPanel();
        private readonly TextBox m_configurationFolderTextBox = new TextBox();
        private readonly Button m_colourTabButton = new Button();
        private readonly Panel m_colourTabPage = new Panel();
        private readonly Button m_generalTabButton = new Button();
        private readonly Button m_movePropertyDownButton = new Button();
        private readonly Button m_movePropertyUpButton = new Button();
        private readonly Button m_addPropertyButton = new Button();
        private readonly Button m_cancelPropertyButton = new Button();
        private readonly Button m_savePropertyButton = new Button();
        private readonly Panel m_generalTabPage = new Panel();
        private readonly CheckBox m_isCustomPropertyCheckBox = new CheckBox();
        private readonly Label m_propertyIdLabel = new Label();
        private readonly TextBox m_propertyIdTextBox = new TextBox();
        private readonly CheckBox m_isReadOnlyPropertyCheckBox = new CheckBox();
        private readonly CheckBox m_isMandatoryCheckBox = new CheckBox();
        private readonly Label m_propertyDisplayNameLabel = new Label();
        private readonly TextBox m_propertyDisplayNameTextBox = new TextBox();
        private readonly Label m_propertyNameLabel = new Label();
        private readonly TextBox m_propertyNameTextBox = new TextBox();
        private readonly ComboBox m_propertyTypeComboBox = new ComboBox();
        private readonly Label m_propertyTypeLabel = new Label();
        private readonly ListBox m_propertyListBox = new ListBox();
        private readonly ContextMenuStrip m_propertyListContextMenu = new ContextMenuStrip();
        /// <summary>
        /// The menu item captions are fixed by these constructor arguments rather than set later.
        /// </summary>
        private readonly ToolStripMenuItem m_deletePropertyMenuItem = new ToolStripMenuItem("Delete property");
        private readonly ToolStripMenuItem m_duplicatePropertyMenuItem = new ToolStripMenuItem("Duplicate property");
        private readonly ToolTip m_dialogToolTip = new ToolTip();
        private readonly GroupBox m_propertyEditorGroupBox = new GroupBox();
        private readonly Button m_propertiesTabButton = new Button();
        private readonly Panel m_propertiesTabPage = new Panel();
        private readonly Button m_listsTabButton = new Button();
        private readonly Panel m_listsTabPage = new Panel();
        private readonly Button m_docCategoryTabButton = new Button();
        private readonly Panel m_docCategoryTabPage = new Panel();
        private readonly Button m_groupsTabButton = new Button();
        private readonly DocCategoryControl m_docCategoryControl = new DocCategoryControl();
        /// <summary>
        /// The list and property definitions are readonly references, so the collections can be
        /// filled, cleared or reordered but never replaced by another list object.
        /// </summary>
        private readonly List<PropertyPanelListDefinition> m_listDefinitions = new List<PropertyPanelListDefinition>();
        /// <summary>
        /// Unlike the readonly fields, these id counters can be reassigned. They start at 1, so an
        /// id taken from them before any reassignment is 1.
        /// </summary>
        private int m_nextListId = 1;
        private int m_nextListItemId = 1;
        private readonly List<PropertyPanelPropertyDefinition> m_propertyDefinitions = new List<PropertyPanelPropertyDefinition>();
        private readonly SplitContainer m_propertiesSplitContainer = new SplitContainer();
        private readonly Label m_propertyPanelTitleLabel = new Label();
        private readonly TextBox m_propertyPanelTitleTextBox = new TextBox();
        private readonly TextBox m_tabNameTextBox = new TextBox();
        /// <summary>
        /// The preview, default-button and value-label maps use ordinal, case-sensitive keys. For
        /// example, "Border" and "border" would be two separate entries here.
        /// </summary>
        private readonly Dictionary<string, Panel> m_colourPreviewBorderPanels = new Dictionary<string, Panel>(StringComparer.Ordinal);
        private readonly Dictionary<string, Panel> m_colourPreviewPanels = new Dictionary<string, Panel>(StringComparer.Ordinal);
        private readonly Dictionary<string, Button> m_colourDefaultButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
        /// <summary>
        /// The selected light and dark colour maps ignore case. So "Border" and "border" share one
        /// entry in them, unlike in the control maps above. A key may hold null, and TryGetValue
        /// reports such a key as present, which differs from a key that is absent.
        /// </summary>
        private readonly Dictionary<string, Color?> m_selectedColours = new Dictionary<string, Color?>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Color?> m_selectedDarkColours = new Dictionary<string, Color?>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Label> m_colourValueLabels = new Dictionary<string, Label>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each colour key, compared ordinally, to an integer index.
        /// </summary>
        private readonly Dictionary<string, int> m_colourKeyIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Button m_resetAllColoursButton = new Button();
        private readonly Label m_colourModeLabel = new Label();
        private readonly ComboBox m_colourModeComboBox = new ComboBox();
        /// <summary>
        /// Each module tab is stored as a tuple of its key, header button, page panel and content
        /// control. A List allows duplicate keys, and finding an entry by TabKey means scanning the
        /// list.
        /// </summary>
        private readonly List<(string TabKey, Button Button, Panel Page, Control Content)> m_moduleTabs
            = new List<(string TabKey, Button Button, Panel Page, Control Content)>();
        /// <summary>
        /// Module enable check boxes are keyed ordinally and case-sensitively, so a lookup must use
        /// exactly the same casing as the stored key.
        /// </summary>
        private readonly Dictionary<string, CheckBox> m_moduleEnabledCheckBoxes = new Dictionary<string, CheckBox>(StringComparer.Ordinal);
        /// <summary>
        /// Starts on the General tab key before the constructor runs, and the constructor later
        /// calls ShowTab with that same key.
        /// </summary>
        private string m_activeTabKey = GeneralTabKey;
        /// <summary>
        /// The light palette is the starting value. The constructor calls ApplyTheme after loading
        /// the configuration, so the palette can be changed before the theme is first applied.
        /// </summary>
        private PanelColors m_currentColors = PanelColors.Light;
        /// <summary>
        /// Like the list counters, this starts at 1 and is not readonly.
        /// </summary>
        private int m_nextPropertyId = 1;
        private readonly Label m_propertyListLabel = new Label();
        private readonly ComboBox m_propertyListComboBox = new ComboBox();
        private readonly Label m_linkedListPropertyLabel = new Label();
        private readonly TextBox m_linkedListPropertyTextBox = new TextBox();
        private readonly ListView m_linkedListMappingsListView = new ListView();
        private readonly Button m_addLinkedListMappingButton = new Button();
        private readonly Button m_editLinkedListMappingButton = new Button();
        private readonly Button m_deleteLinkedListMappingButton = new Button();
        private readonly Label m_propertiesHeaderLabel = new Label();
        private readonly SplitContainer m_listsSplitContainer = new SplitContainer();
        private readonly Label m_listsHeaderLabel = new Label();
        private readonly Button m_moveListUpButton = new Button();
        private readonly Button m_moveListDownButton = new Button();
        private readonly ListBox m_listsListBox = new ListBox();
        private readonly ContextMenuStrip m_listsListContextMenu = new ContextMenuStrip();
        private readonly ToolStripMenuItem m_deleteListMenuItem = new ToolStripMenuItem("Delete list");
        private readonly Button m_addListButton = new Button();
        private readonly GroupBox m_listEditorGroupBox = new GroupBox();
        private readonly Label m_listNameLabel = new Label();
        private readonly TextBox m_listNameTextBox = new TextBox();
        private readonly CheckBox m_listOnlyCheckBox = new CheckBox();
        private readonly CheckBox m_allowBlankCheckBox = new CheckBox();
        private readonly Label m_listValuesLabel = new Label();
        private readonly ListBox m_listValuesListBox = new ListBox();
        private readonly CheckBox m_listValueCategoryCheckBox = new CheckBox();
        private readonly Label m_listValueSubItemToLabel = new Label();
        private readonly ComboBox m_listValueSubItemToComboBox = new ComboBox();
        private readonly Button m_moveListValueUpButton = new Button();
        private readonly Button m_moveListValueDownButton = new Button();
        private readonly Button m_addListValueButton = new Button();
        private readonly Button m_editListValueButton = new Button();
        private readonly Button m_deleteListValueButton = new Button();
        private readonly Button m_saveListButton = new Button();
        private readonly Button m_cancelListButton = new Button();
        private readonly ContextMenuStrip m_listValuesContextMenu = new ContextMenuStrip();
        private readonly ToolStripMenuItem m_editListValueMenuItem = new ToolStripMenuItem("Edit value(s)");
        private readonly ToolStripMenuItem m_addListValueMenuItem = new ToolStripMenuItem("Add value(s)");
        private readonly ToolStripMenuItem m_deleteListValueMenuItem = new ToolStripMenuItem("Delete");
        private readonly TextBox m_hideIfPropertyNameTextBox = new TextBox();
        private readonly ComboBox m_hideIfOperatorComboBox = new ComboBox();
        private readonly TextBox m_hideIfValueTextBox = new TextBox();
        private readonly Button m_clearHideRuleButton = new Button();
        private readonly Button m_testHideRuleButton = new Button();
        private readonly ComboBox m_hideIfSourceTypeComboBox = new ComboBox();
        private readonly ComboBox m_hideIfSubTypeValueComboBox = new ComboBox();
        private readonly TextBox m_propertyTooltipTextBox = new TextBox();
        private readonly Button m_otherTabButton = new Button();
        private readonly Panel m_otherTabPage = new Panel();
        private readonly CheckBox m_hoverShowThumbnailCheckBox = new CheckBox();
        private readonly TextBox m_hoverTooltipOpacityTextBox = new TextBox();
        private readonly ComboBox m_massPrecisionComboBox = new ComboBox();
        private readonly ComboBox m_massUnitComboBox = new ComboBox();
        private readonly CheckBox m_thicknessShowRayCheckBox = new CheckBox();
        private readonly CheckBox m_thicknessShowThumbnailCheckBox = new CheckBox();
        private readonly TextBox m_thicknessTooltipOpacityTextBox = new TextBox();
        private readonly TextBox m_thicknessRayLengthTextBox = new TextBox();
        private readonly ComboBox m_hoverPropertyGroupComboBox = new ComboBox();
        private readonly ComboBox m_thicknessTooltipGroupComboBox = new ComboBox();

        /// <summary>
        /// Only the panel manager is required. The other arguments default to null or false, so a
        /// caller can build the dialog without modules, licensing data or a progress callback.
        /// </summary>
        public ConfigurationDialog(
            PropertyPanelManager propertyPanelManager,
            IReadOnlyList<IPropertyToolsModule>? modules = null,
            IReadOnlyList<ModuleMetadata>? allModuleInfos = null,
            IReadOnlyCollection<string>? nonLicensedModuleIds = null,
            bool disableNonLicensedModuleSettings = false,
            Action<string>? progressCallback = null)
        {
            // This check comes first because the manager's InventorApp property is read a few
            // lines below. A null argument therefore fails with ArgumentNullException before any
            // field is assigned.
            ArgumentNullException.ThrowIfNull(propertyPanelManager);
            m_propertyPanelManager = propertyPanelManager;
            // A null collection becomes an empty array. Later code can then enumerate the
            // non-licensed ids without a null check, and omitting the argument means no module id
            // is listed.
            m_nonLicensedModuleIds = nonLicensedModuleIds ?? Array.Empty<string>();
            m_disableNonLicensedModuleSettings = disableNonLicensedModuleSettings;
            // The document category control gets the Inventor application before the try block.
            // This happens before layout, module tabs or settings loading begin.
            m_docCategoryControl.InventorApp = propertyPanelManager.InventorApp;
            // Every stage below runs inside this block, so a failure in any of them reaches the
            // same log and rethrow path.
            try
            {
                PropertyToolsLog.Write("ConfigurationDialog", "Initializing configuration dialog components.");
                // The null-conditional call skips the message when no callback was given. Each
                // message is sent before its stage starts, so a listener sees what is about to
                // run.
                progressCallback?.Invoke("Initializing layout…");
                // The progress callback is passed to this stage as well, so it can report
                // finer-grained steps of its own.
                InitializeComponents(progressCallback);
                PropertyToolsLog.Write("ConfigurationDialog", "Initializing configuration dialog module tabs.");
                // Module tabs are added after the base components and before the settings load.
                // The module lists may be null here, because the constructor passes them on
                // without checking.
                InitializeModuleTabs(modules, allModuleInfos, progressCallback);
                PropertyToolsLog.Write("ConfigurationDialog", "Loading configuration dialog settings.");
                progressCallback?.Invoke("Loading settings…");
                // Loading runs after both initialisation calls, once the general controls and any
                // module tabs have been created.
                LoadConfiguration();
                // The flag is forced to false after loading, so whatever LoadConfiguration did to
                // it, a newly constructed dialog always starts with it false.
                m_applyMessageShown = false;
                PropertyToolsLog.Write("ConfigurationDialog", "Applying configuration dialog theme.");
                progressCallback?.Invoke("Applying theme…");
                // The theme is applied after the settings load, so any theme-related state set
                // while loading is in place when it runs.
                ApplyTheme();
                // The General tab is shown last, after layout, settings and theme are complete. It
                // matches the initial value of m_activeTabKey.
                ShowTab(GeneralTabKey);
                PropertyToolsLog.Write("ConfigurationDialog", "Configuration dialog initialized successfully.");
            }
            catch (Exception ex)
            {
                // The exception is passed to the log so its details are recorded before the
                // constructor gives up.
                PropertyToolsLog.Write("ConfigurationDialog", "Configuration dialog initialization failed.", ex);
                // A bare throw rethrows the same exception with its original stack trace. The
                // constructor then completes no instance, and the caller must handle the failure.
                throw;
            }
        }
    }
}
