using System.Globalization;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// Decides what the host actually measured for each <see cref="ConceptCriterion"/>.
///
/// Pure data in, pure data out. It touches no SolidWorks interface and writes
/// nothing, so the same function grades a <c>system/testing</c> row, a live demo
/// and an engineering run.
///
/// One method per criterion kind, deliberately not a strategy or abstract base.
/// The criterion set is closed and small, and nothing in the host needs to
/// discover or extend the checks at runtime. A kind without a check here is
/// reported as unchecked.
/// </summary>
public static class ConceptAcceptanceEvaluator
{
    /// <summary>
    /// How many times apart the measured mass and a failed mass target have to be before
    /// the target stops looking like a measurement and starts looking like the wrong kind
    /// of number to have been mined out of the brief at all.
    ///
    /// Two orders of magnitude, deliberately, and deliberately a ratio rather than an
    /// absolute mass. A passing result is never touched.
    /// </summary>
    public const double MassContradictionFactor = 100.0;

    /// <summary>
    /// The smallest fraction of its own bounding box a measured part may fill, at the
    /// model's density, for its mass to count as a credible measurement of a solid part.
    /// </summary>
    public const double MinCredibleFillFraction = 0.005;

    /// <summary>
    /// Ratio of a body's smallest extent to its middle extent below which the body counts
    /// as a flat cross-section swept along an axis — a plate, a skid or a ruler — rather
    /// than a form that varies in all three dimensions.
    /// </summary>
    private const double SlabFlatnessRatio = 0.25;

    /// <summary>
    /// Share of the model's mass the flat bodies may carry before the model is said to be
    /// a slab rather than a form with slab walls: past this they are the object.
    /// </summary>
    private const double SlabMassFractionCeiling = 0.5;

    /// <summary>How many named slabs a result line spells out before it abbreviates.</summary>
    private const int NamedSlabsInDetail = 6;

    /// <summary>
    /// How close a built bolt circle's pitch diameter may be to the specified one.
    /// Millimetres of slack, so a clearance-fit ring is not held to machine
    /// tolerances it never asked for.
    /// </summary>
    public const double PitchDiameterToleranceMm = 0.5;

    public static ConceptAcceptanceReport Evaluate(
        IReadOnlyList<ConceptCriterion> criteria,
        ConceptBuildMeasurements measurements)
    {
        ArgumentNullException.ThrowIfNull(criteria);
        ArgumentNullException.ThrowIfNull(measurements);

        var rawResults = criteria
            .Select(c => Check(c, measurements))
            .ToList();
        // The demotion runs only after every criterion has been checked, because it reads the
        // envelope results of other criteria. The order of the criteria in the list therefore has
        // no effect on it.
        var results = DemoteContradictedMassTargets(rawResults, measurements);

        return new ConceptAcceptanceReport(results);
    }

    /// <summary>
    /// A mass measurement so far out of line with the figure the brief asked for that it
    /// cannot be a measurement of this part — it is that figure, mis-mined. Stated as a
    /// contradiction rather than a failure, because a failure invites "add material".
    ///
    /// Gates, all of which have to hold:
    /// <list type="bullet">
    /// <item>A mass was measured and is positive.</item>
    /// <item>
    /// The part is known to be the right size: an envelope criterion passed, or, when the
    /// brief set no envelope at all, the part fills an ordinary fraction of its bounding box
    /// at the known density.
    /// </item>
    /// <item>The mass criterion <em>failed</em>. A pass is never rewritten.</item>
    /// <item>Measured and target mass are at least <see cref="MassContradictionFactor"/> times apart.</item>
    /// </list>
    /// Every other result is returned unchanged.
    /// </summary>
    private static IReadOnlyList<ConceptCriterionResult> DemoteContradictedMassTargets(
        IReadOnlyList<ConceptCriterionResult> results,
        ConceptBuildMeasurements m)
    {
        // A missing, zero or negative mass leaves every result as it is. This also keeps the Ratio
        // call below from dividing by zero.
        if (!(m.MassKg is { } measuredKg && measuredKg > 0.0))
            return results;

        // An envelope the build already passed proves the part is the size the brief asked for.
        bool aCeilingHeld = results.Any(r => r.Criterion is ConceptCriterion.Envelope && r.Status == ConceptCriterionStatus.Pass);

        // Without any envelope criterion, the size has to be borne out by an ordinary fill
        // of the part's own bounding box at a known material density.
        bool aDerivedCeilingIsLegal = !results.Any(r => r.Criterion is ConceptCriterion.Envelope)
            && FillFractionIsOrdinary(m, measuredKg);

        // When neither gate holds, the size of the part is unproven, so no mass result may be
        // demoted.
        if (!aCeilingHeld && !aDerivedCeilingIsLegal)
            return results;

        return results
            .Select(result =>
            {
                // Require <c>expectedKg &gt; 0</c> so a degenerate target cannot turn a
                // ratio into NaN and clear the gate.
                if (TargetKg(result.Criterion) is { } expectedKg
                    && expectedKg > 0.0
                    && result.Status == ConceptCriterionStatus.Fail
                    && Ratio(measuredKg, expectedKg) >= MassContradictionFactor)
                {
                    // The criterion is kept. Only the status and the finding are replaced.
                    return result with
                    {
                        Status = ConceptCriterionStatus.Contradicted,
                        Finding = CriterionDetail.Measured(
                            $"the model measures {measuredKg:0.###} kg, {Ratio(measuredKg, expectedKg):0} times the {expectedKg:0.###} kg it asks for, on a part that is the size and material the SAME " +
                            "spec mandates. A part cannot be that size, that material and that mass at once, so this number does not describe this object — it is almost always a load factor, a payload figure or a unit slip mined out of the brief, not a weight target"),
                    };
                }

                return result;
            })
            .ToList();
    }

