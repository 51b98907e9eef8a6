using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Reads a pattern feature's OWN definition back — the count it says it holds, a linear
/// pattern's per-direction spacings — and composes the create-pattern result.
///
/// Two measures, and they must not be collapsed into one: the definition read back is honest
/// about what the feature holds, but an OK return and a populated record measure nothing about
/// whether the pattern COMPUTED. That half lives in <see cref="PatternInstanceGeometry"/>, which
/// counts the instances on the resulting geometry: two measures, reported side by side, so the
/// caller can see when they diverge.
/// </summary>
public static class PatternArtifactCheck
{
    /// <summary>What <see cref="ReadDefinition"/> found in the pattern feature's definition.</summary>
    public readonly record struct DefinitionReadBack(bool Available, int TotalInstances, int SkippedInstances);

    /// <summary>
    /// What measuring the realized solid actually found. <see cref="Measured"/> distinguishes
    /// "the pattern produced exactly one instance" from "we never looked", which an instance
    /// count of 1 alone cannot.
    /// </summary>
    public readonly record struct RealizedInstanceCount(bool Measured, int Instances)
    {
        /// <summary>Nothing was measured. A count measured as 1 must never mean this.</summary>
        public static readonly RealizedInstanceCount Unmeasured = new(false, 0);
    }

    /// <summary>
    /// Composes a create-pattern result, preferring the MEASURED instance count and declaring
    /// it unverified when it could not be measured. An unmeasured pass must never report
    /// "1 instances" and look verified.
    /// </summary>
    public static IOperationResult BuildResult(string patternKind, IModelDoc2 targetDoc,
        PatternSeedSamples seed, IFeature patternFeature, int requestedInstances, int featureCountDelta,
        bool circular, IReadOnlyDictionary<string, double>? requestedSpacing = null)
    {
        // The definition read fills this dictionary with the spacings it records; it is paired
        // with the requested spacings below, so an empty map means no definition spacing to
        // compare.
        var definitionSpacing = new Dictionary<string, double>();
        var definition = ReadDefinition(patternFeature, circular, definitionSpacing);
        // The realized count is measured independently of the definition, so a pattern that holds
        // five instances but computed fewer shows the gap rather than hiding it.
        var realized = PatternInstanceGeometry.Count(targetDoc, patternFeature, seed, requestedInstances);
        return Compose(patternKind, patternFeature.Name, requestedInstances, featureCountDelta, definition,
            realized, PatternInstanceCheck.PairSpacing(requestedSpacing, definitionSpacing));
    }

    /// <summary>
    /// Composes the result from both measures, and warns — on a SUCCESS only; a failure already
    /// names what is wrong — when the count could not be measured at all.
    /// </summary>
    public static IOperationResult Compose(string patternKind, string featureName, int requestedInstances,
        int featureCountDelta, DefinitionReadBack definition, RealizedInstanceCount realized,
        IReadOnlyList<PatternInstanceCheck.SpacingCheck>? spacingChecks = null)
    {
        // The count is reported as known when either measure exists, but the measured one wins;
        // the definition's total is only the fallback when geometry could not be read.
        var result = OperationResult.From(PatternInstanceCheck.ComposeResult(patternKind, featureName, requestedInstances,
            featureCountDelta, realized.Measured || definition.Available,
            realized.Measured ? realized.Instances : definition.TotalInstances, definition.SkippedInstances,
            spacingChecks));
        // Unmeasured is flagged even when the definition was read, because the definition alone
        // says nothing about whether the pattern computed.
        if (!realized.Measured)
        {
            return WarnInstanceCountUnmeasured(result, patternKind, featureName);
        }
        return result;
    }

    /// <summary>
    /// Appends the unverified-count warning to a SUCCESSFUL result; a failure passes through
    /// untouched (its summary already names what is wrong, and an appended warning would only
    /// repeat it).
    /// </summary>
    private static OperationResult WarnInstanceCountUnmeasured(OperationResult result,
        string patternKind, string featureName)
    {
        // A failed result passes through unchanged; its summary already names the problem.
        if (!result.Success)
        {
            return result;
        }
        string warning = patternKind + " '" + featureName + "': the instance count is UNVERIFIED — the " +
            "seed's faces or the pattern's instance transforms could not be read, so the count reported " +
            "here is the one the pattern definition holds, not one measured on the resulting geometry. " +
            "Confirm with get_body_topology before building on it.";
        // The warnings list is copied, not mutated, so the original result's list is left as it
        // was.
        return result with { Warnings = new List<string>(result.Warnings) { warning } };
    }

    /// <summary>
    /// Reads the circular or linear pattern definition: whether it could be read, the total and
    /// skipped instance counts, and the spacings it records.
    /// </summary>
    private static DefinitionReadBack ReadDefinition(IFeature patternFeature, bool circular,
        IDictionary<string, double> spacing)
    {
        // Both readers share the out variables, so total and skipped are definitely assigned on
        // either branch before the record is built.
        bool available = circular
            ? PatternInstanceCheck.TryReadCircular(patternFeature, out int total, out int skipped, spacing)
            : PatternInstanceCheck.TryReadLinear(patternFeature, out total, out skipped, spacing);
        return new DefinitionReadBack(available, total, skipped);
    }
}
