/*
 * Parses a create_shell JSON string into a ShellCreateSpec or an OperationResult error, and Parse
 * returns exactly one of the two. Parse walks the supplied top-level properties once and matches
 * each name against case-insensitive alias sets. It converts millimetre thickness keys to metres
 * and keeps the first thickness it can read. It then checks that thickness in a fixed order:
 * present, finite and positive, at most 1 m, not unbuildably small. After that it refuses curved
 * open-face selectors, reads the per-face overrides in a second pass over the same root, and folds
 * the open-face PIDs and selectors into rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.ShellCreate;

/// <summary>
/// Parses MCP wire input into a typed ShellCreateSpec.
/// Discrete module: pure JSON → typed spec, no SolidWorks dependency.
///
/// Thickness key aliases: 'thicknessMm', 'thickness_mm', 'wallThicknessMm', 'thickness', 'value'
/// (mm, default when bare) and 'thicknessM' / 'thickness_m' / 'thicknessMeters' /
/// 'thickness_meters' (metres). The bare key is MILLIMETRES on purpose, matching every
/// other feature's `value`. The plausible bounds only catch metres passed to a millimetre
/// key and microns, so an explicit metre key is the way to say metres.
/// </summary>
public static class ShellCreateInputNormalizer
{
    /// <summary>
    /// Matching is case-insensitive, so the mixed-case "thicknessInMm" also matches
    /// "THICKNESSINMM". Every key here, bare ones included, is converted from millimetres by Parse.
    /// </summary>
    private static readonly HashSet<string> ThicknessMmAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        // Explicit millimetres.
        "thicknessmm", "thickness_mm", "thicknessInMm", "wallthicknessmm", "wall_thickness_mm",
        "wallthicknessinmm", "shellthicknessmm", "shell_thickness_mm", "t_mm", "tmm",
        "tmillimeters", "tmillimetres", "wallmm", "wall_mm", "valuemm", "value_mm",
        // Bare keys — MILLIMETRES, matching every other feature's 'value'.
        "thickness", "wallthickness", "wall_thickness", "shellthickness", "shell_thickness",
        "t", "value", "depth",
    };

    /// <summary>
    /// Values under these keys are taken as metres as-is, with no conversion.
    /// </summary>
    private static readonly HashSet<string> ThicknessMetersAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "thicknessm", "thickness_m", "thicknessmeters", "thickness_meters",
    };

    /// <summary>
    /// Parse does not guard these keys with a null check, so each matching key re-assigns the flag
    /// and the last one in the document wins.
    /// </summary>
    private static readonly HashSet<string> OutwardAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "outward", "shelldirection", "shell_direction", "outside", "direction",
    };

    // Optional per-face thickness overrides.
    private static readonly HashSet<string> MultiThicknessAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "multiThicknessFaces", "multi_thickness_faces", "multiThickness", "multi_thickness",
        "faceThicknesses", "face_thicknesses", "alternateThicknessFaces", "alternate_thickness_faces",
    };

    /// <summary>
    /// Used only inside one override entry, not at the top level. The first string-valued match in
    /// an entry becomes its PID.
    /// </summary>
    private static readonly HashSet<string> MultiThicknessFacePidAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "facePid", "face_pid", "pid", "face",
    };

    /// <summary>
    /// Used only inside one override entry. The first readable match in an entry becomes its
    /// thickness.
    /// </summary>
    private static readonly HashSet<string> MultiThicknessValueAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "thicknessMm", "thickness_mm", "thickness", "wallMm", "wall_mm",
    };

    /// <summary>
    /// Singular and plural spellings feed the same PID list, so "facePid" and "facePids" together
    /// are merged and de-duplicated.
    /// </summary>
    private static readonly HashSet<string> OpenFacePidAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "openfacepid", "open_face_pid", "facepid", "face_pid", "openfaceref", "faceref",
        "openfacepids", "open_face_pids", "facepids", "face_pids",
    };

    private static readonly HashSet<string> OpenFaceSelectorAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "openfaceselector", "open_face_selector", "openface", "open_face", "faceselector", "face_selector",
        "face", "openfacedirection", "open_face_direction", "openfaceselectors", "open_face_selectors",
        "openfaces", "open_faces", "faceselectors", "face_selectors", "faces",
    };

    /// <summary>Read all per-face thickness overrides — each wall gets its own thickness in one pass.</summary>
    private static (List<ShellFaceThickness> Faces, OperationResult? Error) ReadMultiThicknessFaces(JsonElement input)
    {
        // Only the first override key that is not a placeholder is read, because the loop breaks
        // after it. On error the partly filled list is returned too, but Parse discards it.
        var faces = new List<ShellFaceThickness>();
        foreach (var property in OptionalJsonValue.SuppliedProperties(input))
        {
            string name = property.Name;
            JsonElement value = property.Value;
            if (!MultiThicknessAliases.Contains(name)) continue;
            // Schema-filling placeholder ("" for a numeric key) — not a supplied answer.
            if (OptionalJsonValue.IsSchemaFillingPlaceholder(value)) continue;
            // A non-array value is refused by name, e.g. an object becomes "it arrived as a JSON
            // object".
            if (value.ValueKind != JsonValueKind.Array)
                return (faces, UnusableMultiThickness(name, $"it arrived as a JSON {value.ValueKind.ToString().ToLowerInvariant()}"));

            foreach (var face in value.EnumerateArray())
            {
                // A non-object entry is refused rather than skipped, so a per-face thickness
                // is never silently dropped.
                if (face.ValueKind != JsonValueKind.Object)
                    return (faces, UnusableMultiThickness(name, "one entry is not an object"));
                string? facePid = null;
                double? thicknessMm = null;
                foreach (var entry in face.EnumerateObject())
                {
                    // A PID must be a JSON string. A numeric PID is passed over here and ends up
                    // refused at the check below.
                    if (facePid is null && MultiThicknessFacePidAliases.Contains(entry.Name)
                        && entry.Value.ValueKind == JsonValueKind.String)
                    {
                        facePid = entry.Value.GetString();
                        continue;
                    }
                    // TryReadSuppliedMagnitude, not TryReadPositiveDouble: a negative thickness must
                    // reach the per-entry "missing a facePid or a positive thicknessMm" reason below
                    // rather than be dropped as if unsupplied.
                    if (thicknessMm is null && MultiThicknessValueAliases.Contains(entry.Name)
                        && JsonScalarReader.TryReadSuppliedMagnitude(entry.Value, out double thickness))
                    {
                        // Zero or negative values are stored here on purpose so that the check
                        // below refuses them.
                        thicknessMm = thickness;
                    }
                }

                // Example: {"facePid":"F1","thicknessMm":-2} is refused. An empty array never
                // reaches this line and yields zero overrides with no error, the same as omitting
                // the key.
                if (string.IsNullOrWhiteSpace(facePid) || thicknessMm is null || thicknessMm <= 0)
                    return (faces, UnusableMultiThickness(name, "one entry is missing a facePid or a positive thicknessMm"));

                // The PID is stored untrimmed. The null-forgiving operator is backed by the
                // IsNullOrWhiteSpace check above.
                faces.Add(new ShellFaceThickness { FacePid = facePid!, ThicknessMm = thicknessMm.Value });
            }

            break;
        }

        return (faces, null);
    }

    private static OperationResult UnusableMultiThickness(string key, string reason)
        => OperationResult.ValidationFailed(
            $"create_shell '{key}' was supplied but cannot be applied — {reason}. " +
            "Send [{\"facePid\":\"<pid from get_selection>\",\"thicknessMm\":3}, ...], or omit the key entirely for one uniform wall thickness. " +
            "It is refused rather than ignored because a silently dropped per-face thickness ships a part with the wrong walls.");

    // With at most one PID and one selector, they form a single row. The planar bare-key aliases
    // (`face`, `openFace`) fold in as selectors so the key that reads as "name a face" is never
    // the one that is silently ignored.
    private static List<ShellOpenFace> PairOpenFaces(List<string> pids, List<string> selectors)
    {
        // Example: pids ["A"] and selectors ["top"] give one row (A, top). Pids ["A","B"] and
        // selectors ["top"] give three rows: (A, null), (B, null), (null, top). Zero of both gives
        // an empty list.
        var rows = new List<ShellOpenFace>();
        if (pids.Count <= 1 && selectors.Count <= 1)
        {
            // Unambiguous — one or zero of each.
            if (pids.Count == 1 || selectors.Count == 1)
                rows.Add(new ShellOpenFace(pids.Count == 1 ? pids[0] : null, selectors.Count == 1 ? selectors[0] : null));
            return rows;
        }

        // A genuine list: each PID stands alone, then each selector stands alone.
        foreach (string pid in pids) rows.Add(new ShellOpenFace(pid, null));
        // PID rows always come before selector rows, each in the order it was first read.
        foreach (string selector in selectors) rows.Add(new ShellOpenFace(null, selector));
        return rows;
    }

    // Every value of every open-face key, PIDs and selectors alike.
    private static void ReadStrings(JsonElement value, List<string> into)
    {
        // Inside an array only non-blank string elements count. Numbers, nulls and nested values
        // are skipped without error.
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in value.EnumerateArray())
                if (element.ValueKind == JsonValueKind.String && element.GetString() is { } item && !string.IsNullOrWhiteSpace(item))
                    AddOnce(into, item);
        }
        else if (JsonScalarReader.TryReadIdentifier(value, out string? single) && !string.IsNullOrWhiteSpace(single))
        {
            AddOnce(into, single);
        }
    }

    private static void AddOnce(List<string> into, string value)
    {
        // Trimming before the comparison keeps the first spelling. Example: "Top" then " top "
        // leaves only "Top". The PID list and the selector list are de-duplicated separately.
        string normalized = value.Trim();
        if (!into.Contains(normalized, StringComparer.OrdinalIgnoreCase)) into.Add(normalized);
    }

    // Selectors only: refuse when a selector names a curved face.
    private static OperationResult? CurvedOpening(List<string> selectors)
    {
        foreach (string raw in selectors)
        {
            // The selector is trimmed and lower-cased before parsing, so "  Cylinder " is tested
            // as "cylinder". PIDs are not checked here, only selectors.
            if (CurvedFaceSelector.TryParse(raw.Trim().ToLowerInvariant(), out CurvedFaceKind known))
            {
                // Returns on the first curved selector, so only that one is named in the message.
                return OperationResult.PreconditionFailed(
                    $"create_shell received openFaceSelector='{raw}', which names {CurvedFaceSelector.Describe(known)}. " +
                    "A shell opening is a PLANAR face: removing a cylindrical or conical wall does not open a cavity, it deletes the wall the shell would keep. " +
                    "Refused before touching the model rather than shelling the wrong face.",
                    resolution: "Open the planar end instead: openFaceSelector='top'/'bottom'/'front'/'back'/'left'/'right'/'largest'/'smallest', or an openFacePid from locate_face. " +
                        "A tube is hollowed by opening its flat end face — the cylindrical wall is what the shell leaves behind.");
            }
        }

        // Null means no selector named a known curved face.
        return null;
    }

    public static (ShellCreateSpec? Spec, OperationResult? Error) Parse(string? inputJson)
    {
        // Null, empty and whitespace-only input all take this path before any JSON parsing.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "create_shell received empty input. Required: thicknessMm (e.g. thicknessMm=3 for 3 mm wall)."));
        }

        // On failure the parser's own error is returned unchanged.
        if (!ToolInputDocument.TryParse(inputJson, "create_shell", out var document, out var earlyError))
            return (null, earlyError);
        // Everything read from the document is copied into strings and doubles before disposal.
        // That includes the second pass in ReadMultiThicknessFaces, which has to run inside this
        // block.
        using (document)
        {
            var root = document!.RootElement;

            // Null doubles as the "no thickness accepted yet" flag that stops later thickness keys
            // from overriding an earlier one.
            double? thicknessMeters = null;
            string? thicknessKey = null;
            bool outward = false;
            string? componentPath = null;
            List<string> openFacePids = new();
            List<string> openFaceSelectors = new();

            // The value and its key are recorded together, so error messages name the key that
            // actually supplied the thickness.
            void readThickness(double value, string key)
            {
                thicknessMeters ??= value;
                thicknessKey ??= key;
            }

            // Properties are visited in document order, so that order decides which alias wins.
            // Example: {"thickness":3,"thicknessM":0.01} yields 0.003 m.
            foreach (var property in OptionalJsonValue.SuppliedProperties(root))
            {
                string key = property.Name;
                JsonElement value = property.Value;

                // If the value cannot be read as a number, thicknessMeters stays null and a later
                // thickness alias can still supply it.
                if (thicknessMeters is null && ThicknessMmAliases.Contains(key))
                {
                    if (JsonScalarReader.TryReadDouble(value, out double valueMm))
                        readThickness(UnitConvert.MmToMeters(valueMm), key);
                }
                else if (thicknessMeters is null && ThicknessMetersAliases.Contains(key))
                {
                    if (JsonScalarReader.TryReadDouble(value, out double valueM))
                        readThickness(valueM, key);
                }
                else if (OutwardAliases.Contains(key))
                {
                    JsonScalarReader.TryReadBool(value, out outward);
                }
                else if (componentPath is null && ComponentPathReader.IsKey(key))
                {
                    // Only the first component-path key is read.
                    componentPath = ComponentPathReader.Read(value);
                }
                else if (OpenFacePidAliases.Contains(key))
                {
                    ReadStrings(value, openFacePids);
                }
                else if (OpenFaceSelectorAliases.Contains(key))
                {
                    ReadStrings(value, openFaceSelectors);
                }
            }

            // Reached both when no thickness key was sent and when every thickness key held an
            // unreadable value.
            if (thicknessMeters is null)
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_shell requires thicknessMm (shell wall thickness in millimetres, e.g. thicknessMm=3). " +
                    "Field 'thicknessMm' was not found in the input.",
                    resolution: "Example: create_shell(thicknessMm=3)  // 3 mm wall thickness"));
            }

            // The IsFinite test also catches NaN, which passes the <= 0 comparison.
            if (thicknessMeters <= 0 || !double.IsFinite(thicknessMeters.Value))
            {
                return (null, OperationResult.ValidationFailed(
                    $"thicknessMm must be a finite value greater than zero (got '{thicknessMeters}' via '{thicknessKey}'). " +
                    $"Provide a positive wall thickness in millimetres."));
            }

            // Plausibility guard: anything over 1 m is not a sane wall thickness.
            if (thicknessMeters > 1.0)
            {
                // Example: thicknessM=3, meant as 3 mm, is 3.0 m and lands here.
                return (null, OperationResult.PreconditionFailed(
                    $"Shell thickness {thicknessMeters.Value:F3} m via '{thicknessKey}' is implausibly large. " +
                    "Did you pass metres to a millimetre key? Use thicknessMm=3 for a 3 mm wall.",
                    resolution: "Example: create_shell(thicknessMm=3). A bare 'thickness' is MILLIMETRES too, so thickness=3 is a 3 mm wall; use thicknessM=0.003 to say metres."));
            }

            // Example: thickness=0.003 becomes 0.000003 m after the millimetre conversion, the
            // micron case this message describes. The cut-off itself lives in FeatureSizeLimits.
            if (FeatureSizeLimits.IsUnbuildablySmall(thicknessMeters))
            {
                return (null, OperationResult.PreconditionFailed(
                    $"Shell thickness {thicknessMeters} m via '{thicknessKey}' is implausibly small.",
                    resolution: "A bare 'thickness' is MILLIMETRES, so thickness=0.003 is a 3 micron wall, not 3 mm. " +
                        "Use thicknessMm=3, or thicknessM=0.003 if you really meant metres. Example: create_shell(thicknessMm=3)"));
            }

            // Runs only after the thickness has passed every check, so a bad thickness is reported
            // ahead of a curved opening.
            var curved = CurvedOpening(openFaceSelectors);
            if (curved is not null)
                return (null, curved);

            // Runs last, so a curved selector is reported ahead of a malformed override.
            var (thicknessOverrides, thicknessError) = ReadMultiThicknessFaces(root);
            if (thicknessError != null)
                return (null, thicknessError);

            // OpenFaces may be an empty list when no open-face key was sent.
            var spec = new ShellCreateSpec
            {
                ThicknessMeters = thicknessMeters.Value,
                // Lenient bool parse: 'outward', 'shellDirection', 'shell_direction',
                // 'outside', 'direction'. Absent → false.
                Outward = outward,
                ComponentPath = componentPath,
                OpenFaces = PairOpenFaces(openFacePids, openFaceSelectors),
                MultiThicknessFaces = thicknessOverrides,
            };

            return (spec, null);
        }
    }
}
