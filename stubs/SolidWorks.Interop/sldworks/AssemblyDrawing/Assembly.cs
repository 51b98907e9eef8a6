// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// Assembly documents, components, mates and explode steps.

namespace SolidWorks.Interop.sldworks;

public partial interface IAssemblyDoc
{
    object GetComponentByName(string name);
    object GetComponents(bool arg0);
    int GetLightWeightComponentCount();
    bool LightweightAllResolved();
    int ResolveAllLightWeightComponents(bool arg0);
}

public partial interface IComponent2
{
    bool ExcludeFromBOM { get; }
    IFeature FirstFeature();
    object GetModelDoc2();
    string GetPathName();
    int GetSuppression2();
    bool IsEnvelope();
    bool IsSuppressed();
    bool IsVirtual { get; }
    string Name2 { get; }
    string ReferencedConfiguration { get; }
    int SetSuppression2(int componentSuppressionState);
}

public partial interface Component2 : IComponent2
{
}

public partial interface IMate2
{
}

public partial interface IMateEntity2
{
}

public partial interface IMateReference
{
}

public partial interface IMateFeatureData
{
}

public partial interface IDistanceMateFeatureData
{
}

public partial interface IAngleMateFeatureData
{
}

public partial interface ISlotMateFeatureData
{
}

public partial interface ILinearCouplerMateFeatureData
{
}

public partial interface IMateReferenceFeatureData
{
}

public partial interface IExplodeStep
{
}
