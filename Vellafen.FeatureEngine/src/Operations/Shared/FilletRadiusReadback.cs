using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Post-commit readback for simple-fillet radius summaries.
/// </summary>
/// <remarks>
/// Used by wrappers that accepted an explicit non-zero radius. Multi-radius
/// fillets are not summarized as a single scalar and yield no evidence.
/// </remarks>
public static class FilletRadiusReadback
{
    /// <summary>
    /// Allowed gap between the requested and committed radius, 1 µm, passed on in millimeters as
    /// 0.001 mm.
    /// </summary>
    public const double ToleranceMeters = 1e-6;
    public const string Source = "FilletRadiusReadback.ISimpleFilletFeatureData2.DefaultRadius";

    public static VerificationEvidence? TryBuild(
        IFeature feature,
        double requestedRadiusM,
        string mutationId,
        string target,
        string toolName)
    {
        // A zero or negative request has no value to compare against, so no evidence is built.
        if (feature is null || requestedRadiusM <= 0)
            return null;

        double committedRadiusM;
        try
        {
            if (feature.GetDefinition() is not ISimpleFilletFeatureData2 definition)
                return null;
            // A multi-radius fillet has no single radius to compare, so it gives no evidence
            // rather than a misleading match.
            if (definition.IsMultipleRadius)
                return null;
            committedRadiusM = definition.DefaultRadius;
        }
        catch
        {
            return null;
        }

        // A non-positive committed radius is treated as unread, not as a mismatch.
        if (committedRadiusM <= 0)
            return null;

        return CommittedParameterReadback.Evidence(
            Source,
            mutationId,
            target,
            toolName,
            "radius",
            UnitConvert.MetersToMm(requestedRadiusM),
            UnitConvert.MetersToMm(committedRadiusM),
            UnitConvert.MetersToMm(ToleranceMeters),
            "mm");
    }
}
