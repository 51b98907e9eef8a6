// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// Annotations: notes, tolerances, datums, symbols, center lines, display dimensions.

namespace SolidWorks.Interop.sldworks;

public partial interface IAnnotation
{
    int Color { get; set; }
    bool ConvertToMultiJog(int leaderIndex, int jogCount, double[] points);
    object GetAttachedEntities3();
    object GetDisplayData();
    int GetLeaderCount();
    object GetLeaderPointsAtIndex(int firstLeader);
    object GetMultiJogLeaderCount();
    object GetMultiJogLeaders();
    string GetName();
    IAnnotation GetNext3();
    object GetParagraphs();
    object GetPosition();
    object GetSpecificAnnotation();
    object GetTextFormat(int firstTextFormatIndex);
    bool IsDangling();
    string Layer { get; set; }
    int LayerOverride { get; set; }
    int OwnerType { get; }
    bool Select3(bool append, object data);
    int SetLeader3(int style, int arg1, bool smartArrowHead, bool perpendicular, bool allAround, bool dashed);
    bool SetLeaderAttachmentPointAtIndex(int firstLeader, double startX, double startY, double sheetZ);
    bool SetName(string name);
    void SetPosition(double x, double y, double z);
    bool SetPosition2(double x, double y, double z);
    bool SetTextFormat(int index, bool useDocumentFormat, ITextFormat format);
    int Visible { get; set; }
}

public partial interface INote
{
    double Angle { get; set; }
    object GetAnnotation();
    object GetAttachPos();
    string GetBomBalloonText(bool arg0);
    object GetExtent();
    string GetName();
    string GetText();
    object GetTextFormat();
    int GetTextJustification();
    bool HasBalloon();
    bool IsBendLineNote { get; }
    bool IsBomBalloon();
    string PropertyLinkedText { get; set; }
    bool SetBalloon(int style, int size);
    bool SetBomBalloonText(int insertedOwnText, string wanted, int insertedOwnText2, string noLowerText);
    bool SetText(string drawn);
    bool SetTextFormat(int ownNoteFormat, ITextFormat format);
    void SetTextJustification(int justification);
}

public partial interface IGtol
{
    bool GetAllAround();
    bool GetAllAroundThisSide();
    bool GetAllOverThisSide();
    object GetAnnotation();
    object GetAttachPos();
    string GetBelowFrameTextAt(int i);
    int GetBelowFrameTextLineCount();
    bool GetBetweenTwoPoints();
    string GetBetweenTwoPointsText(int index);
    bool GetCompositeFrame2(short frame);
    string GetDatumIdentifier();
    int GetFrameCount();
    object GetFrameDiameterSymbols(short frame);
    object GetFrameSymbols(short frame);
    object GetFrameSymbols2(short frame);
    object GetFrameValues(short frame);
    int GetLeaderCount();
    object GetNextGTOL();
    string GetPTZHeight();
    string GetText(int part);
    string GetTextAtIndex(int index);
    int GetTextCount();
    bool IsAttached();
    bool SetBelowFrameTextAt(int index, string line, bool overwriteTheLine);
    void SetCompositeFrame2(bool overwriteTheLine, short line);
    void SetDatumIdentifier(string identifier);
    void SetFrameSymbols(short frameNumber, short characteristic, bool diameter, short condition, bool secondDiameter, short secondCondition, short datum1Condition, short datum2Condition, short datum3Condition);
    bool SetFrameValues2(short frameNumber, string tolerance, string secondTolerance, string datum1, string datum2, string datum3);
    void SetPosition(double x, double y, double z);
    bool SetText(int part, string text);
}

public partial interface IDatumTag
{
    bool FilledTriangle { get; }
    object GetAnnotation();
    int GetDisplayStyle();
    string GetLabel();
    object GetNext();
    bool GetUseDocDisplayStyle();
    bool SetLabel(string label);
    bool Shoulder { get; }
}

public partial interface IDatumTargetSym
{
    object GetAnnotation();
    string GetDatumReferenceLabel(int i);
    bool GetDisplaySymbol();
    bool GetDisplayTargetArea();
    object GetNext();
    string GetTargetAreaSize(int i);
    int GetTargetShape();
}

public partial interface IDatumOrigin
{
    object GetAnnotation();
    object GetNext();
    string XLabel { get; }
    string YLabel { get; }
}

