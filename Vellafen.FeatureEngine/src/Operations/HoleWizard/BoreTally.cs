using System.Globalization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// How many bores a cut-feature operation owns and what they measure, read straight
/// off the built geometry. Coaxial cylinders collapse by axis.
/// </summary>
public readonly record struct BoreTally(
    int Requested,
    double? RequestedDiameterM,
    int Measured,
    double? MeasuredDiameterM)
{ private const string EvidenceSource = $"{nameof(HoleWizardExecutor)}.{nameof(BoreTally)}";
    /// <summary>Count saved when the feature could not be resolved post-write to measure.</summary>
    public const int Unreadable = -1;
    /// <summary>
    /// Radial distance (m) within which a cylindrical face counts as having the
    /// drilled radius.
    /// </summary>
    private const double SameBoreRadiusM = 1e-6;

    /// <summary>
    /// Default options supply the coaxial distance and angle tolerances used to merge faces of one
    /// bore.
    /// </summary>
    private static readonly HoleClassifierOptions CoaxialFaces = new();

    /// <summary>
    /// Measure the feature as built: its cylindrical faces, collapsed to one
    /// axis per physical hole — a hole's wall and its two rims all lie on the
    /// same line.
    /// </summary>
    public static BoreTally Measure(IFeature? feature, int requested, double? requestedDiameterM) => feature is null
        ? new BoreTally(requested, requestedDiameterM, Unreadable, null)
        : FromCylinders(FeatureCylindricalFaces.Cylinders(feature), requested, requestedDiameterM);

    /// <summary>
    /// Collapse cylindrical faces to one reading per physical bore: only faces with
    /// the smallest radius count, and coaxial ones count once.
    /// </summary>
    public static BoreTally FromCylinders(
        IReadOnlyList<CylinderReading> cylinders,
        int requested,
        double? requestedDiameterM)
    {
        // A feature with no cylindrical faces reads as zero bores, not unreadable, and carries no
        // measured diameter.
        if (cylinders.Count == 0)
        {
            return new BoreTally(requested, requestedDiameterM, 0, null);
        }

        // The smallest radius is taken as the drilled one; faces of that radius that
        // share an axis are the same bore.
        var drillRadius = cylinders.Min(c => c.RadiusM);
        // Each entry is the first axis seen for a distinct bore; later faces are compared against
        // these.
        var bores = new List<AxisLine>();
        // Faces within 1e-6 m of the smallest radius count as drilled, so larger counterbore or
        // rim faces drop out.
        foreach (var drilled in cylinders.Where(c => Math.Abs(c.RadiusM - drillRadius) <= SameBoreRadiusM))
        {
            // A face coaxial with an already kept axis is another face of the same bore, such as
            // its wall and rims, and adds nothing.
            if (!bores.Any(axis => HoleClassifier.AreCoaxial(
                    axis,
                    drilled.AxisMm,
                    CoaxialFaces.CoaxialToleranceMm,
                    CoaxialFaces.AxisAngleToleranceDeg)))
            {
                bores.Add(drilled.AxisMm);
            }
        }

        // Diameter is twice the smallest radius, e.g. a 0.0025 m radius reports 0.005 m (Ø5 mm).
        return new BoreTally(requested, requestedDiameterM, bores.Count, drillRadius * 2d);
    }

    public bool IsReadable => Measured != Unreadable;

    public int ExpectedCount => HolePlacementCardinality.ExpectedCount(Requested);

    /// <summary>
    /// Reaching the count is enough; extra bores still meet it, and an unreadable tally never does.
    /// </summary>
    public bool CountMet => IsReadable && Measured >= ExpectedCount;

    /// <summary>
    /// Met when no diameter was requested, or when the measured diameter lies within
    /// 0.02 mm of the requested one.
    /// </summary>
    public bool DiameterMet =>
        RequestedDiameterM is not { } requested
        || (MeasuredDiameterM is { } measured
            && Math.Abs(Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(requested - measured)) <= 0.02);

    /// <summary>
    /// With no requested diameter only the count matters; a requested diameter with no measurement
    /// fails.
    /// </summary>
    public bool Satisfied => CountMet && DiameterMet;

    /// <summary>The bore count this feature owns now, or zero when it could not be read.</summary>
    public int Reported => IsReadable ? Measured : 0;

    /// <summary>What was asked for, worded for a response.</summary>
    public string Expected => Describe(ExpectedCount, RequestedDiameterM);

    /// <summary>What the feature owns now, worded for a response.</summary>
    public string Built => IsReadable ? Describe(Measured, MeasuredDiameterM) : "an unreadable bore count";

    /// <summary>
    /// Why the write was not accepted, worded for a response.
    /// </summary>
    public string Shortfall(string featureName, PlacementMaterial material)
    {
        // An unreadable count is worded so the response neither claims nor denies the requested
        // holes.
        if (!IsReadable)
        {
            return $"The bore count on **{featureName}** could not be read — the feature did not resolve by name after the write. " +
                $"Treat the hole count as UNKNOWN: call find_holes before reporting it, and " +
                $"do not state that {Requested} hole(s) were made.";
        }

        // Any other material state adds no explanation beyond the count mismatch.
        var reason = material switch
        {
            PlacementMaterial.OnMaterial =>
                " Every requested position was measured on the face's material before the write, so the missing bores are not a placement problem and moving the positions will not add them.",
            PlacementMaterial.Unchecked =>
                " Not every position could be probed for material before the write, so why a position produced no bore was not measured.",
            _ => "",
        };

        return $"**{featureName}** was asked for {Expected} but the built feature owns {Built}, so the call was not " +
            $"accepted.{reason}";
    }

    /// <summary>
    /// The extent of this claim made first-class: what was requested, what the
    /// geometry measured, and whether the two agree.
    /// </summary>
    public VerificationEvidence Evidence(string mutationId, string featureName) => new()
    {
        Kind = VerificationEvidenceKind.Readback,
        Source = EvidenceSource,
        MutationId = mutationId,
        Successful = IsReadable,
        Semantic = true,
        Changed = Reported > 0,
        MatchesExpected = Satisfied,
        ContradictsExpected = IsReadable && !Satisfied,
        Before = "",
        After = Built,
        Expected = Expected,
        Summary = Satisfied
            ? $"'{featureName}' owns {Built}, measured off its cylindrical faces, matching the requested {Expected}."
            : $"'{featureName}' owns {Built}, measured off its cylindrical faces, NOT the requested {Expected}.",
    };

    /// <summary>
    /// The receipt stays pending verification; its only evidence is this tally, tied to the
    /// receipt's own mutation id.
    /// </summary>
    public MutationReceipt Receipt(string toolName, string featureName)
    {
        var receipt = MutationReceipt.Pending(toolName, claimedSuccess: true, expectedFeatureName: featureName);
        return receipt with
        {
            Verification = receipt.Verification with { Evidence = [Evidence(receipt.MutationId, featureName)] },
        };
    }

    /// <summary>
    /// Invariant culture keeps the decimal point fixed; up to three decimals in mm, e.g. 0.0065 m
    /// gives "Ø6.5 mm".
    /// </summary>
    private static string Describe(int count, double? diameterM) => diameterM is { } diameter
        ? string.Create(CultureInfo.InvariantCulture, $"{count} bore(s) of Ø{Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(diameter):0.###} mm")
        : string.Create(CultureInfo.InvariantCulture, $"{count} bore(s)");
}
