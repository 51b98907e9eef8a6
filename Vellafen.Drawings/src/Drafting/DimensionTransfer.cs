using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// What a drawing resolves to, carried back from the reference to the next model that resembles it, so
/// the drafting procedure's inference is replaced by the dimensioning that actually produced that
/// drawing rather than beside it.
/// </summary>
/// <remarks>
/// <para>
/// Each dimension is broken into a recipe - which kind of dimension, on which named feature - and
/// resolved against the model's own geometry rather than being pasted in by position.
/// </para>
/// <para>
/// The reference's sheet, notes, tables and view positions are carried along as a replay, which is
/// offered as exact only when enough of the reference's dimensions belong to this model.
/// </para>
/// </remarks>
public static class DimensionTransfer
{
    /// <summary>A value within this of the other counts as equal.</summary>
    public const double ValueToleranceMm = 0.05;

    /// <summary>
    /// The share of a reference's dimensions that must resolve on a model before what its drafting
    /// produced is said to be what was dimensioned here.
    /// </summary>
    /// <remarks>
    /// Below it the reference has not measured this part and transfer stops rather than placing one
    /// dimension: a few of a reference's dimensions will fit a part that is a different part, and the
    /// drawing would then read as dimensioned and was not.
    /// </remarks>
    public const double MinimumCorrespondence = 0.5;

    /// <summary>
    /// The share of a reference's dimensions that must resolve on a model before the procedure bows out
    /// of dimensioning there.
    /// </summary>
    /// <remarks>
    /// The procedure supplies no additional value dimensions of its own measured geometry
    /// (dimension_procedure.md "What supplies the value"); added they would beset the set the reference
    /// measured with figures it derived another way.
    /// </remarks>
    public const double StrongCorrespondence = 0.8;

    public static DimensionTransferReport Apply(
        DrawingProgram program, ModelGeometryIndex geometry, StandardRule rule, string modelFile)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(geometry);

        // A missing rule, a non-array value or an empty array all mean there is no reference to
        // transfer, and the result is null rather than an empty report.
        if (rule?.Value is not JsonArray references || references.Count == 0)
        {
            return null;
        }

        var candidates = references.OfType<JsonObject>()
                                   .Select(r => (drawing: r, score: Correspondence(r, geometry, modelFile)))
                                   .OrderByDescending(x => x.score)
                                   .ToArray();
        // candidates is ordered by score, so this is the best-scoring reference. When no reference
        // is a JSON object, the default tuple has a null drawing and the method returns null.
        var choice = candidates.FirstOrDefault();
        if (choice.drawing is null || choice.score < MinimumCorrespondence)
        {
            return null;
        }

        var drawing = choice.drawing["drawing"]?.GetValue<string>() ?? "the reference";
        // The replay is set from the chosen reference before any dimension is resolved. Its Exact
        // flag may be cleared further down once the transferred share is known.
        program.Replay = ReplayOf(choice.drawing, choice.score, rule.Id, drawing);

        var records = choice.drawing["dimensions"] is JsonArray dims
                          ? dims.OfType<JsonObject>().Select(Parse).Where(r => r is not null).ToArray()
                          : [];

        // Sync each dimension the reference records into the same one the model has. The record says
        // which feature a dimension is anchored on, so "this model's dimension" is found by what it is
        // dimensioning rather than by what its geometry happens to be called here.
        var claimed = new HashSet<DimensionIntent>();
        // n counts every parsed record, including skipped ones, so transferred ids stay tied to
        // the record's position. For example, the third record gives "ref-3" even when the first
        // two were skipped.
        int synced = 0, added = 0, skipped = 0, n = 0;

