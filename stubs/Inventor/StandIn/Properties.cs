// Stand-in for Inventor's iProperties: the four property sets of a document, indexed by name or display name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Inventor.StandIn
{
    public sealed class StandInPropertySets : PropertySets
    {
        internal const string SummaryName = "Inventor Summary Information";
        internal const string DocumentSummaryName = "Inventor Document Summary Information";
        internal const string DesignTrackingName = "Design Tracking Properties";
        internal const string UserDefinedName = "Inventor User Defined Properties";

        private readonly List<StandInPropertySet> m_sets;

        internal StandInPropertySets(Action onChange)
        {
            // Each built-in set here holds only the listed properties, all starting as empty
            // strings; Inventor's sets hold more, such as Thumbnail in the summary set and
            // Creation Time in the design tracking set.
            m_sets = new List<StandInPropertySet>
            {
                new StandInPropertySet(this, SummaryName, "Summary Information", onChange, "Title", "Subject", "Author", "Keywords", "Comments", "Revision Number"),
                new StandInPropertySet(this, DocumentSummaryName, "Document Summary Information", onChange, "Category", "Manager", "Company"),
                new StandInPropertySet(this, DesignTrackingName, "Project", onChange, "Part Number", "Description", "Designer", "Engineer", "Project", "Cost Center",
                    "Stock Number", "Vendor", "Material", "Catalog Web Link", "Specification", "Standard"),
                new StandInPropertySet(this, UserDefinedName, "User Defined Properties", onChange)
            };
        }

        /// <summary>
        /// Only a name or display name finds a set here, and an integer index throws the
        /// ArgumentException, whereas Inventor also accepts a 1-based position.
        /// </summary>
        public PropertySet this[object Index] => Find(Index as string) ?? throw new ArgumentException($"Property set '{Index}' not found.");

        public IEnumerator GetEnumerator() => m_sets.GetEnumerator();

        /// <summary>The property of that name in any set, or null.</summary>
        public StandInProperty FindProperty(string name) => m_sets.Select(s => s.Find(name)).FirstOrDefault(p => p != null);

        internal StandInPropertySet Find(string name) =>
            m_sets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(s.DisplayName, name, StringComparison.OrdinalIgnoreCase));

        // "=<Part Number>-A": each <name> is replaced by that property's value.
        internal string Evaluate(string expression) =>
            Regex.Replace(expression.Substring(1), "<([^>]+)>", match => Convert.ToString(FindProperty(match.Groups[1].Value)?.Value) ?? string.Empty);
    }

    public sealed class StandInPropertySet : PropertySet
    {
        private readonly List<StandInProperty> m_properties = new List<StandInProperty>();
        private readonly StandInPropertySets m_owner;
        private readonly Action m_onChange;

        internal StandInPropertySet(StandInPropertySets owner, string name, string displayName, Action onChange, params string[] standardNames)
        {
            m_owner = owner;
            Name = name;
            DisplayName = displayName;
            m_onChange = onChange;
            foreach (string standardName in standardNames)
            {
                m_properties.Add(new StandInProperty(owner, standardName, string.Empty, onChange));
            }
        }

        public string Name { get; }
        public string DisplayName { get; }

        /// <summary>
        /// As with the sets, only a name is looked up here; Inventor also takes a 1-based integer
        /// position.
        /// </summary>
        public Property this[object Index] => Find(Index as string) ?? throw new ArgumentException($"Property '{Index}' not found in '{Name}'.");

        /// <summary>
        /// PropId is ignored here, while Inventor uses it as the new property's identifier.
        /// </summary>
        public Property Add(object PropValue, string Name = "", object PropId = null)
        {
            if (Find(Name) != null)
            {
                throw new ArgumentException($"Property '{Name}' already exists.");
            }

            var property = new StandInProperty(m_owner, Name, PropValue, m_onChange);
            m_properties.Add(property);
            m_onChange?.Invoke();
            return property;
        }

        public IEnumerator GetEnumerator() => m_properties.GetEnumerator();

        internal StandInProperty Find(string name) => m_properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        internal void Remove(string name)
        {
            if (m_properties.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                m_onChange?.Invoke();
            }
        }
    }

    public sealed class StandInProperty : Property
    {
        private readonly StandInPropertySets m_owner;
        private readonly Action m_onChange;
        private object m_value;
        private string m_expression = string.Empty;

        internal StandInProperty(StandInPropertySets owner, string name, object value, Action onChange)
        {
            m_owner = owner;
            Name = name;
            m_value = value;
            m_onChange = onChange;
        }

        public string Name { get; }

        public object Value
        {
            get => m_value;
            set
            {
                m_value = value;
                m_expression = string.Empty;
                m_onChange?.Invoke();
            }
        }

        /// <summary>An iProperty expression such as "=&lt;Part Number&gt;-A"; setting it evaluates the value.</summary>
        public string Expression
        {
            get => m_expression;
            set
            {
                m_expression = value ?? string.Empty;
                if (m_expression.StartsWith("=", StringComparison.Ordinal))
                {
                    m_value = m_owner.Evaluate(m_expression);
                }

                m_onChange?.Invoke();
            }
        }
    }
}
