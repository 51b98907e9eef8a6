using System.Globalization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.HelixCreate
{
    /// <summary>
    /// Adds a <c>swHelix</c> reference curve from a single-circle sketch (<see cref="IModelDoc2.InsertHelix"/>).
    ///
    /// A helix is a <b>path</b>, not a solid: it produces no geometry by itself, and its only downstream use is
    /// handing <c>create_sweep</c> the name this tool returns so a profile can be swept around the turns to
    /// build a spring, an external thread, a lead screw, an auger or a helical rib.
    ///
    /// `InsertHelix` returns <c>void</c> and reports a refused definition the only way it can — by inserting
    /// nothing. The creation is therefore confirmed independently (a new feature must appear in the count), and
    /// once it is confirmed the built definition is read back from <c>IHelixFeatureData</c> and compared with
    /// the request. That second check is load-bearing, not a formality: SolidWorks does not fail on an
    /// out-of-range pitch or an excessive revolution count, it <i>substitutes</i> a less extreme value and
    /// builds without complaint, which is the costliest dishonest result a primitive can return.
    /// </summary>
    public sealed class HelixCreateExecutor : FeatureOperatorBase<HelixCreateSpec>
    {
        /// <summary>
        /// The tree-node <c>GetTypeName</c> a created helix carries. The new node is looked up by this type first,
        /// with the feature-count delta as the fallback.
        /// </summary>
        public const string HelixFeatureTypeName = "Helix";

        /// <summary>What the resolved sketch is, in messages that are otherwise about "profile" sketches generally.</summary>
        private const string ProfileNoun = "helix diameter circle";

        /// <inheritdoc />
        protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, HelixCreateSpec spec)
        {
            // A null document passes this check so that the base class, not this method, reports
            // the missing document.
            if (doc is null)
            {
                return PreconditionResult.Ok();
            }

            // The part check runs first so that an assembly gets its own advice rather than a
            // message about sketch edit mode.
            if (!DocumentContext.IsPart(doc))
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPart("create_helix")
                        + " A helix is a reference curve and is authored in the part that will carry the "
                        + "spring, thread, or swept feature.",
                    DocumentContext.IsAssembly(doc)
                        ? "Open the component part itself (or create one with create_new_document), build the "
                            + "helix there, then use the part in the assembly."
                        : "Open or activate a Part document, then retry.");
            }

            return DocumentContext.RequireNoActiveSketch(doc, "create_helix");
        }

        /// <inheritdoc />
        protected override IOperationResult? ValidateSpec(HelixCreateSpec spec) => HelixCreateInputNormalizer.Validate(spec);

        /// <inheritdoc />
        protected override IOperationResult ExecuteCore(IModelDoc2 doc, HelixCreateSpec spec)
        {
            // Resolve the diameter sketch, reporting WHY a named one was refused (unknown name, entity-type
            // mismatch) rather than a bare not-found.
            var resolved = SketchTreeHelper.ResolveProfileSketch(
                doc, spec.SketchName, "create_helix", ProfileNoun);
            // A refusal here is already a complete result that names the unknown sketch or the
            // entity-type mismatch, so it is passed on unchanged.
            if (resolved.Refusal is not null)
            {
                return resolved.Refusal;
            }

            // An empty choice is "free sketch missing or ambiguous". Free sketches are consumed by features, but
            // an explicit name still lets the helix reference that defining circle parametrically.
            if (string.IsNullOrWhiteSpace(resolved.SketchName))
            {
                return OperationResult.PreconditionFailed(
                    "create_helix needs a sketch holding a single circle — the circle sets the helix diameter "
                    + "and its plane normal sets the axis. The feature tree has no free sketch.",
                    "Call create_sketch with a single circle (entity type 'circle') on the plane or face the "
                        + "helix should stand on, then retry with sketchName=<that sketch>. A circle already "
                        + "consumed by another feature also works, but has to be named explicitly.");
            }

            // The whitespace check above proves this is non-empty, which is why the null-forgiving
            // operator is used.
            var sketchName = resolved.SketchName!;

            // Read the circle BEFORE the COM call. Once it exists a refused definition is indistinguishable
            // from an unsupported sketch entity, and SolidWorks never says which it was.
            if (!HelixProfileCircleReader.TryRead(doc, sketchName, out var circle, out var readError))
            {
                return OperationResult.PreconditionFailed(
                    readError
                        + " SolidWorks builds a helix only from a sketch holding exactly one circle; the circle "
                        + "sets the diameter and its plane normal sets the axis.",
                    "Author a sketch with a single circle (create_sketch, entity type 'circle') and pass its "
                        + "name.");
            }

            var requested = HelixParameters.FromSpec(spec);

            // This needs both the derived height and the circle radius, so it can only run after
            // the circle has been read. For example, a 10 mm radius tapered inward at 45° over 20
            // mm of height ends at -10 mm and is refused.
            if (TaperCollapseRefusal(requested, circle) is { } collapse)
            {
                return collapse;
            }

            // The selection is cleared first because InsertHelix acts on whatever is selected, and
            // a leftover item from an earlier call would change what it receives.
            doc.ClearSelection2(true);
            if (!SketchTreeHelper.TrySelectSketchByName(doc, doc, null, sketchName))
            {
                doc.ClearSelection2(true);
                return OperationResult.Error(
                    $"Sketch '{sketchName}' could not be selected.{SketchTreeHelper.AvailableSketchHint(doc)} "
                        + "Call list_features() to confirm the name, then retry with sketchName.");
            }

            // The guard has to capture the feature count before InsertHelix runs, because the
            // count afterwards is the only sign that something was built.
            var guard = new FeatureCountGuard(doc);

            try
            {
                // InsertHelix returns void on every outcome, success included.
                doc.InsertHelix(
                    requested.ReverseDirection,
                    requested.Clockwise,
                    requested.Tapered,
                    requested.TaperOutward,
                    (int)HelixDefinitionCode(requested.DefinedBy),
                    requested.HeightMeters,
                    requested.PitchMeters,
                    requested.Revolutions,
                    requested.TaperAngleRadians,
                    requested.StartAngleRadians);
            }
            catch (System.Exception ex)
            {
                return OperationResult.Error($"InsertHelix threw an exception: {ex.Message}");
            }
            finally
            {
                // The new feature becomes the live selection; leave nothing selected.
                doc.ClearSelection2(true);
            }

            // Prefer a new node of the helix type; the fallback is the proven tree delta, which also covers a
            // SolidWorks release that names the node something else.
            var created = FindFeature(
                              doc,
                              guard.FindNewFeatureName(HelixFeatureTypeName)
                              ?? guard.FindNewFeatureName());

            // This check must come before the restore point is registered; otherwise the rollback
            // would look for and delete a feature that was never created.
            if (created is null)
            {
                // No feature AND no error code.
                return OperationResult.SilentFailure(
                    SilentFailureGuidance(sketchName, circle, requested));
            }

            // From here the rollback is real: undoing the creation removes exactly this helix, so it must not
            // outlive a later parameter mismatch.
            var createdName = created.Name;

            // The rollback is registered before the read-back, so a helix that cannot be read or
            // that fails the audit is also removed.
            RegisterRestorePoint($"delete the helix '{createdName}'", () => DeleteHelix(doc, createdName));

            if (!TryReadParameters(created, out var actual, out var readbackError))
            {
                return OperationResult.SilentFailure(
                    $"'{createdName}' was created from sketch '{sketchName}' but is not a readable helix "
                    + $"({readbackError}), so the geometry cannot be confirmed to match the request.");
            }

            // SolidWorks substitutes rather than failing when a value is out of its acceptable range, so every
            // build is checked against what was asked rather than against the COM result alone.
            var mismatches = HelixParameterAudit.Compare(requested, actual);
            if (mismatches.Count > 0)
            {
                return OperationResult.SilentFailure(MismatchMessage(createdName, mismatches));
            }

            return BuildSuccess(createdName, sketchName, circle, requested, actual, guard.Delta);
        }

        /// <summary>
        /// Refuses an inward taper that drives the diameter through zero, which SolidWorks does silently.
        ///
        /// Only an inward taper on a non-spiral helix is checked — an outward flare and a spiral never collapse.
        /// </summary>
        private static IOperationResult? TaperCollapseRefusal(HelixParameters requested, HelixProfileCircle circle)
        {
            // Any helix that is not tapered, any outward taper and any spiral return null here, so
            // only an inward taper on a helix reaches the radius check.
            if (!requested.Tapered || requested.TaperOutward || requested.DefinedBy == HelixDefinition.Spiral)
            {
                return null;
            }

            var endRadiusMeters = requested.EndRadiusMeters(circle.RadiusMeters);
            // An end radius of exactly zero is refused as well as a negative one, because the
            // helix would pass through its own axis.
            if (endRadiusMeters > 0d)
            {
                return null;
            }

            return OperationResult.PreconditionFailed(
                $"An inward taper of {Deg(requested.TaperAngleRadians)} over {Mm(requested.HeightMeters)} of height "
                    + $"shrinks the {Mm(circle.RadiusMeters * 2d)} starting diameter to {Mm(endRadiusMeters * 2d)} — the helix "
                    + "collapses through its own axis. SolidWorks produces no feature and no error for this.",
                "Reduce taperAngleDeg, reduce the height, start from a larger circle, or set taperOutward=true.");
        }

        /// <summary>Maps the tool's vocabulary onto <c>swHelixDefinedBy_e</c> (0/1/2/3).</summary>
        private static swHelixDefinedBy_e HelixDefinitionCode(HelixDefinition definedBy) => definedBy switch
        {
            HelixDefinition.PitchAndRevolution => swHelixDefinedBy_e.swHelixDefinedByPitchAndRevolution,
            HelixDefinition.HeightAndRevolution => swHelixDefinedBy_e.swHelixDefinedByHeightAndRevolution,
            HelixDefinition.HeightAndPitch => swHelixDefinedBy_e.swHelixDefinedByHeightAndPitch,
            _ => swHelixDefinedBy_e.swHelixDefinedBySpiral,
        };

        /// <summary>Reverse of <see cref="HelixDefinitionCode"/> for a value read back off the feature.</summary>
        private static HelixDefinition HelixDefinitionOf(int code) => code switch
        {
            (int)swHelixDefinedBy_e.swHelixDefinedByHeightAndRevolution => HelixDefinition.HeightAndRevolution,
            (int)swHelixDefinedBy_e.swHelixDefinedByHeightAndPitch => HelixDefinition.HeightAndPitch,
            (int)swHelixDefinedBy_e.swHelixDefinedBySpiral => HelixDefinition.Spiral,
            _ => HelixDefinition.PitchAndRevolution,
        };

        /// <summary>
        /// Reads the built definition back out of <c>IHelixFeatureData</c>.
        /// </summary>
        private static bool TryReadParameters(IFeature feature, out HelixParameters parameters, out string error)
        {
            // The out parameters are assigned before the try so that every path through this
            // method, including a thrown exception, leaves them set.
            parameters = default;
            error = string.Empty;

            try
            {
                if (feature.GetDefinition() is not IHelixFeatureData data)
                {
                    error = "GetDefinition did not return IHelixFeatureData";
                    return false;
                }

                parameters = new HelixParameters(
                    HelixDefinitionOf(data.DefinedBy),
                    data.Height,
                    data.Pitch,
                    data.Revolution,
                    data.StartingAngle,
                    data.Clockwise,
                    data.ReverseDirection,
                    data.Taper,
                    data.TaperAngle,
                    data.TaperOutward);
                return true;
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Deletes a helix by name, verifying by re-fetch that it is really gone, since SolidWorks can report a
        /// delete while leaving the feature in the tree.
        /// </summary>
        private static bool DeleteHelix(IModelDoc2 doc, string featureName)
        {
            try
            {
                var feature = FindFeature(doc, featureName);
                if (feature is null)
                {
                    return true;
                }

                doc.ClearSelection2(true);
                // If the selection fails, the method reports failure without deleting anything, so
                // whatever else is in the document is left untouched.
                if (!feature.Select2(false, 0))
                {
                    return false;
                }

                ((IModelDocExtension)doc.Extension).DeleteSelection2(
                    (int)swDeleteSelectionOptions_e.swDelete_Absorbed);
                doc.ClearSelection2(true);
                // The result comes from fetching the feature again after the delete, not from
                // DeleteSelection2, because that call can report success while the feature is
                // still in the tree.
                return FindFeature(doc, featureName) is null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Lists every disagreement between the request and what SolidWorks actually built.</summary>
        private static string MismatchMessage(string featureName, System.Collections.Generic.IReadOnlyList<HelixParameterMismatch> mismatches)
        {
            var lines = new System.Collections.Generic.List<string>(mismatches.Count);
            foreach (var mismatch in mismatches)
            {
                lines.Add($"  {mismatch.Field}: asked for {mismatch.Requested}, SolidWorks built {mismatch.Actual}");
            }

            return $"Helix '{featureName}' was created but does NOT match the request — InsertHelix substituted "
                + $"values instead of refusing:\n{string.Join("\n", lines)}\n"
                + "The helix has been removed rather than left in the tree for a sweep to follow. Re-issue with "
                + "values SolidWorks accepts (pitch >= 0.001 mm, at most 1000 revolutions).";
        }

        /// <summary>
        /// Structured guidance for the no-feature case: the request as sent, and the common causes.
        /// </summary>
        private static string SilentFailureGuidance(string sketchName, HelixProfileCircle circle, HelixParameters requested)
        {
            var constructionNote = circle.ConstructionSegmentCount > 0
                ? $"  5. Sketch '{sketchName}' also holds {circle.ConstructionSegmentCount} construction segment(s); "
                        + "try a sketch with the circle alone.\n"
                : string.Empty;

            return $"InsertHelix produced no feature from sketch '{sketchName}' "
                + $"(circle Ø{Mm(circle.RadiusMeters * 2d)}, {HelixCreateInputNormalizer.Wire(requested.DefinedBy)}, "
                + $"pitch {Mm(requested.PitchMeters)}, {Turns(requested.Revolutions)} rev). "
                + "InsertHelix returns void and fails silently. Common causes:\n"
                + "  1. The sketch is not exited, or another sketch is in edit mode.\n"
                + "  2. The circle is construction geometry rather than a normal circle.\n"
                + "  3. An inward taper drives the diameter through zero before the top of the helix.\n"
                + "  4. The sketch was consumed by another feature between the check and the call.\n"
                + constructionNote
                + "Verify with get_sketch_introspection, then retry.";
        }

        private static IOperationResult BuildSuccess(
            string featureName,
            string sketchName,
            HelixProfileCircle circle,
            HelixParameters requested,
            HelixParameters actual,
            int featureCountDelta)
        {
            var spiral = actual.DefinedBy == HelixDefinition.Spiral;
            // Reversing the direction mirrors the turn sense, so equal flags mean right-handed.
            // For example, Clockwise true with ReverseDirection true is right-handed, and
            // Clockwise true with ReverseDirection false is left-handed.
            var handedness = actual.Clockwise == actual.ReverseDirection ? "right-handed" : "left-handed";
            var diameter = Mm(circle.RadiusMeters * 2d);

            var shape = spiral
                ? $"flat spiral, Ø{diameter} growing {Mm(actual.PitchMeters)} per turn over "
                    + $"{Turns(actual.Revolutions)} turns"
                : $"{handedness}, Ø{diameter}, pitch {Mm(actual.PitchMeters)}, {Turns(actual.Revolutions)} turns, "
                    + $"{Mm(actual.HeightMeters)} tall";

            var taper = actual.Tapered
                ? $", tapering {(actual.TaperOutward ? "outward" : "inward")} {Deg(actual.TaperAngleRadians)} "
                    + $"to Ø{Mm(actual.EndRadiusMeters(circle.RadiusMeters) * 2d)}"
                : string.Empty;

            return new OperationResult
            {
                Success = true,
                FeatureName = featureName,
                FeatureCountDelta = featureCountDelta,
                UserFacingMessage =
                    $"Helix **{featureName}** created from sketch '{sketchName}' — {shape}{taper}. "
                    + "It is a reference curve: pass it to create_sweep as the path (with a profile sketch on a "
                    + "plane through the helix start) to build a spring, an external thread, or a helical rib.",
                MutationReceipt = ValueReadbackEvidence.Receipt(
                    "create_helix", "helix parameter", Readbacks(requested, actual, spiral)),
            }
                .WithDetail("definedBy", HelixCreateInputNormalizer.Wire(actual.DefinedBy))
                .WithDetail("diameterMm", Round(UnitConvert.MetersToMm(circle.RadiusMeters * 2d)))
                .WithDetail("pitchMm", Round(UnitConvert.MetersToMm(actual.PitchMeters)))
                .WithDetail("revolutions", Round(actual.Revolutions))
                .WithDetail("heightMm", Round(UnitConvert.MetersToMm(actual.HeightMeters)))
                .WithDetail("handedness", spiral ? "n/a" : handedness)
                .WithDetail("startAngleDeg", Round(UnitConvert.RadiansToDegrees(actual.StartAngleRadians)))
                .WithDetail("reverseDirection", actual.ReverseDirection)
                .WithDetail("tapered", actual.Tapered)
                .WithDetail("endDiameterMm", Round(UnitConvert.MetersToMm(spiral
                    ? actual.SpiralEndRadiusMeters(circle.RadiusMeters) * 2d
                    : actual.EndRadiusMeters(circle.RadiusMeters) * 2d)));
        }

        /// <summary>
        /// The requested-vs-built evidence, in millimetres and turns — the two units an agent reasons in.
        /// </summary>
        /// <remarks>A spiral has no height, so its <c>height</c> row is omitted rather than shown as a no-op match.</remarks>
        private static System.Collections.Generic.IReadOnlyList<ValueReadback> Readbacks(
            HelixParameters requested, HelixParameters actual, bool spiral)
        {
            var rows = new System.Collections.Generic.List<ValueReadback>
            {
                new("pitch", null, Mm(actual.PitchMeters), Mm(requested.PitchMeters), true),
                new("revolutions", null, Turns(actual.Revolutions), Turns(requested.Revolutions), true),
            };
            if (!spiral)
            {
                rows.Add(new ValueReadback("height", null, Mm(actual.HeightMeters), Mm(requested.HeightMeters), true));
            }

            return rows;
        }

        /// <summary>
        /// Locates a feature by name (case-insensitive) by walking the feature tree; null when absent or when the
        /// walk fails.
        /// </summary>
        private static IFeature? FindFeature(IModelDoc2 doc, string? name)
        {
            // A blank name returns null, so the fallback chain above turns "no new feature" into a
            // silent failure rather than an exception.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                var current = (IFeature?)doc.FirstFeature();
                while (current is not null)
                {
                    if (string.Equals(current.Name, name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return current;
                    }

                    current = (IFeature?)current.GetNextFeature();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Rounding to four places with AwayFromZero keeps the values in the details stable: for
        /// example, 1.74995 becomes 1.75.
        /// </summary>
        private static double Round(double value) => System.Math.Round(value, 4, System.MidpointRounding.AwayFromZero);

        private static string Mm(double meters) =>
            $"{UnitConvert.MetersToMm(meters).ToString("0.###", CultureInfo.InvariantCulture)} mm";

        private static string Deg(double radians) =>
            $"{UnitConvert.RadiansToDegrees(radians).ToString("0.###", CultureInfo.InvariantCulture)}°";

        private static string Turns(double revolutions) =>
            revolutions.ToString("0.####", CultureInfo.InvariantCulture);

        // ---- Test seams ---------------------------------------------------
        // InsertHelix is unreachable without a live instance, so the rules that stand in front of it are
        // exercised directly.

        public PreconditionResult CheckPreconditionsPublic(IModelDoc2? doc, HelixCreateSpec spec)
            => CheckPreconditions(doc, spec);

        public IOperationResult? ValidateSpecPublic(HelixCreateSpec spec) => ValidateSpec(spec);
    }
}
