// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks;

public partial interface IModelDoc2
{
    object ActiveView { get; }
    object AddConfiguration3(string name, string arg2, string empty, int defaultAddOptions);
    object AddDimension2(double placementX, double placementY, int z);
    object AddHorizontalDimension2(double dimX, double dimY, double z);
    object AddVerticalDimension2(double dimX, double dimY, double z);
    bool ClearSelection2(bool all);
    double ClosestDistance(IBody2 bodyNew, IBody2 bodyOld, out object arg3, out object arg4);
    IConfigurationManager ConfigurationManager { get; }
    bool DeleteConfiguration2(string matchedName);
    void DeleteSelection(bool arg1);
    bool EditRebuild3();
    void EditSketch();
    ModelDocExtension Extension { get; }
    IFeatureManager FeatureManager { get; }
    object FirstFeature();
    object GetConfigurationByName(string configurationName);
    object GetConfigurationNames();
    string GetEntityName(object entity);
    IEquationMgr GetEquationMgr();
    int GetFeatureCount();
    object GetNext();
    string GetPathName();
    object GetRayIntersectionsPoints();
    bool GetSaveFlag();
    string GetTitle();
    int GetUserPreferenceIntegerValue(int arg1);
    bool GetUserPreferenceToggle(int value);
    object GetUserUnit(int arg1);
    void GraphicsRedraw2();
    bool InsertAxis2(bool arg1);
    void InsertFeatureShell(double thicknessMeters, bool outward);
    void InsertFeatureShellAddThickness(double thicknessMeters);
    void InsertHelix(bool reverseDirection, bool clockwise, bool tapered, bool taperOutward, int arg5, double heightMeters, double pitchMeters, double revolutions, double taperAngleRadians, double startAngleRadians);
    void InsertSketch2(bool arg1);
    object InsertSketchText(double x1, double y1, double z1, string arg4, int alignment, int arg6, int arg7, int widthFactor, int spaceBetweenChars);
    bool IsOpenedReadOnly();
    double[] MaterialPropertyValues { get; set; }
    object Parameter(string requestedName);
    int RayIntersections(IBody2[] bodies, double[] originsM, double[] vectors, int arg4, double hitRadiusM, double rayStartOffsetM);
    bool Save3(int thisDocumentOnlyAndSilently, ref int errors, ref int warnings);
    bool SaveAs4(string path, int arg2, int swSaveSilent, ref int errors, ref int warnings);
    bool SaveBMP(string temporaryPath, int width, int height);
    object SelectionManager { get; }
    void SetTitle2(string title);
    void SetUserPreferenceToggle(int value, bool shown);
    bool ShowConfiguration2(string name);
    void ShowNamedView2(string namedView, int arg2);
    bool SketchAddConstraints(string constraint);
    ISketchManager SketchManager { get; }
    void SketchMirror();
    void ViewZoomtofit2();
    bool Visible { get; }
    new int GetType();
}

public partial interface ModelDoc2 : IModelDoc2
{
}

public partial interface IModelDocExtension
{
    bool ChangeSketchPlane(int arg1, object arg2);
    object CreateMassProperty();
    object CreateMassProperty2();
    bool DeleteSelection2(int options);
    object GetLastFeatureAdded();
    object GetPersistReference3(object entity);
    bool IsExploded(out object arg1);
    void MoveOrCopy(bool copy, int numCopies, bool keepRelations, double baseX, double baseY, double baseZ, double destX, double destY, double destZ);
    bool ReorderFeature(string featureName, string anchorName, int positionInt);
    void RotateOrCopy(bool copy, int numCopies, bool keepRelations, double arg4, double arg5, double arg6, double axisXMm, double axisYMm, double axisZMm, double angleRad);
    bool SaveAs(string path, int arg2, int options, object exportData, ref int errors, ref int warnings);
    void ScaleOrCopy(bool copy, int numCopies, double centerX, double centerY, double centerZ, double scaleFactor);
    bool SelectByID2(string sketchName, string @type, double x, double y, double z, bool append, int mark, object callout, int option);
    object SetUserPreferenceInteger(int arg1, int documentWide, int arg3);
    void Stretch(bool keepRelations, double arg2, double arg3, double arg4, double arg5);
    ICustomPropertyManager get_CustomPropertyManager(string requested);
}

public partial interface ModelDocExtension : IModelDocExtension
{
}

public partial interface IPartDoc
{
    bool ExportToDWG2(string path, object arg2, int arg3, bool arg4, double[] arg5, bool arg6, bool arg7, int flatPatternGeometryAndBendLines, object arg9);
    object GetBodies2(int btype, bool visibleBodiesOnly);
    string GetMaterialPropertyName(out string materialDatabase);
    string GetMaterialPropertyName2(string configName, out string arg2);
    object GetPartBox(bool partBoxInSystemUnits);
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

public delegate int DPartDocEvents_FileSaveNotifyEventHandler(string fileName);
public delegate int DPartDocEvents_FileSavePostNotifyEventHandler(int saveType, string fileName);
public delegate int DPartDocEvents_ModifyNotifyEventHandler();
public delegate int DPartDocEvents_RegenPostNotifyEventHandler();
public delegate int DPartDocEvents_AddItemNotifyEventHandler(int entityType, string itemName);
public delegate int DPartDocEvents_DeleteItemNotifyEventHandler(int entityType, string itemName);
public delegate int DPartDocEvents_NewSelectionNotifyEventHandler();
