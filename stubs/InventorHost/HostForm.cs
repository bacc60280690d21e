// Stand-in for the Inventor program window: it loads the add-in named by a .addin manifest and calls Activate,
// shows the ribbon of the active environment, a browser of the assembly, a graphics view of the boxes seen from
// above and the dockable windows, raises the application events, and calls Deactivate when it closes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Inventor.StandIn;
using ApplicationAddInServer = Inventor.ApplicationAddInServer;
using DocumentTypeEnum = Inventor.DocumentTypeEnum;
using System.Xml.Linq;

namespace InventorHost
{
    internal sealed class HostForm : Form
    {
        private readonly StandInApplication m_application = new StandInApplication();
        private bool m_picking;
        private string m_browserSignature;
        private readonly TabControl m_ribbon = new TabControl { Dock = DockStyle.Top, Height = 132 };
        private readonly TreeView m_browser = new TreeView { Dock = DockStyle.Left, Width = 200, HideSelection = false };
        private readonly GraphicsView m_view;
        private readonly Panel m_dockArea = new Panel { Dock = DockStyle.Right, Width = 400 };
        private readonly ToolStripComboBox m_documentList = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        private readonly ToolStripStatusLabel m_status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer { Interval = 300 };
        private readonly string[] m_documentsToOpen;
        private readonly string m_manifestPath;
        private ApplicationAddInServer m_addIn;
        private string m_ribbonSignature = string.Empty;

        internal HostForm(string manifestPath, string[] documentsToOpen)
        {
            m_manifestPath = manifestPath;
            m_documentsToOpen = documentsToOpen;
            Text = "Inventor stand-in";
            ClientSize = new Size(1280, 800);
            KeyPreview = true;
            m_view = new GraphicsView(m_application) { Dock = DockStyle.Fill };

            var menu = new MenuStrip();
            menu.Items.Add(MenuOf("File",
                ("New Part", (s, e) => NewPart()),
                ("New Assembly", (s, e) => m_application.Documents.Add(DocumentTypeEnum.kAssemblyDocumentObject)),
                ("New Drawing", (s, e) => m_application.Documents.Add(DocumentTypeEnum.kDrawingDocumentObject)),
                ("Open...", (s, e) => OpenDocuments()),
                ("Save", (s, e) => Save(false)),
                ("Save As...", (s, e) => Save(true)),
                ("Close", (s, e) => m_application.ActiveDocument?.Close()),
                ("Exit", (s, e) => Close())));
            menu.Items.Add(MenuOf("Assemble",
                ("Place Component...", (s, e) => PlaceComponent()),
                ("Place Virtual Component", (s, e) => PlaceVirtualComponent())));
            menu.Items.Add(MenuOf("View",
                ("Light Theme", (s, e) => m_application.SetTheme("LightTheme")),
                ("Dark Theme", (s, e) => m_application.SetTheme("DarkTheme")),
                ("Reset Ribbon", (s, e) => m_application.UserInterfaceManager.UserInterfaceEvents.RaiseResetRibbonInterface())));
            m_documentList.SelectedIndexChanged += (s, e) => m_application.Activate(m_documentList.SelectedItem as StandInDocument);
            menu.Items.Add(new ToolStripLabel("   Document:"));
            menu.Items.Add(m_documentList);

            var status = new StatusStrip();
            status.Items.Add(m_status);
            Controls.Add(m_view);
            Controls.Add(new Splitter { Dock = DockStyle.Right });
            Controls.Add(m_dockArea);
            Controls.Add(m_browser);
            Controls.Add(m_ribbon);
            Controls.Add(menu);
            Controls.Add(status);
            MainMenuStrip = menu;

            m_browser.AfterSelect += (s, e) => SelectFromBrowser(e.Node);
            m_application.ActiveDocumentChanged += (s, e) => OnActiveDocumentChanged();
            m_application.UserInterfaceManager.DockableWindows.WindowAdded += (s, window) => AddDockableWindow(window);
            m_refreshTimer.Tick += (s, e) => RefreshChrome();
            m_application.CommandManager.PickHandler = Pick;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            m_application.MainFrameHWND = Handle;
            m_addIn = LoadAddIn(m_manifestPath);
            // FirstTime is always true here, while Inventor passes true only the first time the
            // add-in is loaded.
            m_addIn.Activate(m_application, true);
            m_application.ApplicationEvents.RaiseReady();
            foreach (string document in m_documentsToOpen)
            {
                m_application.Documents.Open(document);
            }

            m_refreshTimer.Start();
            RefreshChrome();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            m_refreshTimer.Stop();
            m_addIn?.Deactivate();
            base.OnFormClosed(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape || (e.KeyCode == Keys.Space && m_picking))
            {
                m_application.CommandManager.StopActiveCommand();
            }
        }

