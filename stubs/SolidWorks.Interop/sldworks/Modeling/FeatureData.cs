// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks;

public partial interface IWizardHoleFeatureData2
{
    bool AccessSelections(IModelDoc2 targetDoc, IComponent2 component);
    bool ChangeStandard(int standard, int fastenerType, string callout);
    double CounterBoreDepth { get; }
    double CounterBoreDiameter { get; set; }
    double CounterDrillDiameter { get; set; }
    double CounterSinkAngle { get; }
    double CounterSinkDiameter { get; set; }
    double Depth { get; }
    double Diameter { get; set; }
    int EndCondition { get; set; }
    string FastenerSize { get; }
    string FastenerType { get; }
    int FastenerType2 { get; }
    /// <summary>
    /// This gives a double in this stub, unlike SolidWorks, where the sketch point count is an int.
    /// </summary>
    double GetSketchPointCount();
    double HoleDepth { get; set; }
    double HoleDiameter { get; set; }
    double MajorDiameter { get; set; }
    double MinorDiameter { get; set; }
    void ReleaseSelectionAccess();
    string Standard { get; }
    int Standard2 { get; }
    double TapDrillDepth { get; set; }
    double TapDrillDiameter { get; set; }
    int TapType { get; }
    string ThreadClass { get; }
    double ThreadDepth { get; set; }
    double ThreadDiameter { get; set; }
    double ThruHoleDiameter { get; set; }
    int Type { get; }
}

public partial interface IExtrudeFeatureData2
{
    bool AccessSelections(IModelDoc2 doc, IComponent2 component);
    bool BothDirections { get; set; }
    bool FlipSideToCut { get; }
    int GetContoursCount();
    double GetDepth(bool forwardDir);
    double GetDraftAngle(bool forward);
    bool GetDraftOutward(bool direction1);
    int GetEndCondition(bool forward);
    object GetFace(bool forward);
    double GetWallThickness(bool arg1);
    bool IsBossFeature();
    bool IsThinFeature();
    bool Merge { get; }
    void ReleaseSelectionAccess();
    bool ReverseDirection { get; set; }
    object SetDepth(bool forwardDir, double priorD1);
    object SetEndCondition(bool forward, int priorCond);
    void SetFace(bool forward, object face);
}

public partial interface IChamferFeatureData2
{
    bool AccessSelections(IModelDoc2 topDoc, IComponent2 component);
    double EdgeChamferAngle { get; set; }
    object Edges { get; }
    double GetEdgeChamferDistance(int arg1);
    int GetEdgeCount();
    double GetVertexChamferDistance(int arg1);
    void ReleaseSelectionAccess();
    object SetEdgeChamferDistance(int arg1, double d1Meters);
    object SetVertexChamferDistance(int side, double d1Meters);
    /// <summary>
    /// TangentPropagation is a read-only object here, unlike SolidWorks, where it is a settable
    /// bool.
    /// </summary>
    object TangentPropagation { get; }
    int Type { get; }
}

public partial interface ISimpleFilletFeatureData2
{
    /// <summary>
    /// Nothing is returned here, unlike SolidWorks, where AccessSelections returns a bool saying
    /// whether access was granted.
    /// </summary>
    void AccessSelections(IModelDoc2 topDoc, IComponent2 component);
    double DefaultRadius { get; set; }
    object Edges { get; set; }
    int FilletItemsCount { get; }
    object GetFilletItemAtIndex(int index);
    double GetRadius(object item);
    bool IsMultipleRadius { get; }
    void ReleaseSelectionAccess();
    void SetRadius(object item, double arg2);
    int Type { get; }
}

public partial interface IVariableFilletFeatureData2
{
    bool AccessSelections(IModelDoc2 topDoc, IComponent2 component);
    double DefaultRadius { get; set; }
    double GetControlPointRadiusAtIndex(int index, ref double location, ref object edge);
    int GetControlPointsCount();
    object GetFilletEdgeAtIndex(int arg1);
    double GetRadius(object startVertex);
    bool PropagateToTangentFaces { get; set; }
    void ReleaseSelectionAccess();
    object SetControlPointRadiusAtIndex(int index, double location, double arg3);
    void SetRadius(object startVertex, double startRadiusMeters);
}

