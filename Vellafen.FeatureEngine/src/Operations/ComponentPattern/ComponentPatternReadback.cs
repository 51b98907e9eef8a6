using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.ComponentPattern;

/// <summary>
/// The honest account of what <c>CreateComponentPattern2</c> produced.
///
/// <para>
/// The call returning a pattern is not evidence of a correct pattern, so the result
/// reports how many component instances the assembly actually gained and, where it
/// can be measured, where they went.
/// </para>
///
/// <para>
/// SolidWorks adds one new component per seed and pattern position, so the expected
/// number is that product. The positions re-measure each new instance's origin and
/// its distance from its seed or from the ring's centre, which separates a pattern
/// that spread out by the requested spacing from one where every instance stayed put.
/// </para>
/// </summary>
public static class ComponentPatternReadback
{
    /// <summary>
    /// Below one micrometre the seed sits on the ring's centre, so the radius to compare against is
    /// effectively zero and no measurement is reported.
    /// </summary>
    private const double OnAxisMeters = 1e-6;
    private const string Tool = "create_component_pattern";

    public static IOperationResult Result(
        ComponentPatternSpec spec,
        IReadOnlyList<SolidWorks.Interop.sldworks.IComponent2> seeds,
        string featureName,
        IReadOnlyList<SolidWorks.Interop.sldworks.IComponent2> added)
    {
        // For a pattern-driven kind the expected count is whatever was added, floored at one, so
        // this check only catches a pattern that added nothing; the other kinds expect seeds times
        // instances per seed, e.g. 2 seeds in a 4-long linear row expect 2 × 3 = 6.
        int expected = spec.Kind == ComponentPatternKind.PatternDriven
            ? System.Math.Max(1, added.Count)
            : seeds.Count * spec.ExpectedInstancesPerSeed;
        // A shortfall is reported as a silent failure rather than success; more instances than
        // expected pass this check.
        if (added.Count < expected)
        {
            return OperationResult.SilentFailure(
                $"'{featureName}' was created but the assembly gained {added.Count} component instances, not the " +
                $"{expected} a {ComponentPatternInputNormalizer.Label(spec.Kind)} pattern of {seeds.Count} seed(s) " +
                $"requires. The pattern is removed rather than reported as complete.");
        }

        // Placements can be empty when the kind or layout isn't measured; the message below then
        // omits the measurement clause.
        IReadOnlyList<BatchItemMeasurement> placements = Placement(spec, seeds, added);

        List<VerificationEvidence> evidence =
        [
            BatchReadbackEvidence.Count(Tool, string.Empty, "instances", expected, added.Count),
        ];
        evidence.AddRange(BatchReadbackEvidence.For(Tool, string.Empty, Quantity(spec.Kind), placements));

        var result = new OperationResult
        {
            Success = true,
            FeatureName = featureName,
            FeatureCountDelta = added.Count,
            UserFacingMessage = $"**{featureName}** patterned {string.Join(", ", seeds.Select(s => s.Name2))} into " +
                                $"{added.Count} new {"instance"}(s): {string.Join(", ", added.Select(a => a.Name2))}. " +
                                $"Instance count read from the assembly" +
                                (placements.Count > 0 ? $"; {Quantity(spec.Kind)} measured from each instance transform." : "."),
        };
        // The receipt's success flag comes from the result just built, so it is always true on
        // this path.
        result.MutationReceipt = BatchReadbackEvidence.Merge(Tool, result.Success, evidence);
        return result.WithDetail("placements", added.Select(Row).ToList());
    }

    private static string Quantity(ComponentPatternKind kind) =>
        kind == ComponentPatternKind.Circular ? "radius" : "offset";

    private static Dictionary<string, object?> Row(SolidWorks.Interop.sldworks.IComponent2 component)
    {
        var row = ComponentPlacement.Row(component);
        row["name"] = component.Name2;
        return row;
    }

