// Stand-in for Inventor's assemblies: occurrences of parts and sub-assemblies at offsets, virtual components,
// ray queries through the placed boxes and a bill of materials.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Inventor.StandIn
{
    public sealed class StandInAssemblyDocument : StandInDocument, AssemblyDocument
    {
        internal StandInAssemblyDocument(StandInApplication application, string fullFileName)
            : base(application, DocumentTypeEnum.kAssemblyDocumentObject, fullFileName)
        {
            ComponentDefinition = new StandInAssemblyDefinition(this);
        }

        public StandInAssemblyDefinition ComponentDefinition { get; }
        public ObjectTypeEnum Type => ObjectTypeEnum.kAssemblyDocumentObject;
        public Application Parent => Application;
        AssemblyComponentDefinition AssemblyDocument.ComponentDefinition => ComponentDefinition;
        SelectSet AssemblyDocument.SelectSet => SelectSet;

        public HighlightSet CreateHighlightSet() => HighlightSets.Add();

        void AssemblyDocument._VtblGap1_12() { }
        void AssemblyDocument._VtblGap2_45() { }
        void AssemblyDocument._VtblGap3_9() { }
        void AssemblyDocument._VtblGap4_9() { }
        void AssemblyDocument._VtblGap5_39() { }

        protected override void WriteContent(XElement root, string folder)
        {
            foreach (StandInOccurrence occurrence in ComponentDefinition.Occurrences)
            {
                var element = occurrence.Definition is StandInVirtualDefinition virtualDefinition
                    ? new XElement("VirtualOccurrence", new XAttribute("name", occurrence.Name),
                        virtualDefinition.PropertySets.Cast<StandInPropertySet>().SelectMany(s => s.Cast<StandInProperty>().Select(p => WriteProperty(s.Name, p))))
                    : new XElement("Occurrence", new XAttribute("name", occurrence.Name), new XAttribute("file", Relative(folder, occurrence.ReferencedDocument.FullFileName)));
                element.Add(new XAttribute("x", occurrence.Offset[0]), new XAttribute("y", occurrence.Offset[1]), new XAttribute("z", occurrence.Offset[2]),
                    new XAttribute("suppressed", occurrence.Suppressed), new XAttribute("visible", occurrence.Visible));
                root.Add(element);
            }

            root.Add(new XElement("Assembly", new XAttribute("bomStructure", ComponentDefinition.BOMStructure)));
        }

        protected override void ReadContent(XElement root, string folder)
        {
            foreach (XElement element in root.Elements().Where(e => e.Name == "Occurrence" || e.Name == "VirtualOccurrence"))
            {
                double[] offset = { ReadDouble(element, "x", 0), ReadDouble(element, "y", 0), ReadDouble(element, "z", 0) };
                StandInOccurrence occurrence;
                if (element.Name == "VirtualOccurrence")
                {
                    occurrence = ComponentDefinition.Occurrences.AddVirtual((string)element.Attribute("name"));
                    foreach (XElement property in element.Elements("Property"))
                    {
                        ReadProperty(((StandInVirtualDefinition)occurrence.Definition).PropertySets, property);
                    }
                }
                else
                {
                    StandInDocument model = Application.Documents.Open(Path.Combine(folder, (string)element.Attribute("file")), false);
                    occurrence = ComponentDefinition.Occurrences.Add(model, offset[0], offset[1], offset[2]);
                    occurrence.Name = (string)element.Attribute("name");
                }

                occurrence.Suppressed = (bool?)element.Attribute("suppressed") ?? false;
                occurrence.Visible = (bool?)element.Attribute("visible") ?? true;
            }

            ComponentDefinition.BOMStructure = Enum.TryParse((string)root.Element("Assembly")?.Attribute("bomStructure"), out BOMStructureEnum structure)
                ? structure
                : BOMStructureEnum.kNormalBOMStructure;
        }

        protected override void Draw(Graphics graphics, float scale)
        {
            foreach (StandInOccurrence occurrence in ComponentDefinition.Occurrences)
            {
                foreach (StandInBody body in occurrence.Bodies)
                {
                    graphics.DrawRectangle(Pens.SteelBlue, (float)body.Offset[0] * 2 + 8, (float)body.Offset[1] * 2 + 8, (float)body.Size[0] * 2, (float)body.Size[1] * 2);
                }
            }
        }
    }

    public sealed class StandInAssemblyDefinition : AssemblyComponentDefinition, ComponentDefinition
    {
        private readonly StandInAssemblyDocument m_document;
        private BOMStructureEnum m_bomStructure = BOMStructureEnum.kNormalBOMStructure;

        internal StandInAssemblyDefinition(StandInAssemblyDocument document)
        {
            m_document = document;
            Occurrences = new StandInOccurrences(document, null);
            ModelStates = new StandInModelStates();
        }

        public StandInOccurrences Occurrences { get; }
        public object Document => m_document;
        public StandInModelStates ModelStates { get; }
        public StandInModelStatesTable ModelStatesTable => ModelStates.Table;
        /// <summary>
        /// Null in this stub, while Inventor gives the bounding box of the assembly.
        /// </summary>
        public Box RangeBox => null;
        /// <summary>
        /// Null in this stub, while Inventor gives the assembly's parameters.
        /// </summary>
        public Parameters Parameters => null;
        public BOM BOM => new StandInBom(this);
        ComponentOccurrences AssemblyComponentDefinition.Occurrences => Occurrences;

        /// <summary>The mass of the assembly: the sum over its unsuppressed occurrences.</summary>
        public StandInMassProperties MassProperties =>
            new StandInMassProperties(Occurrences.Cast<StandInOccurrence>().Where(o => !o.Suppressed).Sum(o => o.Mass));

        public BOMStructureEnum BOMStructure
        {
            get => m_bomStructure;
            set
            {
                m_bomStructure = value;
                m_document.OnChanged(CommandTypesEnum.kShapeEditCmdType);
            }
        }

        /// <summary>
        /// Radius is ignored in this stub, so only boxes the ray passes through are found, while
        /// Inventor also finds entities within that distance of the ray.
        /// </summary>
        public void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities, out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false)
        {
            var hits = new List<(double Distance, object Entity, Point Point)>();
            foreach (StandInOccurrence occurrence in Occurrences)
            {
                foreach (StandInBody body in occurrence.Bodies)
                {
                    body.AddRayHits(RayStartPoint, RayDirection, hits);
                }
            }

            RayHits.Sort(hits, FindFirstOnly, out FoundEntities, out LocationPoints);
        }

        void AssemblyComponentDefinition._VtblGap1_3() { }
        void AssemblyComponentDefinition._VtblGap2_4() { }
        void AssemblyComponentDefinition._VtblGap3_1() { }
        void AssemblyComponentDefinition._VtblGap4_11() { }
        void AssemblyComponentDefinition._VtblGap5_2() { }
        void AssemblyComponentDefinition._VtblGap6_14() { }
    }

    public sealed class StandInOccurrences : ComponentOccurrences, ComponentOccurrencesEnumerator
    {
        private readonly StandInAssemblyDocument m_assembly;
        private readonly StandInOccurrence m_parent;
        private readonly List<StandInOccurrence> m_occurrences = new List<StandInOccurrence>();

        internal StandInOccurrences(StandInAssemblyDocument assembly, StandInOccurrence parent)
        {
            m_assembly = assembly;
            m_parent = parent;
        }

        public int Count => m_occurrences.Count;
        public ComponentOccurrence this[int Index] => m_occurrences[Index - 1];

        /// <summary>Places a part or sub-assembly at an offset (centimetres), named as Inventor does ("Block:1").</summary>
        public StandInOccurrence Add(StandInDocument document, double x = 0, double y = 0, double z = 0)
        {
            // Takes a document and a translation in this stub, while Inventor's Add takes a file
            // name and a position matrix, so rotated placements cannot be made here.
            var occurrence = new StandInOccurrence(m_assembly, m_parent, document, null, NextName(document), new[] { x, y, z });
            m_occurrences.Add(occurrence);
            if (m_parent == null)
            {
                m_assembly.OnChanged(CommandTypesEnum.kShapeEditCmdType);
            }

            return occurrence;
        }

        /// <summary>A virtual component: a bill-of-materials item with properties and no file.</summary>
        public StandInOccurrence AddVirtual(string name)
        {
            var occurrence = new StandInOccurrence(m_assembly, m_parent, null, new StandInVirtualDefinition(m_assembly, name), name + ":1", new double[3]);
            m_occurrences.Add(occurrence);
            m_assembly.OnChanged(CommandTypesEnum.kShapeEditCmdType);
            return occurrence;
        }

        public IEnumerator GetEnumerator() => m_occurrences.ToList().GetEnumerator();

        internal string NextName(StandInDocument document)
        {
            string baseName = Path.GetFileNameWithoutExtension(document.DisplayName);
            int number = 1;
            while (m_occurrences.Any(o => o.Name == $"{baseName}:{number}"))
            {
                number++;
            }

            return $"{baseName}:{number}";
        }

        internal void Remove(StandInOccurrence occurrence)
        {
            m_occurrences.Remove(occurrence);
            m_assembly.OnChanged(CommandTypesEnum.kShapeEditCmdType);
        }
    }

    public sealed class StandInOccurrence : ComponentOccurrence, DocumentDescriptor, FileDescriptor
    {
        private readonly StandInAssemblyDocument m_assembly;
        private StandInOccurrences m_subOccurrences;

        internal StandInOccurrence(StandInAssemblyDocument assembly, StandInOccurrence parent, StandInDocument document, StandInVirtualDefinition virtualDefinition, string name, double[] offset)
        {
            m_assembly = assembly;
            ParentOccurrence = parent;
            ReferencedDocument = document;
            VirtualDefinition = virtualDefinition;
            Name = name;
            Offset = offset;
        }

        public string Name { get; set; }
        public ComponentOccurrence ParentOccurrence { get; }
        public StandInDocument ReferencedDocument { get; private set; }
        public bool Suppressed { get; set; }
        public bool Visible { get; set; } = true;
        public double[] Offset { get; }
        public DocumentDescriptor ReferencedDocumentDescriptor => this;
        object DocumentDescriptor.ReferencedDocument => ReferencedDocument;
        public string FullDocumentName => ReferencedDocument?.FullFileName ?? string.Empty;
        public FileDescriptor ReferencedFileDescriptor => this;

        /// <summary>Places another file instead of this one (or of every occurrence of the same file), named after it.</summary>
        public void Replace(string FileName, bool ReplaceAll)
        {
            StandInDocument replaced = ReferencedDocument;
            StandInDocument replacement = m_assembly.Application.Documents.Open(FileName, false);
            foreach (StandInOccurrence occurrence in m_assembly.ComponentDefinition.Occurrences)
            {
                if (ReferenceEquals(occurrence, this) || (ReplaceAll && ReferenceEquals(occurrence.ReferencedDocument, replaced)))
                {
                    occurrence.ReferencedDocument = replacement;
                    occurrence.Name = m_assembly.ComponentDefinition.Occurrences.NextName(replacement);
                }
            }

            m_assembly.OnChanged(CommandTypesEnum.kShapeEditCmdType);
        }

        public void ReplaceReference(string FullFileName) => Replace(FullFileName, false);
        internal StandInVirtualDefinition VirtualDefinition { get; }

        public ComponentDefinition Definition => ReferencedDocument switch
        {
            StandInPartDocument part => part.ComponentDefinition,
            StandInAssemblyDocument assembly => assembly.ComponentDefinition,
            _ => VirtualDefinition
        };

        public DocumentTypeEnum DefinitionDocumentType => ReferencedDocument?.DocumentType ?? DocumentTypeEnum.kNoDocument;

        /// <summary>The occurrences of a sub-assembly, as proxies placed in this assembly.</summary>
        public ComponentOccurrencesEnumerator SubOccurrences
        {
            get
            {
                // These proxies are built once and cached. Occurrences added to the sub-assembly
                // later never appear, and its virtual components are left out. In Inventor,
                // SubOccurrences follow the sub-assembly and include its virtual components.
                if (m_subOccurrences == null)
                {
                    m_subOccurrences = new StandInOccurrences(m_assembly, this);
                    if (ReferencedDocument is StandInAssemblyDocument subAssembly)
                    {
                        foreach (StandInOccurrence child in subAssembly.ComponentDefinition.Occurrences)
                        {
                            StandInOccurrence proxy = child.ReferencedDocument == null
                                ? null
                                : m_subOccurrences.Add(child.ReferencedDocument, Offset[0] + child.Offset[0], Offset[1] + child.Offset[1], Offset[2] + child.Offset[2]);
                            if (proxy != null)
                            {
                                proxy.Name = child.Name;
                            }
                        }
                    }
                }

                return m_subOccurrences;
            }
        }

        /// <summary>The boxes of the occurrence in assembly space: its part, or the parts of its sub-assembly.</summary>
        public IEnumerable<StandInBody> Bodies
        {
            get
            {
                if (Suppressed || !Visible)
                {
                    yield break;
                }

                if (ReferencedDocument is StandInPartDocument part)
                {
                    yield return new StandInBody(part.ComponentDefinition, this, Offset, part.ComponentDefinition.Body);
                }
                else if (ReferencedDocument is StandInAssemblyDocument)
                {
                    foreach (StandInOccurrence child in (StandInOccurrences)SubOccurrences)
                    {
                        foreach (StandInBody body in child.Bodies)
                        {
                            yield return body;
                        }
                    }
                }
            }
        }

        internal double Mass => ReferencedDocument switch
        {
            StandInPartDocument part => part.ComponentDefinition.MassProperties.Mass,
            StandInAssemblyDocument assembly => assembly.ComponentDefinition.MassProperties.Mass,
            _ => 0
        };
    }

    public sealed class StandInVirtualDefinition : VirtualComponentDefinition, ComponentDefinition
    {
        internal StandInVirtualDefinition(StandInAssemblyDocument assembly, string name)
        {
            Document = assembly;
            DisplayName = name;
            PropertySets = new StandInPropertySets(() => assembly.OnChanged(CommandTypesEnum.kFilePropertyEditCmdType));
        }

        public string DisplayName { get; }
        public object Document { get; }
        public StandInPropertySets PropertySets { get; }
        PropertySets VirtualComponentDefinition.PropertySets => PropertySets;
    }

    /// <summary>The bill of materials: one row per model the assembly places, with its quantity.</summary>
    public sealed class StandInBom : BOM, BOMViews
    {
        private readonly StandInAssemblyDefinition m_definition;

        internal StandInBom(StandInAssemblyDefinition definition)
        {
            m_definition = definition;
        }

        public bool StructuredViewEnabled { get; set; } = true;
        public bool PartsOnlyViewEnabled { get; set; } = true;
        public BOMViews BOMViews => this;
        /// <summary>
        /// Only the structured and parts-only views exist in this stub, while Inventor also has a
        /// model data view.
        /// </summary>
        public int Count => 2;

        /// <summary>
        /// In this stub, any name other than the two known ones gives the structured view, and any
        /// index other than 2 does the same. Inventor throws for an unknown view.
        /// </summary>
        public BOMView this[object Index] => (Index as string) switch
        {
            "Parts Only" => new StandInBomView(BOMViewTypeEnum.kPartsOnlyBOMViewType, LeafOccurrences(m_definition.Occurrences)),
            "Structured" => new StandInBomView(BOMViewTypeEnum.kStructuredBOMViewType, m_definition.Occurrences.Cast<StandInOccurrence>()),
            _ => Index is int index && index == 2
                ? this["Parts Only"]
                : this["Structured"]
        };

        public IEnumerator GetEnumerator() => new[] { this["Structured"], this["Parts Only"] }.GetEnumerator();

        void BOM._VtblGap1_4() { }
        void BOM._VtblGap2_1() { }

        private static IEnumerable<StandInOccurrence> LeafOccurrences(IEnumerable occurrences)
        {
            foreach (StandInOccurrence occurrence in occurrences)
            {
                if (occurrence.ReferencedDocument is StandInAssemblyDocument)
                {
                    foreach (StandInOccurrence leaf in LeafOccurrences(occurrence.SubOccurrences))
                    {
                        yield return leaf;
                    }
                }
                else
                {
                    yield return occurrence;
                }
            }
        }
    }

    public sealed class StandInBomView : BOMView, BOMRowsEnumerator
    {
        private readonly List<StandInBomRow> m_rows;

        internal StandInBomView(BOMViewTypeEnum viewType, IEnumerable<StandInOccurrence> occurrences)
        {
            ViewType = viewType;
            m_rows = occurrences.Where(o => !o.Suppressed)
                .GroupBy(o => (object)o.ReferencedDocument ?? o.VirtualDefinition)
                .Select(g => new StandInBomRow(g.ToList()))
                .ToList();
        }

        public BOMViewTypeEnum ViewType { get; }
        public BOMRowsEnumerator BOMRows => this;
        public int Count => m_rows.Count;
        public BOMRow this[int Index] => m_rows[Index - 1];
        public IEnumerator GetEnumerator() => m_rows.GetEnumerator();

        void BOMView._VtblGap1_6() { }
        void BOMRowsEnumerator._VtblGap1_2() { }
    }

    public sealed class StandInBomRow : BOMRow, ComponentDefinitionsEnumerator
    {
        private readonly List<StandInOccurrence> m_occurrences;

        internal StandInBomRow(List<StandInOccurrence> occurrences)
        {
            m_occurrences = occurrences;
            TotalQuantity = occurrences.Count + " Each";
        }

        public int ItemQuantity => m_occurrences.Count;
        public string TotalQuantity { get; set; }
        public ComponentDefinitionsEnumerator ComponentDefinitions => this;
        public ComponentOccurrencesEnumerator ComponentOccurrences => new StandInOccurrenceList(m_occurrences);
        /// <summary>
        /// Null in this stub, so the structured view is flat. In Inventor, rows for sub-assemblies
        /// carry their child rows.
        /// </summary>
        public BOMRowsEnumerator ChildRows => null;
        public int Count => 1;
        public ComponentDefinition this[int Index] => m_occurrences[0].Definition;
        public IEnumerator GetEnumerator() => new[] { m_occurrences[0].Definition }.GetEnumerator();

        void BOMRow._VtblGap1_8() { }
        void BOMRow._VtblGap2_4() { }
        void BOMRow._VtblGap3_2() { }
        void BOMRow._VtblGap4_3() { }
    }

    public sealed class StandInOccurrenceList : ComponentOccurrencesEnumerator
    {
        private readonly List<StandInOccurrence> m_occurrences;

        internal StandInOccurrenceList(List<StandInOccurrence> occurrences)
        {
            m_occurrences = occurrences;
        }

        public int Count => m_occurrences.Count;
        public ComponentOccurrence this[int Index] => m_occurrences[Index - 1];
        public IEnumerator GetEnumerator() => m_occurrences.GetEnumerator();
    }
}
