using System;
using System.Globalization;
using Inventor;
using PropertyTools.Configuration;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Rules and formatting for the mass shown by the panel and the tooltips.
    /// </summary>
    internal static class MassDisplayFormatter
    {
        /// <summary>
        /// Only parts and assemblies have a mass.
        /// </summary>
        internal static bool IsSupportedMassDocument(Document document)
        {
            try
            {
                return document?.DocumentType is DocumentTypeEnum.kPartDocumentObject or DocumentTypeEnum.kAssemblyDocumentObject;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
        }

        /// <summary>
        /// Formats a mass given in kilograms in the configured unit and number of decimals. "Document settings"
        /// takes the unit or the decimals from the text Inventor formats with the document's own settings.
        /// </summary>
        internal static string Format(double massKilograms, MassDisplayUnitOption unit, MassDisplayPrecisionOption precision, UnitsOfMeasure unitsOfMeasure)
        {
            string documentText = unitsOfMeasure?.GetStringFromValue(massKilograms, UnitsTypeEnum.kDefaultDisplayMassUnits)
                ?? massKilograms.ToString("0.000", CultureInfo.CurrentCulture) + " kg";
            if (unit == MassDisplayUnitOption.DocumentSettings && precision == MassDisplayPrecisionOption.DocumentSettings)
            {
                return documentText;
            }

            (double factor, string label) = unit switch
            {
                MassDisplayUnitOption.Gram => (1000.0, "g"),
                MassDisplayUnitOption.Kilogram => (1.0, "kg"),
                MassDisplayUnitOption.Lbmass => (1.0 / 0.45359237, "lbmass"),
                MassDisplayUnitOption.Slug => (1.0 / 14.593902937, "slug"),
                _ => DocumentUnit(unitsOfMeasure)
            };
            int decimals = precision == MassDisplayPrecisionOption.DocumentSettings
                ? CountDecimals(documentText)
                : (int)precision - (int)MassDisplayPrecisionOption.Zero;
            return (massKilograms * factor).ToString("F" + decimals, CultureInfo.CurrentCulture) + " " + label;
        }

        private static (double Factor, string Label) DocumentUnit(UnitsOfMeasure unitsOfMeasure)
        {
            return unitsOfMeasure?.MassUnits switch
            {
                UnitsTypeEnum.kGramMassUnits => (1000.0, "g"),
                UnitsTypeEnum.kLbMassMassUnits => (1.0 / 0.45359237, "lbmass"),
                UnitsTypeEnum.kSlugMassUnits => (1.0 / 14.593902937, "slug"),
                _ => (1.0, "kg")
            };
        }

        // The number of digits after the decimal separator of the first number in the text.
        private static int CountDecimals(string text)
        {
            string separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            int start = text.IndexOf(separator, StringComparison.Ordinal);
            if (start < 0)
            {
                return 0;
            }

            int count = 0;
            for (int i = start + separator.Length; i < text.Length && char.IsDigit(text[i]); i++)
            {
                count++;
            }

            return count;
        }
    }
}
