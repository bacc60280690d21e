// Stand-in for Inventor's part, assembly and drawing documents: a part is a box of a material, an assembly places
// parts, sub-assemblies and virtual components at offsets, a drawing's sheets hold views of models.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Inventor.StandIn
{
    public sealed class StandInPartDocument : StandInDocument, PartDocument
    {
        internal StandInPartDocument(StandInApplication application, string fullFileName)
            : base(application, DocumentTypeEnum.kPartDocumentObject, fullFileName)
        {
            ComponentDefinition = new StandInPartDefinition(this);
            ActiveMaterial = application.AssetLibraries.FindMaterial("Generic");
        }

        public StandInPartDefinition ComponentDefinition { get; }
        PartComponentDefinition PartDocument.ComponentDefinition => ComponentDefinition;

        /// <summary>The part's material; the Design Tracking property "Material" follows it.</summary>
        public Asset ActiveMaterial
        {
            get => m_material;
            set
            {
                m_material = (StandInAsset)value;
                PropertySets.FindProperty("Material").Value = m_material.DisplayName;
            }
        }

        private StandInAsset m_material;

        protected override void WriteContent(XElement root, string folder)
        {
            double[] size = ComponentDefinition.Size;
            root.Add(new XElement("Part",
                new XAttribute("sizeX", size[0]), new XAttribute("sizeY", size[1]), new XAttribute("sizeZ", size[2]),
                new XAttribute("material", m_material.DisplayName),
                new XAttribute("bomStructure", ComponentDefinition.BOMStructure),
                new XAttribute("contentMember", ComponentDefinition.IsContentMember)));
            ComponentDefinition.ModelStates.Write(root);
            foreach (StandInUserParameter parameter in ComponentDefinition.Parameters)
            {
                root.Add(new XElement("Parameter", new XAttribute("name", parameter.Name), new XAttribute("value", parameter.Value), new XAttribute("units", parameter.Units),
                    new XAttribute("exposed", parameter.ExposedAsProperty), new XAttribute("type", parameter.PropertyType), new XAttribute("precision", parameter.Precision),
                    new XAttribute("showUnits", parameter.ShowUnitsString), new XAttribute("leadingZeros", parameter.ShowLeadingZeros), new XAttribute("trailingZeros", parameter.ShowTrailingZeros)));
            }
        }

        protected override void ReadContent(XElement root, string folder)
        {
            XElement part = root.Element("Part");
            ComponentDefinition.SetSize(ReadDouble(part, "sizeX", 1), ReadDouble(part, "sizeY", 1), ReadDouble(part, "sizeZ", 1));
            ActiveMaterial = Application.AssetLibraries.FindMaterial((string)part?.Attribute("material") ?? "Generic");
            ComponentDefinition.BOMStructure = Enum.TryParse((string)part?.Attribute("bomStructure"), out BOMStructureEnum structure) ? structure : BOMStructureEnum.kNormalBOMStructure;
            ComponentDefinition.IsContentMember = (bool?)part?.Attribute("contentMember") ?? false;
            ComponentDefinition.ModelStates.Read(root);
            foreach (XElement element in root.Elements("Parameter"))
            {
                var parameter = (StandInUserParameter)ComponentDefinition.Parameters.AddByValue((string)element.Attribute("name"), ReadDouble(element, "value", 0), (string)element.Attribute("units"));
                parameter.PropertyType = (CustomPropertyTypeEnum)Enum.Parse(typeof(CustomPropertyTypeEnum), (string)element.Attribute("type"));
                parameter.Precision = (CustomPropertyPrecisionEnum)Enum.Parse(typeof(CustomPropertyPrecisionEnum), (string)element.Attribute("precision"));
                parameter.ShowUnitsString = (bool)element.Attribute("showUnits");
                parameter.ShowLeadingZeros = (bool)element.Attribute("leadingZeros");
                parameter.ShowTrailingZeros = (bool)element.Attribute("trailingZeros");
                parameter.ExposedAsProperty = (bool)element.Attribute("exposed");
            }
        }

        protected override void Draw(Graphics graphics, float scale)
        {
            double[] size = ComponentDefinition.Size;
            float width = (float)size[0] * scale, height = (float)size[1] * scale;
            float fit = Math.Min(1f, 80f / Math.Max(width, height));
            graphics.FillRectangle(Brushes.SteelBlue, 8, 8, width * fit, height * fit);
        }
    }

    /// <summary>The body of a part: a box from the origin to <see cref="Size"/> (centimetres) of its material.</summary>
    public sealed class StandInPartDefinition : PartComponentDefinition, ComponentDefinition
    {
        private readonly StandInPartDocument m_document;
        private BOMStructureEnum m_bomStructure = BOMStructureEnum.kNormalBOMStructure;

        internal StandInPartDefinition(StandInPartDocument document)
        {
            m_document = document;
            Resize(1, 1, 1);
            ModelStates = new StandInModelStates();
            Parameters = new StandInParameters(document);
        }

        public object Document => m_document;
        public double[] Size { get; private set; }
        public StandInBody Body { get; private set; }
        public bool IsContentMember { get; set; }
        public StandInModelStates ModelStates { get; }
        public StandInModelStatesTable ModelStatesTable => ModelStates.Table;
        public StandInParameters Parameters { get; }
        Parameters PartComponentDefinition.Parameters => Parameters;
        public Box RangeBox => new StandInBox(new double[3], Size);
        public SurfaceBodies SurfaceBodies => new StandInSurfaceBodies(Body);
        public StandInMassProperties MassProperties => new StandInMassProperties(Size[0] * Size[1] * Size[2] * ((StandInAsset)m_document.ActiveMaterial).Density / 1000);

        public BOMStructureEnum BOMStructure
        {
            get => m_bomStructure;
            set
            {
                m_bomStructure = value;
                m_document.OnChanged(CommandTypesEnum.kShapeEditCmdType);
            }
        }

        /// <summary>Changes the block, as a modelling command does.</summary>
        public void SetSize(double x, double y, double z)
        {
            Resize(x, y, z);
            m_document.OnChanged(CommandTypesEnum.kShapeEditCmdType);
        }

        private void Resize(double x, double y, double z)
        {
            Size = new[] { x, y, z };
            Body = new StandInBody(this, this, new double[3], null);
        }

        public void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities, out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false)
        {
            Body.FindUsingRay(RayStartPoint, RayDirection, Radius, out FoundEntities, out LocationPoints, FindFirstOnly);
        }
    }

    public sealed class StandInMassProperties
    {
        internal StandInMassProperties(double mass)
        {
            Mass = mass;
        }

        /// <summary>The mass in kilograms.</summary>
        public double Mass { get; }
    }

    /// <summary>The model states of a document; [Primary] alone means the document has none of its own.</summary>
    public sealed class StandInModelStates : IEnumerable
    {
        private readonly List<StandInModelState> m_states = new List<StandInModelState> { new StandInModelState("[Primary]") };

        internal StandInModelStates()
        {
            ActiveModelState = m_states[0];
        }

        public int Count => m_states.Count;
        public StandInModelState this[int index] => m_states[index - 1];
        public StandInModelState ActiveModelState { get; private set; }
        public StandInModelStatesTable Table { get; } = new StandInModelStatesTable();

        public StandInModelState Add(string name)
        {
            var state = new StandInModelState(name);
            m_states.Add(state);
            return state;
        }

        public void Activate(string name) => ActiveModelState = m_states.First(s => s.Name == name);

        public IEnumerator GetEnumerator() => m_states.GetEnumerator();

        internal void Write(XElement root)
        {
            foreach (StandInModelState state in m_states.Skip(1))
            {
                root.Add(new XElement("ModelState", new XAttribute("name", state.Name), new XAttribute("active", ReferenceEquals(state, ActiveModelState))));
            }
        }

        internal void Read(XElement root)
        {
            foreach (XElement element in root.Elements("ModelState"))
            {
                StandInModelState state = Add((string)element.Attribute("name"));
                if ((bool?)element.Attribute("active") == true)
                {
                    ActiveModelState = state;
                }
            }
        }
    }

    public sealed class StandInModelState
    {
        internal StandInModelState(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool Editing => true;
    }

    /// <summary>Which model states an edit reaches: 75793 all (factory), 75794 the active member only.</summary>
    public sealed class StandInModelStatesTable
    {
        public int EditScope { get; set; } = 75794;
    }

    public sealed class StandInDrawingDocument : StandInDocument, DrawingDocument
    {
        internal StandInDrawingDocument(StandInApplication application, string fullFileName)
            : base(application, DocumentTypeEnum.kDrawingDocumentObject, fullFileName)
        {
            Sheets = new StandInSheets(this);
        }

        public StandInSheets Sheets { get; }
        public StandInSheet ActiveSheet => Sheets.Active;
        Sheets DrawingDocument.Sheets => Sheets;
        Sheet DrawingDocument.ActiveSheet => ActiveSheet;

        /// <summary>The models the views show, as Inventor lists them.</summary>
        public StandInDocumentList ReferencedDocuments =>
            new StandInDocumentList(Sheets.Cast<StandInSheet>().SelectMany(s => s.DrawingViews.Cast<StandInDrawingView>()).Select(v => v.Model).Distinct());

        protected override void WriteContent(XElement root, string folder)
        {
            foreach (StandInSheet sheet in Sheets)
            {
                var element = new XElement("Sheet", new XAttribute("name", sheet.Name));
                foreach (StandInDrawingView view in sheet.DrawingViews)
                {
                    element.Add(new XElement("View", new XAttribute("name", view.Name), new XAttribute("file", Relative(folder, view.Model.FullFileName)),
                        new XAttribute("orientation", view.Orientation), new XAttribute("x", view.X), new XAttribute("y", view.Y)));
                }

                root.Add(element);
            }
        }

        protected override void ReadContent(XElement root, string folder)
        {
            foreach (XElement sheetElement in root.Elements("Sheet"))
            {
                StandInSheet sheet = Sheets.Add((string)sheetElement.Attribute("name"));
                foreach (XElement view in sheetElement.Elements("View"))
                {
                    StandInDocument model = Application.Documents.Open(Path.Combine(folder, (string)view.Attribute("file")), false);
                    sheet.DrawingViews.Add(model, (string)view.Attribute("name"), (string)view.Attribute("orientation") ?? "Front", ReadDouble(view, "x", 0), ReadDouble(view, "y", 0));
                }
            }
        }

        protected override void Draw(Graphics graphics, float scale)
        {
            graphics.DrawRectangle(Pens.Black, 4, 4, 88, 88);
            int index = 0;
            foreach (StandInDrawingView view in (IEnumerable)ActiveSheet?.DrawingViews ?? Array.Empty<object>())
            {
                graphics.DrawRectangle(Pens.DarkBlue, 10 + index++ * 26, 40, 22, 22);
            }
        }
    }

    public sealed class StandInDocumentList : IEnumerable
    {
        private readonly List<StandInDocument> m_documents;

        internal StandInDocumentList(IEnumerable<StandInDocument> documents)
        {
            m_documents = documents.ToList();
        }

        public int Count => m_documents.Count;
        public StandInDocument this[int index] => m_documents[index - 1];
        public IEnumerator GetEnumerator() => m_documents.GetEnumerator();
    }

    public sealed class StandInSheets : Sheets
    {
        private readonly StandInDrawingDocument m_document;
        private readonly List<StandInSheet> m_sheets = new List<StandInSheet>();

        internal StandInSheets(StandInDrawingDocument document)
        {
            m_document = document;
        }

        public int Count => m_sheets.Count;
        public StandInSheet this[int index] => m_sheets[index - 1];
        public StandInSheet Active { get; private set; }

        public StandInSheet Add(string name = null)
        {
            var sheet = new StandInSheet(m_document, name ?? $"Sheet:{m_sheets.Count + 1}");
            m_sheets.Add(sheet);
            Active ??= sheet;
            return sheet;
        }

        Sheet Sheets.this[int Index] => this[Index];

        public IEnumerator GetEnumerator() => m_sheets.GetEnumerator();
    }

    public sealed class StandInSheet : Sheet
    {
        internal StandInSheet(StandInDrawingDocument document, string name)
        {
            Name = name;
            DrawingViews = new StandInDrawingViews(document);
        }

        public string Name { get; }
        public StandInDrawingViews DrawingViews { get; }
        DrawingViews Sheet.DrawingViews => DrawingViews;
    }

    public sealed class StandInDrawingViews : DrawingViews
    {
        private readonly StandInDrawingDocument m_document;
        private readonly List<StandInDrawingView> m_views = new List<StandInDrawingView>();

        internal StandInDrawingViews(StandInDrawingDocument document)
        {
            m_document = document;
        }

        public int Count => m_views.Count;
        public StandInDrawingView this[int index] => m_views[index - 1];

        /// <summary>Places a view of a model: orientation Front, Top, Right or Iso; position on the sheet in centimetres.</summary>
        public StandInDrawingView Add(StandInDocument model, string name, string orientation, double x, double y)
        {
            var view = new StandInDrawingView(model, name ?? $"VIEW{m_views.Count + 1}", orientation, x, y);
            m_views.Add(view);
            m_document.OnChanged(CommandTypesEnum.kShapeEditCmdType);
            return view;
        }

        /// <summary>
        /// Scale, ViewStyle, ModelViewName, the camera and the options are ignored, and any
        /// orientation other than top, right or top-right iso is stored as Front, whereas Inventor
        /// applies each of them to the new view.
        /// </summary>
        public DrawingView AddBaseView(_Document Model, Point2d Position, double Scale, ViewOrientationTypeEnum ViewOrientation, DrawingViewStyleEnum ViewStyle, string ModelViewName = "", object ArbitraryCamera = null, object AdditionalOptions = null)
        {
            string orientation = ViewOrientation switch
            {
                ViewOrientationTypeEnum.kTopViewOrientation => "Top",
                ViewOrientationTypeEnum.kRightViewOrientation => "Right",
                ViewOrientationTypeEnum.kIsoTopRightViewOrientation => "Iso",
                _ => "Front"
            };
            return Add((StandInDocument)Model, null, orientation, Position.X, Position.Y);
        }

        /// <summary>A view projected from a parent: above it the top view, beside it the side view, diagonally the iso view.</summary>
        public DrawingView AddProjectedView(DrawingView ParentView, Point2d Position, DrawingViewStyleEnum ViewStyle, object Scale = null)
        {
            var parent = (StandInDrawingView)ParentView;
            double dx = Position.X - parent.X, dy = Position.Y - parent.Y;
            string orientation = Math.Abs(dx) < 1e-9 ? (dy > 0 ? "Top" : "Bottom") : Math.Abs(dy) < 1e-9 ? (dx > 0 ? "Right" : "Left") : "Iso";
            return Add(parent.Model, null, orientation, Position.X, Position.Y);
        }

        public IEnumerator GetEnumerator() => m_views.GetEnumerator();
    }

    public sealed class StandInDrawingView : DrawingView, DocumentDescriptor, FileDescriptor
    {
        internal StandInDrawingView(StandInDocument model, string name, string orientation, double x, double y)
        {
            Model = model;
            Name = name;
            Orientation = orientation;
            X = x;
            Y = y;
        }

        public StandInDocument Model { get; internal set; }
        public string Name { get; }
        public string Orientation { get; }
        public double X { get; }
        public double Y { get; }
        public DocumentDescriptor ReferencedDocumentDescriptor => this;
        public object ReferencedDocument => Model;
        public string FullDocumentName => Model.FullFileName;
        public FileDescriptor ReferencedFileDescriptor => this;

        /// <summary>Points the view at another file of the same model.</summary>
        public void ReplaceReference(string FullFileName) => Model = Model.Application.Documents.Open(FullFileName, false);
    }
}
