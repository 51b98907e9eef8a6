using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>What the model names in callout detail, whichever way the request asked.</summary>
///
/// <param name="CosmeticThreads">Whether cosmetic threads are wanted.</param>
/// <param name="TolerancedDimensions">Dimensions the model labels with a tolerance.</param>
/// <param name="GeometricTolerances">Feature control frames.</param>
/// <param name="Datums">Named datum references.</param>
/// <param name="SurfaceFinishes">Finish callouts.</param>
public sealed record ModelHeldAnnotations(
    bool CosmeticThreads,
    bool TolerancedDimensions,
    bool GeometricTolerances,
    bool Datums,
    bool SurfaceFinishes)
{
    /// <summary>Reads the candidate counts the inspection wrote.</summary>
    ///
    /// <param name="model">The inspected model, where the caller has one.</param>
    /// <param name="cosmeticThreads">Whether the request wants the threads on.</param>
    ///
    /// <returns>The model-held details, all but the threads off where the model is absent.</returns>
    public static ModelHeldAnnotations Of(ModelContextSummary? model, bool cosmeticThreads) =>
        new(
            cosmeticThreads,
            model?.DimensionCandidates?.TolerancedDimensionCount is > 0,
            GeometricTolerancePolicy.IsEnabled() && model?.DimensionCandidates?.GeometricToleranceCount is > 0,
            GeometricTolerancePolicy.IsEnabled() && model?.DimensionCandidates?.DatumCount is > 0,
            model?.DimensionCandidates?.SurfaceFinishSymbolCount is > 0);

    /// <summary>Whether the model names anything of the sort.</summary>
    public bool Any =>
        CosmeticThreads
        || TolerancedDimensions
        || GeometricTolerances
        || Datums
        || SurfaceFinishes;
}
