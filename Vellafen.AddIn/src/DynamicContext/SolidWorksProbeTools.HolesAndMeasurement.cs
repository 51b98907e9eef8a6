/*
 * Answers agent tool requests against an open SolidWorks part or assembly: it finds holes, reads a
 * shape signature, and measures selected geometry, returning every answer as a JSON string. Hole
 * finding runs a cylindrical-face probe with a diameter window, optionally keeps only unfilled
 * assembly holes, and looks up a resize strategy for each hole. It then groups coaxial segments
 * into distinct holes and reports how complete the scan was. Measurement first selects the
 * requested entities while a selection snapshot is held, then reads an IMeasure object through
 * late binding and adds a closest-distance solve. IMeasure's negative or non-finite not-applicable
 * values are dropped, and a call with no usable value becomes an error. The hole and measurement
 * handlers catch exceptions and return them as JSON objects with an error field.
 */
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using System.Reflection;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
{
    // Label recorded when IMeasure.ArcOption is pinned to 0 (centre-to-centre).
    internal const string ArcConditionCentreToCentre = "centerToCenter";

    private string HandleFindHoles(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
    {
        // Everything after this point is inside one try, so a failure in a COM call or in the
        // probe reaches the caller as an error JSON object rather than an exception.
        try
        {
            // Part or assembly: a part is one implicit component.
            var isAssembly = DocumentContext.IsAssembly(doc);
            // A non-null refusal ends the call with that text as the error, before any option
            // parsing or probing.
            var refusal = PartOrAssemblyRefusal(doc, "find_holes");
            if (refusal != null) return JsonSerializer.Serialize(new { error = refusal });

            // The unfilledOnly filter is applied only for assemblies further down; for a part the
            // flag just adds a remark to the note.
            var unfilledOnly = GetBool(input, "unfilledOnly", false); // unfilled = no coaxial shaft; assemblies only
            var minDia = GetNullableDouble(input, "minDiameterMm");
            var maxDia = GetNullableDouble(input, "maxDiameterMm");

            var options = new HoleClassifierOptions();
            // The options hold radii, so the caller's diameters are halved: minDiameterMm 6
            // becomes MinHoleRadiusMm 3. A bound that is not given keeps the default from
            // HoleClassifierOptions, and `with` builds a new copy each time.
            if (minDia.HasValue) options = options with { MinHoleRadiusMm = minDia.Value / 2.0 };
            if (maxDia.HasValue) options = options with { MaxHoleRadiusMm = maxDia.Value / 2.0 };

            // The matcher maps a measured hole diameter to the nominal size of the nearest
            // standard screw; the probe calls it to fill NearestStandardMm.
            Func<double, double> matchNominal = d =>
                FeatureEngine.Operations.FastenerInsert.Sources.StandardScrewSizes.NearestByHoleDiameter(d).NominalMm;

            // Parts and assemblies go through separate probe entry points that share the same
            // matcher and options.
            var probe = isAssembly
                ? AssemblyHoleProbe.Probe(doc, matchNominal, options)
                : AssemblyHoleProbe.ProbePart(doc, matchNominal, options);

            // Only the local holes list is narrowed by the filter; probe.Holes stays whole and
            // feeds countBeforeFilter and countAfterFilter in the payload.
            var holes = probe.Holes;
            if (unfilledOnly && isAssembly)
                holes = holes.Where(h => h.Unfilled).ToList();

            // Strategies are built once for the filtered holes and then looked up per hole by
            // component and owning feature name.
            var strategyByKey = BuildEditStrategies(doc, isAssembly, holes);
            var mapped = holes.Select(h =>
            {
                var owner = h.OwningFeatureName;
                string? strategy = null;
                // A hole with no owning feature name gets no lookup, so its editStrategy stays
                // null and is left out of the output.
                if (owner is { Length: > 0 })
                    strategy = LookupStrategy(strategyByKey, isAssembly, h.ComponentName, owner);
                // Fields that only make sense in an assembly (componentName, unfilled, occupiedBy)
                // are null for a part and so are dropped by the null-ignoring serializer.
                // nearestStandard is formatted with "0.#", so 8.0 gives "M8" and 2.5 gives "M2.5".
                return new
                {
                    featureName = h.OwningFeatureName,
                    componentName = isAssembly ? h.ComponentName : null,
                    diameterMm = h.DiameterMm,
                    depthMm = h.DepthMm,
                    coaxialGroupId = h.CoaxialGroupId,
                    nearestStandard = $"M{h.NearestStandardMm:0.#}",
                    nearestStandardMm = h.NearestStandardMm,
                    throughHole = h.ThroughHole,
                    unfilled = isAssembly ? h.Unfilled : (bool?)null,
                    occupiedBy = isAssembly ? h.OccupiedBy : null,
                    concavity = h.Concavity,
                    editStrategy = strategy,
                    seedMm = h.SeedMm,
                    facePid = h.FacePid,
                    axis = new { position = new[] { h.Axis.Px, h.Axis.Py, h.Axis.Pz }, direction = new[] { h.Axis.Dx, h.Axis.Dy, h.Axis.Dz } },
                };
            }).ToList();

            // Coaxial segments of one hole within a component form a single group — collapse so
            // an agent scaling "all holes" does not double-apply across segments.
            var distinctHoles = holes
                .GroupBy(h => (h.ComponentName, h.CoaxialGroupId))
                .Select(g =>
                {
                    // Groups are keyed by component and coaxial group id, so equal ids in
                    // different components stay apart. Sorting widest first makes segments[0] the
                    // widest and segments[^1] the narrowest: segments of 11 mm and 6.6 mm give
                    // diameterMm 11 and innerDiameterMm 6.6, and depthMm is the sum of the segment
                    // depths.
                    var segments = g.OrderByDescending(h => h.DiameterMm).ToList();
                    // The widest segment supplies the axis reported for the whole group.
                    var widest = segments[0];
                    return new
                    {
                        coaxialGroupId = g.Key.CoaxialGroupId,
                        componentName = isAssembly ? g.Key.ComponentName : null,
                        featureName = segments.Select(s => s.OwningFeatureName).FirstOrDefault(n => n is { Length: > 0 }),
                        diameterMm = widest.DiameterMm,
                        innerDiameterMm = segments[^1].DiameterMm,
                        depthMm = MeasurementPrecision.LengthMm(segments.Sum(s => s.DepthMm)),
                        multiPiece = segments.Count > 1,
                        throughHole = segments.Select(s => s.ThroughHole).FirstOrDefault(t => t.HasValue),
                        axis = new { position = new[] { widest.Axis.Px, widest.Axis.Py, widest.Axis.Pz }, direction = new[] { widest.Axis.Dx, widest.Axis.Dy, widest.Axis.Dz } },
                        pieces = segments.Select(s => new { diameterMm = s.DiameterMm, depthMm = s.DepthMm, facePid = s.FacePid }).ToList(),
                    };
                })
                .ToList();

            // diameterWindowMm converts the effective radii back to diameters, so it shows the
            // default window even when no bounds were passed. countAfterFilter counts unfilled
            // holes in the unfiltered probe list whether or not the filter was requested. The note
            // gains an explanation when unfilledOnly was asked for on a part.
            var payload = new
            {
                isAssembly,
                componentsScanned = probe.ComponentsScanned,
                cylindricalFacesScanned = probe.CylindricalFacesScanned,
                complete = probe.Complete,
                diameterWindowMm = new
                {
                    min = MeasurementPrecision.LengthMm(options.MinHoleRadiusMm * 2.0),
                    max = MeasurementPrecision.LengthMm(options.MaxHoleRadiusMm * 2.0),
                    note = "Only cylindrical faces INSIDE this diameter window are classified as holes. A larger bore (or a smaller one) is not absent from the model — it is outside the window and was never counted. Widen it with minDiameterMm / maxDiameterMm before concluding a part has no large bore.",
                },
                // Skipped faces and unscanned components both bias the answer low — say so rather than guess.
                facesSkipped = probe.FacesSkipped > 0 ? probe.FacesSkipped : (int?)null,
                unscannedComponents = probe.UnscannedComponents is { Count: > 0 } ? probe.UnscannedComponents : null,
                totalCount = holes.Count,
                distinctCount = distinctHoles.Count,
                distinctHoles,
                countBeforeFilter = probe.Holes.Count,
                filter = unfilledOnly && isAssembly ? "unfilledOnly" : null,
                countAfterFilter = isAssembly ? probe.Holes.Count(h => h.Unfilled) : (int?)null,
                holes = mapped,
                note = probe.Note + (unfilledOnly && !isAssembly
                    ? " 'unfilledOnly' was ignored: occupancy needs a second component, so it has no meaning in a part and every hole is listed."
                    : ""),
                _hint = isAssembly
                    ? "Holes are classified from cylindrical faces; editStrategy (HoleWizard / SimpleHole / CircleSketch / RevolveRadialDim / Unsupported) says how to resize. Prefer edit_hole_batch for 'all holes +N%'. 'unfilled' means no coaxial shaft occupies the bore. featureName is the seed to edit."
                    : "Holes are classified from cylindrical faces. editStrategy names the resize path. For casual 'increase the holes by 10%' use edit_hole_batch — do not ask the user for feature names. Unsupported means no parametric lever (imported / dumb solid).",
            };
            // Null-valued fields are omitted, so optional fields such as facesSkipped, filter or
            // unscannedComponents are simply absent when they do not apply.
            return JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                WriteIndented = false,
            });
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, but the caller receives only its message.
            Logger.Error($"[Probe] find_holes failed: {ex.Message}", ex);
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    /// <summary>
    /// The shape signature gets the document type and part flag from here; this path has no catch,
    /// so any exception reaches the caller.
    /// </summary>
    private string HandleGetShapeSignature(IModelDoc2 doc) =>
        ShapeSignatureProbe.Read(doc, ComInteropHelpers.SwDocumentType(doc), DocumentContext.IsPart(doc));

    // A selection result fails on a non-empty error or on success == false; its resolution hint is passed on.
    internal static bool SelectionSucceeded(string selectionJson, out string? error, out string? resolution)
    {
        // Both outs are set to null first so that they are defined on every return path, including
        // the catch.
        error = null;
        resolution = null;
        try
        {
            // A null parse result means the text was not a readable JSON object; the parsed
            // document is disposed when the method exits.
            using var doc = ToolResultJson.TryParseRootObject(selectionJson);
            if (doc == null) { error = "selection result unreadable"; return false; }
            // The resolution hint is read before the checks so it is passed back even when the
            // selection failed.
            if (doc.RootElement.TryGetProperty("resolution", out var resEl) && resEl.ValueKind == JsonValueKind.String)
                resolution = resEl.GetString();
            // A whitespace-only error counts as no error.
            var e = doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(err.GetString())
                ? err.GetString() : null;
            // ok is true only when success is present and literally false; a missing success or a
            // true value does not fail the check.
            var ok = doc.RootElement.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.False;
            // An error string takes precedence over success false: {"error":"x","success":false}
            // yields "x", {"success":false} yields the resolve message, and {} or {"success":true}
            // returns true.
            if (e != null) { error = e; return false; }
            if (ok) { error = "entity did not resolve to a selectable object"; return false; }
            return true;
        }
        catch { error = "selection result unreadable"; return false; }
    }

    /// <summary>
    /// When no resolution hint was given, the caller gets a generic pointer to the listing tools
    /// instead.
    /// </summary>
    internal static string SelectionFailureTail(string? resolution) =>
        !string.IsNullOrWhiteSpace(resolution) ? resolution! : "Check the pid/name via list_features or locate_face.";

    // IMeasure reports a NEGATIVE SENTINEL for every quantity that does not apply to the selection
    // (length/area/perimeter are -1, the delta vector is {-1,-1,-1}, normal distance is -1), and every one of
    // them is a MAGNITUDE. So "not null" is not "measured": a negative value, a NaN, or an infinity is a
    // not-applicable marker and must never be returned as a dimension.
    internal static bool IsFiniteNumber(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    // Reported magnitudes must be finite and non-negative.
    internal static bool IsRealMagnitude(double v) => v >= 0 && IsFiniteNumber(v);

    /// <summary>
    /// The arc option is set by reflection on the measure object; any failure, for example a
    /// missing property, yields "unknown" and the measurement goes on with whatever arc option is
    /// in effect.
    /// </summary>
    private static string PinArcOption(object measure)
    {
        // Pins ArcOption to 0 (centre-to-centre). Returns the label recorded in the result, or "unknown".
        try { measure.GetType().InvokeMember("ArcOption", BindingFlags.SetProperty, null, measure, new object[] { 0 }); return ArcConditionCentreToCentre; }
        catch { return "unknown"; }
    }

    // A delta of exactly -1 on ALL THREE axes is the not-applicable marker, not a vector.
    internal static bool DeltasAreNotApplicable(double dx, double dy, double dz) =>
        dx == -1 && dy == -1 && dz == -1;

    // Deltas are real geometry: each FINITE, and not the all-axes not-applicable marker.
    internal static bool DeltasAreMeasured(double dx, double dy, double dz) =>
        IsFiniteNumber(dx) && IsFiniteNumber(dy) && IsFiniteNumber(dz) && !DeltasAreNotApplicable(dx, dy, dz);

    // A closest point arrives as an array of doubles (or objects) in metres; returned in mm, or null.
    internal static double[]? ClosestPointMm(object? point)
    {
        // Accepts either a double[] directly or an object array of at least three items, each
        // converted with NumberTokens.Read; any other shape gives null.
        var arr = point as double[] ?? (point as object?[] is { Length: >= 3 } os
            ? Array.ConvertAll(os, v => NumberTokens.Read(v)) : null);
        // Fewer than three coordinates means no point; only the first three are used.
        if (arr is not { Length: >= 3 }) return null;
        // Metres become millimetres, so (0.01, 0, 0.025) m is reported as (10, 0, 25) mm.
        return MeasurementPrecision.LengthMmFromMeters(arr[0], arr[1], arr[2]);
    }

    /// <summary>
    /// Writes into the shared result and measured list only on success; every failure returns
    /// silently so the IMeasure values already gathered still stand.
    /// </summary>
    private static void AddMinimumDistance(IModelDoc2 doc, ISelectionMgr? selMgr, int selCount,
        Dictionary<string, object?> result, List<string> measured)
    {
        // A single entity is its OWN closest distance (0) — never report that as a measurement.
        if (selMgr == null || selCount != 2) return;

        object? entityA;
        object? entityB;
        // Selection indexes are 1-based and mark -1 takes items regardless of mark, so these are
        // the first and second selected entities.
        try { entityA = selMgr.GetSelectedObject6(1, -1); entityB = selMgr.GetSelectedObject6(2, -1); }
        catch { return; }
        if (entityA == null || entityB == null) return;

        object? pointA = null;
        object? pointB = null;
        double distanceM;
        // ClosestDistance returns metres and fills the two out parameters with the closest points.
        try { distanceM = doc.ClosestDistance(entityA, entityB, out pointA, out pointB); }
        catch { return; }

        // The same magnitude rule as IsRealMagnitude, written inline; an exact 0 for touching
        // entities is kept.
        if (double.IsNaN(distanceM) || double.IsInfinity(distanceM) || distanceM < 0) return;

        // 0.0125 m is stored as 12.5 mm.
        result["minDistanceMm"] = MeasurementPrecision.LengthMmFromMeters(distanceM);
        measured.Add("minDistanceMm");

        var closestA = ClosestPointMm(pointA);
        var closestB = ClosestPointMm(pointB);
        // The points are reported only as a pair; the distance remains even when either point
        // cannot be read.
        if (closestA == null || closestB == null) return;
        result["closestPointAMm"] = closestA;
        result["closestPointBMm"] = closestB;
        measured.Add("closestPointAMm");
        measured.Add("closestPointBMm");
    }

    private string HandleMeasureDistance(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
    {
        try
        {
            // Each entity reference is a nested dictionary in the same form that set_selection
            // accepts.
            var entityA = GetNestedInput(input, "entityA");
            var entityB = GetNestedInput(input, "entityB");
            // The allowed combinations are both entities, entityA alone, or neither; entityB alone
            // is refused before anything is selected.
            if (entityB != null && entityA == null)
                return JsonSerializer.Serialize(new
                {
                    error = "measure_distance: entityB requires entityA. " +
                            "Provide both (distance/angle between them), only entityA (its length/area), or neither " +
                            "(measure the current selection).",
                });

            // Take a snapshot of the selection and put it back afterwards so the measurement does not change
            // the selection the user (or the next tool) sees.
            using var selectionGuard = entityA != null
                ? SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged)
                : null;

            // Resolve the references FIRST so the response reflects the selection this call produced.
            if (entityA != null)
            {
                // The selection guard above exists only when entityA is given, so measuring the
                // current selection leaves it untouched; otherwise the selection is restored when
                // the guard is disposed at method exit. entityA is copied with append false, which
                // replaces the current selection.
                var selA = new Dictionary<string, object>(entityA) { ["append"] = false };
                // A failed selection returns before measuring, and the guard still restores the
                // earlier selection.
                if (!SelectionSucceeded(HandleSetSelection(doc, selA), out var errA, out var resA))
                    return JsonSerializer.Serialize(new { error = $"measure_distance: could not select entityA ({errA}). " + SelectionFailureTail(resA) });
                if (entityB != null)
                {
                    // append true adds entityB as the second selected item, so this call leaves
                    // one or two entities selected.
                    var selB = new Dictionary<string, object>(entityB) { ["append"] = true };
                    if (!SelectionSucceeded(HandleSetSelection(doc, selB), out var errB, out var resB))
                        return JsonSerializer.Serialize(new { error = $"measure_distance: could not select entityB ({errB}). " + SelectionFailureTail(resB) });
                }
            }

            // The manager may be null if the cast fails; the count then stays 0.
            var selMgr = doc.SelectionManager as ISelectionMgr;
            var selCount = 0;
            // A failed count is treated as zero, which leads to the nothing-selected error.
            try { selCount = selMgr?.GetSelectedObjectCount2(-1) ?? 0; } catch { /* ignore */ }
            if (selCount == 0)
                return JsonSerializer.Serialize(new
                {
                    error = "Nothing selected. Pass entityA/entityB references directly, or select " +
                            "1 entity (length/area) or 2 entities (distance/angle) via set_selection / " +
                            "select_entity_by_geometry / locate_face first.",
                    selectedCount = 0,
                });

            var ext = doc.Extension;
            // CreateMeasure is called late-bound; a missing extension or a failed call gives null
            // and an error that includes the selection count.
            var measure = ext == null ? null : ComInteropHelpers.SafeInvokeObject(ext, "CreateMeasure");
            if (measure == null)
                return JsonSerializer.Serialize(new { error = "Measure tool unavailable in this SolidWorks session.", selectedCount = selCount });

            // The arc option is set before Calculate so it applies to this calculation.
            var arcCondition = PinArcOption(measure);

            var calculated = false;
            try
            {
                // Calculate is called with a single null argument and its return value converted
                // to bool. An exception leaves calculated false, but the properties are still
                // read, because the readback decides what was measured.
                var calcObj = measure.GetType().InvokeMember("Calculate",
                    BindingFlags.InvokeMethod, null, measure, new object?[] { null });
                calculated = Convert.ToBoolean(calcObj);
            }
            catch
            {
                /* readback decides */
            }

            // The arcCondition label records whether the centre-to-centre option was actually set.
            var result = new Dictionary<string, object?>
            {
                ["selectedCount"] = selCount,
                ["calculated"] = calculated,
                ["arcCondition"] = arcCondition,
                // Getting the unit system wrong while the numbers are right is an equal failure: this is how a
                // machine in inches gets measurements an operator then feeds into work expecting millimetres.
                ["frame"] = MeasurementFrame.ForDocument(doc),
            };
            var measured = new List<string>();
            // Each length is read as a property first and, if that yields null, as a method call
            // with the same name.
            void AddLen(string key, string prop)
            {
                var v = ComInteropHelpers.SafeGetPropertyDouble(measure!, prop)
                     ?? ComInteropHelpers.SafeInvokeDouble(measure!, prop);
                // Every IMeasure quantity has a -1 "not applicable" sentinel; a magnitude that is
                // negative, NaN, or infinite is NOT a measurement and must never become a dimension.
                if (v is not { } metres || !IsRealMagnitude(metres)) return;
                // The reference-frame contract: the raw metres are the SDK's SI values, the Mm fields are the
                // substrate's single canonical length unit. A caller must never have to guess which frame a
                // number is in.
                result[key + "M"] = metres;
                // A Distance of 0.025 m adds distanceM 0.025 and distanceMm 25; only the Mm key
                // name goes into the measured list.
                result[key + "Mm"] = MeasurementPrecision.LengthMmFromMeters(metres);
                measured.Add(key + "Mm");
            }
            // Each quantity is tried independently, and one that does not apply is simply absent
            // from the result.
            AddLen("distance", "Distance");
            AddLen("normalDistance", "NormalDistance");
            AddLen("centerDistance", "CenterDistance");
            AddLen("length", "Length");
            AddLen("perimeter", "Perimeter");

            // TotalArea is tried only when Area yields null; a negative Area does not fall back
            // and is then rejected by the magnitude check.
            var area = ComInteropHelpers.SafeGetPropertyDouble(measure, "Area")
                       ?? ComInteropHelpers.SafeGetPropertyDouble(measure, "TotalArea");
            if (area is { } areaM2 && IsRealMagnitude(areaM2))
            {
                result["areaM2"] = areaM2;
                result["areaMm2"] = MeasurementPrecision.AreaMm2FromSquareMeters(areaM2);
                measured.Add("areaMm2");
            }

            // The angle is read only as a property; a negative sentinel or non-finite value is
            // dropped.
            if (ComInteropHelpers.SafeGetPropertyDouble(measure, "Angle") is { } angleRad && IsRealMagnitude(angleRad))
            {
                result["angleRad"] = angleRad;
                result["angleDeg"] = MeasurementPrecision.AngleDegFromRadians(angleRad);
                measured.Add("angleDeg");
            }

            // The closest-distance solve runs after the IMeasure reads and only when exactly two
            // entities are selected.
            AddMinimumDistance(doc, selMgr, selCount, result, measured);

            // Deltas are kept only next to a distance-type field, so a single edge that yields
            // only a length gets no delta vector.
            var hasCenterline = measured.Contains("distanceMm") || measured.Contains("normalDistanceMm")
                                || measured.Contains("centerDistanceMm") || measured.Contains("minDistanceMm");
            var dx = ComInteropHelpers.SafeGetPropertyDouble(measure, "DeltaX");
            var dy = ComInteropHelpers.SafeGetPropertyDouble(measure, "DeltaY");
            // The deltas are read as properties only; any one missing suppresses the whole vector.
            var dz = ComInteropHelpers.SafeGetPropertyDouble(measure, "DeltaZ");
            // All three deltas must be present AND real, or no vector is reported.
            if (hasCenterline && dx != null && dy != null && dz != null &&
                DeltasAreMeasured(dx.Value, dy.Value, dz.Value))
            {
                // Each axis is converted on its own, so deltas of (0.01, 0, -0.005) m become x 10,
                // y 0, z -5 mm; negative deltas are allowed here, unlike the magnitudes.
                result["deltaMm"] = new Dictionary<string, double>
                {
                    ["x"] = MeasurementPrecision.LengthMmFromMeters(dx.Value),
                    ["y"] = MeasurementPrecision.LengthMmFromMeters(dy.Value),
                    ["z"] = MeasurementPrecision.LengthMmFromMeters(dz.Value),
                };
                measured.Add("deltaMm");
            }
            // measuredFields lists the millimetre, degree and closest-point keys that passed the
            // checks, which lets a caller tell a real value from an absent one.
            result["measuredFields"] = measured;

            // A selection with no usable field is an error, not a success.
            if (measured.Count == 0)
                return JsonSerializer.Serialize(new
                {
                    error = "measure_distance produced NO usable measurement for this selection — every IMeasure " +
                            "property returned its -1 'not applicable' sentinel and the minimum-distance solve did " +
                            "not converge either. Nothing here is a number you can report. Check the selection " +
                            "actually landed on the entities you intended (get_selection): distance/angle need TWO " +
                            "entities, length/area need ONE. For a wall thickness between coaxial cylinders the " +
                            "radii from get_body_topology are exact and the subtraction is arithmetic.",
                    selectedCount = selCount, calculated,
                    measuredFields = Array.Empty<string>(),
                });

            // Serialized with default options, so the dictionary keys appear exactly as written
            // above.
            return JsonSerializer.Serialize(result);
        }
        catch (Exception ex)
        {
            // Unlike find_holes, this failure is not logged; only the message is returned.
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }
}