        // A pick waits until the user selects a component in the browser or the view; Esc or Space ends it without one.
        private object Pick(Inventor.SelectionFilterEnum filter, string prompt)
        {
            // The filter and prompt are ignored here: an occurrence already in the select set is
            // returned after the first pass of the loop, whereas Inventor shows the prompt and
            // waits for a new pick of the filtered kind.
            StandInSelectSet selection = m_application.ActiveDocument?.SelectSet;
            object picked = null;
            bool stopped = selection == null;
            EventHandler onStopped = (s, e) => stopped = true;
            m_application.CommandManager.ActiveCommandStopped += onStopped;
            m_picking = true;
            try
            {
                while (!stopped && picked == null && !IsDisposed)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                    picked = selection.Cast<object>().OfType<StandInOccurrence>().FirstOrDefault();
                }
            }
            finally
            {
                m_picking = false;
                m_application.CommandManager.ActiveCommandStopped -= onStopped;
            }

            return picked;
        }

        /// <summary>Reads the manifest, loads its assembly and creates the add-in class it names.</summary>
        internal static ApplicationAddInServer LoadAddIn(string manifestPath)
        {
            // Only ClassId and Assembly are read from the manifest; Inventor also honours other
            // elements such as LoadOnStartUp and SupportedSoftwareVersion.
            XElement manifest = XDocument.Load(manifestPath).Root;
            Guid classId = Guid.Parse((string)manifest.Element("ClassId"));
            string assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), (string)manifest.Element("Assembly"));
            Type addInType = Assembly.LoadFrom(assemblyPath).GetTypes()
                .First(t => t.GetCustomAttribute<GuidAttribute>() is GuidAttribute guid && Guid.Parse(guid.Value) == classId);
            return (ApplicationAddInServer)Activator.CreateInstance(addInType);
        }

        private static ToolStripMenuItem MenuOf(string text, params (string Text, EventHandler Click)[] items)
        {
            var menu = new ToolStripMenuItem(text);
            foreach ((string itemText, EventHandler click) in items)
            {
                menu.DropDownItems.Add(itemText, null, click);
            }

            return menu;
        }

        private void NewPart()
        {
            using var dialog = new BlockSizeDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                var part = (StandInPartDocument)m_application.Documents.Add(DocumentTypeEnum.kPartDocumentObject);
                part.ComponentDefinition.SetSize(dialog.SizeX, dialog.SizeY, dialog.SizeZ);
                m_view.Invalidate();
            }
        }

        private void OpenDocuments()
        {
            using var dialog = new OpenFileDialog { Filter = "Inventor documents|*.ipt;*.iam;*.idw", Multiselect = true };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                foreach (string file in dialog.FileNames)
                {
                    m_application.Documents.Open(file);
                }
            }
        }

        private void Save(bool askName)
        {
            StandInDocument document = m_application.ActiveDocument;
            if (document == null)
            {
                return;
            }

            if (askName || string.IsNullOrEmpty(document.FullFileName))
            {
                // Every type besides part and assembly gets .idw here, a presentation included,
                // whereas Inventor saves presentations as .ipn.
                string extension = document.DocumentType switch
                {
                    DocumentTypeEnum.kPartDocumentObject => ".ipt",
                    DocumentTypeEnum.kAssemblyDocumentObject => ".iam",
                    _ => ".idw"
                };
                using var dialog = new SaveFileDialog { FileName = document.DisplayName + extension, Filter = "Inventor document|*" + extension };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    document.SaveAs(dialog.FileName, false);
                }
            }
            else
            {
                document.Save();
            }

            RefreshDocumentList();
        }

        private void PlaceComponent()
        {
            if (m_application.ActiveDocument is not StandInAssemblyDocument assembly)
            {
                MessageBox.Show(this, "Components are placed in an assembly.", Text);
                return;
            }

            using var dialog = new OpenFileDialog { Filter = "Parts and assemblies|*.ipt;*.iam" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                StandInDocument model = m_application.Documents.Open(dialog.FileName, false);
                double x = assembly.ComponentDefinition.Occurrences.Cast<StandInOccurrence>().SelectMany(o => o.Bodies).Select(b => b.Offset[0] + b.Size[0] + 2).DefaultIfEmpty(2).Max();
                assembly.ComponentDefinition.Occurrences.Add(model, x, 2, 0);
                RefreshBrowser();
            }
        }

        private void PlaceVirtualComponent()
        {
            if (m_application.ActiveDocument is StandInAssemblyDocument assembly)
            {
                assembly.ComponentDefinition.Occurrences.AddVirtual("Virtual" + (assembly.ComponentDefinition.Occurrences.Count + 1));
                RefreshBrowser();
            }
        }

        private void OnActiveDocumentChanged()
        {
            RefreshDocumentList();
            RefreshBrowser();
            m_ribbonSignature = string.Empty;
            RefreshChrome();
            m_view.Invalidate();
        }

        private void RefreshDocumentList()
        {
            m_documentList.Items.Clear();
            foreach (StandInDocument document in m_application.Documents)
            {
                if (document.Visible)
                {
                    m_documentList.Items.Add(document);
                }
            }

            m_documentList.ComboBox.DisplayMember = nameof(StandInDocument.DisplayName);
            m_documentList.SelectedItem = m_application.ActiveDocument;
        }

        // The browser is rebuilt when the document's name or its components change.
        private string BrowserSignature() => m_application.ActiveDocument is StandInDocument document
            ? document.DisplayName + "|" + string.Join("|", (document as StandInAssemblyDocument)?.ComponentDefinition.Occurrences.Cast<StandInOccurrence>().Select(o => o.Name) ?? Enumerable.Empty<string>())
            : string.Empty;

        private void RefreshBrowser()
        {
            m_browserSignature = BrowserSignature();
            m_browser.Nodes.Clear();
            StandInDocument document = m_application.ActiveDocument;
            if (document == null)
            {
                return;
            }

            TreeNode root = m_browser.Nodes.Add(document.DisplayName);
            if (document is StandInAssemblyDocument assembly)
            {
                foreach (StandInOccurrence occurrence in assembly.ComponentDefinition.Occurrences)
                {
                    root.Nodes.Add(new TreeNode(occurrence.Name) { Tag = occurrence });
                }
            }

            root.Expand();
        }

        private void SelectFromBrowser(TreeNode node)
        {
            StandInSelectSet selectSet = m_application.ActiveDocument?.SelectSet;
            if (selectSet == null)
            {
                return;
            }

            selectSet.Clear();
            if (node?.Tag != null)
            {
                selectSet.Select(node.Tag);
            }

            m_view.Invalidate();
        }

        private void AddDockableWindow(StandInDockableWindow window)
        {
            var container = new Panel { Dock = DockStyle.Fill };
            var caption = new Label { Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft, BackColor = SystemColors.ControlDark, ForeColor = Color.White };
            m_dockArea.Controls.Add(container);
            window.Changed += (s, e) =>
            {
                caption.Text = "  " + window.Caption;
                if (window.Child != null && window.Child.Parent != container)
                {
                    window.Child.Dock = DockStyle.Fill;
                    container.Controls.Add(window.Child);
                    container.Controls.Add(caption);
                }

                container.Visible = window.Visible;
            };
        }

        // Keeps the ribbon, the status bar and the view in step with the add-in.
        private void RefreshChrome()
        {
            m_status.Text = m_application.StatusBarText;
            if (BrowserSignature() != m_browserSignature)
            {
                RefreshBrowser();
            }

            // ForDocument gives a presentation document the ZeroDoc ribbon here, where Inventor
            // shows its Presentation ribbon.
            StandInRibbon ribbon = m_application.UserInterfaceManager.Ribbons.ForDocument(m_application.ActiveDocument?.DocumentType ?? DocumentTypeEnum.kNoDocument);
            string signature = ribbon.Name + string.Join("|", ribbon.RibbonTabs.Cast<StandInRibbonTab>().Select(t =>
                t.InternalName + ":" + string.Join(",", t.RibbonPanels.Cast<StandInRibbonPanel>().Select(p =>
                    p.InternalName + "=" + string.Join(";", p.CommandControls.Cast<StandInCommandControl>().Select(c => c.InternalName))))));
            if (signature != m_ribbonSignature)
            {
                m_ribbonSignature = signature;
                BuildRibbon(ribbon);
            }

            foreach (Button button in m_ribbon.TabPages.Cast<TabPage>().SelectMany(p => p.Controls.OfType<FlowLayoutPanel>()).SelectMany(f => f.Controls.OfType<GroupBox>()).SelectMany(g => g.Controls[0].Controls.OfType<Button>()))
            {
                var definition = (StandInButtonDefinition)button.Tag;
                button.Enabled = definition.Enabled;
                button.BackColor = definition.Pressed ? Color.LightSteelBlue : SystemColors.Control;
                button.Image = (definition.LargeIcon ?? definition.StandardIcon) as Image;
            }

            m_view.Invalidate();
        }

        private void BuildRibbon(StandInRibbon ribbon)
        {
            string selected = m_ribbon.SelectedTab?.Text;
            m_ribbon.TabPages.Clear();
            foreach (StandInRibbonTab tab in ribbon.RibbonTabs)
            {
                var page = new TabPage(tab.DisplayName);
                var panels = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                foreach (StandInRibbonPanel panel in tab.RibbonPanels)
                {
                    var group = new GroupBox { Text = panel.DisplayName, Height = 98 };
                    var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
                    foreach (StandInCommandControl control in panel.CommandControls)
                    {
                        var button = new Button
                        {
                            Text = control.DisplayName,
                            Tag = control.Definition,
                            Size = control.UseLargeIcon ? new Size(86, 72) : new Size(86, 33),
                            TextImageRelation = TextImageRelation.ImageAboveText,
                            FlatStyle = FlatStyle.Flat
                        };
                        button.Click += (s, e) => control.Definition.Execute();
                        buttons.Controls.Add(button);
                    }

                    group.Width = 12 + 92 * (int)Math.Ceiling(buttons.Controls.Cast<Control>().Sum(b => b.Height + 6) / 78.0);
                    group.Controls.Add(buttons);
                    panels.Controls.Add(group);
                }

                page.Controls.Add(panels);
                m_ribbon.TabPages.Add(page);
            }

            TabPage previous = m_ribbon.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Text == selected);
            if (previous != null)
            {
                m_ribbon.SelectedTab = previous;
            }
        }
    }

    /// <summary>The size of a new part's block, in centimetres.</summary>
    internal sealed class BlockSizeDialog : Form
    {
        private readonly NumericUpDown[] m_sizes;

        internal BlockSizeDialog()
        {
            Text = "Block size (cm)";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(260, 150);
            m_sizes = new[] { 10m, 5m, 1.2m }.Select((value, i) => new NumericUpDown
            {
                DecimalPlaces = 2, Minimum = 0.01m, Maximum = 1000, Value = value, Location = new Point(60, 12 + i * 30), Width = 120
            }).ToArray();
            for (int i = 0; i < 3; i++)
            {
                Controls.Add(new Label { Text = "XYZ"[i] + ":", Location = new Point(20, 14 + i * 30), AutoSize = true });
                Controls.Add(m_sizes[i]);
            }

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(160, 110) };
            Controls.Add(ok);
            AcceptButton = ok;
        }

        internal double SizeX => (double)m_sizes[0].Value;
        internal double SizeY => (double)m_sizes[1].Value;
        internal double SizeZ => (double)m_sizes[2].Value;
    }
}