        foreach (var record in records)
        {
            n++;
            var fitted = Resolve(record, geometry);
            if (fitted is null)
            {
                skipped++;
                continue;
            }

            var (kind, axis, feature, featureKind, value) = fitted.Value;

            // The transferred intent is placed on the same sheet the reference put it on, around the
            // view that sheet placed it on.
            var view = program.Views.FirstOrDefault(
                           v => v.Direction == record.View && v.Section is null && v.Detail is null)
                       ?? program.Views.FirstOrDefault(v => v.Role == record.View);

            // Each program dimension can be claimed by at most one record. Two reference
            // dimensions of the same kind and value therefore sync onto two different intents, or
            // the second is added, rather than both landing on one intent.
            var owned = program.Dimensions.FirstOrDefault(
                i => !claimed.Contains(i) && Same(i, kind, axis, feature, value));

            var step = new ProgramStep
            {
                Source = "rule",
                RuleId = rule.Id,
                Rationale = $"as drawn on {drawing} ({record.Id})"
            };

            if (owned is not null)
            {
                claimed.Add(owned);
                synced++;

                if (view is not null)
                {
                    owned.View = view.Id;
                }

                // The reference's text position always replaces the intent's, even when the record
                // had none, in which case it is null.
                owned.TextAtMm = record.TextAtMm;
                owned.Step = step;
                continue;
            }

            // A dimension that matched an existing intent is kept even without a view, since that
            // intent already has one. A new dimension needs a view to be placed on.
            if (view is null)
            {
                // The reference dimensioned a view this program has no sheet placeholder for.
                skipped++;
                continue;
            }

            // The model has the geometry but this program places no dimension there, so the
            // reference's dimension is added on the matching view.
            var intent = new DimensionIntent
            {
                Id = $"{TransferredPrefix}{n}",
                Kind = kind,
                Feature = feature,
                FeatureKind = featureKind,
                View = view.Id,
                Axis = axis,
                ValueMm = value,
                TextAtMm = record.TextAtMm,
                Step = step
            };
            program.Dimensions.Add(intent);
            claimed.Add(intent);
            added++;
        }

        // Whether enough of the reference was transferred for it to speak for this model.
        var transferred = synced + added;
        // The count here includes dimensions added to the program, not only those matched, so a
        // model that the procedure left mostly undimensioned can still reach the strong share.
        var enough = TransferredEnoughToSpeakForThisModel(transferred, records.Length);

        // At a strong correspondence with enough transferred, the procedure bows out of dimensioning
        // where the reference has no dimension: what the reference left undimensioned is left out here
        // too.
        var dropped = 0;
        // The surplus is removed only when both the correspondence score and the transferred share
        // reach StrongCorrespondence. A high score with few placements leaves the procedure's own
        // dimensions in place, because removing them would strip a drawing the reference does not
        // actually cover.
        if (choice.score >= StrongCorrespondence && enough)
        {
            // The list is materialised with ToList before anything is removed, since removing from
            // program.Dimensions while enumerating a lazy query over it would throw.
            var surplus = program.Dimensions.Where(i => !claimed.Contains(i)).ToList();
            foreach (var intent in surplus)
            {
                program.Dimensions.Remove(intent);
            }

            dropped = surplus.Count;
            if (dropped > 0)
            {
                program.Markers.Add(new ProgramMarker
                {
                    Code = "dimension.reference_omits",
                    Message = $"{dropped} dimension(s) the drafting procedure would add are not on '{drawing}' and were left out to match it: " +
                              string.Join(", ", surplus.Select(e => $"{e.Kind} {e.ValueMm:0.##} on {e.Feature ?? "the envelope"}")) + "."
                });
            }
        }
        else if (choice.score >= StrongCorrespondence && records.Length > 0)
        {
            // A strong correspondence whose dimensions did not mostly transfer is reported, and the
            // drafting procedure's own dimensions stand.
            program.Markers.Add(new ProgramMarker
            {
                Code = "dimension.reference_did_not_transfer",
                Message = $"Only {transferred} of the {records.Length} dimension(s) on '{drawing}' could be placed on " +
                          $"this model, so what it leaves undimensioned says nothing about this one and the drafting " +
                          $"procedure's {program.Dimensions.Count - transferred} dimension(s) stand."
            });
        }

