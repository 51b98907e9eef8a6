using Vellafen.FeatureEngine.Context;
using SW = SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// What a body's vertex reads out as: the entity, and its point.
    /// </summary>
    internal readonly record struct VertexGeometry(SW.Entity Entity, Vec3 Point);

    /// <summary>
    /// A component and the transform into the drawn model.
    /// </summary>
    internal readonly record struct EntityScope(SW.Component2 Component, double[] ToDrawnModel);
}
