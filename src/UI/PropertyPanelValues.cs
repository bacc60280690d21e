/*
 * Holds one immutable snapshot of what a property panel shows: the edit scope, the target file,
 * document flags, text fields, mass and model state, a thumbnail, and the defined properties. As a
 * record it compares member by member, but the lists and the bitmap compare by reference.
 */
using System.Collections.Generic;
using System.Drawing;

namespace PropertyTools.UI {
    /// <summary>
    /// DefinedPropertyGroups defaults to null, so a caller can leave out grouping altogether.
    /// </summary>
    internal sealed record PropertyPanelValues(
        PropertyEditScope Scope,
        string? TargetFileName,
        string? TargetFilePath,
        string DocumentCategory,
        bool HasDocument,
        bool CanEdit,
        bool IsReadOnly,
        string Description,
        string TestList,
        string TestCombo,
        bool TestBool,
        string Author,
        string MassDisplay,
        bool IsPartOrAssembly,
        bool PhysicalPropertiesUpToDate,
        ModelStateInfo ModelState,
        Bitmap? Thumbnail,
        IReadOnlyList<PropertyPanelPropertyValue> DefinedProperties,
        IReadOnlyList<PropertyGroupRenderInfo>? DefinedPropertyGroups = null);

    /// <summary>
    /// Whether the panel edits the active document or the selected component(s).
    /// </summary>
    internal enum PropertyEditScope
    {
        ActiveDocument,
        SelectedComponent
    }
}