public partial interface ILoftFeatureData
{
    int GetProfileCount();
    double GetWallThickness(bool arg1);
}

public partial interface IRefPlaneFeatureData
{
    /// <summary>
    /// Nothing is returned here, unlike SolidWorks, where AccessSelections returns a bool. The
    /// second argument is typed object here rather than a component.
    /// </summary>
    void AccessSelections(IModelDoc2 model, object arg2);
    /// <summary>
    /// Angle and Distance are sbyte in this stub, unlike SolidWorks, where both are doubles, in
    /// radians and metres.
    /// </summary>
    sbyte Angle { get; }
    sbyte Distance { get; }
    void ReleaseSelectionAccess();
}

public partial interface ILinearPatternFeatureData
{
    double D1Spacing { get; set; }
    int D1TotalInstances { get; set; }
    double D2Spacing { get; set; }
    int D2TotalInstances { get; set; }
    int GetSkippedItemCount();
    object GetTransform(int index);
    object PatternFeatureArray { get; }
}

public partial interface ICircularPatternFeatureData
{
    bool EqualSpacing { get; set; }
    int GetSkippedItemCount();
    object GetTransform(int index);
    object PatternFeatureArray { get; }
    double Spacing { get; set; }
    int TotalInstances { get; set; }
}

public partial interface ICurveDrivenPatternFeatureData
{
    object PatternFeatureArray { get; }
}

public partial interface IFillPatternFeatureData
{
    object PatternFeatureArray { get; }
}

public partial interface ISketchPatternFeatureData
{
    object PatternFeatureArray { get; }
}

public partial interface ITablePatternFeatureData
{
    object PatternFeatureArray { get; }
}

public partial interface IDraftFeatureData2
{
    double Angle { get; }
    int Type { get; }
}

public partial interface IHelixFeatureData
{
    bool Clockwise { get; }
    int DefinedBy { get; }
    double Height { get; }
    double Pitch { get; }
    bool ReverseDirection { get; }
    double Revolution { get; }
    double StartingAngle { get; }
    bool Taper { get; }
    double TaperAngle { get; }
    bool TaperOutward { get; }
}

public partial interface ILocalCircularPatternFeatureData
{
    bool EqualSpacing { get; set; }
    bool ReverseDirection { get; set; }
    double Spacing { get; set; }
    int TotalInstances { get; set; }
}

public partial interface ILocalCurvePatternFeatureData
{
    int D1AlignmentMethod { get; set; }
    int D1CurveMethod { get; set; }
    int D1InstanceCount { get; set; }
    bool D1IsEqualSpaced { get; set; }
    bool D1ReverseDirection { get; set; }
    double D1Spacing { get; set; }
}

public partial interface ILocalLinearPatternFeatureData
{
    bool D1ReverseDirection { get; set; }
    double D1Spacing { get; set; }
    int D1TotalInstances { get; set; }
    bool D2ReverseDirection { get; set; }
    double D2Spacing { get; set; }
    int D2TotalInstances { get; set; }
}

public partial interface IMirrorPatternFeatureData
{
    object PatternFeatureArray { get; }
}

public partial interface IRibFeatureData
{
}

public partial interface IRibFeatureData2
{
}

public partial interface IShellFeatureData
{
    int FacesRemovedCount { get; }
    double Thickness { get; }
}

public partial interface ISimpleHoleFeatureData2
{
    /// <summary>
    /// Nothing is returned here, unlike SolidWorks, where AccessSelections returns a bool.
    /// </summary>
    void AccessSelections(IModelDoc2 topDoc, IComponent2 component);
    double Diameter { get; set; }
    void ReleaseSelectionAccess();
}

public partial interface IMirrorPartFeatureData
{
    string PathName { get; }
}

public partial interface ISheetMetalFeatureData
{
    double KFactor { get; }
    double Thickness { get; }
}

public partial interface IStructuralMemberFeatureData
{
    int GetGroupsCount();
    string WeldmentProfilePath { get; }
}
