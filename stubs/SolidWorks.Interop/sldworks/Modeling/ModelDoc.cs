// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks;

public partial interface IModelDoc2
{
    object ActiveView { get; }
    object AddConfiguration3(string name, string arg2, string empty, int defaultAddOptions);
    object AddDiameterDimension2(double x, double y, double arg3);
    object AddDimension2(double placementX, double placementY, double z);
    object AddHorizontalDimension2(double dimX, double dimY, double z);
    /// <summary>
    /// The last argument is an int in this stub, unlike SolidWorks, where it is the z coordinate as
    /// a double, like the other dimension methods.
    /// </summary>
    object AddRadialDimension2(double x, double y, int arg3);
    object AddVerticalDimension2(double dimX, double dimY, double z);
    void BlankSketch();
    bool ClearSelection2(bool all);
    double ClosestDistance(object entity1, object entity2, out object point1, out object point2);
    ConfigurationManager ConfigurationManager { get; }
    bool DeleteConfiguration2(string matchedName);
    void DeleteNamedView(string name);
    void DeleteSelection(bool arg1);
    void EditDelete();
    bool EditRebuild3();
    void EditRedo2(int arg1);
    void EditSketch();
    void EditUndo2(int arg1);
    ModelDocExtension Extension { get; }
    IFeatureManager FeatureManager { get; }
    object FirstFeature();
    bool ForceRebuild3(bool everyView);
    object GetConfigurationByName(string configurationName);
    object GetConfigurationNames();
    string GetEntityName(object entity);
    IEquationMgr GetEquationMgr();
    int GetFeatureCount();
    object GetFirstAnnotation2();
    object GetLayerManager();
    object GetNext();
    string GetPathName();
    object GetRayIntersectionsPoints();
    bool GetSaveFlag();
    string GetTitle();
    int GetUserPreferenceIntegerValue(int userPreferenceIntegerValue);
    bool GetUserPreferenceToggle(int value);
    object GetUserUnit(int unitType);
    void GraphicsRedraw2();
    bool InsertAxis2(bool arg1);
    object InsertDatumTag2();
    void InsertFeatureShell(double thicknessMeters, bool outward);
    void InsertFeatureShellAddThickness(double thicknessMeters);
    object InsertGtol();
    void InsertHelix(bool reverseDirection, bool clockwise, bool tapered, bool taperOutward, int arg5, double heightMeters, double pitchMeters, double revolutions, double taperAngleRadians, double startAngleRadians);
    object InsertNote(string text);
    void InsertSketch2(bool arg1);
    object InsertSketchText(double x1, double y1, double z1, string arg4, int alignment, int arg6, int arg7, int widthFactor, int spaceBetweenChars);
    object InsertWeldSymbol3();
    bool IsOpenedReadOnly();
    bool IsOpenedViewOnly();
    int LengthUnit { get; }
    double[] MaterialPropertyValues { get; set; }
    void NameView(string name);
    object Parameter(string dimName);
    int RayIntersections(IBody2[] bodies, double[] originsM, double[] vectors, int rayPtsOpts, double hitRadiusM, double rayStartOffsetM);
    bool Save3(int thisDocumentOnlyAndSilently, ref int errors, ref int warnings);
    bool SaveAs4(string path, int arg2, int swSaveSilent, ref int errors, ref int warnings);
    bool SaveBMP(string temporaryPath, int width, int height);
    ISelectionMgr SelectionManager { get; }
    void SetPickMode();
    void SetTitle2(string title);
    void SetUserPreferenceToggle(int value, bool shown);
    bool ShowConfiguration2(string name);
    void ShowNamedView2(string namedView, int arg2);
    bool SketchAddConstraints(string constraint);
    SketchManager SketchManager { get; }
    void SketchMirror();
    int SwDocumentType();
    void UnblankSketch();
    void ViewZoomTo2(double minX, double minY, double onTheSheet, double maxX, double maxY, double onTheSheet2);
    void ViewZoomtofit2();
    bool Visible { get; set; }
    void WindowRedraw();
    new int GetType();
}

public partial interface ModelDoc2 : IModelDoc2
{
}

