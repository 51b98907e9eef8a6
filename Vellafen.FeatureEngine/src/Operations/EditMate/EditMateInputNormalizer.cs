/*
 * Turns raw edit_mate JSON into an EditMateSpec, or into a validation failure that stops the call
 * before any SolidWorks work. It walks the supplied top-level properties once and matches each key
 * against alias sets for the name, distance, angle, alignment and flip. It then checks the
 * collected values in a fixed order: name, at least one edit, distance sign, angle range. Only the
 * first failing check is returned. The executor's ValidateSpec repeats the name and at-least-one
 * checks on the spec produced here.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.AddMate;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.EditMate;

/// <summary>
/// Normalises raw JSON input for the edit_mate tool.
/// Handles <c>flip</c> as shorthand for <c>alignment = "antiAligned"</c>.
/// </summary>
public static class EditMateInputNormalizer
{
    /// <summary>
    /// The first key alias with a non-blank value supplies the mate name; a blank value is
    /// treated as an absent one.
    /// </summary>
    private static readonly FrozenSet<string> MateNameKeys =
        FeatureNameReader.Extend(["matename", "mate_name", "mate"]);

    private static readonly IReadOnlySet<string> DistanceKeys =
        Dispatch.InputAliases.DistanceMm;
    private static readonly IReadOnlySet<string> AngleKeys =
        Dispatch.InputAliases.AngleDeg;

    public static (EditMateSpec? Spec, OperationResult? Error) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "edit_mate received empty input. Required: mateName (e.g. \"Distance1\")."));

        if (!ToolInputDocument.TryParse(inputJson, "edit_mate",
                out JsonDocument doc, out OperationResult? parseError))
            return (null, parseError);

        // Disposing here covers every return inside the block, including the early one for an
        // unrecognised alignment.
        using (doc)
        {
            JsonElement root = doc.RootElement;
            string? mateName = null;
            double? distanceMm = null;
            double? angleDeg = null;
            MateAlignment? alignment = null;

            // Properties are handled in document order, and that order decides ties. A repeated
            // distance or angle key keeps the last value that parses. Alignment and flip overwrite
            // each other, so {"alignment":"aligned","flip":true} ends flipped, while the reverse
            // order ends aligned.
            foreach (JsonProperty prop in OptionalJsonValue.SuppliedProperties(root))
            {
                string key = prop.Name;

                // Once a name is set, later name aliases skip this branch and fall through to the
                // other key checks. A blank or non-identifier value leaves the name unset, so a
                // later alias can still supply it. " Distance1 " is stored as "Distance1".
                if (mateName is null && MateNameKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out string? parsed) && !string.IsNullOrWhiteSpace(parsed))
                        mateName = parsed.Trim();
                    continue;
                }

                if (DistanceKeys.Contains(key))
                {
                    // A value that does not parse is ignored rather than rejected. The spec can
                    // therefore end with no distance and fail the nothing-to-edit check below.
                    if (JsonScalarReader.TryReadDouble(prop.Value, out double parsed))
                        distanceMm = parsed;
                    continue;
                }

                if (AngleKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out double parsed))
                        angleDeg = parsed;
                    continue;
                }

                if (MateAlignmentReader.Keys.Contains(key))
                {
                    // Readings other than Supplied and Unrecognised leave alignment as it was.
                    switch (MateAlignmentReader.Read(prop.Value, out MateAlignment a, out string supplied))
                    {
                        case MateAlignmentReader.Reading.Supplied:
                            alignment = a;
                            break;
                        // A supplied-but-unrecognised value must not be read as an absent one —
                        // the caller would not know the requested flip was dropped.
                        case MateAlignmentReader.Reading.Unrecognised:
                            return (null, OperationResult.ValidationFailed(
                                $"edit_mate '{key}'=\"{supplied}\" is not a recognised alignment. " +
                                "Accepted: \"closest\" (the default — SolidWorks picks the feasible side), " +
                                "\"aligned\", or \"antiAligned\"."));
                    }
                    continue;
                }

                // ONLY means "directed to the other side" — false changes nothing.
                if (MateAlignmentReader.FlipKeys.Contains(key) &&
                    MateAlignmentReader.FromFlip(prop.Value) is { } flipped)
                    alignment = flipped;
            }

            if (string.IsNullOrWhiteSpace(mateName))
                return (null, OperationResult.ValidationFailed(
                    "edit_mate: mateName is required. Use get_mate_details or list_component_features to find mate names."));

            if (distanceMm is null && angleDeg is null && alignment is null)
                return (null, OperationResult.ValidationFailed(
                    "edit_mate: provide at least one of distanceMm, angleDeg, or alignment. Nothing to edit."));

            // This fires only for a supplied value: 0 passes as a zero gap, while -2 fails with
            // "got -2".
            if (distanceMm is < 0)
                return (null, OperationResult.ValidationFailed(
                    $"edit_mate: distanceMm must be >= 0 (got {distanceMm}). " +
                    "Provide a non-negative gap distance in mm."));

            // Both ends are inclusive: 0 and 360 pass, while 360.5 fails.
            if (angleDeg is < 0 or > 360)
                return (null, OperationResult.ValidationFailed(
                    $"edit_mate: angleDeg must be in [0, 360] (got {angleDeg})."));

            return (new EditMateSpec
            {
                MateName = mateName,
                DistanceMm = distanceMm,
                AngleDeg = angleDeg,
                Alignment = alignment
            }, null);
        }
    }
}
