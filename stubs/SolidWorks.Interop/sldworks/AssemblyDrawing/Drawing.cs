// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// Drawing documents, sheets, views and what hangs in a view.

namespace SolidWorks.Interop.sldworks;

public partial interface IDrawingDoc
{
    bool ActivateSheet(string name);
    bool ActivateView(string viewName);
    object ActiveDrawingView { get; }
    object AddChamferDim(double x, double y, double z);
    object AddHoleCallout2(double x, double y, double z);
    object CreateAuxiliaryViewAt2(double x, double y, double z, bool auxiliaryAligned, string label, bool auxiliaryShowArrow, bool auxiliaryFlip);
    bool CreateBreakOutSection(double depthM);
    object CreateDetailViewAt4(double x, double y, double z, int detViewStyle, double scaleNumerator, double scaleDenominator, string label, int detCircleShowType, bool fullOutline, bool jaggedOutline, bool noOutline, int defaultShapeIntensity);
    IView CreateDrawViewFromModelView3(string modelPath, string orientation, double x, double y, double z);
    object CreateFlatPatternViewFromModelView3(string modelPath, object configuration, double x, double y, double z, bool hideBendLines, bool flipped);
    IView CreateSectionViewAt5(double x, double y, double z, string label, int options, object arg5, double sectionDepth);
    object CreateText2(string text, double x, double y, double z, double height, double angle);
    IView CreateUnfoldedViewAt3(double x, double y, double z, bool arg3);
    void EditSheet();
    void EditTemplate();
    object GetCurrentSheet();
    object GetFirstView();
    object GetSheetNames();
    object GetViews();
    ICenterLine InsertCenterLine2();
    object InsertModelAnnotations3(int arg0, int types, bool arg2, bool eliminateDuplicates, bool arg4, bool arg5);
    bool NewSheet4(string name, int paperSize, int templateIn, double scaleNumerator, double scaleDenominator, bool firstAngle, string sheetFormat, double width, double height, string propertyView, double zoneMargin1, double zoneMargin2, double zoneMargin3, double zoneMargin4, int zones1, int zones2);
    ISheet get_Sheet(string name);
}

public partial interface ISheet
{
    string GetName();
    object GetProperties();
    object GetProperties2();
    void GetSize(ref double w, ref double h);
    string GetTemplateName();
    object GetTemplateSketch();
    object GetViews();
    object InsertRevisionTable2(bool anchored, double x, double y, int anchorType, string templateName, int arg5, bool arg6);
    int ReloadTemplate(bool arg0);
    IRevisionTableAnnotation RevisionTable { get; }
    bool SaveFormat(string target);
    void SetName(string id);
    void SetProperties2(int paper, int templateIn, int scale1, int scale2, bool linked, double width, double height, bool arg7);
    void SetTemplateName(string stockPath);
    bool SheetFormatVisible { get; set; }
    ITitleBlock TitleBlock { get; }
}

