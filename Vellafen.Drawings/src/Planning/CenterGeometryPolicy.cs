using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Which 2D centre aids to insert for a model. Kept free of the host API: the decision must be
/// unit‑testable and reusable across host versions without any drawing interfaces present.
/// </summary>
public static class CenterGeometryPolicy
{
    /// <summary>Above this many features a parametric part is a construction‑heavy production model,
    /// whose automatic 2D centre lines are intent artefacts rather than classic drawing output.</summary>
    public const int BulkCenterLineFeatureLimit = 100;

    public readonly record struct Decision(bool InsertCenterMarks, bool InsertCenterLines);

    /// <param name="request">An explicit per-drawing choice that overlays the title-block default
    /// for this one drawing; <c>null</c> leaves the policy inferring for the part.</param>
    public static Decision Resolve(ModelContextSummary model, bool isAssembly, DrawingRequest? request = null)
    {
        // Hole groups from the inventory, hole-wizard features or circular patterns all count as
        // holes worth centre marks.
        var holed = model.Inventory?.HoleGroups.Count > 0
            || Flag(model, "holeWizard")
            || Flag(model, "circularPattern");

        // A revolved part within the feature limit gets centre lines; beyond it, or for
        // anything else, none are inferred.
        var revolvedWithinLimit = !isAssembly && Flag(model, "revolve")
            && model.FeatureCount is > 0 and <= BulkCenterLineFeatureLimit;

        // An explicit request choice wins over the inferred one; assemblies never get inferred
        // centre marks.
        return new Decision(
            InsertCenterMarks: DrawingRequestOverlay.CenterMarks(request) ?? (!isAssembly && holed),
            InsertCenterLines: DrawingRequestOverlay.CenterLines(request) ?? revolvedWithinLimit);
    }

    /// <summary>
    /// A flag that is absent counts as false.
    /// </summary>
    private static bool Flag(ModelContextSummary model, string key) =>
        model.FeatureFlags.TryGetValue(key, out var value) && value;
}