public partial interface IModelDocExtension
{
    int AddOrdinateDimension(int axis, double x, double y, int arg4);
    bool AlignDimensions(int arg1, double autoArrangeSpacingMetres);
    bool ChangeSketchPlane(int arg1, object arg2);
    BalloonOptions CreateBalloonOptions();
    object CreateMassProperty();
    object CreateMassProperty2();
    /// <summary>
    /// This is a read-only dictionary keyed by configuration name in this stub, unlike SolidWorks,
    /// which exposes an indexed property taking that name. Here a missing key throws instead of
    /// reaching the host.
    /// </summary>
    IReadOnlyDictionary<string, CustomPropertyManager> CustomPropertyManager { get; }
    bool DeleteSelection2(int deleteSelectionOptions);
    bool EditDimensionProperties(int toleranceType, double upperMetres, double lowerMetres, string noText, string noText2, bool doDecimals, int arg7, int unchangedArrowStyle, bool useDocumentArrows, int arrowsInside, int arrowsInside2, string arg12, string arg13, bool showDimensionValue, string arg15, string arg16, string arg17, bool centerDimensionText, int arg19, object arg20);
    object GetDependencies(bool arg1, bool arg2, bool arg3, bool arg4, bool arg5);
    object GetLastFeatureAdded();
    object GetPersistReference3(object entity);
    double GetUserPreferenceDouble(int id, int option);
    int GetUserPreferenceInteger(int userPreferenceIntegerValue, int noOption);
    string GetUserPreferenceString(int id, int noOption);
    ITextFormat GetUserPreferenceTextFormat(int key, int noOption);
    bool GetUserPreferenceToggle(int id, int option);
    bool GetWhatsWrong(out object names, out object codes, out object warnings);
    int GetWhatsWrongCount();
    INote InsertBOMBalloon2(BalloonOptions arg1);
    ITableAnnotation InsertGeneralTableAnnotation(bool placedByPosition, double x, double y, int bOMConfigurationAnchorType, string noTableTemplate, int rowCount, int columnCount);
    ISFSymbol InsertSurfaceFinishSymbol3(int symbol, int leader, double arg3, double arg4, double onTheSheet, int lay, int arg7, string arg8, string arg9, string arg10, string arg11, string arg12, string arg13, string arg14);
    bool IsExploded(out object arg1);
    void ListExternalFileReferences(out object paths, out object componentPaths, out object features, out object dataTypes, out object statuses, out object entities, out object owners, out int configOption, out string configName);
    void MoveOrCopy(bool copy, int numCopies, bool keepRelations, double baseX, double baseY, double baseZ, double destX, double destY, double destZ);
    bool ReorderFeature(string featureName, string anchorName, int positionInt);
    void RotateOrCopy(bool copy, int numCopies, bool keepRelations, double arg4, double arg5, double arg6, double axisXMm, double axisYMm, double axisZMm, double angleRad);
    bool SaveAs(string path, int saveAsVersion, int options, object exportData, ref int errors, ref int warnings);
    void ScaleOrCopy(bool copy, int numCopies, double centerX, double centerY, double centerZ, double scaleFactor);
    bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int SelectOption);
    bool SetUserPreferenceDouble(int id, int option, double wanted);
    bool SetUserPreferenceInteger(int userPreferenceIntegerValue, int documentWide, int unitSystem);
    /// <summary>
    /// The value and record are typed object in this stub, unlike SolidWorks, which takes a string
    /// here and a text format for SetUserPreferenceTextFormat.
    /// </summary>
    bool SetUserPreferenceString(int id, int option, object value);
    bool SetUserPreferenceTextFormat(int key, int noOption, object record);
    /// <summary>
    /// Nothing is returned here, unlike SolidWorks, where SetUserPreferenceToggle returns a bool
    /// reporting success.
    /// </summary>
    void SetUserPreferenceToggle(int id, int option, bool wanted);
    void Stretch(bool keepRelations, double arg2, double arg3, double arg4, double arg5);
    int ToolboxPartType { get; }
    CustomPropertyManager get_CustomPropertyManager(string requested);
}

public partial interface ModelDocExtension : IModelDocExtension
{
}

public partial interface IPartDoc
{
    bool ExportToDWG2(string path, object arg2, int exportToDWG, bool arg4, double[] arg5, bool arg6, bool arg7, int flatPatternGeometryAndBendLines, object arg9);
    object FeatureByName(string sketch);
    object GetBodies2(int bodyType, bool visibleBodiesOnly);
    string GetMaterialPropertyName(out string materialDatabase);
    string GetMaterialPropertyName2(string configName, out string arg2);
    object GetPartBox(bool partBoxInSystemUnits);
    bool IsWeldment();
    object MaterialPropertyValues { get; }
    bool SaveToFile3(string target, int arg2, int arg3, bool arg4, string empty, out int arg6, out int arg7);
    void SetMaterialPropertyName2(string configName, string prevDatabase, string prevMaterial);
}

public partial interface PartDoc : IPartDoc, DPartDocEvents_Event
{
}

public partial interface DPartDocEvents_Event
{
    event DPartDocEvents_AddItemNotifyEventHandler AddItemNotify;
    event DPartDocEvents_DeleteItemNotifyEventHandler DeleteItemNotify;
    event DPartDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
    event DPartDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
    event DPartDocEvents_ModifyNotifyEventHandler ModifyNotify;
    event DPartDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
    event DPartDocEvents_RegenPostNotifyEventHandler RegenPostNotify;
}

public partial interface BalloonOptions
{
    int ItemNumberIncrement { get; set; }
    int ItemNumberStart { get; set; }
    int ItemOrder { get; set; }
    string Layername { get; set; }
    string LowerText { get; set; }
    int LowerTextContent { get; set; }
    int Size { get; set; }
    int Style { get; set; }
    string UpperText { get; set; }
    int UpperTextContent { get; set; }
}

public delegate int DPartDocEvents_FileSaveNotifyEventHandler(string fileName);
public delegate int DPartDocEvents_FileSavePostNotifyEventHandler(int saveType, string fileName);
public delegate int DPartDocEvents_ModifyNotifyEventHandler();
public delegate int DPartDocEvents_RegenPostNotifyEventHandler();
public delegate int DPartDocEvents_AddItemNotifyEventHandler(int entityType, string itemName);
public delegate int DPartDocEvents_DeleteItemNotifyEventHandler(int entityType, string itemName);
public delegate int DPartDocEvents_NewSelectionNotifyEventHandler();