    /// <summary>
    /// Where each new instance ended up, by kind, each as the distance it actually
    /// moved against the spacing asked for — the number that separates a pattern
    /// that spread out from a set of coincident copies.
    /// </summary>
    private static IReadOnlyList<BatchItemMeasurement> Placement(
        ComponentPatternSpec spec,
        IReadOnlyList<SolidWorks.Interop.sldworks.IComponent2> seeds,
        IReadOnlyList<SolidWorks.Interop.sldworks.IComponent2> added)
    {
        // Copies are matched to their seed by file. When two seeds share a file each
        // would claim the other's copies — better to report nothing than a misleading number.
        if (!seeds.All(seed => seeds.Count(other => ComponentInventory.SharesFile(seed, other)) == 1))
            return [];

        switch (spec.Kind)
        {
            // Only single-direction linear patterns are measured: in a two-direction grid the
            // sorted distances from the seed no longer map to multiples of one pitch.
            case ComponentPatternKind.Linear when spec.Reference2 is null:
                // A single-direction row: each copy's distance from its seed against the pitch.
                return seeds.SelectMany(seed => LinearOffsets(spec, seed, added)).ToList();
            // Only a full, evenly spaced ring is measured, because its centre can be taken as the
            // average of its members' origins; a partial arc's average lies off the true centre.
            case ComponentPatternKind.Circular when spec.EqualSpacing && spec.AngleDeg >= 360:
                return seeds.SelectMany(seed => RingRadii(seed, added)).ToList();
        }
        return [];
    }

    private static IEnumerable<BatchItemMeasurement> LinearOffsets(
        ComponentPatternSpec spec,
        SolidWorks.Interop.sldworks.IComponent2 seed,
        IReadOnlyList<SolidWorks.Interop.sldworks.IComponent2> added)
    {
        // Without exactly one located origin for the seed there is nothing to measure from, so no
        // rows are reported.
        IReadOnlyList<LocatedComponent> origin = ComponentInventory.Origins([seed]);
        if (origin is null || origin.Count != 1)
            return [];

        IReadOnlyList<LocatedComponent> copies = ComponentInventory.Origins(
            added.Where(copy => ComponentInventory.SharesFile(seed, copy)));
        // Sorting copies by distance pairs the nearest with one pitch, the next with two, and so
        // on: with a 10 mm spacing the expected values are 10, 20, 30 mm.
        return copies
            .OrderBy(copy => copy.At.DistanceTo(origin[0].At))
            .Select((copy, step) => new BatchItemMeasurement(
                copy.Name,
                null,
                UnitConvert.MetersToMm(copy.At.DistanceTo(origin[0].At)),
                spec.SpacingMm * (step + 1),
                true));
    }

    private static IEnumerable<BatchItemMeasurement> RingRadii(
        SolidWorks.Interop.sldworks.IComponent2 seed,
        IReadOnlyList<SolidWorks.Interop.sldworks.IComponent2> added)
    {
        // The seed is prepended so it is located first and contributes to the centre; the check
        // below confirms it really landed at index 0.
        IReadOnlyList<LocatedComponent> located = ComponentInventory.Origins(
            added.Where(copy => ComponentInventory.SharesFile(seed, copy)).Prepend(seed));
        if (located.Count < 2 || !ReferenceEquals(located[0].Component, seed))
            return [];

        // For a closed ring of equally spaced members, seed included, the origins' mean is the
        // ring centre; e.g. four copies at (±r,0) and (0,±r) average to (0,0).
        Vec3 centre = new(
            located.Average(m => m.At.X),
            located.Average(m => m.At.Y),
            located.Average(m => m.At.Z));
        double seedRadius = located[0].At.DistanceTo(centre);
        if (seedRadius < OnAxisMeters)
            return [];

        // Each copy's radius is compared with the seed's, so a ring whose copies all stayed on the
        // seed shows radii near zero against the seed's radius.
        return located.Skip(1).Select(member => new BatchItemMeasurement(
            member.Name,
            null,
            UnitConvert.MetersToMm(member.At.DistanceTo(centre)),
            UnitConvert.MetersToMm(seedRadius),
            true));
    }
}
