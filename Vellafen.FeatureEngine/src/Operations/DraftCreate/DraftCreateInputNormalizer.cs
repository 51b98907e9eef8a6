/*
 * Turns the JSON input of the draft-creation tool into either a DraftCreateSpec or a validation
 * failure, never both at once. Parse rejects blank input, lets ToolInputDocument parse the text,
 * then walks the root object's properties once. Each property name is matched against the alias
 * sets below and its value is kept in a local. After the walk it checks the angle, fills in the
 * parting-line propagation default and range-checks the propagation mode. ParseDraftType folds
 * free-text draft type tokens into the DraftType enum.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
namespace Vellafen.FeatureEngine.Operations.DraftCreate;
public static class DraftCreateInputNormalizer
{
    /// <summary>
    /// Every alias set is compared with OrdinalIgnoreCase against the raw property name, so
    /// 'AngleDeg' and 'ANGLEDEG' both match, but underscore spellings match only where they are
    /// listed.
    /// </summary>
    private static readonly HashSet<string> AngleDegAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "angledeg", "angle_deg", "angle", "draftangle", "draft_angle",
        "draftangledeg", "draft_angle_deg", "angleindegs", "angleindegreen",
        "degrees", "deg",
    };
    /// <summary>
    /// Radian keys share the single angle slot with the degree keys, so whichever angle key is read
    /// successfully first wins, in either unit.
    /// </summary>
    private static readonly HashSet<string> AngleRadAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "anglerad", "angle_rad", "radians", "rad", "angleinradians",
    };
    /// <summary>
    /// Generic keys such as 'type' and 'mode' are consumed here and are never tried against the
    /// sets checked after this one.
    /// </summary>
    private static readonly HashSet<string> DraftTypeAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "drafttype", "draft_type", "type", "draftmode", "mode",
    };
    private static readonly HashSet<string> NeutralFacePidAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "neutralfacepid", "neutral_face_pid", "neutralpid", "neutral_pid",
        "neutralface", "neutral_face", "referencepid", "reference_pid",
        "neutralplaneface", "neutralplanepid",
    };
    private static readonly HashSet<string> NeutralFaceSelectorAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "neutralfaceselector", "neutral_face_selector", "neutralselector",
        "neutral_selector", "faceselector", "face_selector", "neutralplaneselector",
    };
    /// <summary>
    /// Plural and singular edge keys feed one list, and values from every matching key add up
    /// instead of replacing each other.
    /// </summary>
    private static readonly HashSet<string> PartingLineEdgePidsAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "partinglineedgepids", "parting_line_edge_pids",
        "partinglinepids", "parting_line_pids",
        "partinglineedges", "parting_line_edges",
        "edgepids", "edge_pids",
        "edgepid", "edge_pid",
    };
    private static readonly HashSet<string> PartingLineEdgeSelectorAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "partinglineedgeselector", "parting_line_edge_selector",
        "partinglineselector", "parting_line_selector",
        "edgeselector", "edge_selector",
    };
    private static readonly HashSet<string> PropTypeAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "propagationtype", "propagation_type",
        "proptype", "prop_type",
        "propagation", "prop",
    };
    /// <summary>
    /// Flip-direction keys come from the shared InputAliases set rather than from a local list.
    /// </summary>
    private static readonly IReadOnlySet<string> FlipDirectionAliases = InputAliases.FlipDirection;

    public static (DraftCreateSpec? Spec, OperationResult? Failure) Parse(string inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (
                null,
                OperationResult.ValidationFailed(
                    "create_draft received empty input. Required field: angleDeg (draft angle in degrees, e.g. angleDeg=3)."
                )
            );
        }

        // On a parse failure, the failure from ToolInputDocument is passed through unchanged with
        // a null spec.
        if (!ToolInputDocument.TryParse(inputJson, ToolNames.CreateDraft, out var document, out var documentFailure))
        {
            return (null, documentFailure);
        }

        // The document is disposed when this block ends, so only plain values read out of it are
        // kept past this point.
        using (document)
        {
            var root = document.RootElement;
            double? angleRadians = null;
            string? angleAlias = null;
            // Records the unit of the winning angle key, which picks the wording of the error
            // messages and which upper-bound message is used.
            var angleIsDeg = false;
            DraftType type = DraftType.NeutralPlane;
            string? neutralFacePid = null;
            string? neutralFaceSelector = null;
            var partingLineEdgePids = new List<string>();
            string? partingLineEdgeSelector = null;
            // Mode 4 is the default, matching the spec's default; it is only replaced by an
            // explicit value or by the parting-line rule after the loop.
            var propagationType = 4;
            // Separates an explicit propagation value from the default, which the first-wins check
            // and the parting-line default both depend on.
            var sawPropagation = false;
            var flipDirection = false;
            string? componentPath = null;

            foreach (var property in root.EnumerateObject())
            {
                var normalized = property.Name;
                // The null check makes the first successfully read angle win. A value that fails
                // TryReadDouble leaves the slot open for a later angle key, and continue still
                // stops that property from being tried against any other set.
                if (angleRadians is null && AngleDegAliases.Contains(normalized))
                {
                    if (JsonScalarReader.TryReadDouble(property.Value, out var degrees))
                    {
                        angleRadians = UnitConvert.DegreesToRadians(degrees);
                        angleAlias = normalized;
                        angleIsDeg = true;
                    }
                    continue;
                }
                if (angleRadians is null && AngleRadAliases.Contains(normalized))
                {
                    if (JsonScalarReader.TryReadDouble(property.Value, out var radians))
                    {
                        angleRadians = radians;
                        angleAlias = normalized;
                        angleIsDeg = false;
                    }
                    continue;
                }
                // This branch has no guard, so the last draft type key wins, and an unrecognised
                // token still overwrites the type with NeutralPlane through ParseDraftType.
                if (DraftTypeAliases.Contains(normalized))
                {
                    if (JsonScalarReader.TryReadIdentifier(property.Value, out var typeToken))
                    {
                        type = ParseDraftType(typeToken);
                    }
                    continue;
                }
                if (neutralFacePid is null && NeutralFacePidAliases.Contains(normalized))
                {
                    // The PID is stored as given, while the selectors below are trimmed.
                    if (JsonScalarReader.TryReadIdentifier(property.Value, out var text) &&
                        !string.IsNullOrWhiteSpace(text))
                    {
                        neutralFacePid = text;
                    }
                    continue;
                }
                if (neutralFaceSelector is null && NeutralFaceSelectorAliases.Contains(normalized))
                {
                    if (JsonScalarReader.TryReadIdentifier(property.Value, out var text) &&
                        !string.IsNullOrWhiteSpace(text))
                    {
                        neutralFaceSelector = text.Trim();
                    }
                    continue;
                }
                if (PartingLineEdgePidsAliases.Contains(normalized))
                {
                    // In array form, only non-blank string elements are kept, elements of other
                    // kinds are skipped silently, and duplicates stay in the list.
                    if (property.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var element in property.Value.EnumerateArray())
                        {
                            if (element.ValueKind == JsonValueKind.String)
                            {
                                var text = element.GetString();
                                if (!string.IsNullOrWhiteSpace(text))
                                {
                                    partingLineEdgePids.Add(text);
                                }
                            }
                        }
                        continue;
                    }
                    // The scalar form adds a single edge to the same list.
                    if (JsonScalarReader.TryReadIdentifier(property.Value, out var single) &&
                        !string.IsNullOrWhiteSpace(single))
                    {
                        partingLineEdgePids.Add(single);
                    }
                    continue;
                }
                if (partingLineEdgeSelector is null && PartingLineEdgeSelectorAliases.Contains(normalized))
                {
                    if (JsonScalarReader.TryReadIdentifier(property.Value, out var text) &&
                        !string.IsNullOrWhiteSpace(text))
                    {
                        partingLineEdgeSelector = text.Trim();
                    }
                    continue;
                }
                // The first propagation value read as an int wins. A value that cannot be read
                // leaves the default in place and keeps the key open for a later alias.
                if (!sawPropagation && PropTypeAliases.Contains(normalized))
                {
                    if (JsonScalarReader.TryReadInt(property.Value, out var value))
                    {
                        propagationType = value;
                        sawPropagation = true;
                    }
                    continue;
                }
                // This branch has no guard, so the last readable flip value wins.
                if (FlipDirectionAliases.Contains(normalized))
                {
                    if (JsonScalarReader.TryReadBool(property.Value, out var flip))
                    {
                        flipDirection = flip;
                    }
                    continue;
                }
                // Later component path keys are still read as long as the stored value is null.
                if (componentPath is null && ComponentPathReader.IsKey(normalized))
                {
                    componentPath = ComponentPathReader.Read(property.Value);
                    continue;
                }
            }

            // A request with no readable angle under any alias fails here.
            if (angleRadians is null)
            {
                return (
                    null,
                    OperationResult.ValidationFailed(
                        $"{ToolNames.CreateDraft} requires angleDeg (draft angle in degrees, e.g. angleDeg=3 for 3°). "
                        + $"This field is missing from the tool call."
                    )
                );
            }
            // Zero and negative angles fail, and the message shows the value in the unit and alias
            // the caller used: angleDeg=-3 reports '-3.00°' and angleRad=-0.1 reports '-0.100000
            // rad'.
            if (angleRadians.Value <= 0.0)
            {
                var displayed = angleIsDeg
                    ? $"{UnitConvert.RadiansToDegrees(angleRadians.Value):F2}°"
                    : $"{angleRadians.Value:F6} rad";
                return (
                    null,
                    OperationResult.ValidationFailed(
                        $"Draft angle must be greater than zero (got {displayed} via '{angleAlias}'). "
                        + "Provide a positive value in degrees (e.g. angleDeg=3)."
                    )
                );
            }
            // Radians above π/2 are reported as a likely unit mix-up; for example, angleRad=3
            // reports '3.0000 rad (171.9°)'.
            if (!angleIsDeg && angleRadians.Value > Math.PI / 2.0)
            {
                return (
                    null,
                    OperationResult.ValidationFailed(
                        $"Angle {angleRadians.Value:F4} rad ({UnitConvert.RadiansToDegrees(angleRadians.Value):F1}°) "
                        + "exceeds 90°. Did you pass degrees as radians? Use angleDeg=N instead."
                    )
                );
            }
            // Degree input is checked against the same π/2 bound after conversion, so angleDeg=120
            // fails and reports '120.0°'.
            if (angleIsDeg && angleRadians.Value > Math.PI / 2.0)
            {
                var deg = UnitConvert.RadiansToDegrees(angleRadians.Value);
                return (
                    null,
                    OperationResult.ValidationFailed(
                        $"Draft angle {deg:F1}° is unusually large. SolidWorks typically allows 0–87°. "
                        + "If you meant 3°, use angleDeg=3."
                    )
                );
            }
            // This runs after the loop because the type and propagation keys may arrive in any
            // order. An explicit propagation value, even 4, is left as it is.
            if (type == DraftType.PartingLine && !sawPropagation)
            {
                // Parting-line drafts default to explicit faces when no propagation mode was given.
                propagationType = 0;
            }
            // The range check comes after the parting-line default so that both given and
            // defaulted values are covered. Values outside 0–4 fail instead of being clamped.
            if (propagationType is < 0 or > 4)
            {
                return (
                    null,
                    OperationResult.ValidationFailed(
                        $"{ToolNames.CreateDraft} received propagationType={propagationType}, which is not one "
                        + "of the five SolidWorks propagation modes: 0=explicit faces, 1=tangent, 2=all neighbours, "
                        + "3=inner loop, 4=outer loop. Drafting the outer loop when the caller asked for something "
                        + "else silently drafts different faces, so this is refused rather than rounded."
                    )
                );
            }
            // The angle is stored in radians, and PartingLineEdgePids is an empty list when no
            // edge key supplied a usable value.
            return (
                new DraftCreateSpec
                {
                    AngleRadians = angleRadians.Value,
                    DraftType = type,
                    NeutralFacePid = neutralFacePid,
                    NeutralFaceSelector = neutralFaceSelector,
                    PartingLineEdgePids = partingLineEdgePids,
                    PartingLineEdgeSelector = partingLineEdgeSelector,
                    PropagationType = propagationType,
                    FlipDirection = flipDirection,
                    ComponentPath = componentPath,
                },
                null
            );
        }
    }

    /// <summary>
    /// Drops every character that is not a letter or digit and lowercases the rest before matching,
    /// so 'Parting_Line' and 'parting-line' both become 'partingline'. Any other token, including
    /// an empty one, falls back to NeutralPlane.
    /// </summary>
    private static DraftType ParseDraftType(string s)
    {
        var key = new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return key switch
        {
            "neutralplane" or "neutral" or "neutralplanedraft" or "facedraft" => DraftType.NeutralPlane,
            "parting" or "edgedraft" or "partingline" or "partinglinedraft" => DraftType.PartingLine,
            _ => DraftType.NeutralPlane,
        };
    }
}
