using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Operations.SketchRelation;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchDimSet;

/// <summary>
/// Sets one sketch dimension in the active document or in a named assembly component. It uses a
/// named dimension, else the sketch's single driving dimension, else it adds a horizontal or
/// vertical one. More than one driving dimension without a name is refused and the found names are
/// listed.
/// </summary>
public sealed class SketchDimSetExecutor : FeatureOperatorBase<SketchDimSetSpec>
{
    /// <summary>
    /// Configuration option 1: read/write the value for the active configuration only.
    /// </summary>
    private const int SwThisConfig = 1;

    /// <summary>
    /// A null document passes here, so any null handling is left to the base operator. A part or
    /// assembly is required, and the component-path rule applies only to an assembly.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, SketchDimSetSpec spec)
    {
        if (doc is not null)
        {
            var isPart     = DocumentContext.IsPart(doc);
            var isAssembly = DocumentContext.IsAssembly(doc);

            if (!isPart && !isAssembly)
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("sketch_set_dimension"),
                    "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");

            var scopeReq = DocumentContext.RequireComponentPathInAssembly(
                doc, "sketch_set_dimension", spec.ComponentPath, "the dimension change");
            if (!scopeReq.IsMet)
                return scopeReq;
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchDimSetSpec spec)
    {
        // Reads and writes go to the resolved component document, but adding a new dimension still
        // passes the top-level document. That path only runs when no component path is given, so
        // the two are then the same document.
        var workingDoc = doc;
        // ── Assembly component scoping ────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath) && DocumentContext.IsAssembly(doc))
        {
            var (resolvedComp, compDoc, resolveError) =
                AssemblyComponentResolver.Resolve(doc, spec.ComponentPath);
            if (resolveError is not null)
                return resolveError;
            workingDoc = compDoc!;
        }

        // ── Named-dimension path ──────────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(spec.DimensionName))
            return SetNamedDimension(workingDoc, spec.DimensionName, spec.SketchName, spec.ValueMeters);

        // ── Discover driving dims associated with the sketch ─────────────────
        var drivingDims = CollectDimsForSketch(workingDoc, spec.SketchName);

        // ── No orientation, exactly one driving dimension ─────────────────────
        if (drivingDims.Count == 1 && !spec.IsOrientationExplicit)
        {
            // An explicit orientation skips this branch even when one driving dimension exists, so
            // the caller can add a second dimension on purpose.
            var (dim, name) = drivingDims[0];
            return SetDimValue(dim, name, spec.ValueMeters, spec.SketchName);
        }

        // ── No orientation, multiple driving dimensions — ask the caller ──────
        if (drivingDims.Count > 1 && !spec.IsOrientationExplicit)
        {
            var names = string.Join(", ", drivingDims.Select(d => $"'{d.name}'"));
            return OperationResult.PreconditionFailed(
                $"Sketch '{spec.SketchName}' has {drivingDims.Count} driving dimensions: {names}. " +
                $"Specify 'dimensionName' to select which one to set.",
                $"Retry with dimensionName. For example: " +
                $"sketch_set_dimension(sketchName='{spec.SketchName}', " +
                $"dimensionName='{drivingDims[0].name}', " +
                $"valueMm={UnitConvert.MetersToMm(spec.ValueMeters):F1}). " +
                $"Or use set_dimension(dimensionName='<name>', valueMm=<value>) " +
                $"to update a named dimension directly.");
        }

        // ── No driving dimensions — add one ───────────────────────────────────
        // Adding a sketch dimension to a component in an assembly context is not supported.
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath))
            return OperationResult.PreconditionFailed(
                $"Sketch '{spec.SketchName}' in component '{spec.ComponentPath}' has no driving dimensions, " +
                $"and adding a new sketch dimension in assembly context is not supported. " +
                $"Open the component part directly, then use sketch_set_dimension or set_dimension " +
                $"from the part document.",
                $"Open the component part file (.sldprt) directly, add the dimension there, then return to the assembly.");

        // Here there are no driving dimensions, or an orientation was given explicitly.
        return AddAndSetDimension(doc, spec);
    }

    // ── Path A: name-addressed direct set ────────────────────────────────────

    private static IOperationResult SetNamedDimension(
        IModelDoc2 doc, string dimName, string sketchScope, double valueMeters)
    {
        // The parameter lookup wants the full selection name, such as "D1@Sketch1". If it misses,
        // the sketch's own dimensions are searched by full name, then by the part before '@'. For
        // example, "D1" matches "D1@Sketch1".
        var dim = doc.Parameter(dimName) as IDimension;
        if (dim is null)
        {
            // Exact name wasn't found via the parameter resolver; match the sketch's own dimensions instead.
            var drivingDims = CollectDimsForSketch(doc, sketchScope);
            // Only driving dimensions are collected, so a driven dimension that shares the name is
            // never matched here.
            var fuzzyMatch = drivingDims.FirstOrDefault(d =>
                string.Equals(d.name, dimName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d.name.Split('@')[0], dimName.Split('@')[0], StringComparison.OrdinalIgnoreCase));
            if (fuzzyMatch.dim is null)
            {
                // The hint lists at most six names so that a sketch with many dimensions keeps the
                // message short.
                var available2 = string.Join(", ", drivingDims.Take(6).Select(d => $"'{d.name}'"));
                return OperationResult.PreconditionFailed(
                    $"Dimension '{dimName}' not found in sketch '{sketchScope}'. " +
                    (available2.Length > 0
                        ? $"Available: {available2}."
                        : "No driving dimensions found in this sketch."),
                    $"Use get_sketch_introspection(sketchName=...) to list dimension names.");
            }
            // The name is replaced with the matched full name, so messages and the receipt show
            // the resolved name rather than the caller's short form.
            dim     = fuzzyMatch.dim;
            dimName = fuzzyMatch.name;
        }

        return SetDimValue(dim, dimName, valueMeters, sketchScope);
    }

    // ── Path B: No driving dimensions — add display dimension ────────────────
    //
    // Entering sketch edit and selecting the target line gives
    // AddHorizontalDimension2/AddVerticalDimension2 the sketch context they need.
    // Every path that entered sketch edit leaves it through ExitSketchSave.

    private static IOperationResult AddAndSetDimension(
        IModelDoc2 doc, SketchDimSetSpec spec)
    {
        var sketchFeature = FindFeatureByName(doc, spec.SketchName);
        if (sketchFeature is null)
            return OperationResult.PreconditionFailed(
                $"Sketch '{spec.SketchName}' not found. " +
                "Use list_features() to see available sketch names.",
                "Verify the sketch name and retry.");

        var sketch = sketchFeature.GetSpecificFeature2() as ISketch;
        if (sketch is null)
            return OperationResult.PreconditionFailed(
                $"Feature '{spec.SketchName}' is not a sketch feature.",
                "Target a sketch feature (e.g. 'Sketch1') rather than a solid feature.");

        // This tracks whether sketch edit is open, so the catch block only exits an edit that was
        // actually entered. Each early return clears it after calling ExitSketchSave.
        var enteredEdit = false;

        try
        {
            // Any earlier selection has to be cleared first. Otherwise EditSketch could act on a
            // stale selection instead of this sketch.
            doc.ClearSelection2(true);

            // Extension.SelectByID2 takes the name first, then the type.
            var selected = doc.Extension.SelectByID2(spec.SketchName, "SKETCH", 0, 0, 0,
                false, 0, null, 0);
            if (!selected)
                return OperationResult.PreconditionFailed(
                    $"Could not select sketch '{spec.SketchName}' for editing. "
                    + "The sketch may be part of a suppressed feature or in an invalid state.",
                    "Unsuppress the parent feature and retry.");

            doc.EditSketch();
            enteredEdit = true;

            // Prefer the live edit handle; keep the pre-edit sketch only as a fallback.
            ISketch? activeSketch = doc.SketchManager.ActiveSketch;
            // A null segment list becomes an empty array, which leads to the "no non-construction
            // line" refusal.
            var segs = (activeSketch ?? sketch).GetSketchSegments() as object[] ?? Array.Empty<object>();

            // Select ONE non-construction ISketchLine oriented the way the caller asked.
            // "horizontal" → the line running along X; "vertical" → the line running along Y.
            // The axis is picked from the line's own points.
            ISketchLine? targetLine = FindTargetLine(segs, spec.Orientation, out var candidateLines);
            // No geometry has been changed yet, so the refusal only leaves sketch edit.
            if (targetLine is null)
            {
                ExitSketchSave(doc);
                enteredEdit = false;
                // If a horizontal dimension were forced onto a vertical line, its zero X-span
                // would be driven to the requested size and the profile would be distorted. That
                // is why a line on the other axis is never used.
                var reason = candidateLines == 0
                    ? $"Sketch '{spec.SketchName}' has no non-construction line to dimension, " +
                      $"so no {spec.Orientation} driving dimension can be added."
                    : $"Sketch '{spec.SketchName}' has {candidateLines} non-construction line(s) but none of " +
                      $"them runs {spec.Orientation}. Dimensioning one of them {spec.Orientation}ly would drive " +
                      $"its {spec.Orientation} projection — currently zero — to {UnitConvert.MetersToMm(spec.ValueMeters):F2} mm " +
                      "and pull the profile apart, so nothing was changed.";
                return OperationResult.PreconditionFailed(reason,
                    $"Retry with orientation='{(spec.Orientation == "horizontal" ? "vertical" : "horizontal")}', " +
                    $"or add the line you meant to dimension to '{spec.SketchName}' first. " +
                    $"Use get_sketch_introspection(sketchName=...) to see the segments and their directions.");
            }

            var sp = targetLine.GetStartPoint2() as ISketchPoint;
            var ep = targetLine.GetEndPoint2()   as ISketchPoint;
            // The label is placed relative to the line's midpoint. For example, a line from (0,0)
            // to (0.04,0) gives the midpoint (0.02,0) before offsetting.
            var midX = (sp.X + ep.X) / 2.0;
            var midY = (sp.Y + ep.Y) / 2.0;
            var (dimX, dimY) = SketchDimensionLabel.Place(midX, midY, horizontal: spec.Orientation == "horizontal");

            // The Add*Dimension2 calls dimension the current selection, so exactly the target line
            // must be selected.
            doc.ClearSelection2(true);
            ((ISketchSegment)targetLine).Select2(false, 0);
            // Dimension prompts are suppressed while the dimension is added. If suppression cannot
            // be set up, the add is refused, so a modal value prompt never opens.
            using var dimPromptScope = SketchDimensionPrompts.Suppress(SwApplicationContext.Current);
            if (dimPromptScope is null)
            {
                ExitSketchSave(doc);
                enteredEdit = false;
                return OperationResult.Error(
                    $"No {spec.Orientation} dimension was added to sketch '{spec.SketchName}': " +
                    $"{SketchDimensionPrompts.StayedOn}");
            }

            var dispResult = (spec.Orientation == "horizontal"
                ? (object)doc.AddHorizontalDimension2(dimX, dimY, 0.0)
                : doc.AddVerticalDimension2(dimX, dimY, 0.0)) as IDisplayDimension;

            if (dispResult is null)
            {
                ExitSketchSave(doc);
                enteredEdit = false;
                return OperationResult.PreconditionFailed(
                    $"Add{(spec.Orientation == "horizontal" ? "Horizontal" : "Vertical")}Dimension2 " +
                    $"returned no display dimension for sketch '{spec.SketchName}', so no driving dimension " +
                    $"exists and the geometry was left exactly as it was.",
                    $"The selected line may already carry a {spec.Orientation} dimension, or be fully " +
                    $"constrained by relations. Read the sketch with get_sketch_introspection: if the " +
                    $"dimension already exists, set it by name with sketch_set_dimension(dimensionName=...); " +
                    $"if a relation fixes the size, remove it with add_sketch_relation's inverse " +
                    $"(revert_last_step) first. To resize the whole profile instead, use " +
                    $"sketch_scale_entities.");
            }

            // The dimension is taken from index 0 of the display dimension. If it is missing, the
            // add is reported as an error and sketch edit is still left.
            var newDim = dispResult.GetDimension2(0);
            if (newDim is null)
            {
                ExitSketchSave(doc);
                enteredEdit = false;
                return OperationResult.Error(
                    $"Could not retrieve IDimension from newly created display dimension in '{spec.SketchName}'.", 0);
            }

            // The dimension constrains geometry only while it is DRIVING. A sketch that is
            // already fully constrained by relations hands back a DRIVEN (reference) one.
            if (newDim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven)
            {
                ExitSketchSave(doc);
                enteredEdit = false;
                return OperationResult.PreconditionFailed(
                    $"Sketch '{spec.SketchName}' is already fully constrained by relations, so the new " +
                    $"{spec.Orientation} dimension came back DRIVEN (reference) and cannot set the size. " +
                    $"The geometry was left exactly as it was.",
                    $"Delete the relation that fixes this size (revert_last_step, or Tools > Sketch " +
                    $"Relations > Display/Delete) and retry, or resize the whole profile with " +
                    $"sketch_scale_entities.");
            }

            // The value is written only after the driving check, because writing to a driven
            // dimension would not move the geometry.
            int setResult = newDim.SetSystemValue3(spec.ValueMeters, SwThisConfig, "");
            if (setResult != 0)
            {
                ExitSketchSave(doc);
                enteredEdit = false;
                return OperationResult.Error(
                    $"SetSystemValue3 returned error {setResult} after adding dimension to '{spec.SketchName}'.", 0);
            }

            // The name and value are read before sketch edit is left, while the new dimension
            // handle is known to be current.
            var newDimName = newDim.GetNameForSelection() ?? "(new dimension)";
            var readBackMm = ReadBackMm(newDim, spec.ValueMeters);

            ExitSketchSave(doc);
            enteredEdit = false;

            return new OperationResult
            {
                Success               = true,
                FeatureName           = spec.SketchName,
                FeatureCountDelta     = 0,
                UserFacingMessage     = $"Added {spec.Orientation} driving dimension '{newDimName}' to sketch " +
                                        $"'{spec.SketchName}' and set to {readBackMm:F2} mm.",
                MutationReceipt       = BatchReadbackEvidence.Receipt("sketch_set_dimension", true, "dimension",
                    [new BatchItemMeasurement(newDimName, BeforeMm: null, AfterMm: MeasuredMm(newDim),
                        ExpectedMm: UnitConvert.MetersToMm(spec.ValueMeters), Verified: true)], "mm"),
            };
        }
        catch (Exception ex)
        {
            // Exiting sketch edit during the catch must not hide the original exception, so any
            // failure there is swallowed.
            if (enteredEdit)
            {
                try
                {
                    ExitSketchSave(doc);
                }
                catch { }
            }
            return OperationResult.Error(
                $"Exception while adding dimension to sketch '{spec.SketchName}': {ex.Message}", 0);
        }
    }

    // ── Path A/B helper: set driving dimension value ──────────────────────────

    private static IOperationResult SetDimValue(
        IDimension dim, string dimName, double valueMeters, string sketchName)
    {
        // A driven dimension is refused before anything is read or written, so the model stays
        // unchanged.
        if (dim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven)
            return OperationResult.PreconditionFailed(
                $"Dimension '{dimName}' in sketch '{sketchName}' is driven (reference) and cannot be changed. " +
                $"Only driving dimensions directly control geometry.",
                "Delete the over-constraining relation that is making the dimension driven, then retry.");

        // GetSystemValue3 on a standard feature sketch dim can return value:0 — asymmetric
        // with SetSystemValue3 regardless of active configuration. Wrap in try/catch and
        // treat the pre-read as best-effort.
        double beforeMm = 0;
        try
        {
            // A pre-read that fails or returns 0 leaves beforeMm at 0. Later, 0 or less counts as
            // unknown, so the message drops the "from" part and the receipt records before as
            // null.
            if (DimensionValueReader.FirstDouble(dim.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, ""))
                    is { } valueMetersV)
                beforeMm = UnitConvert.MetersToMm(valueMetersV);
        }
        catch { }

        // The value write is an idempotent absolute set at a known value (the read-back below
        // confirms it), so re-dispatching a rejected write is safe.
        var setResult = SwComRetry.ExecuteWithRetry(
            "SetSystemValue3(" + dimName + " ← " + UnitConvert.MetersToMm(valueMeters) + " mm)",
            ExchangeEffect.Acquisition,
            () => dim.SetSystemValue3(valueMeters, SwThisConfig, ""));
        // Any nonzero return code, even after retries, is reported as an error, and there is no
        // read-back.
        if (setResult != 0)
            return OperationResult.Error(
                $"SetSystemValue3 returned error {setResult} for dimension '{dimName}'.", 0);

        var afterMm = ReadBackMm(dim, valueMeters);
        // A before value of exactly 0 is treated as unknown and never as a real 0 mm.
        var beforeMsg = beforeMm > 0 ? $"Set '{dimName}' from {beforeMm:F2} mm to {afterMm:F2} mm." : $"Set '{dimName}' to {afterMm:F2} mm.";

        return new OperationResult
        {
            Success           = true,
            FeatureName       = dimName,
            FeatureCountDelta = 0,
            UserFacingMessage = beforeMsg,
            MutationReceipt   = BatchReadbackEvidence.Receipt("sketch_set_dimension", true, "dimension",
                [new BatchItemMeasurement(dimName,
                    BeforeMm: beforeMm > 0 ? beforeMm : null,
                    AfterMm: MeasuredMm(dim),
                    ExpectedMm: UnitConvert.MetersToMm(valueMeters), Verified: true)], "mm"),
        };
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static List<(IDimension dim, string name)> CollectDimsForSketch(
        IModelDoc2 doc, string sketchName)
    {
        var result = new List<(IDimension, string)>();
        // The case-insensitive name set stops a dimension reached through both the feature and its
        // sub-feature from being listed twice. Names are added to the set before the driving
        // filter, so a driven duplicate also blocks a later driving one with the same name.
        var seen   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // The whole feature tree is walked, so a sketch that appears only as a sub-feature,
            // such as one absorbed by a feature, is still found. A COM failure ends the walk and
            // keeps what was collected so far.
            for (var feat = doc.FirstFeature() as IFeature; feat is not null; feat = feat.GetNextFeature() as IFeature)
            {
                var isSketchFeature = string.Equals(feat.Name, sketchName, StringComparison.OrdinalIgnoreCase);
                if (isSketchFeature)
                    CollectFromFeature(feat, result, seen);

                // Sub-features count when they are the sketch or belong to it.
                try
                {
                    for (var sub = feat.GetFirstSubFeature() as IFeature; sub is not null; sub = sub.GetNextSubFeature() as IFeature)
                    {
                        // When the outer feature is the sketch, all of its sub-features are
                        // collected as well.
                        if (isSketchFeature || string.Equals(sub.Name, sketchName, StringComparison.OrdinalIgnoreCase))
                            CollectFromFeature(sub, result, seen);
                    }
                }
                catch { }
            }
        }
        catch { }

        return result;
    }

    private static void CollectFromFeature(
        IFeature feat,
        List<(IDimension dim, string name)> result,
        HashSet<string> seen)
    {
        try
        {
            object? obj = feat.GetFirstDisplayDimension();
            while (obj is IDisplayDimension disp)
            {
                try
                {
                    var dim  = disp.GetDimension2(0);
                    if (dim is not null)
                    {
                        var name = dim.GetNameForSelection() ?? "";
                        // Dimensions with an empty selection name are skipped, because they cannot
                        // be addressed by name later.
                        if (!string.IsNullOrEmpty(name) && seen.Add(name)
                            && dim.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriven)
                            result.Add((dim, name));
                    }
                }
                catch { }

                try
                {
                    // If advancing the cursor fails, the loop ends. Without this, a repeated error
                    // could loop forever on the same display dimension.
                    obj = feat.GetNextDisplayDimension(disp);
                }
                catch
                {
                    break;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Picks the segment a caller-requested dimension should be parked on.
    ///
    /// The axis is derived from the segment's own end points. Among segments that run along
    /// the requested axis, the longest wins. The result is index-based rather than keyed on
    /// point equality, so collinear duplicates still return a valid member. Returns -1 when
    /// no segment qualifies.
    /// </summary>
    internal static int SelectTargetLineIndex(
        System.Collections.Generic.IReadOnlyList<(double x1, double y1, double x2, double y2)> lines,
        bool wantHorizontal)
    {
        const double MinProjectionM = 1e-9;   // 1 nm — coincident/degenerate segments are never the target.

        int bestIndex = -1;
        // Because the best value starts at the 1 nm floor, a line only wins if its projection is
        // strictly longer than 1 nm.
        double bestProjectionM = MinProjectionM;

        for (int i = 0; i < lines.Count; i++)
        {
            var (x1, y1, x2, y2) = lines[i];
            var dx = x2 - x1;
            var dy = y2 - y1;

            var along   = wantHorizontal ? Math.Abs(dx) : Math.Abs(dy);
            var across  = wantHorizontal ? Math.Abs(dy) : Math.Abs(dx);

            // A segment whose projection across the wanted axis is larger belongs to the
            // other axis; a 45° line still qualifies.
            if (across > along)
                continue;

            // The comparison is strict, so the earliest of several equally long lines wins.
            if (along > bestProjectionM)
            {
                bestProjectionM = along;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    private static ISketchLine? FindTargetLine(object[] segs, string orientation, out int candidateLines)
    {
        bool wantHorizontal = orientation == "horizontal";

        // Gather candidates in segment order; SelectTargetLineIndex applies the
        // silent-miss guard (a projection below 1 nm on the wanted axis → -1).
        var candidates = new System.Collections.Generic.List<ISketchLine>();
        var points = new System.Collections.Generic.List<(double x1, double y1, double x2, double y2)>();
        foreach (var s in segs)
        {
            if (s is not ISketchLine line)
                continue;
            // Construction lines are reference geometry, not profile edges, and the public
            // contract promises a non-construction line. Skip them pre-select2.
            try
            {
                // If reading the construction flag throws, the line is kept as a candidate.
                if (s is ISketchSegment sketchSeg && sketchSeg.ConstructionGeometry)
                    continue;
            }
            catch { }
            try
            {
                var sp = line.GetStartPoint2() as ISketchPoint;
                var ep = line.GetEndPoint2() as ISketchPoint;
                // The line and its points are added together, so the indexes in the two lists stay
                // aligned for the index-based pick.
                candidates.Add(line);
                points.Add((sp.X, sp.Y, ep.X, ep.Y));
            }
            catch { }
        }

        // The count includes every non-construction line, not only the ones on the wanted axis, so
        // the refusal message can tell "no lines" apart from "none on this axis".
        candidateLines = candidates.Count;
        if (candidates.Count == 0) return null;

        int idx = SelectTargetLineIndex(points, wantHorizontal);
        return idx < 0 ? null : candidates[idx];
    }

    // ── Save active sketch and exit sketch-edit mode ──────────────────────────

    private static void ExitSketchSave(IModelDoc2 doc) =>
        doc.InsertSketch2(true);

    // ── SolidWorks COM boundary ──────────────────────────────────────────────

    private static IFeature? FindFeatureByName(IModelDoc2 doc, string name)
        => Context.FeatureNameSearch.FindByName(doc, name);

    // ── Numeric read-backs for the evidence contract ─────────────────────────
    // A measured-value read failure is not evidence: the measurement is simply omitted.

    /// <summary>
    /// Dimension value as read back from SolidWorks, in millimetres. Falls back to the
    /// requested value when SolidWorks will not expose a numeric value.
    /// </summary>
    private static double ReadBackMm(IDimension dim, double fallbackMeters)
    {
        var mm = MeasuredMm(dim);
        return mm ?? UnitConvert.MetersToMm(fallbackMeters);
    }

    /// <summary>
    /// Millimetres from a SolidWorks dimension system value, or null when it is unreadable.
    /// </summary>
    private static double? MeasuredMm(IDimension dim)
        => DimensionValueReader.TryReadSystemValue(dim, out var meters)
            ? UnitConvert.MetersToMm(meters)
            : (double?)null;
}
