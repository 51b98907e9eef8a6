using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.HoleWizard;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.BoltCircle;

/// <summary>
/// Normalises raw tool-input JSON for <c>create_bolt_circle</c> into a
/// <see cref="BoltCircleSpec"/>.
///
/// Accepted input shape (JSON body):
/// <code>
/// {
///   "facePid": "...",                      // pid from get_selection — or "faceSelector": "top"
///   "count": 6,                            // ≥ 2; how many holes around the circle
///   "pcdRadiusMm": 30,                     // pitch circle radius — optional; 0 = auto-compute from face
///   "startAngleDeg": 0                     // optional — default 0
///   // alias "holes" for "count" also accepted
/// }
/// </code>
///
/// Hole shape keys (holeFamily, holeMethod, size, holeDiameter, endCondition,
/// depth) are optional. Values that cannot be read are refused rather than
/// defaulted.
/// </summary>
public static class BoltCircleInputNormalizer
{
    // The pitch circle is a radius; a pitch circle larger than 1 m is beyond
    // this tool and most likely a number typed in the wrong unit.
    private const double MaxPcdRadiusM = 1.0;

    // Below ~0.1 mm is not a hole a machine shop will drill.
    private const double MinHoleDiameterM = 1e-4;

    // A depth no real part has.
    private const double MaxDepthM = 1.0;