    /// <summary>
    /// True when the measured mass fills between <see cref="MinCredibleFillFraction"/> and
    /// a little over all of the model's axis-aligned bounding box at the known density.
    /// False when the box or the density is missing or not positive.
    /// </summary>
    private static bool FillFractionIsOrdinary(ConceptBuildMeasurements m, double measuredKg)
    {
        var bbox = m.BoundingBoxMm;
        if (bbox == null || bbox.Count < 3)
            return false;

        if (m.DensityKgPerM3 is not { } density || density <= 0.0)
            return false;

        // Only the first three entries are used, each converted from mm to m. For example, 100 ×
        // 50 × 20 mm gives 0.1 × 0.05 × 0.02 = 0.0001 m³.
        double boxVolumeM3 = bbox.Take(3).Aggregate(1.0, (acc, d) => acc * d / 1000.0);
        if (boxVolumeM3 <= 0.0)
            return false;

        // Continuing the example at 2700 kg/m³, a full box would weigh 0.27 kg. A measured mass of
        // 0.1 kg fills 0.37 of it, and 1.35 g is the smallest mass that still counts as ordinary.
        double fill = measuredKg / (boxVolumeM3 * density);
        // The upper bound of 1.05 allows a slight over-fill, for example from a rounded density.
        // Anything heavier than its own full box is not ordinary.
        return fill >= MinCredibleFillFraction && fill <= 1.05;
    }

    private static double? TargetKg(ConceptCriterion criterion) => criterion switch
    {
        ConceptCriterion.Mass m => m.TargetKg,
        ConceptCriterion.MassCeiling c => c.MaxKg,
        _ => null,
    };

    /// <summary>
    /// How many times apart two figures are, regardless of which one is larger.
    /// </summary>
    /// <remarks>
    /// The comparison is symmetric and always yields the figure that is >= 1.
    /// </remarks>
    private static double Ratio(double measured, double target) =>
        measured >= target ? measured / target : target / measured;

    /// <summary>
    /// Each criterion is graded on its own here. The cross-criterion mass demotion happens
    /// afterwards, in Evaluate.
    /// </summary>
    private static ConceptCriterionResult Check(ConceptCriterion criterion, ConceptBuildMeasurements m) =>
        criterion switch
        {
            ConceptCriterion.Mass mass => CheckMass(mass, m.MassKg),
            ConceptCriterion.MassCeiling ceiling => CheckMassCeiling(ceiling, m.MassKg),
            ConceptCriterion.Material material => CheckMaterial(material, m.MaterialName),
            ConceptCriterion.RequiredFeature feature => CheckRequiredFeature(feature, m.ToolSuccessCounts),
            ConceptCriterion.BoltCircle bolt => CheckBoltCircle(bolt, m.BoltCircles),
            ConceptCriterion.Envelope envelope => CheckEnvelope(envelope, m.BoundingBoxMm),
            ConceptCriterion.MultiBody multi => CheckMultiBody(multi, m, MeasuredComponents(m)),
            ConceptCriterion.Sculpted sculpted => CheckSculpted(sculpted, m),
            ConceptCriterion.Editable editable => CheckEditable(editable, m),

            // The evaluator has no statement that fails for any other kind, so it
            // declines them rather than passing them.
            var unproven => Unchecked(unproven, "this criterion has no host-side check"),
        };