        // An exact replay copies the reference's view positions and scales, which only holds when its
        // dimensions belong to this model.
        if (program.Replay is { Exact: true } && !enough)
        {
            program.Replay.Exact = false;
            program.Markers.Add(new ProgramMarker
            {
                Code = "replay.not_this_model",
                Message = $"'{drawing}' was taken as an exact replay, but only {transferred} of its {records.Length} " +
                          "dimension(s) belong to this model, so its view positions and per-view scales are not copied " +
                          "onto it; the drawing is laid out to its own size instead.",
            });
        }

        program.Rationale.Add(
            $"dimensions transferred from {drawing} (correspondence {choice.score:0.00}): " +
            $"{synced} matched, {added} added, {dropped} dropped, {skipped} skipped");

        return new DimensionTransferReport(drawing, choice.score, synced, added, dropped, skipped);
    }

    private const string TransferredPrefix = "ref-";

    /// <summary>
    /// Whether enough of a reference's dimensions resolved on this model for what its drafting produced
    /// to be said to be what was dimensioned here.
    /// </summary>
    public static bool TransferredEnoughToSpeakForThisModel(int transferred, int records)
        => records > 0 && transferred >= records * StrongCorrespondence;

    private static double[] Point(JsonNode node)
    {
        if (node is JsonArray { Count: >= 2 } a
            && Number(a[0]) is { } x
            && Number(a[1]) is { } y)
        {
            return [x, y];
        }

        return null;
    }

    private static double? Number(JsonNode node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        // A JSON number may be stored as double, int or long. Each is tried in turn so that
        // integral values in the reference are not rejected.
        if (value.TryGetValue(out double d))
        {
            return d;
        }

        if (value.TryGetValue(out int i))
        {
            return i;
        }

        if (value.TryGetValue(out long l))
        {
            return l;
        }

        return null;
    }

    /// <summary>
    /// The sheet a reference ordered - its paper, notes, tables, views, section lines and details -
    /// carried onto the program as a replay.
    /// </summary>
    /// <remarks>
    /// Only a strong correspondence is offered as an exact replay; every lesser one is still laid out.
    /// </remarks>
    private static ReferenceReplay ReplayOf(JsonObject reference, double score, string ruleId, string drawing)
    {
        var sheet = reference["sheet"] as JsonObject;
        var replay = new ReferenceReplay
        {
            Reference = drawing,
            Model = reference["model"]?.GetValue<string>(),
            Score = score,
            RuleId = ruleId,
            PaperSize = sheet?["paperSize"]?.GetValue<string>(),
            SheetWidthMm = Number(sheet?["widthMm"]),
            SheetHeightMm = Number(sheet?["heightMm"]),
            Scale = Number(sheet?["scale"]),
            Exact = score >= StrongCorrespondence,
        };

        foreach (var note in (reference["notes"] as JsonArray ?? []).OfType<JsonObject>())
        {
            replay.Notes.Add(new ReplayNote
            {
                Text = note["text"]?.GetValue<string>() ?? "",
                PositionMm = Point(note["positionMm"]),
            });
        }

        foreach (var table in (reference["tables"] as JsonArray ?? []).OfType<JsonObject>())
        {
            replay.Tables.Add(new ReplayTable
            {
                Type = table["type"]?.GetValue<string>() ?? "",
                Title = table["title"]?.GetValue<string>(),
                PositionMm = Point(table["positionMm"]),
                Anchored = table["anchored"] is JsonValue a && a.TryGetValue(out bool flag) ? flag : null,
                Columns = (table["columns"] as JsonArray ?? [])
                    .Select(c => c?.GetValue<string>() ?? "")
                    .Where(c => c.Length > 0)
                    .ToList(),
            });
        }

        foreach (var view in (reference["views"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var position = Point(view["positionMm"]);

            var shown = new ReplayView
            {
                Name = view["name"]?.GetValue<string>() ?? "",
                Direction = view["direction"]?.GetValue<string>() ?? "",
                Type = view["type"]?.GetValue<string>() ?? "",
                BaseView = view["baseView"]?.GetValue<string>(),
                PositionMm = position,
                Scale = Number(view["scale"]),
            };

            foreach (var line in (view["sectionLines"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var coords = (line["lineViewMm"] as JsonArray ?? [])
                    .Select(Number).ToList();
                // A section line needs four numbers, taken as two points. Any extra numbers are
                // dropped, and a line with a non-numeric entry is skipped whole rather than kept
                // in part.
                if (coords.Count < 4 || coords.Any(c => c is null))
                {
                    continue;
                }

                shown.SectionLines.Add(new ReplaySectionLine
                {
                    Label = line["label"]?.GetValue<string>(),
                    LineViewMm = coords.Take(4).Select(c => c!.Value).ToArray(),
                });
            }

            if (view["detail"] is JsonObject detail)
            {
                var center = Point(detail["centerViewMm"]);
                // A detail is kept only when both the centre and the radius parse. Otherwise the
                // view is replayed without one.
                if (center is not null && Number(detail["radiusViewMm"]) is { } radius)
                {
                    shown.Detail = new ReplayDetail
                    {
                        CenterViewMm = center,
                        RadiusViewMm = radius,
                        Labels = (detail["labels"] as JsonArray ?? [])
                            .Select(l => l?.GetValue<string>() ?? "")
                            .Where(l => l.Length > 0)
                            .ToList(),
                    };
                }
            }

            replay.Views.Add(shown);
        }

        return replay;
    }

    private static ReferenceDimension Parse(JsonObject node)
    {
        // A record without a numeric valueMm cannot be matched by value and is dropped before any
        // counting.
        if (Number(node["valueMm"]) is not { } value)
        {
            return null;
        }

        double[] text = null;
        if (node["textAtMm"] is JsonArray { Count: >= 2 } a
            && Number(a[0]) is { } tx
            && Number(a[1]) is { } ty)
        {
            text = [tx, ty];
        }

        return new ReferenceDimension(
            Id: node["id"]?.GetValue<string>() ?? "",
            View: node["view"]?.GetValue<string>() ?? "",
            Type: node["type"]?.GetValue<string>(),
            ValueMm: value,
            Diametric: node["diametric"]?.GetValue<bool>() == true,
            HoleCallout: node["holeCallout"]?.GetValue<bool>() == true,
            ModelItem: node["modelItem"]?.GetValue<bool>() == true,
            OwningFeature: node["owningFeature"]?.GetValue<string>(),
            Axis: Number(node["axis"]) is { } ax ? (int)ax : null,
            Features: (node["features"] as JsonArray ?? [])
                .Select(x => x?.GetValue<string>() ?? "")
                .Where(x => x.Length > 0)
                .ToList(),
            FeatureTypes: (node["featureTypes"] as JsonArray ?? [])
                .Select(x => x?.GetValue<string>() ?? "")
                .Where(x => x.Length > 0)
                .ToList(),
            TextAtMm: text);
    }

    /// <summary>
    /// The names a model's geometry records carry: a size_*, location or radius dimension anchors on one,
    /// so whether two parts resemble each other is whether these sets meet.
    /// </summary>
    private static HashSet<string> TargetFeatureNames(ModelGeometryIndex geometry)
    {
        var features = new HashSet<string>(StringComparer.Ordinal);
        foreach (var feature in geometry.Features)
        {
            if (!string.IsNullOrEmpty(feature.Name))
            {
                features.Add(feature.Name);
            }
        }

        foreach (var hole in geometry.Holes)
        {
            if (!string.IsNullOrEmpty(hole.FeatureName))
            {
                features.Add(hole.FeatureName);
            }
        }

        foreach (var cylinder in geometry.Cylinders)
        {
            if (!string.IsNullOrEmpty(cylinder.OwningFeature))
            {
                features.Add(cylinder.OwningFeature);
            }
        }

        return features;
    }

    /// <summary>
    /// How far the model accounts for a drawing's <i>dimensions</i>: 1 when the reference was drawn of
    /// the same model file, otherwise the lesser of the share of the dimensions' named features the
    /// model has and the share of their values the model measures.
    /// </summary>
    /// <remarks>
    /// Dimensions rather than anything else, because the dimensions are what the transfer moves on. The
    /// line work and the tables say what a reference drew and claim nothing about this part.
    /// </remarks>
    public static double Correspondence(JsonObject reference, ModelGeometryIndex geometry, string modelFile)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(geometry);

        var model = reference["model"]?.GetValue<string>();
        // File names are compared without their folders and without case. A reference drawn of the
        // same part file in another folder still scores 1 and skips the feature and value checks.
        if (!string.IsNullOrEmpty(model)
            && !string.IsNullOrEmpty(modelFile)
            && string.Equals(Path.GetFileName(model), Path.GetFileName(modelFile), StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        var dimensions = reference["dimensions"] as JsonArray ?? [];
        var records = dimensions.OfType<JsonObject>().ToList();

        // Anchored on this model or not: a record names the feature it dimensioned, and whether the two
        // part lists meet is whether that feature exists here too. What the model is decides, not
        // whether measured values happen to resemble each other across parts.
        var named = (
            from d in records
            from f in (d["features"] as JsonArray ?? []).Select(x => x?.GetValue<string>())
                     .Append(d["owningFeature"]?.GetValue<string>())
            where !string.IsNullOrEmpty(f)
            select f).Distinct(StringComparer.Ordinal).ToList();
        // A reference that names no features cannot be shown to be anchored on this model, so it
        // scores 0 whatever its values.
        if (named.Count == 0)
        {
            return 0;
        }

        var targetFeatures = TargetFeatureNames(geometry);
        // Example: the reference names 4 distinct features and 3 of them exist here, which gives
        // an overlap of 0.75.
        var overlap = (double)named.Count(targetFeatures.Contains) / named.Count;

        // And whether the <i>values</i> agree: the same named feature at a different size is a
        // different part. A dimension is only for the model if its value is one of the model's - an
        // overall extent, a feature's extent, a hole or a cylinder.
        var values = records
                     .Select(d => Number(d["valueMm"]))
                     .Where(v => v is > 0)
                     .Select(v => v!.Value)
                     .ToList();
        if (values.Count == 0)
        {
            // With no positive values recorded, only the feature overlap can be judged.
            return overlap;
        }

        var measurable = MeasurableValues(geometry);
        if (measurable.Count == 0)
        {
            // Values recorded but none in the model's metrics: nothing here agrees with them.
            return 0;
        }

        // Values are compared against every model measurement regardless of kind, so a hole depth
        // can account for a linear dimension.
        double matched = values.Count(v => measurable.Any(m => Math.Abs(m - v) <= ValueToleranceMm));
        // The lesser share decides. Example: an overlap of 0.75 and 6 of 8 values matched (0.75)
        // gives 0.75, while an overlap of 1.0 with 2 of 8 values matched gives 0.25.
        return Math.Min(overlap, matched / values.Count);
    }

    /// <summary>
    /// Every dimensional value the model's integration reports: the envelope per axis, each feature's
    /// extent per axis, every hole's diameter and depth, every cylinder's diameter.
    /// </summary>
    private static List<double> MeasurableValues(ModelGeometryIndex geometry)
    {
        var values = new List<double>();

        if (geometry.Envelope is { } envelope)
        {
            foreach (var axis in GeometryAxis.All)
            {
                values.Add(DraftingGeometry.Span(envelope, axis));
            }
        }

        foreach (var feature in geometry.Features)
        {
            if (feature.Extents is { } extents)
            {
                foreach (var axis in GeometryAxis.All)
                {
                    values.Add(DraftingGeometry.Span(extents, axis));
                }
            }
        }

        foreach (var hole in geometry.Holes)
        {
            values.Add(hole.DiameterMm);
            if (hole.DepthMm is { } depth)
            {
                values.Add(depth);
            }
        }

        foreach (var cylinder in geometry.Cylinders)
        {
            values.Add(2 * cylinder.RadiusMm);
        }

        // Zero spans and sizes are left out so they cannot match anything.
        return values.Where(v => v > 0).ToList();
    }

    /// <summary>
    /// Recipes a reference dimension as what the present drafting procedure (dimension_procedure.md)
    /// would place for a geometry, or null when it cannot be placed on the model.
    /// </summary>
    /// <remarks>
    /// Hole callouts, diameters, radii and angles carry over on the features the record names; a linear
    /// distance becomes an overall size, a pitch or location between holes, or a feature's size, and is
    /// left out when no axis of the model resolves it.
    /// </remarks>
    private static (string Kind, int? Axis, string Feature, string FeatureKind, double Value)? Resolve(
        ReferenceDimension record, ModelGeometryIndex geometry)
    {
        // The checks below are ordered: callout, diameter, radius, angle, then linear. A record
        // that is both a hole callout and diametric is always resolved as a callout.
        var value = record.ValueMm;
        var envelope = geometry.Envelope;

        // A callout is, structurally, the size it names: what it names is the named hole's when the
        // record lists it and another hole's of the same size otherwise.
        if (record.HoleCallout)
        {
            var calloutHole = HoleFeature(record, geometry, value);
            if (calloutHole is null)
            {
                return null;
            }

            return ("callout", null,
                    calloutHole,
                    "hole", value);
        }

        // A diameter sizes a hole the record names or one of that size, or else a cylinder of that
        // diameter.
        if (record.Diametric || record.Type == "diameter")
        {
            // The feature kind is always "cylinder", even when the name resolved through a hole.
            var diameterFeature = HoleFeature(record, geometry, value) ?? CylinderFeature(geometry, value);
            if (diameterFeature is null)
            {
                return null;
            }

            return ("size_diameter", null,
                    diameterFeature,
                    "cylinder", value);
        }

        // A radius carries over on the first feature the record lists.
        if (record.Type is "radial" or "radius")
        {
            return ("radius", null,
                    record.Features.FirstOrDefault(),
                    record.FeatureTypes.FirstOrDefault(), value);
        }

        // An angle carries over on the first feature the record lists, held beside the step that
        // makes it and not borrowed from anywhere else.
        if (DdmDimensions.IsAnAngle(record.Type))
        {
            return ("angle", null,
                    record.Features.FirstOrDefault(),
                    record.FeatureTypes.FirstOrDefault(), value);
        }

        // Only a linear distance carries onward from here: a size of the feature it holds, a location
        // from a datum, or the overall size.
        if (record.Type is not ("linear" or null))
        {
            return null;
        }

        // A reference's own nominal is matched exactly before it is matched roughly: a record that
        // names a cylinder of its value's diameter is that cylinder's diameter.
        var nominal = record.Features
                            .Select(f => geometry.Cylinders.FirstOrDefault(
                                c => c.OwningFeature == f && Math.Abs(2 * c.RadiusMm - value) <= ValueToleranceMm))
                            .FirstOrDefault(c => c is not null)
                      ?? (record.OwningFeature is null
                              ? null
                              : geometry.Cylinders.FirstOrDefault(
                                    c => c.OwningFeature == record.OwningFeature
                                         && Math.Abs(2 * c.RadiusMm - value) <= ValueToleranceMm));
        if (nominal is not null)
        {
            return ("size_diameter", nominal.Axis is { } naxis ? DraftingGeometry.DominantAxis(naxis) : null,
                    nominal.OwningFeature, "cylinder", value);
        }

        var axis = record.Axis;
        var owner = record.OwningFeature ?? record.Features.FirstOrDefault();

        // Which axis is not always said, so a model feature's extent equal to the value is the
        // fallback, and the envelope's after it.
        if (axis is null && owner is not null && geometry.Features.FirstOrDefault(f => f.Name == owner)?.Extents is { } extents)
        {
            // When several axes have a span within tolerance of the value, the first axis in
            // GeometryAxis.All wins.
            axis = GeometryAxis.All.Cast<int?>()
                               .FirstOrDefault(a => Math.Abs(DraftingGeometry.Span(extents, a!.Value) - value) <= ValueToleranceMm);
        }

        if (axis is null && envelope is not null)
        {
            axis = GeometryAxis.All.Cast<int?>()
                               .FirstOrDefault(a => Math.Abs(DraftingGeometry.Span(envelope, a!.Value) - value) <= ValueToleranceMm);
        }

        if (axis is null)
        {
            return null;
        }

        // A value that equals the envelope span on the chosen axis is always taken as the overall
        // size, even when the record names a hole or feature.
        if (envelope is not null && Math.Abs(DraftingGeometry.Span(envelope, axis.Value) - value) <= ValueToleranceMm)
        {
            return ("overall", axis, "overall", "envelope", value);
        }

        // Record names reflect what the author saw on the drawing, but the metrics are what the model
        // reports. A pitch is between holes the model actually has, named more than once in the record.
        var holeFeatures = record.Features.Where(f => geometry.Holes.Any(h => h.FeatureName == f)).ToList();
        var featureInstances = record.Features.Count(f => geometry.Holes.Any(h => h.FeatureName == f));
        // There is a pitch when two or more listed names are holes on the model, or when the first
        // such hole name is repeated in the list.
        if (holeFeatures.Count > 0 && (featureInstances >= 2 || record.Features.Count(f => f == holeFeatures[0]) >= 2))
        {
            return ("pitch", axis, holeFeatures[0], "hole", value);
        }

        var holeInRecord = record.Features
                                 .Select(f => geometry.Holes.FirstOrDefault(h => h.FeatureName == f))
                                 .FirstOrDefault(h => h is not null);
        if (holeInRecord is not null)
        {
            return ("location", axis, holeInRecord.FeatureName, "hole", value);
        }

        // When no listed feature exists on the model, the record's own owner name is kept. The
        // intent may then name a feature that this model lacks.
        var feature = record.Features.FirstOrDefault(f => geometry.Features.Any(g => g.Name == f)) ?? owner;
        return ("size_linear", axis, feature, record.FeatureTypes.FirstOrDefault(), value);
    }

    /// <summary>
    /// The hole a dimension means: the named feature's when the reference says which hole it is on,
    /// otherwise another hole of the same diameter.
    /// </summary>
    private static string HoleFeature(ReferenceDimension record, ModelGeometryIndex geometry, double diameterMm)
    {
        var named = record.Features.Select(f => geometry.Holes.FirstOrDefault(h => h.FeatureName == f))
                          .FirstOrDefault(h => h is not null);
        if (named is not null)
        {
            return named.FeatureName;
        }

        // With no named hole, the first hole within tolerance of the value is used. This may be
        // null when none is close enough.
        return geometry.Holes.FirstOrDefault(h => Math.Abs(h.DiameterMm - diameterMm) <= ValueToleranceMm)?.FeatureName;
    }

    /// <summary>A cylinder of the wanted diameter, by the feature that owns it.</summary>
    private static string CylinderFeature(ModelGeometryIndex geometry, double diameterMm)
        => geometry.Cylinders
                   .FirstOrDefault(c => Math.Abs(2 * c.RadiusMm - diameterMm) <= ValueToleranceMm)?
                   .OwningFeature;

    /// <summary>Whether an intent already places the dimension this record is for.</summary>
    private static bool Same(DimensionIntent intent, string kind, int? axis, string feature, double value)
        => intent.Kind == kind
           && intent.ValueMm is { } v && Math.Abs(v - value) <= ValueToleranceMm
           && (axis is null || intent.Axis is null || intent.Axis == axis)
           && (kind == "overall" || feature is null || intent.Feature is null
               || string.Equals(intent.Feature, feature, StringComparison.Ordinal));

    private sealed record ReferenceDimension(
        string Id,
        string View,
        string Type,
        double ValueMm,
        bool Diametric,
        bool HoleCallout,
        bool ModelItem,
        string OwningFeature,
        int? Axis,
        IReadOnlyList<string> Features,
        IReadOnlyList<string> FeatureTypes,
        double[] TextAtMm);
}
