// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): the class-named interfaces the FeatureEngine
// names directly. SolidWorks is the host CAD system and is not rebuilt; worked out from the call sites.
namespace SolidWorks.Interop.sldworks;

public partial interface SketchRelation : ISketchRelation
{
}

public partial interface Edge : IEdge
{
}

public partial interface IVariableFilletFeatureData2
{
    double GetControlPointRadiusAtIndex(int index, ref double location, ref Edge edge);
}