    /// <summary>
    /// Grades a sculpted-form criterion from measured geometry: first the cross-section
    /// sweep of the shape signature, then the per-body extents, then a single solid's
    /// bounding box. When none of these was measured the criterion is left unchecked.
    /// </summary>
    private static ConceptCriterionResult CheckSculpted(ConceptCriterion.Sculpted criterion, ConceptBuildMeasurements m)
    {
        // The section sweep takes priority. A null from it means it could not decide, and the
        // checks fall through to the per-body extents.
        if (SectionConstancyVerdict(criterion, m.Shape) is { } sectionSwept)
            return sectionSwept;

        if (m.Bodies is { Count: > 0 } bodies)
            return CheckSculptedGeometry(criterion, bodies);

        // No per-body extents, but the build measured as one solid whose bounding box
        // reads as a flat plate — thickness a fraction of its in-plane footprint.
        if (m.SolidBodyCount is 1 && IsPlateFlat(m.BoundingBoxMm))
        {
            // Reaching this point means IsPlateFlat returned true, which only happens when
            // BoundingBoxMm is non-null and has at least three positive extents.
            return SlabVerdict(criterion,
                $"the build is a single " +
                $"{FormatDims(m.BoundingBoxMm.OrderByDescending(d => d).ToList())} mm " +
                "solid whose smallest dimension is a fraction of the others — a flat, " +
                "constant-section slab");
        }

        // Without any measurement the criterion is never passed on the strength of intent alone.
        return Unchecked(criterion,
            "no per-body geometry was measured, so the varying three-dimensional form could not be checked",
            " — run get_mass_properties and read bodies[].extentsMm. " +
            "A shaping tool appearing in the run's ledger does not certify the shape of any particular body");
    }

