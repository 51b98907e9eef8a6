// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks;

public partial interface IFeature
{
    ICustomPropertyManager CustomPropertyManager { get; }
    string DateModified { get; }
    object GetChildren();
    object GetDefinition();
    int GetErrorCode2(out bool arg1);
    object GetFaces();
    object GetFirstDisplayDimension();
    object GetFirstSubFeature();
    string GetNameForSelection(out object arg1);
    object GetNextDisplayDimension(IDisplayDimension display);
    object GetNextFeature();
    object GetNextSubFeature();
    object GetParents();
    object GetSpecificFeature2();
    string GetTypeName2();
    bool IsRolledBack();
    bool IsSuppressed();
    object IsSuppressed2(int arg1, string[] arg2);
    bool ModifyDefinition(object definition, IModelDoc2 topDoc, IComponent2 component);
    string Name { get; set; }
    bool Select2(bool append, int mark);
    bool SetSuppression2(int suppressType, int configOption, string[] configNames);
    int Visible { get; }
}

public partial interface Feature : IFeature
{
}

public partial interface IFeatureManager
{
    object CreateDefinition(int swFmVarFillet);
    IFeature CreateFeature(object featureData);
    IFeature FeatureCircularPattern5(int count, double spacingRadians, bool reverseDir, string arg4, bool geometryPattern, bool equalSpacing, bool arg7, bool arg8, bool arg9, bool arg10, int arg11, double arg12, string arg13, bool arg14);
    IFeature FeatureCut4(bool arg1, bool flipSideToCut, bool flipDirection, int t1, int endConditions, double d1, double arg7, bool direction1, bool arg9, bool outward, bool arg11, double angle1Radians, double arg13, bool arg14, bool arg15, bool arg16, bool arg17, bool normalCut, bool arg19, bool arg20, bool arg21, bool arg22, bool arg23, int startConditions, double arg25, bool arg26, bool optimizeGeometry);
    IFeature FeatureExtrusion3(bool arg1, bool arg2, bool upToSurfaceDirection, int endType, int endType2Int, double d1Meters, double d2Meters, bool direction1, bool direction2, bool outward, bool outward2, double angle1Radians, double angle2Radians, bool arg14, bool arg15, bool arg16, bool arg17, bool merge, bool arg19, bool arg20, int startConditions, double arg22, bool arg23);
    IFeature FeatureExtrusionThin2(bool arg1, bool arg2, bool upToSurfaceDirection, int endType, int arg5, double d1Meters, double arg7, bool direction1, bool direction2, bool outward, bool outward2, double angle1Radians, double angle2Radians, bool arg14, bool arg15, bool arg16, bool arg17, bool merge, double wallThicknessMeters, double arg20, double arg21, int arg22, int arg23, bool arg24, double arg25, bool arg26, bool arg27, int startConditions, double arg29, bool arg30);
    object FeatureFillet3(int arg1, double radius, double radius2, double arg4, int constantFilletEdgeMark, int arg6, int arg7, object startRadiusObj, object missing, object missing2, object missing3, object missing4, object missing5, object missing6);
    IFeature FeatureLinearPattern4(int num1, double spacing1M, int num2, double spacing2M, bool flipDir1, bool flipDir2, string arg7, string arg8, bool geometryPattern, bool arg10, bool arg11, bool arg12, bool arg13, bool arg14, bool arg15, bool arg16, bool arg17, bool arg18, double arg19, double arg20);
    IFeature FeatureRevolve2(bool singleDir, bool isSolid, bool isThin, bool isCut, bool reverseDir, bool arg6, int dir1Type, int dir2Type, double dir1Angle, double dir2Angle, bool arg11, bool arg12, double arg13, double arg14, int arg15, double thinThickness, double arg17, bool merge, bool arg19, bool arg20);
    TreeControlItem GetFeatureTreeRootItem2(int featMgrPane);
    object GetFeatures(bool arg1);
    object GetFlatPatternFolder();
    object GetSheetMetalFolder();
    IFeature HoleWizard5(int holeFamily, int standardIndex, int fastenerTypeIndex, string size, short arg5, double diameter, double depth, double length, double value1, double arg10, double arg11, double arg12, double arg13, double arg14, double arg15, double arg16, double arg17, double arg18, double arg19, double arg20, string arg21, bool arg22, bool arg23, bool arg24, bool arg25, bool arg26, bool arg27);
    IFeature InsertCombineFeature(int operation, Body2 mainBody, Body2[] toolBodies);
    IFeature InsertCutBlend(bool closed, bool arg2, bool arg3, double arg4, short startTangency, short endTangency, bool thinFeature, double arg8, double arg9, short arg10, bool arg11, bool arg12);
    IFeature InsertCutSwept4(bool arg1, bool arg2, short arg3, bool arg4, bool arg5, short arg6, short arg7, bool thinFeature, double arg9, int arg10, short arg11, short arg12, bool arg13, bool arg14, int arg15, bool arg16, bool arg17, bool arg18, bool arg19);
    IFeature InsertFeatureChamfer(int options, int chamferType, double distance1, double angle, double distance2, double vertexDim_Left, double vertexDim_Right, double vertexDim_Origin);
    IFeature InsertMultiFaceDraft(double angleRadians, bool flipDirection, bool isParting, int propagationType, bool arg5, bool arg6);
    IFeature InsertProtrusionBlend2(bool closed, bool arg2, bool arg3, double arg4, short startTangency, short endTangency, double arg7, double arg8, bool arg9, bool arg10, bool isThin, double thk1, double arg13, int arg14, bool merge, bool arg16, bool arg17, int arg18);
    IFeature InsertProtrusionSwept4(bool arg1, bool arg2, int arg3, bool arg4, bool arg5, int arg6, int arg7, bool thinFeature, double arg9, double arg10, int arg11, int arg12, bool merge, bool arg14, bool arg15, double arg16, bool arg17, bool arg18, double arg19, int arg20);
    object InsertRefPlane(int firstConstraint, double firstDistance, int secondConstraint, double secondDistance, int thirdConstraint, double thirdDistance);
    void InsertRib(bool isTwoSided, bool twoSidedArg, double thicknessMeters, int arg4, bool res, bool arg6, bool arg7, double arg8, bool isNormToSketch, bool arg10);
    object InsertScale(short scaleType, bool arg2, double scaleFactor, double scaleFactor2, double scaleFactor3);
    IFeature InsertSheetMetalBaseFlange2(object thicknessMeters, bool arg2, object bendRadiusMeters, object arg4, double arg5, bool arg6, int arg7, int arg8, int arg9, object custom, bool arg11, int arg12, double arg13, double arg14, double defaultReliefRatio, bool arg16, bool arg17, bool arg18, bool arg19);
    IFeature SimpleHole2(double diameter, bool arg2, bool arg3, bool arg4, int arg5, int arg6, double arg7, double arg8, bool arg9, bool arg10, bool arg11, bool arg12, double arg13, double arg14, bool arg15, bool arg16, bool arg17, bool arg18, bool arg19, bool arg20, bool arg21, bool arg22, bool arg23);
}

public partial interface IRefPlane
{
    IMathTransform Transform { get; }
}

public partial interface IBodyFolder
{
    bool GetAutomaticUpdate();
    int GetBodyCount();
    int GetCutListType();
}
