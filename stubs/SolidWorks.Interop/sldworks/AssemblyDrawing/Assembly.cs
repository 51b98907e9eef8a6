// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// Assembly documents, components, mates and explode steps.

namespace SolidWorks.Interop.sldworks;

public partial interface IAssemblyDoc
{
    IComponent2 AddComponent5(string resolvedPath, int addComponentConfigOptions, string arg2, bool arg3, string arg4, double pointX, double pointY, double pointZ);
    object AddMate5(int mateTypeFromEnum, int alignFromEnum, bool flip, double distance, double distanceAbsUpperLimit, double distanceAbsLowerLimit, double gearRatioNumerator, double gearRatioDenominator, double angle, double angleAbsUpperLimit, double angleAbsLowerLimit, bool forPositioningOnly, bool lockRotation, int widthMateOption, out int errorStatus);
    bool CreateExplodedView();
    object CreateMate(object data);
    object CreateMateData(int swType);
    void EditAssembly();
    int EditPart2(bool arg0, bool arg1, ref int editInfo);
    void FixComponent();
    object GetBox(int allBodiesOption);
    object GetComponentByName(string name);
    int GetComponentCount(bool topLevelOnly);
    object GetComponents(bool topLevelOnly);
    object GetEditTarget();
    object GetEditTargetComponent();
    int GetExplodedViewCount();
    int GetExplodedViewCount2(string configurationName);
    object GetExplodedViewNames2(string configurationName);
    int GetLightWeightComponentCount();
    bool LightweightAllResolved();
    void MirrorComponents3(object plane, Component2[] mirroredComponents, int[] orientations, bool arg3, Component2[] oppositeHandComponents, bool arg5, object arg6, int arg7, object oppositeHandSuffix, string saveIntoFolder, int oppositeHandTransfer, bool arg11, bool arg12, bool arg13);
    bool ReplaceComponents2(string targetPath, string arg1, bool replaceAll, int arg3, bool reAttachMates);
    int ResolveAllLightWeightComponents(bool arg0);
    bool SetComponentState(int targetState, object componentList, int configOption, string whichConfig, bool arg4);
    bool ShowExploded2(bool ToExploded, string ExplodedViewName);
    void UnfixComponent();
}

public partial interface IComponent2
{
    bool ExcludeFromBOM { get; }
    IFeature FeatureByName(string name);
    IFeature FirstFeature();
    object GetBody();
    object GetBox(bool arg0, bool arg1);
    object GetChildren();
    int GetConstrainedStatus();
    object GetCorresponding(object partEntity);
    object GetModelDoc2();
    object GetParent();
    string GetPathName();
    int GetRemainingDOFs(out int rotationX, out MathPoint rotationPoint, out int rotationY, out MathVector rotationVector, out int rotationZ, out MathPoint translationPoint, out int translationX, out MathVector translationVector, out int translationY, out MathVector translationVector2, out int translationZ, out MathVector translationVector3);
    int GetSuppression();
    int GetSuppression2();
    int IGetChildrenCount();
    bool IsEnvelope();
    bool IsFixed();
    bool IsSuppressed();
    bool IsVirtual { get; }
    double[] MaterialPropertyValues { get; set; }
    string Name2 { get; set; }
    string ReferencedConfiguration { get; }
    bool Select2(bool Append, int Mark);
    bool Select4(bool append, SelectData data, bool noPopup);
    int SetSuppression2(int componentSuppressionState);
    MathTransform Transform2 { get; set; }
}

public partial interface Component2 : IComponent2
{
}

public partial interface IMate2
{
    int GetMateEntityCount();
    IMateEntity2 MateEntity(int i);
}

public partial interface IMateEntity2
{
    object Reference { get; }
    Component2 ReferenceComponent { get; }
}

public partial interface IMateReference
{
    string Name { get; }
}

public partial interface IMateFeatureData
{
    int ErrorStatus { get; }
}

public partial interface IDistanceMateFeatureData
{
    double Distance { get; set; }
    int MateAlignment { get; set; }
    double MaximumDistance { get; }
    double MinimumDistance { get; }
}

public partial interface IAngleMateFeatureData
{
    double Angle { get; set; }
    int MateAlignment { get; set; }
    double MaximumAngle { get; }
    double MinimumAngle { get; }
}

public partial interface ISlotMateFeatureData
{
    int Constraint { get; set; }
    double Distance { get; set; }
    object EntitiesToMate { get; set; }
    bool FlipDirection { get; set; }
    int MateAlignment { get; set; }
    double Percent { get; set; }
}

public partial interface ILinearCouplerMateFeatureData
{
    double CouplerRatioDenominator { get; set; }
    double CouplerRatioNumerator { get; set; }
    object MateEntity1 { get; set; }
    object MateEntity2 { get; set; }
    bool Reverse { get; set; }
}

public partial interface IExplodeStep
{
    double ExplodeDistance { get; }
    int GetNumOfComponents();
    string Name { get; }
}

public partial interface ICamFollowerMateFeatureData
{
    int MateAlignment { get; set; }
}

public partial interface ICoincidentMateFeatureData
{
    int MateAlignment { get; set; }
}

public partial interface IConcentricMateFeatureData
{
    int MateAlignment { get; set; }
}

public partial interface IGearMateFeatureData
{
    object EntitiesToMate { get; set; }
    double GearRatioDenominator { get; set; }
    double GearRatioNumerator { get; set; }
    bool Reverse { get; set; }
}

public partial interface IHingeMateFeatureData
{
    double Angle { get; set; }
    bool AngleSelection { get; set; }
    void set_EntitiesToMate(int index, object entities);
    int MateAlignment { get; set; }
    double MaxVal { get; set; }
    double MinVal { get; set; }
}

public partial interface IParallelMateFeatureData
{
    int MateAlignment { get; set; }
}

public partial interface IProfileCenterMateFeatureData
{
    object EntitiesToMate { get; set; }
    bool FlipDimension { get; set; }
    bool LockRotation { get; set; }
    int MateAlignment { get; set; }
    double OffsetDistance { get; set; }
}

public partial interface IRackPinionMateFeatureData
{
    int DiameterType { get; set; }
    double DiameterVal { get; set; }
    void set_EntitiesToMate(int index, object entities);
    bool Reverse { get; set; }
}

public partial interface IScrewMateFeatureData
{
    object EntitiesToMate { get; set; }
    int MateAlignment { get; set; }
    bool Reverse { get; set; }
    int RevolutionType { get; set; }
    double RevolutionVal { get; set; }
}

public partial interface ISymmetricMateFeatureData
{
    object EntitiesToMate { get; set; }
    int MateAlignment { get; set; }
    object SymmetryPlane { get; set; }
}

public partial interface ITangentMateFeatureData
{
    int MateAlignment { get; set; }
}

public partial interface IUniversalJointMateFeatureData
{
    bool DefineJointPoint { get; set; }
    object EntitiesToMate { get; set; }
}

public partial interface IWidthMateFeatureData
{
    int ConstraintType { get; set; }
    double DistanceFromEnd { get; set; }
    bool FlipDimension { get; set; }
    double PercentDistanceFromEnd { get; set; }
    object TabSelection { get; set; }
    object WidthSelection { get; set; }
}