public partial interface ISFSymbol
{
    object GetAnnotation();
    int GetDirectionOfLay();
    int GetLeaderCount();
    object GetNext();
    int GetSymbol();
    bool GetSymbolAllAround();
    string GetText(int part);
    int Orientation { get; set; }
    bool SetText(int part, string text);
}

public partial interface IWeldSymbol
{
    object GetAnnotation();
    int GetContour(bool top);
    int GetFieldWeld();
    object GetNext();
    bool GetPeripheral();
    bool GetStagger();
    int GetSymmetric();
    string GetText(int part);
    bool SetFieldWeld(int field);
    bool SetPeripheral(bool peripheral);
    bool SetProcess(bool processShown, string process, bool processUnboxed);
    bool SetStagger(bool stagger);
    bool SetSymmetric(int symmetric);
    bool SetText(bool top, string left, string weldSymbol, string right, string stagger, int contour);
}

public partial interface IDowelSymbol
{
    object GetAnnotation();
    object GetNext();
}

public partial interface ICenterLine
{
    IAnnotation GetAnnotation();
    ICenterLine GetNext();
}

public partial interface ICenterMark
{
    int CenterLineFont { get; }
    int ConnectionLines { get; }
    double Gap { get; }
    IAnnotation GetAnnotation();
    ICenterMark GetNext();
    bool ShowLines { get; }
    double Size { get; }
    int Style { get; }
    bool UseDocDisplaySettings { get; }
}

public partial interface ICustomSymbol
{
    object GetAnnotation();
    object GetNext();
    string GetTextAtIndex(int i);
    int GetTextCount();
}

public partial interface ITextFormat
{
    bool Bold { get; set; }
    double CharHeight { get; set; }
    int CharHeightInPts { get; set; }
    bool Italic { get; set; }
    double LineLength { get; set; }
    string TypeFaceName { get; set; }
    bool Underline { get; set; }
}

public partial interface IDisplayDimension
{
    int ArrowSide { get; set; }
    int get_ChamferPrecision(int index);
    int ChamferTextStyle { get; }
    bool Diametric { get; set; }
    bool ExtensionLineSameAsLeaderStyle { get; }
    int GetAlternatePrecision2();
    object GetAnnotation();
    bool GetArrowHeadStyle2(ref int first, ref int second);
    object GetDimension();
    IDimension GetDimension2(int firstDimension);
    int GetFractionValue();
    string GetLowerText();
    string GetNameForSelection();
    IDisplayDimension GetNext5();
    bool GetOverride();
    double GetOverrideValue();
    int GetPrimaryPrecision2();
    int GetPrimaryTolPrecision2();
    bool GetRoundToFraction();
    bool GetSecondArrow();
    string GetText(int part);
    void GetTextFormatItems(int part, out object arg1, out object items);
    int GetUnits();
    bool GetUseDocArrowHeadStyle();
    bool GetUseDocPrecision();
    bool GetUseDocUnits();
    IDimension IGetDimension();
    bool Inspection { get; set; }
    bool IsHoleCallout();
    bool IsReferenceDim();
    bool MarkedForDrawing { get; set; }
    bool SetOverride(bool overridden, double value);
    void SetPrecision3(int decimals, int arg1, int toleranceDecimals, int arg3);
    bool SetText(int count, string written);
    int SetUnits(bool useDocUnits, int unit, int fractionBase, int denominator, bool roundToFraction);
    bool ShowDimensionValue { get; set; }
    bool ShowParenthesis { get; set; }
    int Type2 { get; }
}

public partial interface IDisplayData
{
    object GetArcAtIndex2(int i);
    int GetArcCount();
    object GetArrowHeadAtIndex2(int i);
    int GetArrowHeadCount();
    object GetLineAtIndex3(int firstLine);
    int GetLineCount();
    double GetTextAngleAtIndex(int index);
    string GetTextAtIndex(int index);
    int GetTextCount();
    double GetTextHeightAtIndex(int index);
    double GetTextInBoxHeightAtIndex(int index);
    int GetTextInBoxStyleAtIndex(int index);
    double GetTextInBoxWidthAtIndex(int index);
    object GetTextPositionAtIndex(int index);
    int GetTextRefPositionAtIndex(int index);
}

public partial interface TextFormat : ITextFormat
{
}
