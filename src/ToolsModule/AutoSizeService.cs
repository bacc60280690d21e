using System;
using System.Globalization;
using Inventor;

namespace ToolsModule;

/// <summary>
/// AutoSize: keeps the size of a part (its range box, or its oriented minimum box) in three user parameters that are
/// exposed as custom properties in the format the options give, and marks the part with the activation property.
/// </summary>
internal static class AutoSizeService
{
    /// <summary>
    /// Properties are read from and written to this user-defined property set only.
    /// </summary>
    private const string CustomPropertySetName = "Inventor User Defined Properties";

    internal static bool IsAvailable(Document document, AutoSizeOptions options)
    {
        return options.Enabled && document is PartDocument;
    }

    internal static bool IsActivated(Document document, AutoSizeOptions options)
    {
        // The flag may be stored as a Boolean or as text. A text value counts only when it parses
        // as a Boolean, so "True" or "true" activate, and a missing property reads as not
        // activated.
        object value = FindCustomProperty(document, options.ActivatedPropertyName)?.Value;
        return value is bool activated
            ? activated
            : bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out bool parsed) && parsed;
    }

    internal static void Run(Document document, AutoSizeOptions options)
    {
        if (!IsAvailable(document, options))
        {
            return;
        }

        PartComponentDefinition definition = ((PartDocument)document).ComponentDefinition;
        double[] size = MeasureSize(definition, options.UseOrientedBoundingBox);
        string[] names = { options.ParameterNameX, options.ParameterNameY, options.ParameterNameZ };
        UserParameters parameters = definition.Parameters.UserParameters;
        for (int axis = 0; axis < 3; axis++)
        {
            // Existing parameters match by name ignoring case. A missing one is created with the
            // measured size, and the value is written again either way.
            UserParameter parameter = FindParameter(parameters, names[axis])
                ?? parameters.AddByValue(names[axis], size[axis], options.ParameterFormatUnits);
            parameter.Value = size[axis];
            CustomPropertyFormat format = parameter.CustomPropertyFormat;
            format.PropertyType = CustomPropertyTypeEnum.kTextPropertyType;
            format.Units = options.ParameterFormatUnits;
            // Precision is clamped to 0..8 before the cast, so a setting of 12 becomes 8 and -1
            // becomes 0.
            format.Precision = (CustomPropertyPrecisionEnum)Math.Max(0, Math.Min(8, options.ParameterFormatPrecision));
            format.ShowUnitsString = options.ParameterFormatShowUnitsString;
            format.ShowLeadingZeros = options.ParameterFormatShowLeadingZeros;
            format.ShowTrailingZeros = options.ParameterFormatShowTrailingZeros;
            parameter.ExposedAsProperty = true;
        }

        // The part is marked only after all three parameters are written and exposed.
        SetActivated(document, options.ActivatedPropertyName, true);
        document.Update();
    }

    internal static void Deactivate(Document document, AutoSizeOptions options)
    {
        if (document is not PartDocument part)
        {
            return;
        }

        if (options.DeleteParametersOnDeactivation)
        {
            UserParameters parameters = part.ComponentDefinition.Parameters.UserParameters;
            foreach (string name in new[] { options.ParameterNameX, options.ParameterNameY, options.ParameterNameZ })
            {
                FindParameter(parameters, name)?.Delete();
            }
        }

        SetActivated(document, options.ActivatedPropertyName, false);
    }

    /// <summary>The update on save: every save, or only the save of a changed part, of a part AutoSize is active on.</summary>
    internal static bool ShouldUpdateOnSave(Document document, AutoSizeOptions options)
    {
        // Any mode other than the two listed returns false without reading the document or its
        // properties.
        return options.UpdateOnSaveMode switch
        {
            AutoSizeUpdateOnSaveMode.OnEverySave => true,
            AutoSizeUpdateOnSaveMode.OnDirtySaveOnly => document.Dirty,
            _ => false
        } && IsAvailable(document, options) && IsActivated(document, options);
    }

    // The size in centimetres along the part's axes, or along the oriented minimum box's directions for a single-body part.
    private static double[] MeasureSize(PartComponentDefinition definition, bool oriented)
    {
        // The oriented box is used only when the part has exactly one body. Parts with several
        // bodies or none get the range box along the part axes. SurfaceBodies is 1-based.
        if (oriented && definition.SurfaceBodies.Count == 1)
        {
            OrientedBox box = definition.SurfaceBodies[1].OrientedMinimumRangeBox;
            return new[] { box.DirectionOne.Length, box.DirectionTwo.Length, box.DirectionThree.Length };
        }

        Box range = definition.RangeBox;
        // Range min (0,0,0) and max (10,5,2) give {10, 5, 2}.
        return new[] { range.MaxPoint.X - range.MinPoint.X, range.MaxPoint.Y - range.MinPoint.Y, range.MaxPoint.Z - range.MinPoint.Z };
    }

    private static UserParameter FindParameter(UserParameters parameters, string name)
    {
        foreach (UserParameter parameter in parameters)
        {
            if (string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return parameter;
            }
        }

        return null;
    }

    private static Property FindCustomProperty(Document document, string name)
    {
        foreach (Property property in document.PropertySets[CustomPropertySetName])
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property;
            }
        }

        return null;
    }

    private static void SetActivated(Document document, string propertyName, bool activated)
    {
        if (FindCustomProperty(document, propertyName) is Property property)
        {
            property.Value = activated;
        }
        else
        {
            // Add takes the value first and the name second.
            document.PropertySets[CustomPropertySetName].Add(activated, propertyName);
        }
    }
}
