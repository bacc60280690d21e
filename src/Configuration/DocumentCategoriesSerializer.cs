/*
 * Converts document categories between the DocCategory section of a configuration XDocument and
 * in-memory definitions, each holding rules, group ids and optional accent colors.
 * ReadDocumentCategories walks the Categories element, fills absent ids, sort orders, rule fields
 * and colors with fallbacks, and then renumbers sort orders to 0..n-1. SetDocumentCategories
 * replaces the Categories element from a list and writes each item's list position as its
 * SortOrder. Colors are parsed by ParseHexColor on read and written back as #RRGGBB. Clone on both
 * model types gives copies whose lists can be edited without touching the source.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Drawing;

namespace PropertyTools.Configuration
{
    internal static class DocumentCategoriesSerializer
    {
        /// <summary>
        /// The result depends on what the document holds: no DocCategory element yields the
        /// built-in defaults, a DocCategory without Categories yields an empty list, and otherwise
        /// the parsed categories come back. The empty case is what SetDocumentCategories leaves
        /// when given no definitions, so a saved empty list reads back empty rather than as the
        /// defaults.
        /// </summary>
        public static IReadOnlyList<DocumentCategoryDefinition> ReadDocumentCategories(XDocument configurationDocument)
        {
            XElement? docCategory = configurationDocument.Root?.Element("DocCategory");
            XElement? categoriesXml = docCategory?.Element("Categories");
            if (docCategory == null)
            {
                // No DocCategory section: return the 4 built-in container categories as defaults.
                return new List<DocumentCategoryDefinition>()
                {
                    new() { Id = 1, Name = "Part", SortOrder = 0, Rules = { new() { Id = 1, SourceType = "File extension", Operator = "Is", Value = "ipt" } } },
                    new() { Id = 2, Name = "Assembly", SortOrder = 1, Rules = { new() { Id = 1, SourceType = "File extension", Operator = "Is", Value = "iam" } } },
                    new() { Id = 3, Name = "Drawing", SortOrder = 2, Rules = { new() { Id = 1, SourceType = "File extension", Operator = "Is", Value = "idw/dwg" } } },
                    new() { Id = 4, Name = "Virtual", SortOrder = 3, Rules = { new() { Id = 1, SourceType = "Special", Operator = "Is", Value = "Virtual" } } },
                };
            }

            if (categoriesXml == null)
            {
                return Array.Empty<DocumentCategoryDefinition>();
            }

            var definitions = new List<DocumentCategoryDefinition>();
            int nextDefinitionId = 1;
            int nextSortOrder = 0;

            foreach (XElement categoryElement in categoriesXml.Elements("Category"))
            {
                // The name is trimmed before the check, so a missing Name or one made only of
                // spaces drops the whole category, including its rules and groups.
                string? categoryName = categoryElement.Attribute("Name")?.Value?.Trim();
                if (string.IsNullOrWhiteSpace(categoryName))
                {
                    continue;
                }

                // A missing or non-numeric Id takes the next counter value, and the counter
                // advances only when it is used. With Id attributes '5', absent and absent, the
                // ids become 5, 1 and 2; SortOrder below falls back the same way.
                int definitionId = int.TryParse(categoryElement.Attribute("Id")?.Value, out int parsedDefinitionId)
                    ? parsedDefinitionId
                    : nextDefinitionId++;

                int sortOrder = int.TryParse(categoryElement.Attribute("SortOrder")?.Value, out int parsedSortOrder)
                    ? parsedSortOrder
                    : nextSortOrder++;

                // Light and dark accents fall back to the plain accent when they are absent or
                // unparseable. A category with only AccentColor gets the same color in all three,
                // and one with none leaves all three null.
                Color? accent = ParseHexColor(categoryElement.Attribute("AccentColor")?.Value);
                Color? accentLight = ParseHexColor(categoryElement.Attribute("LightAccentColor")?.Value) ?? accent;
                Color? accentDark = ParseHexColor(categoryElement.Attribute("DarkAccentColor")?.Value) ?? accent;

                var definition = new DocumentCategoryDefinition
                {
                    Id = definitionId,
                    Name = categoryName,
                    SortOrder = sortOrder,
                    AccentColor = accent,
                    LightAccentColor = accentLight,
                    DarkAccentColor = accentDark
                };

                // Rule ids restart at 1 in each category. A missing SourceType becomes 'File
                // extension', a missing Operator becomes 'Is', and a missing PropertyName or Value
                // becomes an empty string.
                int nextRuleId = 1;
                foreach (XElement ruleElement in categoryElement.Elements("Rule"))
                {
                    int ruleId = int.TryParse(ruleElement.Attribute("Id")?.Value, out int parsedRuleId)
                        ? parsedRuleId
                        : nextRuleId++;

                    definition.Rules.Add(new()
                    {
                        Id = ruleId,
                        SourceType = ruleElement.Attribute("SourceType")?.Value ?? "File extension",
                        PropertyName = ruleElement.Attribute("PropertyName")?.Value ?? string.Empty,
                        Operator = ruleElement.Attribute("Operator")?.Value ?? "Is",
                        Value = ruleElement.Attribute("Value")?.Value ?? string.Empty
                    });
                }

                foreach (XElement groupElement in categoryElement.Elements("Group"))
                {
                    // Group entries whose Id is missing or not an integer are skipped; duplicate
                    // ids are kept.
                    if (int.TryParse(groupElement.Attribute("Id")?.Value, out int groupId))
                    {
                        definition.GroupIds.Add(groupId);
                    }
                }

                definitions.Add(definition);
            }

            // Normalize sort orders to contiguous 0-based indices to drop any stale/duplicate values
            // from the file — sorting by stored SortOrder alone could come out with duplicates.
            definitions.Sort((left, right) =>
            {
                // Ties in SortOrder are broken by Id. Categories with (SortOrder, Id) of (5,3),
                // (5,1) and (2,7) sort as ids 7, 1, 3, and the loop below assigns them 0, 1 and 2.
                int orderComparison = left.SortOrder.CompareTo(right.SortOrder);
                return orderComparison != 0 ? orderComparison : left.Id.CompareTo(right.Id);
            });
            for (int i = 0; i < definitions.Count; i++) definitions[i].SortOrder = i;

            return definitions;
        }

        /// <summary>
        /// Rewrites only the Categories child of DocCategory and creates DocCategory under the root
        /// if it is missing; the rest of the document is kept. The caller's list order becomes the
        /// stored order, because each item's index is written instead of its SortOrder. Nothing is
        /// saved to disk here.
        /// </summary>
        public static void SetDocumentCategories(XDocument configurationDocument, IReadOnlyList<DocumentCategoryDefinition>? definitions)
        {
            XElement? root = configurationDocument.Root;
            if (root == null)
            {
                return;
            }

            XElement? docCategory = root.Element("DocCategory");
            if (docCategory == null)
            {
                docCategory = new XElement("DocCategory");
                root.Add(docCategory);
            }

            docCategory.Element("Categories")?.Remove();

            // The old Categories element is already gone at this point, so null or empty input
            // leaves an empty DocCategory, which ReadDocumentCategories reads as no categories.
            if (definitions == null || definitions.Count == 0)
            {
                return;
            }

            var categoriesElement = new XElement("Categories");
            for (int index = 0; index < definitions.Count; index++)
            {
                DocumentCategoryDefinition definition = definitions[index];
                var categoryElement = new XElement(
                    "Category",
                    new XAttribute("Id", definition.Id),
                    new XAttribute("Name", definition.Name?.Trim() ?? string.Empty),
                    new XAttribute("SortOrder", index));
                // Colors are written as six hex digits, so any alpha channel is dropped.
                if (definition.LightAccentColor.HasValue)
                {
                    Color accent = definition.LightAccentColor.Value;
                    categoryElement.SetAttributeValue("LightAccentColor", $"#{accent.R:X2}{accent.G:X2}{accent.B:X2}");
                }
                if (definition.DarkAccentColor.HasValue)
                {
                    Color accent = definition.DarkAccentColor.Value;
                    categoryElement.SetAttributeValue("DarkAccentColor", $"#{accent.R:X2}{accent.G:X2}{accent.B:X2}");
                }
                // AccentColor is written when it is set, or when light and dark are the same
                // non-null color. In the second case the light value is stored, so reading the
                // file back gives the same three colors.
                if (definition.AccentColor.HasValue || (definition.LightAccentColor.HasValue && definition.LightAccentColor == definition.DarkAccentColor))
                {
                    Color accent = (definition.AccentColor ?? definition.LightAccentColor)!.Value;
                    categoryElement.SetAttributeValue("AccentColor", $"#{accent.R:X2}{accent.G:X2}{accent.B:X2}");
                }

                foreach (DocumentCategoryRule rule in definition.Rules)
                {
                    // A blank Operator is stored as 'Is' and a whitespace-only Value as an empty
                    // string, which matches the defaults used on read.
                    categoryElement.Add(new XElement(
                        "Rule",
                        new XAttribute("Id", rule.Id),
                        new XAttribute("SourceType", rule.SourceType),
                        new XAttribute("PropertyName", rule.PropertyName ?? string.Empty),
                        new XAttribute("Operator", string.IsNullOrWhiteSpace(rule.Operator) ? "Is" : rule.Operator),
                        new XAttribute("Value", string.IsNullOrWhiteSpace(rule.Value) ? string.Empty : rule.Value)));
                }
                foreach (int groupId in definition.GroupIds)
                {
                    categoryElement.Add(new XElement("Group", new XAttribute("Id", groupId)));
                }
                categoriesElement.Add(categoryElement);
            }

            docCategory.Add(categoriesElement);
        }

        /// <summary>
        /// Returns null for blank input or for any text that ColorTranslator.FromHtml rejects, so a
        /// bad color in the file is ignored instead of failing the read. A missing '#' is added
        /// first, so 'FF8800' and '#FF8800' give the same color.
        /// </summary>
        private static Color? ParseHexColor(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return null;
            }

            try
            {
                return ColorTranslator.FromHtml(hex.StartsWith('#') ? hex : "#" + hex);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// In-memory form of one category. Rules and GroupIds start as empty lists, so the default
    /// initializers can add rules to them directly.
    /// </summary>
    public class DocumentCategoryDefinition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
        public List<DocumentCategoryRule> Rules { get; set; } = new();
        public List<int> GroupIds { get; set; } = new();
        public Color? AccentColor { get; set; }
        public Color? LightAccentColor { get; set; }
        public Color? DarkAccentColor { get; set; }

        /// <summary>
        /// Rules are cloned one by one and GroupIds are copied into a new list, so edits to the
        /// copy's lists don't reach the original. The nullable colors are value types and are
        /// copied by assignment.
        /// </summary>
        public DocumentCategoryDefinition Clone()
        {
            return new()
            {
                Id = Id,
                Name = Name,
                SortOrder = SortOrder,
                Rules = Rules.ConvertAll(r => r.Clone()),
                GroupIds = new List<int>(GroupIds),
                AccentColor = AccentColor,
                LightAccentColor = LightAccentColor,
                DarkAccentColor = DarkAccentColor
            };
        }
    }

    public class DocumentCategoryRule
    {
        public int Id { get; set; }
        public string SourceType { get; set; }
        public string PropertyName { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }

        public DocumentCategoryRule Clone()
        {
            return new()
            {
                Id = Id,
                SourceType = SourceType,
                PropertyName = PropertyName,
                Operator = Operator,
                Value = Value
            };
        }
    }
}
