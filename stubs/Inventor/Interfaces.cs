// Stand-in for Autodesk Inventor's interop types (namespace Inventor): only the members the add-in calls.
using System;
using System.Collections;

namespace Inventor
{
    // ---------------- add-in plumbing ----------------
    public interface ApplicationAddInServer
    {
        void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime);
        void Deactivate();
        void ExecuteCommand(int CommandID);
        object Automation { get; }
    }

    public interface ApplicationAddInSite
    {
        Application Application { get; }
    }

    public interface Application
    {
        Document ActiveDocument { get; }
        View ActiveView { get; }
        ApplicationAddIns ApplicationAddIns { get; }
        ApplicationEvents ApplicationEvents { get; }
        AssetLibraries AssetLibraries { get; }
        CommandManager CommandManager { get; }
        Documents Documents { get; }
        GeneralOptions GeneralOptions { get; }
        IntPtr MainFrameHWND { get; }
        SoftwareVersion SoftwareVersion { get; }
        string StatusBarText { get; set; }
        ThemeManager ThemeManager { get; }
        TransientGeometry TransientGeometry { get; }
        TransientObjects TransientObjects { get; }
        UserInterfaceManager UserInterfaceManager { get; }
        void CreateFileDialog(out FileDialog Dialog);
    }

    public interface Documents : IEnumerable
    {
        Document Add(DocumentTypeEnum DocumentType, string TemplateFileName = "", bool CreateVisible = true);
        Document Open(string FullDocumentName, bool OpenVisible = true);
    }

    public interface FileDialog
    {
        string DialogTitle { get; set; }
        string Filter { get; set; }
        string InitialDirectory { get; set; }
        string FileName { get; set; }
        bool CancelError { get; set; }
        void ShowSave();
    }

    public interface TransientObjects
    {
        /// <summary>
        /// Only CreateColor is declared here. Inventor's TransientObjects also creates name-value
        /// maps and object collections, and those cannot be reached through this interface.
        /// </summary>
        object CreateColor(byte Red, byte Green, byte Blue, object Opacity = null);
    }

    public interface ApplicationAddIns : IEnumerable
    {
        ApplicationAddIn get_ItemById(string ClientId);
    }

    public interface ApplicationAddIn
    {
        object Automation { get; }
        string DisplayName { get; }
        string ClassIdString { get; }
        bool Activated { get; }
    }

    /// <summary>
    /// This interface declares no members, unlike Inventor's GeneralOptions, which exposes the
    /// application's general settings as properties, so here code can only hold a reference to it.
    /// </summary>
    public interface GeneralOptions
    {
    }

    public interface SoftwareVersion
    {
        string DisplayVersion { get; }
    }

    public interface ThemeManager
    {
        Theme ActiveTheme { get; }
    }

    public interface Theme
    {
        string Name { get; }
    }

    public interface TransientGeometry
    {
        Vector CreateVector(double XCoord = 0, double YCoord = 0, double ZCoord = 0);
        Point2d CreatePoint2d(double XCoord = 0, double YCoord = 0);
    }

    // ---------------- events ----------------
    public interface ApplicationEvents
    {
        event ApplicationEventsSink_OnNewDocumentEventHandler OnNewDocument;
        event ApplicationEventsSink_OnOpenDocumentEventHandler OnOpenDocument;
        event ApplicationEventsSink_OnActivateDocumentEventHandler OnActivateDocument;
        event ApplicationEventsSink_OnReadyEventHandler OnReady;
        event ApplicationEventsSink_OnSaveDocumentEventHandler OnSaveDocument;
        event ApplicationEventsSink_OnDocumentChangeEventHandler OnDocumentChange;
        event ApplicationEventsSink_OnApplicationOptionChangeEventHandler OnApplicationOptionChange;
    }

    public delegate void ApplicationEventsSink_OnNewDocumentEventHandler(_Document DocumentObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    public delegate void ApplicationEventsSink_OnActivateDocumentEventHandler(_Document DocumentObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    public delegate void ApplicationEventsSink_OnDocumentChangeEventHandler(_Document DocumentObject, EventTimingEnum BeforeOrAfter, CommandTypesEnum ReasonsForChange, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    public delegate void ApplicationEventsSink_OnApplicationOptionChangeEventHandler(EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    public interface UserInterfaceEvents
    {
        event UserInterfaceEventsSink_OnEnvironmentChangeEventHandler OnEnvironmentChange;
        event UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler OnResetRibbonInterface;
    }

    public delegate void UserInterfaceEventsSink_OnEnvironmentChangeEventHandler(Environment Environment, EnvironmentStateEnum EnvironmentState, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    public delegate void UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler(NameValueMap Context);

    public interface Environment
    {
        string InternalName { get; }
    }

    /// <summary>
    /// There are no members here, so the Context maps handed to the event and button delegates can
    /// be passed along but not read or filled. Inventor's NameValueMap has Count, Item and Add.
    /// </summary>
    public interface NameValueMap
    {
    }

    // ---------------- commands and ribbon ----------------
    public interface CommandManager
    {
        ControlDefinitions ControlDefinitions { get; }
        InteractionEvents CreateInteractionEvents();
        object Pick(SelectionFilterEnum Filter, string Prompt);
        void StopActiveCommand();
    }

    public interface ControlDefinitions : IEnumerable
    {
        ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification, object ClientId = null, string DescriptionText = "", string ToolTipText = "", object StandardIcon = null, object LargeIcon = null, ButtonDisplayEnum ButtonDisplay = ButtonDisplayEnum.kDisplayTextInLearningMode);
    }

    public interface ControlDefinition
    {
        string InternalName { get; }
    }

    public interface ButtonDefinition : ControlDefinition, ButtonDefinitionSink_Event
    {
        bool Enabled { get; set; }
        bool Pressed { get; set; }
        object StandardIcon { get; set; }
        object LargeIcon { get; set; }
        void Delete();
    }

    public interface ButtonDefinitionSink_Event
    {
        event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;
    }

    public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);

    public interface UserInterfaceManager
    {
        Ribbons Ribbons { get; }
        DockableWindows DockableWindows { get; }
        UserInterfaceEvents UserInterfaceEvents { get; }
    }

    public interface Ribbons : IEnumerable
    {
        Ribbon this[object Index] { get; }
    }

    public interface Ribbon
    {
        RibbonTabs RibbonTabs { get; }
    }

    public interface RibbonTabs : IEnumerable
    {
        RibbonTab Add(string DisplayName, string InternalName, string ClientId, string TargetTabInternalName = "", bool InsertBeforeTargetTab = false, bool Contextual = false);
    }

    public interface RibbonTab
    {
        string DisplayName { get; }
        string InternalName { get; }
        RibbonPanels RibbonPanels { get; }
        void Delete();
    }

    public interface RibbonPanels : IEnumerable
    {
        int Count { get; }
        RibbonPanel this[object Index] { get; }
        RibbonPanel Add(string DisplayName, string InternalName, string ClientId, string TargetPanelInternalName = "", bool InsertBeforeTargetPanel = false);
    }

    public interface RibbonPanel
    {
        string InternalName { get; }
        CommandControls CommandControls { get; }
        void Delete();
    }

    public interface CommandControls : IEnumerable
    {
        int Count { get; }
        CommandControl this[object Index] { get; }
        CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false, bool ShowText = true, string TargetControlInternalName = "", bool InsertBeforeTargetControl = false);
    }

    public interface CommandControl
    {
        string InternalName { get; }
        string DisplayName { get; }
        bool UseLargeIcon { get; set; }
        ControlDefinition ControlDefinition { get; }
        ControlDefinition DisplayedControl { get; }
        CommandControls ChildControls { get; }
        void Delete();
    }

    public interface DockableWindows : IEnumerable
    {
        DockableWindow this[object Index] { get; }
        DockableWindow Add(string ClientId, string InternalName, string Title);
    }

    public interface DockableWindow
    {
        string Title { get; set; }
        string Caption { get; set; }
        bool Visible { get; set; }
        bool UserClosed { get; }
        bool IsCustomized { get; }
        DockingStateEnum DockingState { get; }
        int Left { get; }
        int Top { get; }
        int Width { get; }
        int Height { get; }
        void AddChild(IntPtr HWND);
        void SetMinimumSize(int Height, int Width);
    }

    // ---------------- interaction ----------------
    public interface InteractionEvents : InteractionEventsSink_Event
    {
        MouseEvents MouseEvents { get; }
        InteractionGraphics InteractionGraphics { get; }
        void Start();
        void Stop();
    }

    public interface InteractionEventsSink_Event
    {
        event InteractionEventsSink_OnTerminateEventHandler OnTerminate;
    }

    public delegate void InteractionEventsSink_OnTerminateEventHandler();

    public interface MouseEvents : MouseEventsSink_Event
    {
        bool MouseMoveEnabled { get; set; }
    }

    public interface MouseEventsSink_Event
    {
        event MouseEventsSink_OnMouseClickEventHandler OnMouseClick;
        event MouseEventsSink_OnMouseMoveEventHandler OnMouseMove;
    }

    public delegate void MouseEventsSink_OnMouseClickEventHandler(MouseButtonEnum Button, ShiftStateEnum ShiftKeys, Point ModelPosition, Point2d ViewPosition, View View);

    public delegate void MouseEventsSink_OnMouseMoveEventHandler(MouseButtonEnum Button, ShiftStateEnum ShiftKeys, Point ModelPosition, Point2d ViewPosition, View View);

    public interface InteractionGraphics
    {
        ClientGraphics PreviewClientGraphics { get; }
        GraphicsDataSets GraphicsDataSets { get; }
    }

    public interface ClientGraphics : IEnumerable
    {
        int Count { get; }
        GraphicsNode this[int Index] { get; }
        GraphicsNode AddNode(int ID);
    }

    public interface GraphicsNode
    {
        LineGraphics AddLineGraphics();
        void Delete();
    }

    public interface GraphicsDataSets : IEnumerable
    {
        int Count { get; }
        GraphicsDataSet this[int Index] { get; }
        GraphicsCoordinateSet CreateCoordinateSet(int ID);
        GraphicsColorSet CreateColorSet(int ID);
    }

    public interface GraphicsDataSet
    {
        void Delete();
    }

    public interface GraphicsCoordinateSet
    {
        void Add(int Index, Point Point);
    }

    public interface GraphicsColorSet
    {
        void Add(int Index, byte Red, byte Green, byte Blue);
    }

    public interface LineGraphics
    {
        GraphicsCoordinateSet CoordinateSet { get; set; }
        GraphicsColorSet ColorSet { get; set; }
        ColorBindingEnum ColorBinding { get; set; }
        bool BurnThrough { get; set; }
        int DepthPriority { get; set; }
    }

    // ---------------- documents ----------------
    public interface _Document
    {
        string FullFileName { get; }
        string DisplayName { get; }
        string InternalName { get; }
        DocumentTypeEnum DocumentType { get; }
        bool Dirty { get; }
        object Thumbnail { get; }
        PropertySets PropertySets { get; }
        SelectSet SelectSet { get; }
        HighlightSets HighlightSets { get; }
        UnitsOfMeasure UnitsOfMeasure { get; }
        void Update();
        void Save();
        void SaveAs(string FileName, bool SaveCopyAs);
        void Close(bool SkipSave = false);
    }

    public interface Document : _Document
    {
    }

    public interface PartDocument
    {
        PartComponentDefinition ComponentDefinition { get; }
    }

    public interface DrawingDocument : Document
    {
        Sheet ActiveSheet { get; }
        Sheets Sheets { get; }
    }

    public interface PropertySets : IEnumerable
    {
        PropertySet this[object Index] { get; }
    }

    public interface PropertySet : IEnumerable
    {
        Property this[object Index] { get; }
        Property Add(object PropValue, string Name = "", object PropId = null);
    }

    public interface Property
    {
        string Name { get; }
        object Value { get; set; }
    }

    public interface UnitsOfMeasure
    {
        UnitsTypeEnum LengthUnits { get; }
        UnitsTypeEnum MassUnits { get; }
        string GetStringFromValue(double Value, object UnitsSpecifier);
    }

    public interface SelectSet : IEnumerable
    {
        int Count { get; }
        object this[int Index] { get; }
        void Clear();
        void Select(object Entity);
    }

    public interface HighlightSets : IEnumerable
    {
        HighlightSet Add();
    }

    public interface HighlightSet
    {
        object Color { get; set; }
        void AddItem(object Item);
        void Clear();
        void Delete();
    }

    // ---------------- assembly structure ----------------
    public interface ComponentOccurrence
    {
        string Name { get; }
        ComponentDefinition Definition { get; }
        ComponentOccurrence ParentOccurrence { get; }
        ComponentOccurrencesEnumerator SubOccurrences { get; }
        bool Suppressed { get; }
        bool Visible { get; }
        DocumentTypeEnum DefinitionDocumentType { get; }
        void Replace(string FileName, bool ReplaceAll);
    }

    public interface ComponentOccurrences : IEnumerable
    {
        int Count { get; }
        ComponentOccurrence this[int Index] { get; }
    }

    public interface ComponentOccurrencesEnumerator : IEnumerable
    {
        int Count { get; }
        ComponentOccurrence this[int Index] { get; }
    }

    public interface ComponentDefinitionsEnumerator : IEnumerable
    {
        int Count { get; }
        ComponentDefinition this[int Index] { get; }
    }

    public interface ComponentDefinition
    {
        object Document { get; }
    }

    public interface PartComponentDefinition
    {
        object Document { get; }
        BOMStructureEnum BOMStructure { get; set; }
        bool IsContentMember { get; }
        Box RangeBox { get; }
        Parameters Parameters { get; }
        SurfaceBodies SurfaceBodies { get; }
        void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities, out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false);
    }

    /// <summary>
    /// This interface is empty and derives from neither ComponentDefinition nor
    /// PartComponentDefinition, so an object of this type offers nothing beyond a type test.
    /// Inventor's sheet metal definition carries the part members such as Document and Parameters.
    /// </summary>
    public interface SheetMetalComponentDefinition
    {
    }

    /// <summary>
    /// This one is empty as well. Inventor's weldment definition is a full assembly component
    /// definition with its occurrences and document, none of which this interface exposes.
    /// </summary>
    public interface WeldmentComponentDefinition
    {
    }

    public interface VirtualComponentDefinition
    {
        string DisplayName { get; }
        object Document { get; }
        PropertySets PropertySets { get; }
    }

    public interface ObjectsEnumerator : IEnumerable
    {
        int Count { get; }
        object this[int Index] { get; }
    }

    public interface BOMViews : IEnumerable
    {
        int Count { get; }
        BOMView this[object Index] { get; }
    }

    public interface Box
    {
        Point MinPoint { get; }
        Point MaxPoint { get; }
    }

    public interface OrientedBox
    {
        Vector DirectionOne { get; }
        Vector DirectionTwo { get; }
        Vector DirectionThree { get; }
    }

    public interface SurfaceBodies : IEnumerable
    {
        int Count { get; }
        SurfaceBody this[int Index] { get; }
    }

    public interface Parameters
    {
        UserParameters UserParameters { get; }
    }

    public interface UserParameters : IEnumerable
    {
        int Count { get; }
        UserParameter AddByValue(string Name, object Value, object UnitsSpecifier);
    }

    public interface UserParameter
    {
        string Name { get; }
        object Value { get; set; }
        bool ExposedAsProperty { get; set; }
        CustomPropertyFormat CustomPropertyFormat { get; }
        void Delete();
    }

    public interface CustomPropertyFormat
    {
        CustomPropertyTypeEnum PropertyType { get; set; }
        CustomPropertyPrecisionEnum Precision { get; set; }
        string Units { get; set; }
        bool ShowUnitsString { get; set; }
        bool ShowLeadingZeros { get; set; }
        bool ShowTrailingZeros { get; set; }
    }

    // ---------------- drawings ----------------
    public interface Sheets : IEnumerable
    {
        int Count { get; }
        Sheet this[int Index] { get; }
    }

    public interface Sheet
    {
        DrawingViews DrawingViews { get; }
    }

    public interface DrawingViews : IEnumerable
    {
        int Count { get; }
        DrawingView AddBaseView(_Document Model, Point2d Position, double Scale, ViewOrientationTypeEnum ViewOrientation, DrawingViewStyleEnum ViewStyle, string ModelViewName = "", object ArbitraryCamera = null, object AdditionalOptions = null);
        DrawingView AddProjectedView(DrawingView ParentView, Point2d Position, DrawingViewStyleEnum ViewStyle, object Scale = null);
    }

    public interface DrawingView
    {
        string Name { get; }
        DocumentDescriptor ReferencedDocumentDescriptor { get; }
    }

    public interface DocumentDescriptor
    {
        object ReferencedDocument { get; }
        string FullDocumentName { get; }
        FileDescriptor ReferencedFileDescriptor { get; }
    }

    public interface FileDescriptor
    {
        void ReplaceReference(string FullFileName);
    }

    public interface DrawingCurve
    {
        object ModelGeometry { get; }
    }

    public interface DrawingCurveSegment
    {
        DrawingCurve Parent { get; }
    }

    // ---------------- geometry and view ----------------
    public interface Point
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
        Point Copy();
        double DistanceTo(Point Point);
        void TranslateBy(Vector Vector);
        Vector VectorTo(Point ToPoint);
    }

    public interface Point2d
    {
        double X { get; }
        double Y { get; }
    }

    public interface Vector
    {
        double Length { get; }
        UnitVector AsUnitVector();
        Vector Copy();
        void ScaleBy(double ScaleFactor);
    }

    public interface UnitVector
    {
        Vector AsVector();
    }

    public interface View
    {
        Camera Camera { get; }
        ViewFrame ViewFrame { get; }
        void Update();
    }

    public interface ViewFrame
    {
        int Left { get; }
        int Top { get; }
    }

    public interface Camera
    {
        Point Eye { get; }
        Point Target { get; }
        bool Perspective { get; }
        Point ViewToModelSpace(Point2d ViewPoint);
        Point2d ModelToViewSpace(Point ModelPoint);
    }

    public interface Face
    {
        SurfaceBody Parent { get; }
        SurfaceEvaluator Evaluator { get; }
    }

    public interface SurfaceBody
    {
        object Parent { get; }
        OrientedBox OrientedMinimumRangeBox { get; }
        void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities, out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false);
    }

    public interface SurfaceEvaluator
    {
        void GetNormalAtPoint(ref double[] Points, ref double[] Normals);
        void GetParamAtPoint(ref double[] Points, ref double[] GuessParams, ref double[] MaxDeviations, ref double[] Params, ref SolutionNatureEnum[] SolutionNatures);
        void GetNormal(ref double[] Params, ref double[] Normals);
    }

    // ---------------- enums ----------------
    public enum ViewOrientationTypeEnum
    {
        kFrontViewOrientation = 10764,
        kTopViewOrientation = 10765,
        kRightViewOrientation = 10766,
        kIsoTopRightViewOrientation = 10759
    }

    public enum DrawingViewStyleEnum
    {
        kHiddenLineRemovedDrawingViewStyle = 32258
    }

    public enum CustomPropertyTypeEnum
    {
        kTextPropertyType = 30721,
        kNumberPropertyType = 30722
    }

    public enum CustomPropertyPrecisionEnum
    {
        kZeroDecimalPlacePrecision,
        kOneDecimalPlacePrecision,
        kTwoDecimalPlacesPrecision,
        kThreeDecimalPlacesPrecision,
        kFourDecimalPlacesPrecision,
        kFiveDecimalPlacesPrecision,
        kSixDecimalPlacesPrecision,
        kSevenDecimalPlacesPrecision,
        kEightDecimalPlacesPrecision
    }

    public enum SelectionFilterEnum
    {
        kAssemblyOccurrenceFilter = 100865
    }

    public enum DocumentTypeEnum
    {
        kPartDocumentObject = 12290,
        kAssemblyDocumentObject = 12291,
        kDrawingDocumentObject = 12292,
        kPresentationDocumentObject = 12293,
        kNoDocument = 12297,
    }

    public enum EventTimingEnum
    {
        kBefore = 18689,
        kAfter = 18690,
    }

    public enum HandlingCodeEnum
    {
        kEventNotHandled = 19457,
    }

    public enum CommandTypesEnum
    {
        kShapeEditCmdType = 1,
        kQueryOnlyCmdType = 2,
        kFilePropertyEditCmdType = 4,
    }

    public enum ButtonDisplayEnum
    {
        kDisplayTextInLearningMode = 1,
    }

    public enum EnvironmentStateEnum
    {
        kActivateEnvironmentState = 1,
    }

    public enum DockingStateEnum
    {
        kDockRight = 2,
    }

    /// <summary>
    /// Only one member is named here, whereas Inventor's ObjectTypeEnum names every object type, so
    /// any other type value can only be held as an unnamed number.
    /// </summary>
    public enum ObjectTypeEnum
    {
        kAssemblyDocumentObject = 12291,
    }

    public enum UnitsTypeEnum
    {
        kDefaultDisplayLengthUnits = 11266,
        kCentimeterLengthUnits = 11268,
        kMillimeterLengthUnits = 11269,
        kInchLengthUnits = 11272,
        kDefaultDisplayMassUnits = 11267,
        kKilogramMassUnits = 11283,
        kGramMassUnits = 11284,
        kSlugMassUnits = 11285,
        kLbMassMassUnits = 11286,
    }

    public enum MouseButtonEnum
    {
        kLeftMouseButton = 1,
        kRightMouseButton = 2,
    }

    public enum ShiftStateEnum
    {
        kShiftStateNone = 0,
    }

    public enum SelectionPriorityEnum
    {
        kComponentSelectionPriority = 1,
        kPartSelectionPriority = 2,
        kEdgeAndFaceSelectionPriority = 3,
    }

    public enum ColorBindingEnum
    {
        kOverallColor = 1,
    }

    /// <summary>
    /// No members are declared, so every value of this type, including those filled into the
    /// SolutionNatures array by GetParamAtPoint, is an unnamed number. Inventor's
    /// SolutionNatureEnum names each kind of solution.
    /// </summary>
    public enum SolutionNatureEnum
    {
    }
}
