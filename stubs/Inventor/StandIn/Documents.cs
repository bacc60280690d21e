// Stand-in for Inventor's documents: parts (a box of a material), assemblies and drawings, kept in memory and
// stored as small XML files with Inventor's extensions (.ipt, .iam, .idw).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Inventor.StandIn
{
    public sealed class StandInDocuments : Documents
    {
        private readonly StandInApplication m_application;
        private readonly List<StandInDocument> m_documents = new List<StandInDocument>();
        private int m_untitledCount;

        internal StandInDocuments(StandInApplication application)
        {
            m_application = application;
        }

        public int Count => m_documents.Count;

        public IEnumerator GetEnumerator() => m_documents.ToList().GetEnumerator();

        /// <summary>
        /// The template file name is ignored, so the new document starts empty (a drawing gets one
        /// sheet) instead of taking its content and settings from the template, as Inventor does.
        /// </summary>
        Document Documents.Add(DocumentTypeEnum DocumentType, string TemplateFileName, bool CreateVisible) => Add(DocumentType, CreateVisible);

        /// <summary>A new, untitled document, made active as File > New does; a drawing's template gives it one sheet.</summary>
        public StandInDocument Add(DocumentTypeEnum documentType, bool visible = true)
        {
            m_application.ApplicationEvents.RaiseNewDocument(null, EventTimingEnum.kBefore);
            StandInDocument document = Create(documentType, string.Empty);
            document.Visible = visible;
            document.UntitledName = documentType switch
            {
                DocumentTypeEnum.kPartDocumentObject => "Part",
                DocumentTypeEnum.kAssemblyDocumentObject => "Assembly",
                _ => "Drawing"
            } + (++m_untitledCount);
            (document as StandInDrawingDocument)?.Sheets.Add();
            m_documents.Add(document);
            m_application.ApplicationEvents.RaiseNewDocument(document, EventTimingEnum.kAfter);
            if (visible)
            {
                m_application.Activate(document);
            }

            return document;
        }

        /// <summary>Opens a document from its file (or returns it when it is open already).</summary>
        public StandInDocument Open(string fullDocumentName, bool openVisible = true)
        {
            string path = Path.GetFullPath(fullDocumentName);
            StandInDocument document = ItemByName(path);
            if (document == null)
            {
                m_application.ApplicationEvents.RaiseOpenDocument(null, path, EventTimingEnum.kBefore);
                document = Create(TypeFromExtension(path), path);
                document.Visible = openVisible;
                m_documents.Add(document);
                document.Load();
                m_application.ApplicationEvents.RaiseOpenDocument(document, path, EventTimingEnum.kAfter);
            }
            else if (openVisible)
            {
                document.Visible = true;
            }

            if (openVisible)
            {
                m_application.Activate(document);
            }

            return document;
        }

        Document Documents.Open(string FullDocumentName, bool OpenVisible) => Open(FullDocumentName, OpenVisible);

        public StandInDocument ItemByName(string fullDocumentName) =>
            m_documents.FirstOrDefault(d => string.Equals(d.FullFileName, Path.GetFullPath(fullDocumentName), StringComparison.OrdinalIgnoreCase));

        internal void Remove(StandInDocument document) => m_documents.Remove(document);

        internal static DocumentTypeEnum TypeFromExtension(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".ipt" => DocumentTypeEnum.kPartDocumentObject,
            ".iam" => DocumentTypeEnum.kAssemblyDocumentObject,
            ".idw" or ".dwg" => DocumentTypeEnum.kDrawingDocumentObject,
            _ => throw new ArgumentException($"'{path}' is not an Inventor document.")
        };

        private StandInDocument Create(DocumentTypeEnum documentType, string path) => documentType switch
        {
            DocumentTypeEnum.kPartDocumentObject => new StandInPartDocument(m_application, path),
            DocumentTypeEnum.kAssemblyDocumentObject => new StandInAssemblyDocument(m_application, path),
            DocumentTypeEnum.kDrawingDocumentObject => new StandInDrawingDocument(m_application, path),
            _ => throw new ArgumentException($"Documents of type {documentType} are not supported.")
        };
    }

    public abstract class StandInDocument : Document
    {
        private bool m_loading;

        protected StandInDocument(StandInApplication application, DocumentTypeEnum documentType, string fullFileName)
        {
            Application = application;
            DocumentType = documentType;
            FullFileName = fullFileName;
            PropertySets = new StandInPropertySets(OnPropertyChanged);
        }

        public StandInApplication Application { get; }
        public string FullFileName { get; set; }
        public string DisplayName => string.IsNullOrEmpty(FullFileName) ? UntitledName : Path.GetFileName(FullFileName);
        public string InternalName { get; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
        public DocumentTypeEnum DocumentType { get; }
        public bool Dirty { get; set; }
        public bool Visible { get; internal set; } = true;
        public StandInPropertySets PropertySets { get; }
        public StandInSelectSet SelectSet { get; } = new StandInSelectSet();
        public StandInHighlightSets HighlightSets { get; } = new StandInHighlightSets();
        public StandInUnitsOfMeasure UnitsOfMeasure { get; } = new StandInUnitsOfMeasure();
        /// <summary>
        /// Drawn afresh on every read as a 96-pixel System.Drawing.Bitmap, whereas Inventor hands
        /// back an IPictureDisp.
        /// </summary>
        public object Thumbnail => RenderThumbnail();
        public int SelectionPriority { get; set; } = (int)SelectionPriorityEnum.kPartSelectionPriority;
        internal string UntitledName { get; set; } = string.Empty;

        PropertySets _Document.PropertySets => PropertySets;
        SelectSet _Document.SelectSet => SelectSet;
        HighlightSets _Document.HighlightSets => HighlightSets;
        UnitsOfMeasure _Document.UnitsOfMeasure => UnitsOfMeasure;

        /// <summary>Brings the document up to date; the stand-in's documents always are.</summary>
        public void Update()
        {
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(FullFileName))
            {
                throw new InvalidOperationException("An untitled document needs SaveAs.");
            }

            SaveAs(FullFileName, false);
        }

        /// <summary>Writes the document to a file; a copy leaves this document on its old name.</summary>
        public void SaveAs(string FileName, bool SaveCopyAs)
        {
            string path = Path.GetFullPath(FileName);
            Application.ApplicationEvents.RaiseSaveDocument(this, EventTimingEnum.kBefore);
            var root = new XElement("StandInDocument", new XAttribute("type", DocumentType));
            foreach (StandInPropertySet set in PropertySets)
            {
                foreach (StandInProperty property in set)
                {
                    root.Add(WriteProperty(set.Name, property));
                }
            }

            WriteContent(root, Path.GetDirectoryName(path));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new XDocument(root).Save(path);
            if (!SaveCopyAs)
            {
                FullFileName = path;
                Dirty = false;
            }

            Application.ApplicationEvents.RaiseSaveDocument(this, EventTimingEnum.kAfter);
        }

        /// <summary>
        /// SkipSave is ignored, and the document is dropped without saving even when Dirty is true,
        /// whereas Inventor only skips saving a changed document when SkipSave is true.
        /// </summary>
        public void Close(bool SkipSave = false)
        {
            Application.Documents.Remove(this);
            Application.OnDocumentClosed(this);
        }

        internal void Load()
        {
            m_loading = true;
            try
            {
                XElement root = XDocument.Load(FullFileName).Root;
                foreach (XElement element in root.Elements("Property"))
                {
                    ReadProperty(PropertySets, element);
                }

                ReadContent(root, Path.GetDirectoryName(FullFileName));
                Dirty = false;
            }
            finally
            {
                m_loading = false;
            }
        }

        /// <summary>A change made by a command: the document is dirty and Inventor announces it.</summary>
        protected internal void OnChanged(CommandTypesEnum reason)
        {
            if (m_loading)
            {
                return;
            }

            Dirty = true;
            Application.ApplicationEvents.RaiseDocumentChange(this, reason);
        }

        protected abstract void WriteContent(XElement root, string folder);

        protected abstract void ReadContent(XElement root, string folder);

        protected abstract void Draw(Graphics graphics, float scale);

        internal static XElement WriteProperty(string setName, StandInProperty property)
        {
            var element = new XElement("Property", new XAttribute("set", setName), new XAttribute("name", property.Name),
                new XAttribute("kind", property.Value switch { bool _ => "bool", double _ => "double", int _ => "int", _ => "text" }),
                Convert.ToString(property.Value, CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(property.Expression))
            {
                element.Add(new XAttribute("expression", property.Expression));
            }

            return element;
        }

        internal static void ReadProperty(StandInPropertySets sets, XElement element)
        {
            string text = element.Value;
            object value = (string)element.Attribute("kind") switch
            {
                "bool" => bool.Parse(text),
                "double" => double.Parse(text, CultureInfo.InvariantCulture),
                "int" => int.Parse(text, CultureInfo.InvariantCulture),
                _ => text
            };
            StandInPropertySet set = sets.Find((string)element.Attribute("set"));
            string name = (string)element.Attribute("name");
            StandInProperty property = set.Find(name) ?? (StandInProperty)set.Add(value, name);
            property.Value = value;
            if (element.Attribute("expression") is XAttribute expression)
            {
                property.Expression = expression.Value;
            }
        }

        internal static double ReadDouble(XElement element, string name, double fallback) =>
            double.TryParse((string)element?.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;

        internal static string Relative(string folder, string path) => Path.GetDirectoryName(path) == folder ? Path.GetFileName(path) : path;

        private void OnPropertyChanged() => OnChanged(CommandTypesEnum.kFilePropertyEditCmdType);

        private Bitmap RenderThumbnail()
        {
            var bitmap = new Bitmap(96, 96);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                Draw(graphics, 8f);
            }

            return bitmap;
        }
    }

    public sealed class StandInUnitsOfMeasure : UnitsOfMeasure
    {
        public UnitsTypeEnum LengthUnits { get; set; } = UnitsTypeEnum.kMillimeterLengthUnits;
        public UnitsTypeEnum MassUnits { get; set; } = UnitsTypeEnum.kKilogramMassUnits;
        public int Precision { get; set; } = 3;

        /// <summary>Formats a value in database units (centimetres, kilograms) in the document's units.</summary>
        public string GetStringFromValue(double Value, object UnitsSpecifier)
        {
            UnitsTypeEnum units = (UnitsTypeEnum)UnitsSpecifier;
            units = units == UnitsTypeEnum.kDefaultDisplayLengthUnits ? LengthUnits : units == UnitsTypeEnum.kDefaultDisplayMassUnits ? MassUnits : units;
            (double factor, string label) = units switch
            {
                UnitsTypeEnum.kMillimeterLengthUnits => (10.0, "mm"),
                UnitsTypeEnum.kCentimeterLengthUnits => (1.0, "cm"),
                UnitsTypeEnum.kInchLengthUnits => (1 / 2.54, "in"),
                UnitsTypeEnum.kGramMassUnits => (1000.0, "g"),
                UnitsTypeEnum.kKilogramMassUnits => (1.0, "kg"),
                UnitsTypeEnum.kLbMassMassUnits => (1 / 0.45359237, "lbmass"),
                UnitsTypeEnum.kSlugMassUnits => (1 / 14.593902937, "slug"),
                _ => throw new ArgumentException($"Units {units} are not supported.")
            };
            return (Value * factor).ToString("F" + Precision, CultureInfo.CurrentCulture) + " " + label;
        }
    }

    public sealed class StandInSelectSet : SelectSet
    {
        private readonly List<object> m_items = new List<object>();

        public event EventHandler Changed;

        public int Count => m_items.Count;
        public object this[int Index] => m_items[Index - 1];

        public void Select(object Entity)
        {
            if (!m_items.Contains(Entity))
            {
                m_items.Add(Entity);
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Clear()
        {
            m_items.Clear();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerator GetEnumerator() => m_items.ToList().GetEnumerator();
    }

    public sealed class StandInHighlightSets : HighlightSets
    {
        private readonly List<StandInHighlightSet> m_sets = new List<StandInHighlightSet>();

        public HighlightSet Add()
        {
            var set = new StandInHighlightSet(this);
            m_sets.Add(set);
            return set;
        }

        /// <summary>Whether any highlight set holds the entity, for the host's drawing.</summary>
        public bool IsHighlighted(object entity) => m_sets.Any(s => s.Items.Contains(entity));

        public IEnumerator GetEnumerator() => m_sets.ToList().GetEnumerator();

        internal void Remove(StandInHighlightSet set) => m_sets.Remove(set);
    }

    public sealed class StandInHighlightSet : HighlightSet
    {
        private readonly StandInHighlightSets m_owner;

        internal StandInHighlightSet(StandInHighlightSets owner)
        {
            m_owner = owner;
        }

        public List<object> Items { get; } = new List<object>();
        public object Color { get; set; }

        public void AddItem(object Item) => Items.Add(Item);

        public void Clear() => Items.Clear();

        public void Delete() => m_owner.Remove(this);
    }
}
