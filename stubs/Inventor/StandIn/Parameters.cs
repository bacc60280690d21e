// Stand-in for a part's user parameters and size boxes: values in centimetres; a parameter exposed as a property
// keeps a custom property of its name, formatted as its custom property format says.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Inventor.StandIn
{
    public sealed class StandInParameters : Parameters, UserParameters
    {
        private readonly StandInPartDocument m_document;
        private readonly List<StandInUserParameter> m_parameters = new List<StandInUserParameter>();

        internal StandInParameters(StandInPartDocument document)
        {
            m_document = document;
        }

        public UserParameters UserParameters => this;
        public int Count => m_parameters.Count;

        public UserParameter AddByValue(string Name, object Value, object UnitsSpecifier)
        {
            if (m_parameters.Any(p => p.Name == Name))
            {
                throw new ArgumentException($"Parameter '{Name}' already exists.");
            }

            // UnitsSpecifier is cast to string, so a UnitsTypeEnum value throws here, whereas
            // Inventor accepts either a units string or that enum.
            var parameter = new StandInUserParameter(this, Name, Convert.ToDouble(Value, CultureInfo.InvariantCulture), (string)UnitsSpecifier);
            m_parameters.Add(parameter);
            OnChanged(parameter);
            return parameter;
        }

        public IEnumerator GetEnumerator() => m_parameters.ToList().GetEnumerator();

        internal void Remove(StandInUserParameter parameter)
        {
            m_parameters.Remove(parameter);
            m_document.PropertySets.Find(StandInPropertySets.UserDefinedName).Remove(parameter.Name);
            m_document.OnChanged(CommandTypesEnum.kShapeEditCmdType);
        }

        // Keeps the exposed property in step with the parameter.
        internal void OnChanged(StandInUserParameter parameter)
        {
            StandInPropertySet custom = m_document.PropertySets.Find(StandInPropertySets.UserDefinedName);
            if (!parameter.ExposedAsProperty)
            {
                custom.Remove(parameter.Name);
            }
            else if (custom.Find(parameter.Name) is StandInProperty property)
            {
                property.Value = parameter.PropertyValue;
            }
            else
            {
                custom.Add(parameter.PropertyValue, parameter.Name);
            }

            m_document.OnChanged(CommandTypesEnum.kShapeEditCmdType);
        }
    }

    public sealed class StandInUserParameter : UserParameter, CustomPropertyFormat
    {
        private readonly StandInParameters m_owner;
        private double m_value;
        private bool m_exposed;
        private CustomPropertyTypeEnum m_propertyType = CustomPropertyTypeEnum.kNumberPropertyType;
        private CustomPropertyPrecisionEnum m_precision = CustomPropertyPrecisionEnum.kTwoDecimalPlacesPrecision;
        private string m_units;
        private bool m_showUnits = true;
        private bool m_leadingZeros = true;
        private bool m_trailingZeros = true;

        internal StandInUserParameter(StandInParameters owner, string name, double value, string units)
        {
            m_owner = owner;
            Name = name;
            m_value = value;
            m_units = units;
        }

        public string Name { get; }
        public CustomPropertyFormat CustomPropertyFormat => this;
        public object Value { get => m_value; set => Set(ref m_value, Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
        public bool ExposedAsProperty { get => m_exposed; set => Set(ref m_exposed, value); }
        public CustomPropertyTypeEnum PropertyType { get => m_propertyType; set => Set(ref m_propertyType, value); }
        public CustomPropertyPrecisionEnum Precision { get => m_precision; set => Set(ref m_precision, value); }
        public string Units { get => m_units; set => Set(ref m_units, value); }
        public bool ShowUnitsString { get => m_showUnits; set => Set(ref m_showUnits, value); }
        public bool ShowLeadingZeros { get => m_leadingZeros; set => Set(ref m_leadingZeros, value); }
        public bool ShowTrailingZeros { get => m_trailingZeros; set => Set(ref m_trailingZeros, value); }

        /// <summary>The exposed property's value: a number in the format's units, or that number as formatted text.</summary>
        internal object PropertyValue
        {
            get
            {
                double value = m_value / CentimetresPer(m_units);
                if (m_propertyType == CustomPropertyTypeEnum.kNumberPropertyType)
                {
                    return value;
                }

                string text = value.ToString("F" + (int)m_precision, CultureInfo.CurrentCulture);
                string separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                if (!m_trailingZeros && text.Contains(separator))
                {
                    text = text.TrimEnd('0').TrimEnd(separator.ToCharArray());
                }

                if (!m_leadingZeros && text.StartsWith("0" + separator, StringComparison.Ordinal))
                {
                    text = text.Substring(1);
                }

                return m_showUnits ? text + " " + m_units : text;
            }
        }

        public void Delete() => m_owner.Remove(this);

        /// <summary>
        /// Only these five length units are known, so any other unit Inventor accepts, such as
        /// unitless or angle units, throws here once the parameter is exposed and its property
        /// value is read.
        /// </summary>
        private static double CentimetresPer(string units) => units switch
        {
            "mm" => 0.1,
            "cm" => 1,
            "m" => 100,
            "in" => 2.54,
            "ft" => 30.48,
            _ => throw new ArgumentException($"Length units '{units}' are not supported.")
        };

        private void Set<T>(ref T field, T value)
        {
            field = value;
            m_owner.OnChanged(this);
        }
    }

    public sealed class StandInBox : Box
    {
        internal StandInBox(double[] min, double[] max)
        {
            MinPoint = new StandInPoint(min[0], min[1], min[2]);
            MaxPoint = new StandInPoint(max[0], max[1], max[2]);
        }

        public Point MinPoint { get; }
        public Point MaxPoint { get; }
    }

    public sealed class StandInOrientedBox : OrientedBox
    {
        internal StandInOrientedBox(double[] size)
        {
            DirectionOne = new StandInVector(size[0], 0, 0);
            DirectionTwo = new StandInVector(0, size[1], 0);
            DirectionThree = new StandInVector(0, 0, size[2]);
        }

        public Vector DirectionOne { get; }
        public Vector DirectionTwo { get; }
        public Vector DirectionThree { get; }
    }

    public sealed class StandInSurfaceBodies : SurfaceBodies
    {
        private readonly StandInBody m_body;

        internal StandInSurfaceBodies(StandInBody body)
        {
            m_body = body;
        }

        /// <summary>
        /// Count is always 1 and only index 1 is valid, unlike Inventor, where a part may hold no
        /// body or several.
        /// </summary>
        public int Count => 1;
        public SurfaceBody this[int Index] => Index == 1 ? m_body : throw new ArgumentOutOfRangeException(nameof(Index));
        public IEnumerator GetEnumerator() => new[] { m_body }.GetEnumerator();
    }
}