    public static (BoltCircleSpec? spec, OperationResult? error) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "create_bolt_circle received empty input. "
                + "Required: count + a target face (faceSelector or facePid)."));

        if (!ToolInputDocument.TryParse(inputJson, BoltCircleOperation.ToolName, out var doc, out var failure))
            return (null, failure);

        // Disposing the document returns its pooled buffers; every JsonElement read from root is
        // only valid inside this block, so nothing may keep one past it.
        using (doc)
        {
            var root = doc.RootElement;

            string? facePid = null;
            string? faceSelector = null;
            string? componentPath = null;
            int? count = null;
            double? pcdRadiusM = null;
            var startAngleDeg = 0.0;
            HoleFamily? holeFamily = null;
            BoltCircleHoleMethod? holeMethod = null;
            string? holeSize = null;
            double? holeDiameterM = null;
            // Same record as holeDiameterM, so both spellings arrive at the
            // same value and OddSizeText names whichever the caller used.
            string? holeDiameterKey = null;
            HoleEndCondition? endCondition = null;
            double? depthM = null;

            // Starts true, so an empty object stays vague. Any key outside VagueCallAllowedKeys
            // clears it, including keys no branch below reads.
            var isVagueCall = true;
            var badSizeKeys = new List<string>();
            var rejectedFamily = default(UnmappedChoice);
            var rejectedEndCondition = default(UnmappedChoice);

            // SuppliedProperties drops a supplied JSON null, so `"depth": null`
            // arrives here already gone and hits the defaults below — which is
            // right, that key was never in play.
            foreach (var prop in OptionalJsonValue.SuppliedProperties(root))
            {
                var propName = prop.Name;
                var el = prop.Value;
                // Checked before any branch, so an ignored or refused key still marks the call as
                // sized.
                if (!VagueCallAllowedKeys.Contains(propName)) isVagueCall = false;

                // Runs for every property, even one whose slot is already filled. An unreadable
                // duplicate alias is therefore still refused.
                var unreadable = NumericKeyThatCouldNotBeRead(propName, el);
                if (unreadable != null) badSizeKeys.Add(unreadable);

                if (facePid == null && FacePidKeys.Contains(propName))
                {
                    // A non-string value leaves facePid null, so a later face key can still fill
                    // it.
                    facePid = el.ValueKind == JsonValueKind.String ? el.GetString()?.Trim() : null;
                }
                else if (faceSelector == null && FaceSelectorKeys.Contains(propName))
                {
                    faceSelector = el.ValueKind == JsonValueKind.String ? el.GetString()?.Trim() : null;
                }
                else if (componentPath == null && ComponentPathReader.IsKey(propName))
                {
                    componentPath = ComponentPathReader.Read(el);
                }
                else if (count == null && CountKeys.Contains(propName))
                {
                    // Kept null when the value is not an integer. That null then reaches the count
                    // ≥ 2 refusal, not the unreadable-number refusal, because count keys are not
                    // in NumericKeys.
                    count = JsonScalarReader.TryReadInt(el);
                }
                else if (pcdRadiusM == null && PcdRadiusMKeys.Contains(propName))
                {
                    // The four PCD families share one slot. Zero reads as unsent, so pcdRadiusM=0
                    // leaves the slot open for a later alias and otherwise means auto-compute.
                    pcdRadiusM = TryGetSuppliedMagnitude(el);
                }
                else if (pcdRadiusM == null && PcdRadiusMmKeys.Contains(propName))
                {
                    var mm = TryGetSuppliedMagnitude(el);
                    if (mm.HasValue) pcdRadiusM = UnitConvert.MmToMeters(mm.Value);
                }
                else if (pcdRadiusM == null && PcdDiameterMKeys.Contains(propName))
                {
                    var dM = TryGetSuppliedMagnitude(el);
                    // A diameter is halved into the radius slot: pcdDiameterM=0.06 gives
                    // pcdRadiusM=0.03.
                    if (dM.HasValue) pcdRadiusM = dM.Value / 2.0;
                }
                else if (pcdRadiusM == null && PcdDiameterMmKeys.Contains(propName))
                {
                    var dMm = TryGetSuppliedMagnitude(el);
                    // Convert first, then halve: pcdDiameterMm=60 gives 0.06 m, then 0.03 m.
                    if (dMm.HasValue) pcdRadiusM = UnitConvert.MmToMeters(dMm.Value) / 2.0;
                }
                else if (StartAngleKeys.Contains(propName))
                {
                    // A start angle of 0 is the default, so a zero read as unsent
                    // lands on the same value. A number the reader cannot take
                    // is still refused below.
                    var angle = TryGetSuppliedMagnitude(el);
                    // There is no slot guard here, so the last readable angle key wins, not the
                    // first. A negative angle passes through unchanged.
                    if (angle.HasValue) startAngleDeg = angle.Value;
                }
                else if (holeMethod == null && HoleMethodKeys.Contains(propName))
                {
                    // Returns from inside the loop, so this refusal comes before the
                    // unreadable-number refusal and the face and count checks, whatever order the
                    // keys arrive in.
                    holeMethod = ParseHoleMethod(el);
                    if (holeMethod == null)
                        return (null, OperationResult.ValidationFailed(
                            $"{BoltCircleOperation.ToolName} '{propName}' is not a recognised hole method. Accepted: "
                            + "\"cutExtrude\" (one sketch of N circles consumed by one Cut-Extrude) or "
                            + "\"holeWizard\" (one Hole Wizard feature carrying all N placement points, so the holes "
                            + "keep callout metadata). Omit it to let the hole family choose. This is refused rather "
                            + "than defaulted because the two routes produce different feature types."));
                }
                else if (holeFamily == null && HoleFamilyKeys.Contains(propName))
                {
                    holeFamily = ParseHoleFamily(el);
                    // Recorded and not refused yet, so the number, face and count refusals take
                    // precedence. The slot stays null, so a later family alias can still fill it,
                    // but the note still causes a refusal further down.
                    if (holeFamily == null) rejectedFamily.Note(propName, el);
                }
                else if (holeSize == null && SizeKeys.Contains(propName))
                {
                    holeSize = ExtractSize(el);
                }
                else if (holeDiameterM == null && HoleDiameterMKeys.Contains(propName))
                {
                    // Zero reads as unsent, and the key is still recorded even then. A later alias
                    // cannot overwrite that key, because the slot is still null and the mm branch
                    // sets both together.
                    holeDiameterM = TryGetSuppliedMagnitude(el);
                    holeDiameterKey = propName;
                }
                else if (holeDiameterM == null && HoleDiameterMmKeys.Contains(propName))
                {
                    var mm = TryGetSuppliedMagnitude(el);
                    // diameter=8 gives 0.008 m. The key is recorded only when a value was read.
                    if (mm.HasValue) { holeDiameterM = UnitConvert.MmToMeters(mm.Value); holeDiameterKey = propName; }
                }
                else if (endCondition == null && EndConditionKeys.Contains(propName))
                {
                    endCondition = ParseEndCondition(el);
                    // Same deferral as the hole family: noted now and refused after the size
                    // checks.
                    if (endCondition == null) rejectedEndCondition.Note(propName, el);
                }
                else if (depthM == null && DepthMKeys.Contains(propName))
                {
                    depthM = TryGetSuppliedMagnitude(el);
                }
                else if (depthM == null && DepthMmKeys.Contains(propName))
                {
                    var mm = TryGetSuppliedMagnitude(el);
                    // depth=15 gives 0.015 m.
                    if (mm.HasValue) depthM = UnitConvert.MmToMeters(mm.Value);
                }
                // Every other key is ignored — the tool schema is not an enforced
                // shape, and a key we do not read must not stall the build.
            }

            // Checked before the face and count so a caller fixes the number it typed first. Every
            // unreadable key is listed, not just the first.
            if (badSizeKeys.Count > 0)
                return (null, OperationResult.ValidationFailed(
                    $"{BoltCircleOperation.ToolName} could not read a number from "
                    + $"{string.Join(", ", badSizeKeys)}. Send a plain number in the unit the key names "
                    + "(holeDiameterMm=2, pcdRadiusMm=30, startAngleDeg=0); a unit suffix such as '2mm' is accepted, "
                    + "other text is not. The value was NOT defaulted — the ring would not have been the size you "
                    + "asked for."));

            if (string.IsNullOrWhiteSpace(facePid) && string.IsNullOrWhiteSpace(faceSelector))
                return (null,
                    OperationResult.PreconditionFailed(
                        $"{BoltCircleOperation.ToolName} requires a target face — pass 'faceSelector' "
                        + "(e.g. 'top'/'bottom'/'largest', Part builds) OR 'facePid' (from get_selection).",
                        "Autonomous build: pass faceSelector='top'. "
                        + "Human-selected face: call get_selection and pass items[0].pid as facePid."));

            // Only a lower bound is enforced here.
            if (count is null || count.Value < 2)
                return (null,
                    OperationResult.PreconditionFailed(
                        $"{BoltCircleOperation.ToolName} requires 'count' ≥ 2 (number of holes in the bolt circle).",
                        "Pass count=6 for a 6-hole bolt circle."));

            // Zero never arrives here because it reads as unsent, so this only catches negatives.
            if (pcdRadiusM is { } pcdR && pcdR <= 0.0)
                return (null, OperationResult.PreconditionFailed(
                    $"{BoltCircleOperation.ToolName} pcdRadius {pcdR} m has no circle in it — a "
                    + "pitch circle radius has to be greater than zero.",
                    "Pass pcdRadiusMm=30 for a 30 mm radius, or omit it to auto-compute from the face."));
            // Catches metres typed into a metre key meant as mm: pcdRadiusM=30 is 30 m and is
            // refused.
            if (pcdRadiusM is { } pcdRT && pcdRT > MaxPcdRadiusM)
                return (null, OperationResult.PreconditionFailed(
                    $"{BoltCircleOperation.ToolName} pcdRadius {pcdRadiusM} m is implausibly large.",
                    "Pass pcdRadiusMm=30 for a 30 mm radius, or pcdRadiusM=0.030 for the same thing in "
                    + "metres. Bare 'pcdRadius' is MILLIMETRES, so 0.030 there means 30 microns. "
                    + "Omit it to auto-compute from the face."));

            // Symmetric with the check above. Bare 'pcdRadius' is millimetres,
            // so 0.030 is 30 microns rather than 30mm.
            if (pcdRadiusM is { } pcdRF && pcdRF > 0 && pcdRF < 5e-5)
                return (null, OperationResult.PreconditionFailed(
                    $"{BoltCircleOperation.ToolName} pcdRadius {pcdRadiusM} m is implausibly small.",
                    "Bare 'pcdRadius' is MILLIMETRES, so pcdRadius=0.030 is 30 microns, not 30 mm. Pass pcdRadiusMm=30, "
                    + "or pcdRadiusM=0.030 if you really meant metres. Omit it to auto-compute from the face."));

            // Zero was already dropped as unsent and defaults later. A negative diameter also
            // lands here because it is below the minimum.
            if (holeDiameterM is { } hd && hd < MinHoleDiameterM)
                return (null, OperationResult.PreconditionFailed(
                    $"{BoltCircleOperation.ToolName} holeDiameter {holeDiameterM} m is below the "
                    + $"{MinHoleDiameterM} m a hole can be drilled at.",
                    "A bare 'diameter' is MILLIMETRES, so diameter=8 is an 8 mm hole and "
                    + "diameter=0.008 is 8 microns. Pass holeDiameterM=0.008 if you meant metres. "
                    + "Omit it to default to 6 mm."));

            // As with the radius, only a negative depth can reach this check.
            if (depthM is { } sd && sd <= 0)
                return (null, OperationResult.PreconditionFailed(
                    $"{BoltCircleOperation.ToolName} depth {depthM} m would cut nothing.",
                    "Pass a bare 'depth' in mm (e.g. depth=15), or omit it for a through hole."));
            if (depthM is { } depthH && depthH > MaxDepthM)
                return (null, OperationResult.PreconditionFailed(
                    $"{BoltCircleOperation.ToolName} depth {depthM} m is implausibly large. A "
                    + "bare 'depth' is millimetres (e.g. depth=15).",
                    "Pass a bare 'depth' in mm (e.g. depth=15), or use depthm/depth_m for metres."));

            // Same millimetre-slip catch as the PCD radius above: a bare 'depth'
            // is millimetres, so depth=0.015 is 15 microns, not 15 mm.
            if (depthM is { } depthF && depthF > 0 && depthF < 5e-5)
                return (null, OperationResult.PreconditionFailed(
                    $"{BoltCircleOperation.ToolName} depth {depthM} m is implausibly small.",
                    "Bare 'depth' is MILLIMETRES, so depth=0.015 is 15 microns, not 15 mm. "
                    + "Pass depth=15, or depthM=0.015 if you really meant metres."));

            // A key was sent but its VALUE could not be read as a hole family or
            // an end condition. Say so instead of building the default hole.
            if (rejectedFamily.WasSent)
                return (null, rejectedFamily.Refusal<HoleFamily>(BoltCircleOperation.ToolName, null));
            // The family refusal is checked first, so when both were mis-sent only the family
            // refusal is reported.
            if (rejectedEndCondition.WasSent)
                return (null, rejectedEndCondition.Refusal<HoleEndCondition>(BoltCircleOperation.ToolName, null));

            // An omitted family is Simple. A sent but unreadable family never gets here.
            var family = holeFamily ?? HoleFamily.Simple;
            // count.Value is safe below because the null case returned above.
            var spec = new BoltCircleSpec
            {
                FacePid = facePid ?? "",
                FaceSelector = string.IsNullOrWhiteSpace(faceSelector) ? null : faceSelector,
                ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                Count = count.Value,
                PcdRadiusM = pcdRadiusM ?? 0.0,  // 0 = auto-compute from face
                StartAngleDeg = startAngleDeg,
                HoleFamily = family,
                HoleMethod = holeMethod ?? BoltCircleHoleMethod.Auto,
                // A drilled hole needs no size string; these only have to be
                // non-empty. The diameter written is holeDiameter, not these.
                Size = string.IsNullOrWhiteSpace(holeSize)
                    ? family switch
                    {
                        HoleFamily.PipeTap => "1/8-27 NPT",
                        HoleFamily.Tap => "M6x1",
                        _ => "6",
                    }
                    : holeSize,
                HoleDiameterM = holeDiameterM ?? 0.0,
                HoleDiameterKey = holeDiameterKey ?? "size",
                EndCondition = endCondition ?? HoleEndCondition.ThroughAll,
                Depth = depthM ?? ((endCondition ?? HoleEndCondition.ThroughAll) == HoleEndCondition.Blind
                    ? 0.015
                    : 0.0),
                IsVagueCall = isVagueCall,
                CallerSpecifiedPcd = pcdRadiusM.HasValue,
                CallerSpecifiedHole = holeFamily is not null || !string.IsNullOrWhiteSpace(holeSize) ||
                                      holeDiameterM is not null || endCondition is not null || depthM is not null,
            };

            // Exactly one of spec and error is non-null on every return path.
            return (spec, null);
        }
    }

    /// <summary>
    /// A key that names a number, returned when its value is a JSON number or
    /// string that the reader cannot take.
    ///
    /// JSON null is not here. It is absent by then — SuppliedProperties drops it
    /// at enumeration, so <c>"depth": null</c> arrives as a key never sent and
    /// lands on its defaults.
    /// </summary>
    private static string? NumericKeyThatCouldNotBeRead(string key, JsonElement el)
    {
        // Non-numeric keys are judged by their own parsers instead.
        if (!NumericKeys.Contains(key)) return null;
        // Booleans, objects and arrays are not reported here. They fall to their key's branch,
        // which reads them as unsent.
        if (el.ValueKind is not (JsonValueKind.Number or JsonValueKind.String)) return null;
        // Zero counts as readable here, even though TryGetSuppliedMagnitude later treats it as
        // unsent.
        return TryGetDouble(el) is null ? key : null;
    }

    /// <summary>
    /// A supplied magnitude, in whatever unit the key named.
    ///
    /// Zero and NaN/Infinity come back as unsent; a negative number is passed
    /// through so each caller can decide what it means.
    /// </summary>
    private static double? TryGetSuppliedMagnitude(JsonElement el)
    {
        var d = TryGetDouble(el);
        // Zero means the key falls back to its default or auto value, rather than being a size of
        // zero.
        if (d is not { } v || v == 0 || !double.IsFinite(v)) return null;
        return v;
    }

    /// <summary>
    /// A number the caller meant as one, in the only two shapes that mean one:
    /// a JSON number, or a string that parses as one. JSON null, booleans,
    /// objects and arrays are not; neither is an empty string.
    ///
    /// The string branch exists because agents quote numbers.
    /// "29.13mm" and "29.13 mm" do not parse as they stand, so a
    /// trailing unit is cut off the END and what is left is read again.
    /// </summary>
    private static double? TryGetDouble(JsonElement el)
    {
        // The ValueKind check comes first because TryGetDouble throws on a non-number element.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var n)) return n;
        if (el.ValueKind != JsonValueKind.String) return null;
        var s = el.GetString();
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // Invariant culture: "2.5" reads, "2,5" does not, and the unit cut below does not rescue
        // it either.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var bare))
            return bare;
        // "29.13 mm" becomes "29.13". The suffix is only removed, and no unit conversion is
        // applied here.
        var stripped = TrailingUnit.Replace(s, "").Trim();
        // Nothing was cut, so the text was not a number with a unit, and it is not reparsed.
        if (stripped.Length == s.Length) return null;
        return double.TryParse(stripped, NumberStyles.Float, CultureInfo.InvariantCulture, out var withUnit)
            ? withUnit : null;
    }

    /// <summary>
    /// Trailing-unit cut for <see cref="TryGetDouble"/>. The name groups swallow
    /// their own plural, so this list does not need to enumerate it.
    /// </summary>
    private static readonly Regex TrailingUnit = new(
        @"\s*(millimet(er|re)s?|mm|cm|met(er|re)s?|m|in(ch(es)?)?|""|deg(rees?)?|°)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static string? ExtractSize(JsonElement el)
    {
        // A string is kept as written, e.g. "M6x1".
        if (el.ValueKind == JsonValueKind.String) return el.GetString()?.Trim();
        // Number sizes ARE the metric sizes — 6 means "6".
        if (el.ValueKind == JsonValueKind.Number) return el.GetRawText();
        return null;
    }

    /// <summary>
    /// Parses an explicit <c>holeMethod</c> value. <c>null</c> means the caller
    /// sent something that names no route — which is refused at the parse rather
    /// than read as <see cref="BoltCircleHoleMethod.Auto"/>.
    ///
    /// Accepts the enum by name or by number, and a small set of words — the
    /// choice is between two things that differ in what survives into the part,
    /// so "native" is a word a caller actually means by wanting the Hole Wizard
    /// route.
    /// </summary>
    private static BoltCircleHoleMethod? ParseHoleMethod(JsonElement el)
    {
        // Numbers are read through their raw text so that 1 and "1" take the same path.
        var raw = el.ValueKind == JsonValueKind.String ? el.GetString()
                : el.ValueKind == JsonValueKind.Number ? el.GetRawText()
                : null;
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim();

        // Only defined enum values are accepted by number. An undefined number falls through to
        // the word table, which does not contain it.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && Enum.IsDefined(typeof(BoltCircleHoleMethod), n))
            return (BoltCircleHoleMethod)n;

        // "cut-extrude", "cut_extrude" and "cut extrude" all collapse to "cutextrude". The
        // dictionary is case-insensitive.
        var collapsed = text.Replace("-", "").Replace("_", "").Replace(" ", "");
        return HoleMethodNameToValue.TryGetValue(collapsed, out var byName) ? byName : null;
    }

    /// <summary>
    /// Parses an explicit <c>holeFamily</c> value. <c>null</c> means the caller
    /// sent something that names no family — which the parse refuses rather than
    /// reads as <see cref="HoleFamily.Simple"/>. A drilled hole is not a tap,
    /// and a key that exists to choose must never be the thing that quietly
    /// substitutes the one the caller did not ask for.
    ///
    /// Accepts the enum by name or by number, and a small set of words people
    /// actually use.
    /// </summary>
    private static HoleFamily? ParseHoleFamily(JsonElement el)
    {
        var raw = el.ValueKind == JsonValueKind.String ? el.GetString()
                : el.ValueKind == JsonValueKind.Number ? el.GetRawText()
                : null;
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var s = raw.Trim();

        // Defined numbers only, the same rule as the hole method.
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && Enum.IsDefined(typeof(HoleFamily), n))
            return (HoleFamily)n;

        // The name match ignores case, so "counterbore" resolves here before the word table is
        // consulted.
        if (Enum.TryParse<HoleFamily>(s, ignoreCase: true, out var byName))
            return byName;

        // Words people reach for. "drill"/"plain" is Simple; "cb"/"cbore" is the
        // counterbore abbreviation; "npt" and "pipe" both name the
        // tapered-pipe family.
        return s.ToLowerInvariant() switch
        {
            "drill" or "plain" or "drilled" => HoleFamily.Simple,
            "tapped" => HoleFamily.Tap,
            "pipe" or "npt" or "pipetapped" => HoleFamily.PipeTap,
            "cbore" or "counterbore" or "cb" => HoleFamily.Counterbore,
            "csink" or "countersink" or "cs" => HoleFamily.Countersink,
            _ => null,
        };
    }

    /// <summary>
    /// Parses an explicit end condition value. <c>null</c> means the caller
    /// sent something that names neither through-all nor blind — refused at the
    /// parse, not built as a through hole.
    /// </summary>
    private static HoleEndCondition? ParseEndCondition(JsonElement el)
    {
        var raw = el.ValueKind == JsonValueKind.String ? el.GetString()
                : el.ValueKind == JsonValueKind.Number ? el.GetRawText()
                : null;
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var s = raw.Trim();

        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && Enum.IsDefined(typeof(HoleEndCondition), n))
            return (HoleEndCondition)n;

        if (Enum.TryParse<HoleEndCondition>(s, ignoreCase: true, out var byName))
            return byName;

        // The word table is reached only when the enum name did not match, e.g. "thru" or
        // "through-all".
        return s.ToLowerInvariant() switch
        {
            "thru" or "through" or "throughall" or "through_all" or "through-all"
                => HoleEndCondition.ThroughAll,
            "blind" or "depth" => HoleEndCondition.Blind,
            _ => null,
        };
    }

    /// <summary>
    /// Every key that still leaves a call vague: face, component, count and
    /// start angle. Any key outside this set marks the call as sized.
    /// </summary>
    private static readonly HashSet<string> VagueCallAllowedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "facepid", "face_pid", "face", "faceref", "facereference",
        "faceselector", "face_selector", "selector", "faceside", "face_side",
        "componentpath", "component_path", "component", "componentname", "component_name",
        "count", "totalinstances", "total_instances", "instances", "n", "num",
        "numberofholes", "number_of_holes", "holes", "holecount", "hole_count",
        "startangledeg", "start_angle_deg", "startangle", "start_angle", "angledeg", "angle_deg", "phasedeg", "phase_deg",
    };

    // ── Faces and extent ────────────────────────────────────────────────────
    private static readonly IReadOnlySet<string> FacePidKeys = InputAliases.FacePid;
    private static readonly HashSet<string> FaceSelectorKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "faceselector", "face_selector", "selector", "faceside", "face_side",
    };
    /// <summary>
    /// A lone "n" or "num" is read as the hole count.
    /// </summary>
    private static readonly HashSet<string> CountKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "count", "totalinstances", "total_instances", "instances", "n", "num",
        "numberofholes", "number_of_holes", "holes", "holecount", "hole_count",
    };
    /// <summary>
    /// Values under these keys are taken as metres, with no conversion.
    /// </summary>
    private static readonly HashSet<string> PcdRadiusMKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pcdradiusm", "pcd_radius_m", "radiusm", "radius_m",
        // offsetm is the metres reading of `offset` — the same convention as
        // pcdRadiusM / radiusM.
        "offsetm", "offset_m",
    };
    /// <summary>
    /// Every key here is multiplied into metres as millimetres, including the bare forms.
    /// </summary>
    private static readonly HashSet<string> PcdRadiusMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pcdradiusmm", "pcd_radius_mm", "radiusmm", "radius_mm",
        "offsetmm", "offset_mm",
        // `pcdRadius` is the same pitch circle radius as pcdRadiusMm.
        "pcdradius", "pcd_radius",
        // `radius` and `offset` bare: every other bare distance in the surface
        // is a millimetre (`distance`, `thickness`, `depth`, `diameter`), so a
        // 30mm ring must not read a supplied 30 as 30 metres. The metre forms
        // keep their `_m`.
        "pitchcircleradius", "pitch_circle_radius",
        "radius", "offset",
    };
    private static readonly HashSet<string> PcdDiameterMKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pcddiameterm", "pcd_diameter_m", "pcdm", "pcd_m",
    };
    private static readonly HashSet<string> PcdDiameterMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pcddiametermm", "pcd_diameter_mm", "pcdmm", "pcd_mm",
        "pcddiameter", "pcd_diameter",
    };
    private static readonly HashSet<string> StartAngleKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "startangledeg", "start_angle_deg", "startangle", "start_angle", "angledeg", "angle_deg", "phasedeg", "phase_deg",
    };

    // ── Hole shape and size ─────────────────────────────────────────────────
    private static readonly IReadOnlySet<string> HoleFamilyKeys = InputAliases.HoleFamily;
    private static readonly HashSet<string> HoleMethodKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "holemethod", "hole_method", "method", "holeprimitive", "hole_primitive",
    };
    /// <summary>
    /// Looked up after hyphens, underscores and spaces are removed, so entries must be written
    /// without them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, BoltCircleHoleMethod> HoleMethodNameToValue =
        new Dictionary<string, BoltCircleHoleMethod>(StringComparer.OrdinalIgnoreCase)
        {
            ["auto"] = BoltCircleHoleMethod.Auto,
            ["default"] = BoltCircleHoleMethod.Auto,
            ["holewizard"] = BoltCircleHoleMethod.HoleWizard,
            ["wizard"] = BoltCircleHoleMethod.HoleWizard,
            ["native"] = BoltCircleHoleMethod.HoleWizard,
            ["nativehole"] = BoltCircleHoleMethod.HoleWizard,
            ["cutextrude"] = BoltCircleHoleMethod.CutExtrude,
            ["cut"] = BoltCircleHoleMethod.CutExtrude,
            ["extrude"] = BoltCircleHoleMethod.CutExtrude,
            ["sketchcut"] = BoltCircleHoleMethod.CutExtrude,
            ["sketchandcut"] = BoltCircleHoleMethod.CutExtrude,
        };
    private static readonly IReadOnlySet<string> SizeKeys = InputAliases.HoleSize;
    private static readonly HashSet<string> HoleDiameterMKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "holediameterm", "hole_diameter_m",
    };
    private static readonly HashSet<string> HoleDiameterMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "holediametermm", "hole_diameter_mm", "diametermm", "diameter_mm",
        // `diameter` is the drilled diameter of the hole and has to be
        // millimetres: every other bare dimension in this surface is a
        // millimetre (distance, thickness, depth), so `diameter=8` must read
        // as 8 mm.
        "diameter", "holediameter", "hole_diameter",
    };
    private static readonly IReadOnlySet<string> EndConditionKeys = InputAliases.EndCondition;
    private static readonly HashSet<string> DepthMKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "depthm", "depth_m",
    };
    private static readonly HashSet<string> DepthMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        // `depth` is the blind-hole depth, so it has to be millimetres for the
        // same reason as `diameter`: depth=15 on any other dimension in these
        // inputs means 15 mm.
        "depth", "depthmm", "depth_mm",
    };

    /// <summary>
    /// Every key read as a number (length or angle), across the distance and
    /// angle families. Anchors the unreadable-number report in
    /// <see cref="NumericKeyThatCouldNotBeRead"/>.
    /// </summary>
    private static readonly HashSet<string> NumericKeys =
        new[]
        {
            PcdRadiusMKeys, PcdRadiusMmKeys, PcdDiameterMKeys, PcdDiameterMmKeys,
            StartAngleKeys, HoleDiameterMKeys, HoleDiameterMmKeys, DepthMKeys, DepthMmKeys,
        }
        .SelectMany(s => s)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
