/*
 * Turns a loosely shaped JSON object into a SweepBossSpec and accepts many spellings for each
 * field. It first rejects empty or unparsable input. One pass over the root properties then fills
 * each field, converts a millimetre wall thickness to metres, and applies the thin-wall thickness
 * rule before the spec is built. A failure comes back as the second tuple element with a null
 * spec, and the two are never both set.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using System.Text.Json;

namespace Vellafen.FeatureEngine.Operations.SweepBoss;

public static class SweepBossInputNormalizer
{
    /// <summary>
    /// These keys match case-insensitively. None of these aliases also appears in PathSketchKeys.
    /// </summary>
    private static readonly HashSet<string> ProfileSketchKeys = new(StringComparer.OrdinalIgnoreCase)
        { "profileSketchName", "profile_sketch_name", "profilesketchname",
          "profileSketch", "profile_sketch", "profile",
          "profileName", "profile_name",
          "sectionSketch", "section_sketch", "section",
          "sketchName", "sketch_name", "sketch" };

    private static readonly HashSet<string> PathSketchKeys = new(StringComparer.OrdinalIgnoreCase)
        { "pathSketchName", "path_sketch_name", "pathsketchname",
          "pathSketch", "path_sketch", "path",
          "pathName", "path_name",
          "trajectory", "route",
          "guidePath", "sweepPath", "sweep_path" };

    private static readonly IReadOnlySet<string> ThinFeatureKeys = InputAliases.ThinFeature;
    private static readonly IReadOnlySet<string> WallThicknessMmKeys = InputAliases.WallThicknessMm;
    private static readonly IReadOnlySet<string> WallThicknessMetersKeys = InputAliases.WallThicknessMeters;
    private static readonly IReadOnlySet<string> MergeKeys = InputAliases.MergeResult;

    public static (SweepBossSpec? spec, OperationResult? error) Parse(string? inputJson, string toolName = "create_sweep")
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                $"{toolName} received empty input. Provide profileSketchName (cross-section) and pathSketchName (trajectory). Optional: thinFeature + wallThicknessMm, merge, componentPath."));

        if (!ToolInputDocument.TryParse(inputJson, toolName, out var document, out var parseFailure))
            return (null, parseFailure);

        // Disposing the parsed document at block exit invalidates root and every JsonElement taken
        // from it, so every value is read into a local first.
        using (document)
        {
            JsonElement root = document.RootElement;

            string? profileSketchName = null;
            string? pathSketchName = null;
            // thinFeature starts at false and merge at true, and they keep those values unless a
            // key sets them.
            bool thinFeature = false;
            double? wallThicknessMeters = null;
            bool merge = true;
            string? componentPath = null;

            foreach (var prop in root.EnumerateObject())
            {
                string key = prop.Name;
                // Sketch names and wall thickness take the first alias that yields a value,
                // because each of those branches runs only while its field is still null. A blank
                // name is skipped, so a later alias can still supply it, and names are trimmed.
                // thinFeature and merge take the last matching key, and an unreadable value resets
                // them to false and true. Of the millimetre and metre thickness keys, whichever
                // comes first decides the thickness. Unrecognised keys are ignored.
                if (pathSketchName is null && PathSketchKeys.Contains(key))
                { var v = JsonScalarReader.ReadString(prop.Value); if (!string.IsNullOrWhiteSpace(v)) pathSketchName = v.Trim(); }
                else if (profileSketchName is null && ProfileSketchKeys.Contains(key))
                    { var v = JsonScalarReader.ReadString(prop.Value); if (!string.IsNullOrWhiteSpace(v)) profileSketchName = v.Trim(); }
                else if (ThinFeatureKeys.Contains(key))
                { thinFeature = JsonScalarReader.TryReadBool(prop.Value) ?? false; }
                else if (wallThicknessMeters is null && WallThicknessMmKeys.Contains(key))
                { var mm = JsonScalarReader.TryReadDouble(prop.Value); if (mm.HasValue) wallThicknessMeters = UnitConvert.MmToMeters(mm.Value); }
                else if (wallThicknessMeters is null && WallThicknessMetersKeys.Contains(key))
                { var v = JsonScalarReader.TryReadDouble(prop.Value); if (v.HasValue) wallThicknessMeters = v.Value; }
                else if (MergeKeys.Contains(key))
                { merge = JsonScalarReader.TryReadBool(prop.Value) ?? true; }
                else if (componentPath is null && ComponentPathReader.IsKey(key))
                { componentPath = ComponentPathReader.Read(prop.Value); }
            }

            // Thin input without a usable thickness is refused before any spec exists. The
            // executor's ValidateSpec repeats the same check.
            var thin = ThinFeatureThickness.Validate(thinFeature, wallThicknessMeters);
            if (thin is not null) return (null, thin);

            // Blank strings become null so the executor treats those roles as omitted. A missing
            // thickness is stored as 0.0, which the executor ignores unless ThinFeature is true.
            return (new SweepBossSpec
            {
                ProfileSketchName    = string.IsNullOrWhiteSpace(profileSketchName) ? null : profileSketchName,
                PathSketchName       = string.IsNullOrWhiteSpace(pathSketchName) ? null : pathSketchName,
                ThinFeature          = thinFeature,
                WallThicknessMeters  = wallThicknessMeters ?? 0.0,
                Merge                = merge,
                ComponentPath        = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
            }, null);
        }
    }
}
