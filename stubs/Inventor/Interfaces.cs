// Stand-in for Autodesk Inventor's interop types (namespace Inventor): only the members the add-in calls.
using System.Collections;

namespace Inventor
{
    public interface Application
    {
        ApplicationAddIns ApplicationAddIns { get; }
        ThemeManager ThemeManager { get; }
    }

    public interface ApplicationAddIns : IEnumerable
    {
        ApplicationAddIn get_ItemById(string ClientId);
    }

    public interface ApplicationAddIn
    {
        object Automation { get; }
    }

    public interface ThemeManager
    {
        Theme ActiveTheme { get; }
    }

    public interface Theme
    {
        string Name { get; }
    }

    public interface _Document
    {
        string FullFileName { get; }
        string DisplayName { get; }
        DocumentTypeEnum DocumentType { get; }
        object Thumbnail { get; }
    }

    public interface Document : _Document
    {
    }

    public interface NameValueMap
    {
    }

    public interface SelectSet : IEnumerable
    {
    }

    public interface HighlightSet
    {
    }

    public interface ComponentOccurrences : IEnumerable
    {
    }

    public interface ComponentOccurrencesEnumerator : IEnumerable
    {
    }

    public interface ComponentDefinitionsEnumerator : IEnumerable
    {
    }

    public interface ObjectsEnumerator : IEnumerable
    {
    }

    public interface BOMViews : IEnumerable
    {
    }

    public interface Box
    {
    }

    public interface Parameters
    {
    }

    public interface Point
    {
    }

    public interface UnitVector
    {
    }

    public enum DocumentTypeEnum
    {
        kUnknownDocumentObject = 12289,
        kPartDocumentObject = 12290,
        kAssemblyDocumentObject = 12291,
        kDrawingDocumentObject = 12292,
        kPresentationDocumentObject = 12293,
        kNoDocument = 12294,
    }

    public enum EventTimingEnum
    {
        kBefore = 18689,
        kAfter = 18690,
        kAbort = 18691,
    }

    public enum HandlingCodeEnum
    {
        kEventNotHandled = 19457,
        kEventHandled = 19458,
        kEventCanceled = 19459,
    }

    public enum ObjectTypeEnum
    {
        kAssemblyDocumentObject = 12291,
    }
}