    /// <summary>
    /// An editable criterion is graded on what the equation reads report,
    /// never on a dimension alone.
    /// <list type="number">
    /// <item>Fewer driving global variables than the criterion requires → Fail.</item>
    /// <item>A part the build saved that was read and that nothing drives → Fail.</item>
    /// <item>A part the build saved that nothing drives and the reads could not reach →
    /// Unchecked. Absence of a read is not evidence either way.</item>
    /// </list>
    /// When no <c>get_equations</c> read was taken at all the criterion is handed back
    /// unchecked with the instruction that produces it.
    /// </summary>
    private static ConceptCriterionResult CheckEditable(ConceptCriterion.Editable criterion, ConceptBuildMeasurements m)
    {
        // A null or empty list of readings both mean no read was taken.
        if (m.EquationReadings is not { Count: > 0 } readings)
        {
            return Unchecked(criterion,
                "no equation read was taken, so whether this build is actually driveable could not be checked",
                " — call get_equations and read totalGlobalVariableCount");
        }

        // Driving globals are summed across every reading. Idle names are de-duplicated without
        // regard to case, so the same name reported by two documents is listed once.
        int driving = readings.Sum(reading => reading.DrivingGlobals);
        var units = readings
            .SelectMany(reading => reading.IdleGlobals)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        string idle = units.Count > 0
            ? $" {string.Join(", ", units)} drive(s) no feature."
            : string.Empty;

        // For example, a minimum of 3 with 2 driving globals fails, even if every saved part is
        // driven.
        if (driving < criterion.MinDrivingParameters)
        {
            return Verdict(criterion, ConceptCriterionStatus.Fail,
                (units.Count is 0
                    ? "the equation read reports NO global variables"
                    : "the equation read reports no global variable that drives a feature") +
                    ", so nothing about this build is adjustable: every dimension is a literal " +
                    "typed into a sketch and an engineer opening it has nothing to edit." + idle,
                " Author the driving parameters with set_equation(kind='global', …) and drive the " +
                "geometry from them, or say plainly in the answer that the build is not parametric");
        }

        // A saved part that no global variable drives fails only when its equations were
        // read; one the reads never reached is an unknown.
        var driven = new HashSet<string>(
            readings.Where(reading => reading.DrivingGlobals > 0).Select(reading => reading.Document)
                .Concat(readings.SelectMany(reading => reading.DrivenDocuments)),
            StringComparer.OrdinalIgnoreCase);
        // All document names are compared without regard to case, so a stem that differs from a
        // reading's document name only in case still matches it.
        var read = new HashSet<string>(readings.Select(reading => reading.Document), StringComparer.OrdinalIgnoreCase);
        // A null list of saved documents counts as none. Only part files are considered, and they
        // are reduced to their stems so they can be matched against reading documents.
        var partStems = (m.SavedDocuments ?? Array.Empty<string>())
            .Where(Core.DynamicContext.BuildDocument.IsAPartFile)
            .Select(Core.DynamicContext.BuildDocument.StemOf)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A saved part counts as driven when its own reading has driving globals or when another
        // reading lists it among its driven documents.
        var undrivenParts = partStems.Where(stem => !driven.Contains(stem)).ToList();
        // A part that was read and is undriven fails, and this takes precedence over parts that
        // were never read. One provable failure outweighs the unknowns.
        if (undrivenParts is { Count: > 0 } && undrivenParts.Where(read.Contains).ToList() is { Count: > 0 } kept)
        {
            return Verdict(criterion, ConceptCriterionStatus.Fail,
                $"{string.Join(", ", kept)} {(kept.Count == 1 ? "was" : "were")} read and no " +
                $"global variable drives it, so that part of the build is not adjustable." + idle,
                " A parametric build is driven in every part it saved: link those dimensions to the " +
                "shared parameters, or say which parts are fixed.");
        }

        // Every part left here is undriven and was never read, so the result is unknown rather
        // than a failure.
        if (undrivenParts is { Count: > 0 } unread)
        {
            return Unchecked(criterion,
                $"global variables drive {string.Join(", ", driven)}, but " +
                $"{string.Join(", ", unread)}, saved by this run, " +
                "carry no equation read",
                " — run get_equations on the top-level assembly or on each of them");
        }

        // This is also reached when the run saved no part files at all. Empty names are dropped
        // from the list of driven documents.
        return Verdict(criterion,
            ConceptCriterionStatus.Pass,
            $"{driving} named global variable(s) drive {
                string.Join(", ", driven.Where(name => name.Length > 0))}, so the " +
                "dimensions the brief calls adjustable can actually be changed." +
                idle);
    }

    /// <summary>
    /// Whether the cross-section varies along the part, judged from the area profile
    /// sampled along its axis.
    /// Returns null when the sweep could not read the solid a verdict could rest on, so the
    /// caller falls through to whatever measured bodies still exist.
    /// </summary>
    private static ConceptCriterionResult? SectionConstancyVerdict(
        ConceptCriterion.Sculpted criterion,
        ShapeSignature? shape)
    {
        // Returning null, rather than a verdict, when there is no shape, no solid or no area
        // profile lets the caller try the other measurements.
        if (shape is null || shape.SolidBodies == 0 || shape.SectionBoxAreaProfileMm2.Length == 0)
            return null;

        double constancy = shape.MaxSectionConstancy;
        // The pass/fail decision belongs to ShapeMath. The constancy figure is only reported in
        // the text.
        if (!ShapeMath.ReadsAsAConstantSectionExtrusion(shape))
        {
            return Verdict(criterion, ConceptCriterionStatus.Pass,
                $"the cross-section varies along {shape.AxisName} " +
                $"(constancy {constancy:0.00}, where 1.00 is an unchanging profile), " +
                $"consistent with the varying form {criterion.Subject(criterion.ShapeDescription)} requires");
        }

        return SlabVerdict(criterion,
            $"the cross-section barely changes along {shape.AxisName}: sampled at " +
            $"12 stations its area holds a constancy of " +
            $"{constancy:0.00}, at or above the {0.85:0.00} " +
            "an extruded silhouette reads at. The dimensions can be right and this still be " +
            "the wrong shape — it is one profile pushed along an axis, not a form whose " +
            "sections change");
    }

    /// <summary>
    /// Measured geometry, not intent: every body's three extents say what its form actually
    /// is, and the flat bodies' share of the mass decides the verdict.
    /// </summary>
    private static ConceptCriterionResult CheckSculptedGeometry(
        ConceptCriterion.Sculpted criterion,
        IReadOnlyList<MeasuredBody> bodies)
    {
        // Bodies with fewer than three extents are dropped entirely, including their mass, from
        // both totals.
        var measured = bodies.Where(b => b.SortedExtentsMm.Count >= 3).ToList();
        if (measured.Count == 0)
        {
            return Unchecked(criterion,
                "no body reported three extents, so the varying three-dimensional form could not be checked");
        }

        var slabs = measured.Where(b => b.IsSlab(SlabFlatnessRatio)).ToList();
        // Negative masses are clamped to zero so they cannot reduce a total.
        double totalMass = measured.Sum(b => Math.Max(b.MassG, 0));
        double slabMass = slabs.Sum(b => Math.Max(b.MassG, 0));

        // Fraction of the model's mass the flat bodies hold. When the masses are not
        // reported the body count stands in for it — ten slabs of ten is not a sculpted model.
        double slabFraction = totalMass > 0
            ? slabMass / totalMass
            : (double)slabs.Count / measured.Count;

        // A fraction exactly at the ceiling of 0.5 still passes.
        if (slabFraction <= SlabMassFractionCeiling)
        {
            return Verdict(criterion, ConceptCriterionStatus.Pass,
                $"{measured.Count - slabs.Count} of {measured.Count} bodies carry three-dimensional bulk " +
                $"({(1 - slabFraction) * MassContradictionFactor:0}% of the model's mass), consistent with the varying form " +
                $"{criterion.Subject(criterion.ShapeDescription)} requires");
        }

        // The heaviest slabs are named first, and at most NamedSlabsInDetail of them are listed.
        string named = string.Join(", ", slabs
            .OrderByDescending(b => b.MassG)
            .Take(NamedSlabsInDetail)
            .Select(b => b.Name + " " + FormatDims(b.SortedExtentsMm.OrderByDescending(d => d).ToList()) + " mm"));

        return SlabVerdict(criterion,
            $"{slabs.Count} of {measured.Count} bodies are flat constant-section slabs " +
            $"holding {slabFraction * MassContradictionFactor:0}% of the model's mass ({named})");
    }

    private static ConceptCriterionResult SlabVerdict(ConceptCriterion.Sculpted criterion, string measured) =>
        Verdict(criterion, ConceptCriterionStatus.Fail, measured,
            ". Where a part is genuinely plate-like, say so; where it is the shell, body, limb or contoured surface of the object, it is not.");

    /// <summary>
    /// True when the smallest positive extent of a bounding box is under
    /// <see cref="SlabFlatnessRatio"/> of its middle extent, i.e. the box is a flat plate.
    /// </summary>
    private static bool IsPlateFlat(IReadOnlyList<double>? bboxMm)
    {
        if (bboxMm is null)
            return false;

        // Zero and negative extents are discarded before sorting. For example, 200 × 100 × 20 mm
        // is flat because 20 is less than 100 × 0.25 = 25.
        var sorted = bboxMm.Where(x => x > 0).OrderBy(x => x).ToList();
        if (sorted.Count < 3)
            return false;

        return sorted[0] < sorted[1] * SlabFlatnessRatio;
    }

    private static ConceptCriterionResult CheckMultiBody(
        ConceptCriterion.MultiBody criterion,
        ConceptBuildMeasurements m,
        int? componentCount)
    {
        // Every route other than OnePartFile is graded by assembly components rather than by solid
        // bodies.
        bool assembly = criterion.Route != MultiPartRoute.OnePartFile;
        int? measured = assembly ? componentCount : m.SolidBodyCount;
        string unit = assembly ? "assembly component" : "solid body";
        string hint = assembly
            ? "run list_components on the assembly"
            : "run get_mass_properties (its solidBodyCount) or get_body_topology";

        // The result is unchecked only when both counts are missing. If the count this route needs
        // is missing but the other one exists, n becomes 0 below and the criterion fails.
        if (m.SolidBodyCount is null && componentCount is null)
            return Unchecked(criterion, "distinct-part count was never measured", " — " + hint);

        int n = measured.GetValueOrDefault();
        if (n < criterion.MinParts)
        {
            // The component count is the assembly's own report — it tallies component
            // instances and does not descend into the bodies of the parts it holds.
            string why = assembly && m.SolidBodyCount is { } solids && solids > 1
                ? $"Its {solids} solid bodies sit in one part file, and this concept is " +
                  "separate part files mated into an assembly."
                : "A single monolithic body is not the articulated/multi-body object the user picked; it is a downscope, not a simplification.";

            return Verdict(criterion, ConceptCriterionStatus.Fail,
                $"the build has {n} {unit}{(n == 1 ? "" : "s")}. {why}",
                " If a specific element genuinely cannot be built with the native tools, build " +
                "everything that can and report that element as unmet — do not substitute one solid and claim success.");
        }

        // Meeting the count is not enough to pass. The parts still have to be shown to be
        // connected or held together.
        return assembly
            ? CheckAssemblyIsHeldTogether(criterion, n, m.Grounding)
            : CheckBodiesAreConnected(criterion, n, m);
    }

    /// <summary>
    /// A multi-body part is graded only when the bodies form one connected group, as
    /// reported by the measured body island count.
    /// </summary>
    private static ConceptCriterionResult CheckBodiesAreConnected(
        ConceptCriterion.MultiBody criterion,
        int parts,
        ConceptBuildMeasurements m)
    {
        // Only an island count above 1 fails. A count of 0 or 1 passes, and a missing count is
        // unchecked.
        if (m.BodyIslandCount is { } islands && islands > 1)
            return DisconnectedBodies(criterion, parts, m);

        if (m.BodyIslandCount is null)
        {
            return Unchecked(criterion,
                $"the build has {parts} solid bodies, at or above the required {criterion.MinParts}, but body " +
                "connectivity was never measured. A part count met by bodies floating apart is not the object the user picked",
                " — run get_mass_properties and read structure.islandCount");
        }

        return Verdict(criterion, ConceptCriterionStatus.Pass,
            $"the build has {parts} solid bodies, at or above the required {criterion.MinParts}, and they " +
            "form one connected assembly");
    }

    /// <summary>
    /// A multi-part assembly is graded only when its parts are held together: none may
    /// float free, and none may carry a freedom the file does not record holding it.
    /// Mates, not promises — an unconstrained component moves on drag, so the geometry
    /// the user sees is where it was dropped, not where it belongs.
    /// 
    /// Absence of a reading is never a pass, and an unreadable row raises the same
    /// unknown for the same reason.
    /// </summary>
    private static ConceptCriterionResult CheckAssemblyIsHeldTogether(
        ConceptCriterion.MultiBody criterion,
        int parts,
        AssemblyGrounding? grounding)
    {
        string head = $"the assembly has {parts} components, at or above the required {criterion.MinParts}";

        // The order of the checks matters: no reading, then unreadable rows, then grounding, then
        // remaining freedom. An unknown is reported before any failure that could rest on
        // incomplete rows.
        if (grounding is not { } g)
        {
            return Unchecked(criterion,
                head + ", but nothing was measured about how they are held. A component " +
                "count met by parts that float free is a pile of files in one window, not the " +
                "object the user picked",
                " — run get_assembly_status and read fixedCount and each row's dof");
        }

        if (!g.FullyRead)
        {
            return Unchecked(criterion,
                $"{head}, but {g.UnreadableCount} of them would not report whether they are " +
                "fixed or what freedom they have left, so the assembly cannot be certified " +
                "as held together",
                ". Re-run get_assembly_status; an unreadable row is an unknown, never a constrained component");
        }

        if (!g.IsGrounded)
        {
            return Verdict(criterion, ConceptCriterionStatus.Fail,
                $"{head}, but NOT ONE of them is grounded — all {g.FloatingCount} float, so the whole " +
                "assembly floats and no position in it is meant. SolidWorks grounds the first " +
                "component it inserts; this one lost that, or every component was floated",
                ". Fix the datum first: fix_component the component the others are built from, " +
                "then constrain the rest to it with add_mate");
        }

        if (!g.EveryFreedomRemoved)
        {
            return Verdict(criterion, ConceptCriterionStatus.Fail,
                $"{head}, but {g.MovableCount} of them still carry {g.RemainingDof} degrees of " +
                "freedom between them — they are in the file, not in a position anything " +
                "holds. Dragging one moves it, so the geometry the user sees is an accident " +
                "of where it was dropped. A part COUNT reached by unheld components is the " +
                "same failed build as one monolithic solid",
                ". Remove the remaining freedom: add_mate each movable component to the " +
                "grounded one (get_assembly_status names the axis each can still move along), " +
                "or fix_component it where it belongs");
        }

        return Verdict(criterion, ConceptCriterionStatus.Pass,
            $"{head}, {g.FixedCount} grounded and no degrees of freedom left anywhere");
    }

    private static ConceptCriterionResult DisconnectedBodies(
        ConceptCriterion.MultiBody criterion,
        int parts,
        ConceptBuildMeasurements m)
    {
        string lone = m.LoneBodyNames is { Count: > 0 }
            ? " Floating on their own: " + string.Join(", ", m.LoneBodyNames.Take(8)) + "."
            : string.Empty;

        return Verdict(criterion, ConceptCriterionStatus.Fail,
            $"the build has {parts} solid bodies but they form {m.BodyIslandCount} " +
            $"DISCONNECTED groups — measured from their bounding boxes, which do not come within " +
            $"{0.05} mm of each other.{lone} Parts that never meet do not make " +
            $"{criterion.Subject(criterion.StructureDescription)} a mechanism: no load crosses the gap, " +
            "a pin has only one link to pass through, and the object cannot be assembled or " +
            "manufactured. Hitting the part COUNT with parts floating in mid-air is the same " +
            "failed build as one monolithic solid.",
            " Fix it by moving each floating body so it OVERLAPS the part it joins to — edit the " +
            "sketch coordinates or the feature depth — and create bodies with merge=false, which " +
            "keeps them distinct WHILE they overlap. An air gap is never how parts are held apart.");
    }

    /// <summary>
    /// How a built assembly's component count is read: the measured component count when
    /// it is positive, otherwise the number of successful <c>insert_component</c> calls,
    /// otherwise nothing.
    /// </summary>
    private static int? MeasuredComponents(ConceptBuildMeasurements m)
    {
        // A component count of zero or less is treated as unmeasured, and the number of successful
        // insert_component calls is used instead.
        if (m.ComponentCount is > 0)
            return m.ComponentCount;

        // When neither source is positive the result is null, which CheckMultiBody reads as never
        // measured.
        return m.ToolSuccessCounts is { } counts &&
               counts.TryGetValue("insert_component", out var k) && k > 0
            ? k
            : null;
    }

    private static ConceptCriterionResult CheckMassCeiling(ConceptCriterion.MassCeiling criterion, double? measuredKg)
    {
        if (measuredKg is not { } actual)
            return Unchecked(criterion, "mass was never measured", " (run get_mass_properties)");

        // A ceiling, not a target: reaching -- or coming in under -- it is the point.
        if (actual <= criterion.MaxKg)
        {
            return Verdict(criterion, ConceptCriterionStatus.Pass,
                $"the model measures {actual * 1000:0.#} g, at or under the {criterion.MaxKg * 1000:0.#} g ceiling");
        }

        // Because the check above failed, the amount over is always positive here.
        double over = actual - criterion.MaxKg;

        return Verdict(criterion, ConceptCriterionStatus.Fail,
            $"the model measures {actual * 1000:0.#} g — {over * 1000:0.#} g OVER the {criterion.MaxKg * 1000:0.#} g ceiling " +
            $"({PercentOfTarget(actual, criterion.MaxKg)} of it). This is a stated requirement, not an estimate",
            ": reduce the mass, or state precisely which USER-GIVEN value makes the ceiling unreachable and by how "
            + "much. Before claiming it is unreachable, check get_mass_properties bodies[] to see WHERE the mass "
            + "actually is, and confirm you have driven the dimensions YOU chose (not the ones the user froze) to "
            + "their limit.");
    }

    private static ConceptCriterionResult CheckMass(ConceptCriterion.Mass criterion, double? measuredKg)
    {
        if (measuredKg is not { } actual)
            return Unchecked(criterion, "mass was never measured", " (run get_mass_properties)");

        // Both ends of the band are inclusive. Pass depends only on the band, while TargetKg is
        // used only in the percentage text.
        bool inBand = actual >= criterion.LowerKg && actual <= criterion.UpperKg;
        var status = inBand ? ConceptCriterionStatus.Pass : ConceptCriterionStatus.Fail;

        return Verdict(criterion, status,
            $"the model measures {actual:0.###} kg ({PercentOfTarget(actual, criterion.TargetKg)} of the specified {criterion.TargetKg:0.###} kg)");
    }

    private static ConceptCriterionResult CheckMaterial(ConceptCriterion.Material criterion, string? measuredName)
    {
        if (string.IsNullOrWhiteSpace(measuredName))
            return Unchecked(criterion, "the material was never read back from the model", " (get_mass_properties reads it)");

        // A material name with no recognisable alloy grade is unchecked rather than failed,
        // because it cannot be compared.
        string? applied = ConceptAcceptanceCriteria.ReadAlloyDesignation(measuredName);
        
        if (applied == null)
        {
            return Unchecked(criterion, $"the applied material \"{measuredName}\"" +
                $" names no specific alloy grade, so it cannot be compared to {criterion.Designation}");
        }

        // Compare the alloy numbers alone, so a temper suffix does not decide the match.
        string praised = AlloyNumber(criterion.Designation);
        string reality = AlloyNumber(applied);
        var status = string.Equals(praised, reality, StringComparison.OrdinalIgnoreCase)
            ? ConceptCriterionStatus.Pass
            : ConceptCriterionStatus.Fail;

        return Verdict(criterion, status, $"the applied material is {applied} (from \"{measuredName}\")");
    }

    private static ConceptCriterionResult CheckRequiredFeature(
        ConceptCriterion.RequiredFeature criterion,
        IReadOnlyDictionary<string, int>? counts)
    {
        if (counts == null)
            return Unchecked(criterion, "no tool-success ledger was available for this run");

        // A tool that is missing from the ledger, or that has a zero count, fails. The lookup uses
        // whatever key comparer the ledger dictionary was built with.
        bool built = counts.TryGetValue(criterion.ToolName, out var n) && n > 0;
        return Verdict(criterion,
            built ? ConceptCriterionStatus.Pass : ConceptCriterionStatus.Fail,
            built ? "it was built" : "it was never built",
            built ? $" ({criterion.ToolName} succeeded {n}×)" : $" ({criterion.ToolName} was never called)");
    }

    private static ConceptCriterionResult CheckBoltCircle(
        ConceptCriterion.BoltCircle criterion,
        IReadOnlyList<MeasuredBoltCircle>? built)
    {
        if (built == null)
            return Unchecked(criterion, "no bolt-circle record was available for this run");

        // An empty list fails, while a null list is unchecked: an existing record with no circles
        // is proof that none was built.
        if (built.Count == 0)
            return Verdict(criterion, ConceptCriterionStatus.Fail, "no bolt circle was built");

        // One flange can be drilled by more than one call. Grade the criterion against
        // the closest built circle rather than a count of calls — the count is
        // "add_bolt_circle_holes:2", which classifies identically whether they
        // were on the one flange or on two.
        var closest = built
            .OrderBy(b => Math.Abs(b.PitchDiameterMm - criterion.PitchDiameterMm))
            .First();

        // For example, a specified pitch of 100 mm is held by a built 100.4 mm circle but not by a
        // 100.6 mm one.
        bool pitchHeld = Math.Abs(closest.PitchDiameterMm - criterion.PitchDiameterMm) <= PitchDiameterToleranceMm;
        bool countHeld = closest.HoleCount == criterion.HoleCount;

        if (pitchHeld && countHeld)
        {
            return Verdict(criterion, ConceptCriterionStatus.Pass,
                $"the built circle has {closest.HoleCount} holes on Ø{closest.PitchDiameterMm:0.###} mm");
        }

        string measured =
            $"the built circle has {closest.HoleCount} holes on Ø{closest.PitchDiameterMm:0.###} mm";
        string told = string.Empty;

        // Extra guidance is given only for an immutable pitch. A hole-count mismatch on its own
        // fails with no instruction.
        if (!pitchHeld && criterion.PitchDiameterIsImmutable)
        {
            measured += $" — Ø{closest.PitchDiameterMm:0.###} mm is not the Ø{criterion.PitchDiameterMm:0.###} mm " +
                        $"that {criterion.Standard} fixes, so the flange cannot mate to a compliant part";
            told = ". The PCD is a spec constant: fit the holes by changing the hole size, not the bolt circle";
        }

        return Verdict(criterion, ConceptCriterionStatus.Fail, measured, told);
    }

    private static ConceptCriterionResult CheckEnvelope(
        ConceptCriterion.Envelope criterion,
        IReadOnlyList<double>? measuredDimsMm)
    {
        if (measuredDimsMm == null || measuredDimsMm.Count == 0)
            return Unchecked(criterion, "the bounding box was never measured", " (run get_mass_properties or get_bounding_box)");

        IReadOnlyList<double> wanted = criterion.SortedDimsMm;
        // Both the measured and the specified dimensions are sorted largest first, so they are
        // compared by rank and the part's orientation does not matter. Measured dimensions beyond
        // the number specified are ignored.
        var measured = measuredDimsMm.OrderByDescending(d => d).ToList();

        if (measured.Count < wanted.Count)
        {
            return Verdict(criterion, ConceptCriterionStatus.Fail,
                $"the part measures {FormatDims(measured)} mm — fewer distinct dimensions than the specified {FormatDims(wanted)} mm");
        }

        var outOfTolerance = new List<string>();
        for (int i = 0; i < wanted.Count; i++)
        {
            // The tolerance is looked up for each specified dimension, so different dimensions can
            // have different bands.
            double tol = criterion.ToleranceMmFor(wanted[i]);
            double diff = measured[i] - wanted[i];
            if (Math.Abs(diff) <= tol) continue;
            outOfTolerance.Add($"{Mm(measured[i])} mm is {Mm(Math.Abs(diff))} mm " +
                $"{(diff > 0 ? "over" : "under")} the specified {Mm(wanted[i])} mm " +
                $"(accept {Mm(wanted[i] - tol)}–{Mm(wanted[i] + tol)} mm)");
        }
        if (outOfTolerance.Count > 0)
            return Verdict(criterion, ConceptCriterionStatus.Fail,
                $"the built envelope is {FormatDims(measured)} mm against the specified {FormatDims(wanted)} mm — " +
                string.Join("; ", outOfTolerance));

        return Verdict(criterion, ConceptCriterionStatus.Pass,
            $"the built envelope {FormatDims(measured)} mm matches the specified {FormatDims(wanted)} mm");
    }

    /// <summary>
    /// The invariant culture keeps the decimal point fixed whatever the host's locale is.
    /// </summary>
    private static string Mm(double valueMm) => valueMm.ToString("0.###", CultureInfo.InvariantCulture);

    private static string FormatDims(IReadOnlyList<double> dimsMm) =>
        string.Join(" × ", dimsMm.Select(Mm));

    private static ConceptCriterionResult Unchecked(ConceptCriterion criterion, string measured)
        => Verdict(criterion, ConceptCriterionStatus.Unchecked, measured);

    private static ConceptCriterionResult Unchecked(
        ConceptCriterion criterion,
        string measured,
        string toldToTheModel)
        => Verdict(criterion, ConceptCriterionStatus.Unchecked, measured, toldToTheModel);

    private static ConceptCriterionResult Verdict(ConceptCriterion criterion, ConceptCriterionStatus status, string measured) =>
        new(criterion, status, CriterionDetail.Measured(measured));

    private static ConceptCriterionResult Verdict(
        ConceptCriterion criterion,
        ConceptCriterionStatus status,
        string measured,
        string toldToTheModel) =>
        new(criterion, status, CriterionDetail.MeasuredAndTold(measured, toldToTheModel));

    /// <summary>The numeric core of an alloy designation, i.e. the part before its temper suffix.</summary>
    private static string AlloyNumber(string designation)
    {
        int dash = designation.IndexOf('-');

        // A dash at index 0, or no dash at all, keeps the whole designation.
        return dash > 0 ? designation[..dash] : designation;
    }

    private static string PercentOfTarget(double measured, double target)
    {
        // A target of zero or less reports n/a instead of dividing by it. For example, 1.2 kg
        // against 1.0 kg reads 120%.
        return target <= 0 ? "n/a" : $"{measured / target * MassContradictionFactor:0}%";
    }
}