public partial interface IView
{
    void AlignHorizontalTo(string otherName);
    void AlignVerticalTo(string otherName);
    double Angle { get; set; }
    void AutoInsertCenterMarks2(int holesFilletsAndSlots, int patternOption, bool arg2, bool arg3, bool arg4, double size, double gap, bool arg7, bool arg8, int arg9);
    object Bodies { get; set; }
    int Crop2(bool jaggedOutline, bool noOutline, int shapeIntensity);
    int GetAlignment();
    int GetAnnotationCount();
    object GetAnnotations();
    object GetBaseView();
    int GetBendLineCount();
    object GetBendLines();
    int GetBreakOutSectionCount();
    int GetCenterLineCount();
    object GetCenterLines();
    int GetCenterMarkCount2(ref int rotated);
    object GetCenterMarks();
    int GetCThreadCount();
    object GetCThreads();
    int GetDatumOriginCount();
    object GetDatumOrigins();
    int GetDatumPointsCount();
    int GetDatumTagCount();
    object GetDatumTags();
    int GetDatumTargetSymCount();
    object GetDatumTargetSyms();
    object GetDetail();
    int GetDetailCircleCount2(out int circleCount);
    object GetDetailCircleInfo2();
    object GetDetailCircleStrings();
    int GetDisplayDimensionCount();
    object GetDisplayDimensions();
    bool GetDisplayEdgesInShadedMode();
    int GetDisplayMode2();
    int GetDisplayTangentEdges2();
    int GetDowelSymbolCount();
    object GetDowelSymbols();
    int GetFaceHatchCount();
    object GetFaceHatches();
    IAnnotation GetFirstAnnotation3();
    object GetFirstBlockInstance();
    ICenterLine GetFirstCenterLine();
    ICenterMark GetFirstCenterMark();
    object GetFirstCenterOfMass();
    object GetFirstCThread();
    object GetFirstCustomSymbol();
    object GetFirstDatumOrigin();
    object GetFirstDatumTag();
    object GetFirstDatumTargetSym();
    IDisplayDimension GetFirstDisplayDimension5();
    object GetFirstDowelSymbol();
    object GetFirstGTOL();
    object GetFirstMultiJogLeader();
    object GetFirstRevisionCloud();
    object GetFirstSFSymbol();
    object GetFirstWeldSymbol();
    int GetGTolCount();
    object GetGTols();
    int GetMultiJogLeaderCount();
    object GetMultiJogLeaders();
    string GetName2();
    object GetNextView();
    object GetNotes();
    string GetOrientationName();
    object GetOutline();
    void GetPolylines7(short arg0, out object lines);
    object GetProjectionArrow();
    string GetReferencedModelName();
    int GetRevisionCloudCount();
    object GetRevisionClouds();
    object GetSection();
    int GetSectionLineCount2(out int arg0);
    object GetSectionLineInfo2();
    object GetSectionLines();
    object GetSectionLineStrings();
    int GetSFSymbolCount();
    object GetSFSymbols();
    object GetSketch();
    int GetSolidHatchCount(out object arg0);
    int GetTableAnnotationCount();
    object GetTableAnnotations();
    object GetVisibleComponents();
    object GetVisibleEntities2(object arg0, int kind);
    int GetWeldBeadCount();
    int GetWeldSymbolCount();
    object GetWeldSymbols();
    IBomTableAnnotation InsertBomTable4(bool anchored, double x, double y, int anchor, int bomType, string listedConfiguration, string templateName, bool arg7, int numbering, bool detailedCutList);
    object InsertHoleTable2(bool anchored, double x, double y, int anchorCorner, string tagStart, string template);
    bool IsCropped();
    bool IsExploded();
    bool IsFlatPatternView();
    bool IsModelLoaded();
    MathTransform ModelToViewTransform { get; }
    string Name { get; }
    double[] Position { get; set; }
    bool ProjectedDimensions { get; set; }
    string ReferencedConfiguration { get; set; }
    IModelDoc2 ReferencedDocument { get; }
    void RemoveAlignment();
    DrawingComponent RootDrawingComponent { get; }
    double ScaleDecimal { get; set; }
    bool ScaleHatchPattern { get; }
    double[] ScaleRatio { get; set; }
    bool SelectEntity(object entity, bool append);
    bool SetDisplayMode3(bool arg0, int mode, bool arg2, bool edgesInShaded);
    void SetDisplayTangentEdges2(int mode);
    bool SetKeepLinkedToBOM(bool linked, string bomName);
    bool SetName2(string newGuid);
    object Sheet { get; }
    bool ShowExploded(bool showExploded);
    bool ShowSheetMetalBendNotes { get; set; }
    int Type { get; }
    bool UseParentScale { get; set; }
    int UseSheetScale { get; set; }
}

public partial interface View : IView
{
}

public partial interface IDrawingComponent
{
    Component2 Component { get; }
    object GetChildren();
    string Name { get; }
    bool Visible { get; set; }
}

public partial interface ITitleBlock
{
    object GetNotes();
}

public partial interface ILayer
{
    int Color { get; set; }
    bool Printable { get; set; }
    int Style { get; set; }
    bool Visible { get; set; }
    int Width { get; set; }
}

public partial interface ILayerMgr
{
    int AddLayer(string name, string description, int color, int style, int width);
    object GetLayer(string name);
}

public partial interface IFaceHatch
{
    double Angle { get; }
    string Layer { get; }
    string Pattern { get; }
    double Scale { get; }
    double Scale2 { get; }
    bool SolidFill { get; }
    bool UseMaterialHatch { get; }
}

public partial interface IBlockInstance
{
    object Definition { get; }
    object GetAnnotation();
    object GetNext();
}

public partial interface IBlockDefinition
{
    string Name { get; }
}

public partial interface IImportDxfDwgData
{
    /// <summary>
    /// In the SolidWorks interop, these four are properties indexed by sheet name, read and written
    /// through get_ and set_ accessors that take the sheet name; this stub declares each as a
    /// dictionary keyed by sheet name instead.
    /// </summary>
    IDictionary<string, bool> AddSketchConstraints { get; }
    IDictionary<string, bool> ImportDimensions { get; }
    IDictionary<string, int> ImportMethod { get; }
    IDictionary<string, int> LengthUnit { get; }
    void SetMergePoints(string sheet, bool merge, double tolerance);
}

public partial interface DrawingDoc : IDrawingDoc
{
}

public partial interface DrawingComponent : IDrawingComponent
{
}
