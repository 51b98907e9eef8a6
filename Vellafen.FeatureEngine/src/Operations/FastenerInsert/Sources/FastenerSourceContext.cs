using System.Text.Json;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources
{
    // Everything a source may need to act: the SolidWorks app, the assembly being edited,
    // the triggering hole, the company part's path, and a scratch directory for anything
    // a source writes.
    public sealed record FastenerSourceContext(
        ISldWorks? SwApp,
        IModelDoc2? AssemblyDoc,
        double HoleDiameterMm,
        double HoleDepthMm,
        string? CompanyPartPath,
        string ScratchDirectory);
}
