/*
 * Turns the JSON arguments of a create_sketch call into one SketchCreateSpec, or into a single
 * refusal that says what to send instead. Parse reads the whole argument object in two passes. The
 * first pass fixes the length scale from any unit key. The second gathers the plane or face
 * target, the placement datum and anchor, the flags and the entities. It then checks the
 * combinations in a fixed order before handing each entity object to ParseEntity. ParseEntity
 * collects every key of one entity into locals and a coordinate dictionary, then passes them to
 * the per-kind parser, which picks its own aliases, applies the scale to lengths and refuses what
 * is missing or out of range. The first refusal met anywhere ends the whole call, so a result
 * never holds both a spec and a failure.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>
/// Materialises a <see cref="SketchCreateSpec"/> from create_sketch tool arguments.
///
/// Pure input normalisation — no SolidWorks COM, no document state. Callers
/// that care about COM state (e.g. face-spec resolution) run after this.
/// </summary>
public static class SketchCreateInputNormalizer
{
    /// <summary>
    /// Returns exactly one non-null half: a spec when every check passes, otherwise the first
    /// refusal met. Refusals come back as values rather than exceptions, and no document or model
    /// state is touched.
    /// </summary>
    public static (SketchCreateSpec? Spec, OperationResult? RefusalOrFailure) Parse(string inputJson)
    {
        // Null, empty and whitespace-only input are refused before any JSON parsing, with a
        // message that lists the minimum a valid call needs.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed("create_sketch received empty input. Required: plane (front|top|right) OR useSelectedFace, plus a non-empty 'entities' array. Coordinates are in millimetres."));
        }

        // A parse failure from the shared input boundary is passed back as it is, so its wording
        // is not repeated here.
        if (!ToolInputDocument.TryParse(inputJson, "create_sketch", out var doc, out var parseFailure))
        {
            return (null, parseFailure);
        }

        // Every JsonElement taken from the document, including entitiesEl, is read before this
        // block ends; the elements belong to the document and are not used after it is disposed.
        using (doc)
        {
            var root = doc.RootElement;

            // A standard plane and a reference-plane name are kept apart; at most one of them is
            // set, because the first key that supplies either closes both branches.
            SketchTargetPlane? plane = null;
            string? refPlaneName = null;
            bool useSelectedFace = false;
            string? faceSelector = null;
            string? facePid = null;
            // entitiesEl is only meaningful when entitiesFound is true and directArray is null;
            // the default element is never enumerated.
            JsonElement entitiesEl = default;
            bool entitiesFound = false;

            // Set only when 'entities' arrived as a JSON string and parsed to a non-empty list; it
            // then replaces the element path entirely.
            List<SketchEntitySpec>? directArray = null;

            // Supplied is tracked apart from the value because a client that names sketchOrigin on
            // purpose is handled differently from one that names nothing.
            PlacementDatum positionRef = PlacementDatum.SketchOrigin;
            bool positionRefSupplied = false;
            // The anchor offsets stay in the caller's unit until the spec is built, where the
            // scale is applied once.
            double anchorX = 0, anchorY = 0;
            bool anchorSupplied = false;

            // A closed profile is required unless the caller turns it off; fully defining the
            // sketch is off unless asked for.
            bool requireClosed = true;
            bool fullyDefine = false;

            // Pass 0: read an explicit LENGTH unit first, so every magnitude
            // parsed below comes out in model units whatever order the keys
            // arrive in. Absent keeps the millimetre default. A unit name that
            // fails to parse is refused here.
            double scale = UnitConvert.MmToMeters(1.0);
            // When several unit hint keys are present, each one overwrites the scale, so the last
            // readable hint in key order decides it.
            foreach (var prop in root.EnumerateObject())
            {
                // Only unit hint keys matter in this pass; every other key is left for the main
                // pass below.
                if (!LinearUnits.IsHintKey(prop.Name)) { continue; }
                string? hintText = JsonScalarReader.ReadString(prop.Value);
                // A hint that does not parse ends the call here, before any coordinate or entity
                // has been read.
                if (!LinearUnits.TryParse(hintText, out var u))
                {
                    return (null, OperationResult.ValidationFailed(
                        $"create_sketch received an unrecognized unit '{hintText}'. " +
                        $"Supported linear units: {LinearUnits.SupportedHints}. Bare coordinates with no unit are millimetres."));
                }
                // A parsed hint that carries no unit value falls back to the millimetre scale.
                // Otherwise, for example, a hint naming metres makes a coordinate of 0.05 come out
                // as 0.05 times one metre in model units rather than 0.05 mm.
                scale = u.HasValue ? LinearUnits.ToMeters(1.0, u.Value) : UnitConvert.MmToMeters(1.0);
            }

            // Main pass: keys are taken in the order the JSON gives them, and each key enters at
            // most one branch of the chain below.
            foreach (var prop in root.EnumerateObject())
            {
                // A model-space coordinate is refused before any key is read as
                // a plane, name or face target.
                if (InPlaneOffsetInput.IsModelSpaceCoordinate(prop.Name, JsonScalarReader.TryReadSuppliedMagnitude(prop.Value)))
                {
                    // The refusal is returned at once, even if a valid plane or face target
                    // appears later in the object.
                    return (null, InPlaneOffsetInput.Refusal("create_sketch", prop.Name, "input"));
                }
                // First supplied target wins: once a plane or a reference-plane name is set, a
                // later plane key no longer enters this branch. A blank value sets neither, so a
                // later key can still supply the target.
                if (!plane.HasValue && refPlaneName == null && SketchCreateAliases.PlaneKeys.Contains(prop.Name))
                {
                    // plane can be a reserved name ('front') OR a user reference-plane
                    // name ('Plane1') — try reserved first, else carry it as a name.
                    string? text = JsonScalarReader.ReadString(prop.Value)?.Trim();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // 'front' parses to a standard plane; 'Plane1' does not, so it is carried
                        // on as a reference-plane name for the caller to look up.
                        plane = SketchTargetPlanes.TryParse(text);
                        if (!plane.HasValue) { refPlaneName = text; }
                    }
                }
                else if (!plane.HasValue && refPlaneName == null && SketchCreateAliases.RefPlaneNameKeys.Contains(prop.Name))
                {
                    // An explicit reference-plane key is never tested against the standard names,
                    // so a reference plane named like one stays a name.
                    string? text = JsonScalarReader.ReadString(prop.Value)?.Trim();
                    if (!string.IsNullOrWhiteSpace(text)) { refPlaneName = text; }
                }
                else if (SketchCreateAliases.UseSelectedFaceKeys.Contains(prop.Name))
                {
                    // There is no first-wins guard here: the last useSelectedFace key decides, and
                    // a token that does not read as a boolean counts as false.
                    useSelectedFace = JsonScalarReader.TryReadBool(prop.Value) ?? false;
                }
                else if (faceSelector == null && SketchCreateAliases.FaceSelectorKeys.Contains(prop.Name))
                {
                    // The first non-blank selector is kept and trimmed. Blank values are skipped,
                    // so a later alias can still fill the slot.
                    string? text = JsonScalarReader.ReadString(prop.Value)?.Trim();
                    if (!string.IsNullOrWhiteSpace(text)) { faceSelector = text; }
                }
                else if (facePid == null && SketchCreateAliases.FacePidKeys.Contains(prop.Name))
                {
                    // The facePid keeps the same first non-blank rule. Keeping it alongside a
                    // selector is allowed and checked below.
                    string? text = JsonScalarReader.ReadString(prop.Value)?.Trim();
                    if (!string.IsNullOrWhiteSpace(text)) { facePid = text; }
                }
                else if (PlacementAnchor.IsInputKey(prop.Name))
                {
                    // A blank datum value is ignored and leaves the default sketchOrigin with
                    // positionRefSupplied still false.
                    string? text = JsonScalarReader.ReadString(prop.Value);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // Strict: an unrecognised datum name is refused rather than
                        // silently falling back to the default.
                        if (!PlacementAnchor.TryParse(text, out positionRef))
                        {
                            // positionRef is an out argument, so a failed parse may have changed
                            // it; that does not matter because the call returns here.
                            return (null, PlacementAnchor.Refusal("create_sketch", prop.Name, text));
                        }
                        positionRefSupplied = true;   // an explicit choice, right or wrong — refused below if there is no face
                    }
                }
                else if (SketchCreateAliases.AnchorXKeys.Contains(prop.Name))
                {
                    // Only a value that reads as a number counts as supplied; one readable axis is
                    // enough to mark the anchor as given, and the other axis stays 0.
                    double? v = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    if (v.HasValue) { anchorX = v.Value; anchorSupplied = true; }
                }
                else if (SketchCreateAliases.AnchorYKeys.Contains(prop.Name))
                {
                    double? v = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    if (v.HasValue) { anchorY = v.Value; anchorSupplied = true; }
                }
                else if (SketchCreateAliases.RequireClosedKeys.Contains(prop.Name))
                {
                    // The tri-state read (absent / supplied-true / supplied-false)
                    // composed with the null-is-default chain: a deliberate false
                    // beats the default, absence leaves the default, and a
                    // supplied-but-unparseable token keeps the default.
                    requireClosed = JsonScalarReader.TryReadBool(prop.Value) ?? true;
                }
                else if (SketchCreateAliases.FullyDefineKeys.Contains(prop.Name))
                {
                    // Unlike requireClosed, an unreadable token here gives false, which is also
                    // this flag's default.
                    fullyDefine = JsonScalarReader.TryReadBool(prop.Value) ?? false;
                }
                else if (!entitiesFound && SketchCreateAliases.EntitiesKeys.Contains(prop.Name))
                {
                    // A native array is kept as an element and parsed after all target checks, so
                    // a bad entity is not reported before a missing target.
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        entitiesEl = prop.Value;
                        entitiesFound = true;
                    }
                    else if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        // Some MCP clients serialize array-typed args as JSON strings.
                        (List<SketchEntitySpec>? parsedFromString, OperationResult? innerFailure) =
                            ParseEntitiesFromJsonString(prop.Value.GetString(), scale);
                        // A string that holds bad JSON, or entities that fail validation, ends the
                        // call with that failure right away. The scale is already final because
                        // pass 0 ran first.
                        if (innerFailure != null) { return (null, innerFailure); }
                        // A string that decodes to an empty array leaves entitiesFound false, so a
                        // later alias key can still supply entities; otherwise the
                        // missing-entities refusal follows.
                        if (parsedFromString != null && parsedFromString.Count > 0)
                        {
                            directArray = parsedFromString;
                            entitiesFound = true;
                        }
                    }
                }
            }

            // Any of the three face routes counts as a face target; a blank selector or pid does
            // not.
            bool faceTargetGiven = useSelectedFace
                || !string.IsNullOrWhiteSpace(faceSelector)
                || !string.IsNullOrWhiteSpace(facePid);

            // Refused when there is neither a plane nor a face target. Precondition failures carry
            // a second string with a hint and an example call.
            if (!plane.HasValue && refPlaneName == null && !faceTargetGiven)
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_sketch needs a target. Pass plane='front' (or 'top'/'right'), plane='Plane1' " +
                    "(a named reference plane from create_reference_plane), or faceSelector='top' " +
                    "(or bottom/front/back/left/right, +z/-z, 'largest') / facePid=<pid> to sketch on a " +
                    "face autonomously, or useSelectedFace=true after selecting a planar face.",
                    "Example: create_sketch(plane='Plane1', entities=[...]) after create_reference_plane returns 'Plane1'."));
            }

            // A plane or name and a face target together are refused; the call has to choose one
            // place to sketch.
            if ((plane.HasValue || refPlaneName != null) && faceTargetGiven)
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_sketch received BOTH a plane and a face target. Choose exactly one.",
                    "Pass either plane='front' (or a ref plane name like 'Plane1') OR faceSelector='bottom' / facePid=<pid> (or useSelectedFace=true), not both."));
            }

            // useSelectedFace must stand alone, while faceSelector and facePid together are
            // allowed.
            if (useSelectedFace && (!string.IsNullOrWhiteSpace(faceSelector) || !string.IsNullOrWhiteSpace(facePid)))
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_sketch received useSelectedFace=true together with an explicit face target.",
                    "Pass useSelectedFace=true on its own, or drop it and pass faceSelector / facePid (both together is allowed — the selector re-resolves the face if the facePid is stale)."));
            }

            // InsertSketch can only open a 2D sketch on a PLANAR face. A face
            // selector that names a curved face is refused by name here rather
            // than opening a sketch that would hold no geometry.
            if (!string.IsNullOrWhiteSpace(faceSelector)
                && CurvedFaceSelector.TryParse(faceSelector.Trim().ToLowerInvariant(), out var curvedKind))
            {
                // The selector is trimmed and lower-cased before the curved-face test, so case and
                // stray spaces do not let a curved selector through.
                return (null, OperationResult.PreconditionFailed(
                    $"create_sketch received faceSelector='{faceSelector}', which names " +
                    $"{CurvedFaceSelector.Describe(curvedKind)}. InsertSketch opens a 2D sketch on a plane or a " +
                    "PLANAR face only, so this was refused before touching the model rather than opening a sketch that would hold no geometry.",
                    "Pass a planar target: faceSelector='top'/'bottom'/'front'/'back'/'left'/'right'/'largest'/'smallest', a facePid from locate_face, or plane='front'/'top'/'right'. " +
                    "To place geometry off a curved wall, build a plane with create_reference_plane(planeType='offset', reference1=<plane>, offsetMm=…) and sketch on the plane it returns."));
            }

            // positionRef='faceCenter' measures the anchor from the face's bounding box, so it is
            // meaningless without a face target. Refused here rather than silently measuring from
            // the part origin.
            if (positionRef == PlacementDatum.FaceCenter && !faceTargetGiven)
            {
                // Only an explicit faceCenter reaches this test, since the default datum is
                // sketchOrigin; an anchor given with no datum and no face is refused by the anchor
                // check below instead.
                return (null, OperationResult.PreconditionFailed(
                    "create_sketch received positionRef=\"faceCenter\" without a face to measure. " +
                    "A standard or reference plane has no centre — its sketch origin IS the part origin.",
                    "Pass faceSelector='top' (or bottom/front/back/left/right/largest), facePid=<pid>, or useSelectedFace=true; or drop positionRef and give coordinates measured from the plane origin."));
            }

            // An anchor was given but no datum: with a face target the anchor is
            // measured from the face centre.
            if (anchorSupplied && !positionRefSupplied)
            {
                // Worked case: anchorX=10 with faceSelector='top' and no positionRef switches the
                // datum to FaceCenter, so the check below passes. With plane='front' the datum
                // stays sketchOrigin and is refused there.
                if (faceTargetGiven)
                {
                    positionRef = PlacementDatum.FaceCenter;
                }
            }

            // Reaches refusal in two ways: an explicit positionRef='sketchOrigin' together with an
            // anchor, or an anchor with no face at all. The hint text differs between the two
            // cases.
            if (anchorSupplied && positionRef != PlacementDatum.FaceCenter)
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_sketch received anchorX/anchorY with the sketchOrigin datum, where they would silently shift the whole profile away from the coordinates given.",
                    faceTargetGiven
                        ? "Drop positionRef=\"sketchOrigin\" so the anchor is measured from the face centre, or add the offset to the entity coordinates instead."
                        : "A plane has no centre to anchor from: add the offset to the entity coordinates, or sketch on a face (faceSelector / facePid / useSelectedFace) and anchor from its centre."));
            }

            // Covers an absent key, a value that was neither an array nor a string, and a string
            // that decoded to an empty list.
            if (!entitiesFound)
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_sketch requires a non-empty 'entities' array describing the profile.",
                    "Example: entities=[{type:'line', x1:0, y1:0, x2:50, y2:0}, ...]."));
            }

            List<SketchEntitySpec> entities;
            // directArray was already validated and scaled during the key loop, so it is used as
            // it is.
            if (directArray != null)
            {
                // Already parsed from a string.
                entities = directArray;
            }
            else
            {
                entities = new List<SketchEntitySpec>();
                // The element path is parsed here, after the target and anchor checks, with the
                // same scale the string path used.
                var (parsedEntities, entitiesFailure) = ParseEntitiesArray(entitiesEl, scale);
                if (entitiesFailure != null) { return (null, entitiesFailure); }
                entities = parsedEntities;
            }

            // A native empty array passes the found check above but is refused here.
            if (entities.Count == 0)
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_sketch 'entities' array is empty.",
                    "Provide at least one line, circle, or arc."));
            }

            // Anchor worked example: anchorX=10 with the millimetre default becomes 10 times
            // MmToMeters(1.0). The entity coordinates were scaled inside their own parsers, so
            // nothing in Entities is scaled a second time.
            return (new SketchCreateSpec
            {
                Plane = plane,
                RefPlaneName = refPlaneName,
                UseSelectedFace = useSelectedFace,
                FaceSelector = faceSelector,
                FacePid = facePid,
                PositionRef = positionRef,
                AnchorX = anchorX * scale,
                AnchorY = anchorY * scale,
                // The anchor is read unscaled above, so the explicit unit
                // applies once, here.
                Entities = entities,
                RequireClosed = requireClosed,
                FullyDefine = fullyDefine
            }, null);
        }
    }

    /// <summary>
    /// Accepts 'entities' as a JSON-encoded string (some MCP clients serialize
    /// arrays this way). Returns (null, null) when the string is empty or
    /// whitespace.
    /// </summary>
    private static (List<SketchEntitySpec>? Entities, OperationResult? Failure) ParseEntitiesFromJsonString(string? json, double scale)
    {
        // Returning (null, null) makes the caller treat a blank string as if no entities were
        // supplied.
        if (string.IsNullOrWhiteSpace(json)) { return (null, null); }

        // Tool argument JSON is untrusted input; ToolInputDocument is the
        // shared parse boundary.
        if (!ToolInputDocument.TryParseArray(json, out var doc, out var parseError))
        {
            // Two refusals share this branch: one when the boundary returns no error text and the
            // text is not accepted as an array, and one quoting the parser's error when the text
            // is not valid JSON.
            return (null, parseError == null
                ? OperationResult.PreconditionFailed(
                    "create_sketch 'entities' must be a JSON array (or a JSON string that parses to an array).",
                    "Example: entities=[{type:'circle', cx:0, cy:0, radius:5}] — pass a native array, not a quoted string.")
                : OperationResult.PreconditionFailed(
                    $"create_sketch 'entities' string is not valid JSON: {parseError}",
                    "Pass entities as a JSON array of profile objects."));
        }

        using (doc)
        {
            // The same array parser as the native path is used, so both input forms give identical
            // specs and errors.
            return ParseEntitiesArray(doc.RootElement, scale);
        }
    }

    private static (List<SketchEntitySpec> Entities, OperationResult? Failure) ParseEntitiesArray(JsonElement arrayEl, double scale)
    {
        // Entities are kept in input order; the builder receives them in that order.
        var entities = new List<SketchEntitySpec>();
        // The index is 1-based and counts every element, so 'Entity #3' names the third element
        // the caller sent.
        var i = 0;
        foreach (var el in arrayEl.EnumerateArray())
        {
            i++;
            // Anything but an object, such as a bare number or a nested array, fails the whole
            // list instead of being skipped.
            if (el.ValueKind != JsonValueKind.Object)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"Entity #{i} is not a JSON object.",
                    "Each entity must be an object with a 'type' and coordinate fields."));
            }

            // The first failing entity stops the loop, and entities parsed before it are discarded
            // along with it.
            var (spec, failure) = ParseEntity(el, i, scale);
            if (failure != null) { return (null, failure); }
            entities.Add(spec!);
        }
        // Reached only when every element parsed, so a non-null list always comes with a null
        // failure.
        return (entities, null);
    }

    /// <summary>
    /// Works in two stages: one pass over the entity's keys fills typed locals and a raw coordinate
    /// dictionary, then the per-kind parser chosen by 'type' reads what it needs. Keys that a kind
    /// does not use are read but have no effect, and key order does not matter except where a key
    /// is guarded as first-wins.
    /// </summary>
    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseEntity(JsonElement el, int index, double scale)
    {
        // Collect coordinates with aliases. Only a key whose value reads as a
        // number is stored; each kind re-checks presence and raises its own
        // clear error for what is missing.
        SketchEntityKind? kind = null;
        string? typeText = null;
        // Values are stored raw, in the caller's unit; the scale is applied only when FindCoord
        // reads them. Lookups ignore case, and a repeated key keeps its last value.
        var coords = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // +1 unless a direction key is given; only the centre-point arc, the tangent arc and the
        // centre-point arc slot carry it into the spec.
        int direction = +1;
        double? radius = null;
        AliasedMagnitudeSlot sizeSlot = default;   // ONE radius or diameter, whichever was named
        bool constructionGeometry = false;
        bool tangentToPrevious = false;
        bool? inscribed = null;         // Polygon only: null defaults to inscribed
        int numSides = 0;               // Polygon only: number of sides, 0 = unspecified

        // Expression and range strings are kept exactly as sent; no unit is applied, because the
        // range strings are in document length units.
        string? xExpression = null, yExpression = null, zExpression = null, rangeStart = null, rangeEnd = null;
        string? text = null;            // SketchText only
        bool isAngleRange = false;      // SketchText only
        bool lockStart = true;          // SketchText only
        bool lockEnd = true;            // SketchText only
        // SketchText typographic params.
        double charHeight = 0.0;
        // Text defaults when a key is absent: alignment 0, and width factor and character spacing
        // both 100. None of these values is scaled.
        int sketchTextAlignment = 0;
        int sketchTextWidthFactor = 100;
        int sketchTextSpaceBetweenChars = 100;
        // Partial ellipse sweep (optional): null leaves the default end angle.
        double? sweepFraction = null;
        bool simulateNaturalEnds = true; // Spline only
        List<double[]>? splinePoints = null; // Spline only: array of [x, y]

        // Recognised option keys are matched by name with case ignored; anything unmatched falls
        // through to the generic numeric branch at the end.
        foreach (var p in el.EnumerateObject())
        {
            var key = p.Name;
            // Only the first 'type' or 'kind' key is read; once a kind is set, a later one falls
            // through to the numeric branch instead.
            if (!kind.HasValue && (key.Equals("type", StringComparison.OrdinalIgnoreCase) ||
                                   key.Equals("kind", StringComparison.OrdinalIgnoreCase)))
            {
                var t = JsonScalarReader.ReadString(p.Value)?.Trim();
                // A known name sets the kind and skips the rest of the chain for this key. Both a
                // blank value and an unknown name fall through to the refusal below.
                if (!string.IsNullOrWhiteSpace(t) && SketchEntityKindMap.Names.TryGetValue(t, out var k))
                {
                    kind = k;
                    // Keep the SPELLING too, for the shapes whose spelling decides the geometry.
                    typeText = t.ToLowerInvariant();
                    continue;
                }
                // An unknown type fails this entity and with it the whole call, listing every
                // accepted type name.
                return (null, OperationResult.PreconditionFailed(
                    $"Entity #{index} has unknown type '{t}'.",
                    "Use one of: line, centerline, midline, circle, arc, threePointArc, tangentArc, rectangle, centerRectangle, 3pointCornerRectangle, 3pointCenterRectangle, parallelogram, perimeterCircle, ellipse, partialEllipse, equationCurve, sketchText, parabola, conic, spline, polygon, straightSlot, centerpointStraightSlot, 3pointArcSlot, centerpointArcSlot, point, fillet, chamfer."));
            }
            else if (key.Equals("tangentToPrevious", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("tangent_to_previous", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("tangent", StringComparison.OrdinalIgnoreCase))
            {
                // An unreadable token gives false. The flag reaches only the centre arc and the
                // three-point arc specs.
                tangentToPrevious = JsonScalarReader.TryReadBool(p.Value) ?? false;
            }
            else if (key.Equals("direction", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("dir", StringComparison.OrdinalIgnoreCase))
            {
                // The direction token is turned into a sign by the shared helper; a later
                // direction key overwrites an earlier one.
                direction = SketchEntityParse.ParseDirection(p.Value);
            }
            else if (key.Equals("radius", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("r", StringComparison.OrdinalIgnoreCase))
            {
                // The radius is read unscaled; the kind that uses it applies the unit.
                radius = JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                // The slot holds one size. A second radius or diameter key, or both kinds
                // together, yields a clash message instead of a silent choice.
                if (radius.HasValue && !sizeSlot.TryAssign(key, radius.Value, out var clash))
                {
                    return (null, SizeConflict(index, clash));
                }
            }
            else if (key.Equals("diameter", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("dia", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("d", StringComparison.OrdinalIgnoreCase))
            {
                double? diameter = JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                // The diameter is halved before it enters the slot, and the label says so:
                // diameter 10 fills the slot with 5, the same as radius 5. The unit is still
                // applied later by the kind.
                if (diameter.HasValue && !sizeSlot.TryAssign(key + "/2", diameter.Value / 2.0, out var clash)) { return (null, SizeConflict(index, clash)); }
            }
            else if (key.Equals("constructionGeometry", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("construction_geometry", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("construction", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("isConstruction", StringComparison.OrdinalIgnoreCase))
            {
                // The construction flag is passed to most kinds; the slot kinds, polygon, sketch
                // point, fillet, chamfer and centerline build their specs without it.
                constructionGeometry = JsonScalarReader.TryReadBool(p.Value) ?? false;
            }
            else if (key.Equals("inscribed", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("isInscribed", StringComparison.OrdinalIgnoreCase))
            {
                // Stored as a three-state value: an unreadable token leaves null, which
                // ParsePolygon later turns into inscribed.
                inscribed = JsonScalarReader.TryReadBool(p.Value);
            }
            else if (key.Equals("circumscribed", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("isCircumscribed", StringComparison.OrdinalIgnoreCase))
            {
                bool? circ = JsonScalarReader.TryReadBool(p.Value);
                // circumscribed=true stores inscribed=false. If both keys are sent, the later one
                // in key order wins.
                if (circ.HasValue) { inscribed = !circ.Value; }
            }
            else if (key.Equals("numSides", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("num_sides", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("sides", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("numberOfSides", StringComparison.OrdinalIgnoreCase))
            {
                double? ns = JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                // Counts are rounded to the nearest whole number, so 5.6 becomes 6; Math.Round
                // sends a half to the even neighbour, so 6.5 becomes 6.
                if (ns.HasValue) { numSides = (int)Math.Round(ns.Value); }
            }
            else if (key.Equals("xExpression", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("x_expression", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("xexpr", StringComparison.OrdinalIgnoreCase))
            {
                // Expression keys are copied as text; no check is made here that they parse as
                // formulas.
                xExpression = JsonScalarReader.ReadString(p.Value);
            }
            else if (key.Equals("yExpression", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("y_expression", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("yexpr", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("formula", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("equation", StringComparison.OrdinalIgnoreCase))
            {
                // 'formula' and 'equation' are treated as the y expression, matching the explicit
                // form y = f(x).
                yExpression = JsonScalarReader.ReadString(p.Value);
            }
            else if (key.Equals("zExpression", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("z_expression", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("zexpr", StringComparison.OrdinalIgnoreCase))
            {
                zExpression = JsonScalarReader.ReadString(p.Value);
            }
            else if (key.Equals("rangeStart", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("range_start", StringComparison.OrdinalIgnoreCase))
            {
                rangeStart = JsonScalarReader.ReadString(p.Value);
            }
            else if (key.Equals("rangeEnd", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("range_end", StringComparison.OrdinalIgnoreCase))
            {
                rangeEnd = JsonScalarReader.ReadString(p.Value);
            }
            else if (key.Equals("text", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("label", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("content", StringComparison.OrdinalIgnoreCase))
            {
                // Text is kept as sent; blank text is refused only when the kind turns out to be
                // sketchText.
                text = JsonScalarReader.ReadString(p.Value);
            }
            else if (key.Equals("isAngleRange", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("is_angle_range", StringComparison.OrdinalIgnoreCase))
            {
                isAngleRange = JsonScalarReader.TryReadBool(p.Value) ?? false;
            }
            else if (key.Equals("lockStart", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("lock_start", StringComparison.OrdinalIgnoreCase))
            {
                // The range locks default to true, and an unreadable token keeps that default.
                lockStart = JsonScalarReader.TryReadBool(p.Value) ?? true;
            }
            else if (key.Equals("lockEnd", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("lock_end", StringComparison.OrdinalIgnoreCase))
            {
                lockEnd = JsonScalarReader.TryReadBool(p.Value) ?? true;
            }
            else if (key.Equals("alignment", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("justify", StringComparison.OrdinalIgnoreCase))
            {
                double? a = JsonScalarReader.TryReadDouble(p.Value);
                // Alignment is read as a plain number, not as a magnitude, then rounded to a whole
                // code.
                if (a.HasValue) { sketchTextAlignment = (int)Math.Round(a.Value); }
            }
            else if (key.Equals("widthFactor", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("width_factor", StringComparison.OrdinalIgnoreCase))
            {
                double? w = JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                // Width factor and spacing are plain percentages read with the magnitude reader,
                // rounded, and never scaled.
                if (w.HasValue) { sketchTextWidthFactor = (int)Math.Round(w.Value); }
            }
            else if (key.Equals("spaceBetweenChars", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("space_between_chars", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("charSpacing", StringComparison.OrdinalIgnoreCase))
            {
                double? s = JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                if (s.HasValue) { sketchTextSpaceBetweenChars = (int)Math.Round(s.Value); }
            }
            else if (key.Equals("charHeight", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("char_height", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("height", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("textHeight", StringComparison.OrdinalIgnoreCase))
            {
                double? ch = JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                // Unlike radius, the text height is scaled here as it is read, because the scale
                // is already fixed; ParseSketchText receives it in model units.
                if (ch.HasValue) { charHeight = ch.Value * scale; }
            }
            else if (key.Equals("sweepFraction", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("sweep_fraction", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("arcFraction", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("arc_fraction", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("fraction", StringComparison.OrdinalIgnoreCase))
            {
                // The fraction is never scaled. Only ParsePartialEllipse uses it, and only when no
                // end angle is given.
                sweepFraction = JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
            }
            else if (key.Equals("simulateNaturalEnds", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("simulate_natural_ends", StringComparison.OrdinalIgnoreCase) ||
                     key.Equals("naturalEnds", StringComparison.OrdinalIgnoreCase))
            {
                // Natural ends default to true, and an unreadable token keeps that default.
                simulateNaturalEnds = JsonScalarReader.TryReadBool(p.Value) ?? true;
            }
            else if ((key.Equals("points", StringComparison.OrdinalIgnoreCase) ||
                      key.Equals("splinePoints", StringComparison.OrdinalIgnoreCase) ||
                      key.Equals("spline_points", StringComparison.OrdinalIgnoreCase) ||
                      key.Equals("controlPoints", StringComparison.OrdinalIgnoreCase))
                    && p.Value.ValueKind == JsonValueKind.Array)
            {
                // Only an array value takes this branch. A scalar 'points' value falls through to
                // the numeric branch and is stored as a number instead.
                splinePoints = ParsePointsArray(p.Value, scale);
            }
            else
            {
                // Every key not named above lands here after normalisation. This is how coordinate
                // keys such as x1, cx or endX reach the dictionary that the per-kind parsers
                // search.
                var numKey = SketchEntityParse.NormalizeCoordKey(key);
                // A magnitude key — one holding a length — is read with the
                // supplied-magnitude reader; any other key (angles, factors,
                // counts) is read as a plain number. A value that does not
                // read as a number is not stored.
                double? numValue = SketchMagnitudeKeys.Contains(numKey)
                    ? JsonScalarReader.TryReadSuppliedMagnitude(p.Value)
                    : JsonScalarReader.TryReadDouble(p.Value);
                // A value that is not a number, such as a string or an object, is dropped
                // silently; the kind then reports the coordinate as missing.
                if (numValue.HasValue) { coords[numKey] = numValue.Value; }
            }
        }

        // A missing type is only reported after every key has been read, so a bad type value is
        // refused before this point.
        if (!kind.HasValue)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} is missing 'type'.",
                "Add type: line | circle | arc | threePointArc | rectangle | … (see full list in tool schema)."));
        }

        // A named shape ('triangle', 'hexagon', …) supplies its side count when
        // none was given. An explicit count is never overridden.
        if (kind.Value == SketchEntityKind.Polygon && numSides == 0)
        {
            // The side count comes from the spelling kept in typeText, so type 'hexagon' gives 6.
            // Any other spelling leaves 0, and ParsePolygon then refuses for lack of numSides.
            numSides = typeText switch
            {
                "triangle" => 3,
                "pentagon" => 5,
                "hexagon" => 6,
                "octagon" => 8,
                _ => 0
            };
        }

        // Each kind gets only what it reads: C applies the scale, the no-scale accessor returns
        // raw numbers for angles, ratios and mm-only keys, and some kinds also get the dictionary
        // or the raw size.
        switch (kind.Value)
        {
            case SketchEntityKind.Line:
            {
                // Both accessors wrap the local functions below, so they read this entity's coords
                // with the scale fixed by Parse.
                return ParseLine(
                    kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale),
                    constructionGeometry, index);
            }

            case SketchEntityKind.Centerline:
            {
                // Centerline gets only the scaled accessor and no construction flag.
                return ParseCenterline(kind.Value, new CoordAccessor(FindCoord), index);
            }

            case SketchEntityKind.Midline:
            {
                return ParseMidline(
                    kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale),
                    constructionGeometry, index);
            }

            case SketchEntityKind.Rectangle:
            {
                return ParseRectangle(
                    kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale),
                    constructionGeometry, index);
            }

            case SketchEntityKind.CenterRectangle:
            {
                return ParseCenterRectangle(
                    kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale),
                    constructionGeometry, index);
            }

            case SketchEntityKind.ThreePointCornerRectangle:
            {
                return ParseThreePointCornerRectangle(
                    kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale),
                    constructionGeometry, index);
            }

            case SketchEntityKind.ThreePointCenterRectangle:
            {
                return ParseThreePointCenterRectangle(
                    kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale),
                    constructionGeometry, index);
            }

            case SketchEntityKind.Parallelogram:
            {
                return ParseParallelogram(
                    kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale),
                    constructionGeometry, index);
            }

            case SketchEntityKind.Circle:
            {
                // The circle takes its size from the slot, not from an alias lookup, so a diameter
                // is already halved and the scale is applied once, inside ParseCircle.
                return ParseCircle(kind.Value, new CoordAccessor(FindCoord), scale, sizeSlot.Value, constructionGeometry, index);
            }

            case SketchEntityKind.PerimeterCircle:
            {
                return ParsePerimeterCircle(
                    kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale),
                    constructionGeometry, index);
            }

            case SketchEntityKind.CenterArc:
            {
                // The direction sign and the tangent flag go with the centre arc; the three-point
                // arc below takes only the tangent flag.
                return ParseCenterArc(kind.Value, new CoordAccessor(FindCoord), direction,
                    tangentToPrevious, constructionGeometry, index);
            }

            case SketchEntityKind.ThreePointArc:
            {
                return ParseThreePointArc(kind.Value, new CoordAccessor(FindCoord), tangentToPrevious,
                    constructionGeometry, index);
            }

            case SketchEntityKind.TangentArc:
            {
                return ParseTangentArc(
                    kind.Value, new CoordAccessor(FindCoord), direction,
                    constructionGeometry, index);
            }

            case SketchEntityKind.StraightSlot:
            {
                return ParseStraightSlot(kind.Value, new CoordAccessor(FindCoord), index);
            }

            case SketchEntityKind.CenterpointStraightSlot:
            {
                return ParseCenterpointStraightSlot(kind.Value, new CoordAccessor(FindCoord), index);
            }

            case SketchEntityKind.ThreePointArcSlot:
            {
                return ParseThreePointArcSlot(kind.Value, new CoordAccessor(FindCoord), index);
            }

            case SketchEntityKind.CenterpointArcSlot:
            {
                return ParseCenterpointArcSlot(kind.Value, new CoordAccessor(FindCoord), direction, index);
            }

            case SketchEntityKind.Polygon:
            {
                // The side count and the inscribed choice come from the key loop, and the count
                // may have been filled from the type name.
                return ParsePolygon(
                    kind.Value, new CoordAccessor(FindCoord), inscribed, numSides, index);
            }

            case SketchEntityKind.Ellipse:
            {
                return ParseEllipse(
                    kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale),
                    constructionGeometry, index);
            }

            case SketchEntityKind.PartialEllipse:
            {
                // The no-scale accessor is needed here because the start and end angles are in
                // degrees.
                return ParsePartialEllipse(kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale),
                    constructionGeometry, sweepFraction, index);
            }

            case SketchEntityKind.EquationDrivenCurve:
            {
                // The expressions and range strings are passed as the key loop stored them; only
                // the offsets and rotation are read through accessors.
                return ParseEquationDrivenCurve(kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale), constructionGeometry, xExpression, yExpression, zExpression,
                    rangeStart, rangeEnd, isAngleRange, lockStart, lockEnd, index);
            }

            case SketchEntityKind.SketchText:
            {
                // charHeight was already scaled in the key loop; the other typographic values are
                // whole numbers.
                return ParseSketchText(kind.Value, new CoordAccessor(FindCoord), constructionGeometry, text, charHeight, sketchTextAlignment, sketchTextWidthFactor, sketchTextSpaceBetweenChars, index);
            }

            case SketchEntityKind.Parabola:
            {
                return ParseParabola(kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale), constructionGeometry, index);
            }

            case SketchEntityKind.Conic:
            {
                return ParseConic(kind.Value, new CoordAccessor(FindCoord), new CoordAccessor(FindCoordNoScale), constructionGeometry, index);
            }

            case SketchEntityKind.Spline:
            {
                // The spline takes no accessor: its points were scaled when the points array was
                // read.
                return ParseSpline(kind.Value, constructionGeometry, simulateNaturalEnds, splinePoints, index);
            }

            case SketchEntityKind.SketchPoint:
            {
                return ParseSketchPoint(kind.Value, new CoordAccessor(FindCoord), index);
            }

            case SketchEntityKind.Fillet:
            {
                // The fillet is given the raw dictionary and the value of the last radius key, so
                // it can prefer filletRadius and convert either one itself.
                return ParseFillet(kind.Value, new CoordAccessor(FindCoord), coords, scale, radius, index);
            }

            case SketchEntityKind.Chamfer:
            {
                // The chamfer reads distances and angles directly from the dictionary, because it
                // mixes scaled distances with an unscaled angle.
                return ParseChamfer(kind.Value, new CoordAccessor(FindCoord), coords, scale, index);
            }

            default:
                // Reached by a kind the name map knows but no case here handles; the entity fails
                // with the kind's name.
                return (null, OperationResult.PreconditionFailed(
                    $"Entity #{index} has an unsupported type '{kind}'.",
                    "Use one of the documented entity types; see tool schema for full list."));
        }

        // Aliases are tried in the order the caller lists them, so the first one present wins even
        // if later aliases are also set.
        double FindCoord(params string[] aliases)
        {
            foreach (var a in aliases)
            {
                // Example: x1 stored as 50, with the millimetre default, is returned as 50 times
                // MmToMeters(1.0); the stored value itself stays 50.
                if (coords.TryGetValue(a, out var v))
                {
                    // Coordinates are converted into model units with the explicit scale.
                    return v * scale;
                }
            }
            // NaN marks 'not supplied'; the per-kind parsers test for it with AnyNaN or
            // double.IsNaN instead of checking keys.
            return double.NaN;
        }

        // Values that are not lengths (angles, rho, explicit-mm keys) are
        // returned as given.
        double FindCoordNoScale(params string[] aliases)
        {
            foreach (var a in aliases)
            {
                // The raw value is returned in whatever unit or meaning the caller sent, for
                // values that must not be length-scaled.
                if (coords.TryGetValue(a, out var v)) { return v; }
            }
            return double.NaN;
        }
    }

    // ===== Per-kind parsers =====

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseLine(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor Mm, bool constructionGeometry, int index)
    {
        // Aliases for the start and end points; an explicit x1 wins over startX when both are
        // present.
        var x1 = C("x1", "startx", "sx");
        var y1 = C("y1", "starty", "sy");
        var x2 = C("x2", "endx", "ex");
        var y2 = C("y2", "endy", "ey");
        // All four coordinates are required; one missing value refuses the whole line.
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2))
        {
            return (null, MissingCoords(index, "line", "x1,y1,x2,y2"));
        }

        // The comparison is made after scaling, so 1e-9 is a model-unit tolerance. Start (0,0) and
        // end (0,0) are refused, while any visible length passes.
        if (Math.Abs(x1 - x2) < 1e-9 && Math.Abs(y1 - y2) < 1e-9)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (line) has identical start and end points.",
                "Provide distinct endpoints."));
        }

        // The spec carries the two points and the construction flag only.
        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, ConstructionGeometry = constructionGeometry }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseCenterline(
        SketchEntityKind kind, CoordAccessor C, int index)
    {
        // Two explicit points; no midpoint shortcut (that is Midline's job).
        var x1 = C("x1", "startx", "sx");
        var y1 = C("y1", "starty", "sy");
        var x2 = C("x2", "endx", "ex");
        var y2 = C("y2", "endy", "ey");
        // All four endpoints are required; the spec keeps them in the same X1..Y2 slots a line
        // uses.
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2))
        {
            return (null, MissingCoords(index, "centerline", "x1,y1,x2,y2"));
        }

        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseMidline(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor Mm, bool constructionGeometry, int index)
    {
        // Midpoint form: X1/Y1 the midpoint, X2/Y2 one end (Mm is accepted for
        // signature parity with the other kinds).
        var mx = C("midx", "cx", "x1", "centerx");
        var my = C("midy", "cy", "y1", "centery");
        var ex = C("endx", "x2", "ex");
        var ey = C("endy", "y2", "ey");
        // cx and x1 are also accepted for the midpoint, since in this form the first point is the
        // middle of the line.
        if (SketchEntityParse.AnyNaN(mx, my, ex, ey))
        {
            return (null, MissingCoords(index, "midline", "midX(cx),midY(cy) + endX,endY"));
        }

        // X1/Y1 hold the midpoint rather than a start point; the consumer of the spec reads them
        // that way for this kind.
        return (new SketchEntitySpec { Kind = kind, X1 = mx, Y1 = my, X2 = ex, Y2 = ey, ConstructionGeometry = constructionGeometry }, null);
    }

    /// <summary>
    /// Corner radius for the axis-aligned rectangle kinds, in SolidWorks
    /// metres. Accepts cornerRadiusMm / filletRadiusMm (always millimetres)
    /// alongside the bare cornerRadius/cornerFillet aliases, which take the
    /// explicit unit.
    /// </summary>
    /// <returns>The radius in metres, or a refusal when it is negative or too large. A shape with
    /// radiused corners needs the radius under half its shorter side.
    /// </returns>
    private static (double Radius, OperationResult? Failure) ReadCornerRadius(
        CoordAccessor C, CoordAccessor Mm, int index, string kindName, double halfShortSide)
    {
        // The mm-suffixed keys are read raw and always converted from millimetres, whatever unit
        // hint was given.
        var mm = Mm("cornerradiusmm", "filletradiusmm");
        // Only when no mm-suffixed key is present do the bare aliases apply, and they take the
        // explicit unit through C.
        double r = double.IsNaN(mm) ? C("cornerradius", "cornerfillet") : UnitConvert.MmToMeters(mm);
        // No radius at all gives 0, which means square corners.
        if (double.IsNaN(r)) { return (0.0, null); }
        // A radius of exactly 0 passes both checks and also means square corners.
        if (r < 0)
        {
            return (0.0, OperationResult.PreconditionFailed(
                $"Entity #{index} ({kindName}) has a negative cornerRadiusMm.",
                "Use a positive radius, or omit it for square corners."));
        }

        // Example: corners (0,0) and (40,20) give halfShort 10; a radius of 9.9 is accepted, while
        // 10 or more is refused. Both values are in model units.
        if (r > 0 && r >= halfShortSide)
        {
            return (0.0, OperationResult.PreconditionFailed(
                $"Entity #{index} ({kindName}): cornerRadiusMm {UnitConvert.MetersToMm(r):0.###} is too large — " +
                $"it must be under half the shorter side ({UnitConvert.MetersToMm(halfShortSide):0.###} mm).",
                "Use a smaller corner radius, or make the rectangle bigger. At exactly half the shorter side the two arcs on " +
                "that side meet and the shape is a slot, not a rounded rectangle."));
        }

        // The radius goes back in model units, ready to store on the spec.
        return (r, null);
    }

    /// <summary>
    /// A corner radius on a kind that cannot round its corners is refused rather than
    /// silently producing square corners. Both the suffixed and the bare aliases are checked.
    /// </summary>
    private static OperationResult? RejectUnsupportedCornerRadius(CoordAccessor C, int index, string kindName)
    {
        // The first alias present decides. Because the test below is only against zero, the scale
        // cannot change the outcome.
        var r = C("cornerradiusmm", "cornerradius", "filletradiusmm", "cornerfillet");
        // Zero and negative values pass, so an explicit 0 on these kinds still means plain
        // corners.
        if (!double.IsNaN(r) && r > 0)
        {
            return OperationResult.PreconditionFailed(
                $"Entity #{index} ({kindName}) does not support cornerRadiusMm.",
                "Radiused corners are available on an axis-aligned 'rectangle' or 'centerRectangle'. " +
                "For a machined pocket, use one of those with cornerRadiusMm set to the cutter radius; " +
                "the corners will not be silently squared off.");
        }

        return null;
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseRectangle(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor Mm, bool constructionGeometry, int index)
    {
        // Diagonal corner form: X1/Y1 first corner, X2/Y2 opposite corner. The
        // cornerRadiusMm is optional: omitted or 0 leaves square corners.
        var x1 = C("x1", "startx", "sx", "cornerx");
        var y1 = C("y1", "starty", "sy", "cornery");
        var x2 = C("x2", "endx", "ex");
        var y2 = C("y2", "endy", "ey");
        // Both corners are needed before the size can be checked.
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2))
        {
            return (null, MissingCoords(index, "rectangle", "x1,y1 (corner), x2,y2 (opposite corner)"));
        }

        // Unlike a line, one matching axis is enough to refuse: (0,0) to (40,0) has zero height
        // and is rejected.
        if (Math.Abs(x1 - x2) < 1e-9 || Math.Abs(y1 - y2) < 1e-9)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (rectangle) is degenerate (zero width or height).",
                "Provide opposite corners with distinct x and y."));
        }

        // The distance between diagonal corners is a full side, so it is halved: 40 by 20 gives
        // halfShort 10.
        var halfShort = Math.Min(Math.Abs(x2 - x1), Math.Abs(y2 - y1)) / 2.0;
        // The corner radius is checked only once the rectangle is known to be non-degenerate.
        var (cornerRadius, radiusFailure) = ReadCornerRadius(C, Mm, index, "rectangle", halfShort);
        if (radiusFailure != null) { return (null, radiusFailure); }

        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, CornerRadius = cornerRadius, ConstructionGeometry = constructionGeometry }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseCenterRectangle(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor Mm, bool constructionGeometry, int index)
    {
        // Center + corner form: X1/Y1 center, X2/Y2 corner.
        var cx = C("cx", "x1", "centerx");
        var cy = C("cy", "y1", "centery");
        var px = C("px", "x2", "cornerx2");
        var py = C("py", "y2", "cornery2");
        if (SketchEntityParse.AnyNaN(cx, cy, px, py))
        {
            return (null, MissingCoords(index, "centerRectangle", "cx,cy (center), x2,y2 (corner)"));
        }

        // Centre to corner is already half a side, so no halving: centre (0,0) with corner (20,10)
        // gives halfShort 10, half of the 20-wide short side. A zero-size box gives 0 here, and
        // then any positive radius is refused.
        var halfShort = Math.Min(Math.Abs(px - cx), Math.Abs(py - cy));
        var (cornerRadius, radiusFailure) = ReadCornerRadius(C, Mm, index, "centerRectangle", halfShort);
        if (radiusFailure != null) { return (null, radiusFailure); }

        // X1/Y1 hold the centre and X2/Y2 the corner, which is the slot order the centre form
        // expects.
        return (new SketchEntitySpec { Kind = kind, X1 = cx, Y1 = cy, X2 = px, Y2 = py, CornerRadius = cornerRadius, ConstructionGeometry = constructionGeometry }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseThreePointCornerRectangle(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor Mm, bool constructionGeometry, int index)
    {
        // 3-point corner form: X1/Y1 edge start, X2/Y2 edge end, X3/Y3 third corner.
        var x1 = C("x1");
        var y1 = C("y1");
        var x2 = C("x2");
        var y2 = C("y2");
        var x3 = C("x3");
        var y3 = C("y3");
        // These forms accept only the numbered keys, so aliases such as startX do not reach them.
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2, x3, y3))
        {
            return (null, MissingCoords(index, "3pointCornerRectangle", "x1,y1 (edge start), x2,y2 (edge end), x3,y3 (third corner)"));
        }

        // A radiused corner does not apply to the three-point forms: refused
        // rather than silently ignored.
        var notRadiused = RejectUnsupportedCornerRadius(C, index, "3pointCornerRectangle");
        // The radius check comes after the coordinate check, so a missing point is reported first.
        if (notRadiused != null) { return (null, notRadiused); }

        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, X3 = x3, Y3 = y3, ConstructionGeometry = constructionGeometry }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseThreePointCenterRectangle(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor Mm, bool constructionGeometry, int index)
    {
        // 3-point center form: X1/Y1 center, X2/Y2 edge midpoint, X3/Y3 corner.
        var x1 = C("x1", "cx", "centerx");
        var y1 = C("y1", "cy", "centery");
        var x2 = C("x2");
        var y2 = C("y2");
        var x3 = C("x3");
        var y3 = C("y3");
        // Only the centre point has aliases; the edge midpoint and the corner need x2,y2 and
        // x3,y3.
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2, x3, y3))
        {
            return (null, MissingCoords(index, "3pointCenterRectangle", "x1,y1 (center), x2,y2 (edge midpoint), x3,y3 (corner)"));
        }

        // Refused, as above — a radius is not reported as having been applied.
        var notRadiused = RejectUnsupportedCornerRadius(C, index, "3pointCenterRectangle");
        if (notRadiused != null) { return (null, notRadiused); }

        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, X3 = x3, Y3 = y3, ConstructionGeometry = constructionGeometry }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseParallelogram(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor Mm, bool constructionGeometry, int index)
    {
        // First edge (x1,y1)-(x2,y2); third point x3,y3 defines the
        // direction and magnitude of the second edge.
        var x1 = C("x1");
        var y1 = C("y1");
        var x2 = C("x2");
        var y2 = C("y2");
        var x3 = C("x3");
        var y3 = C("y3");
        // The third point gives the second edge, so all six values are required and none has an
        // alias.
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2, x3, y3))
        {
            return (null, MissingCoords(index, "parallelogram", "x1,y1 (first edge start), x2,y2 (first edge end), x3,y3 (width direction point)"));
        }

        // Refused, as above — a radius is not reported as having been applied.
        var notRadiused = RejectUnsupportedCornerRadius(C, index, "parallelogram");
        if (notRadiused != null) { return (null, notRadiused); }

        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, X3 = x3, Y3 = y3, ConstructionGeometry = constructionGeometry }, null);
    }

    // A circle always carries a radius: a diameter arrives here already halved
    // by the normaliser. The radius is passed in from the size slot rather than
    // read through an alias, so the unit conversion is applied exactly once.
    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseCircle(
        SketchEntityKind kind, CoordAccessor C, double scale, double? radius, bool constructionGeometry, int index)
    {
        // The bare x and y are accepted for the centre here; cx wins when both are present.
        var cx = C("cx", "x1", "x", "centerx");
        var cy = C("cy", "y1", "y", "centery");
        // A missing size stays NaN so it joins the missing-coordinates message. A supplied radius
        // or halved diameter is scaled here.
        var r = radius.HasValue ? radius.Value * scale : double.NaN;
        if (SketchEntityParse.AnyNaN(cx, cy) || double.IsNaN(r))
        {
            return (null, MissingCoords(index, "circle", "cx,cy and radius (or diameter)"));
        }

        // Zero and negative sizes are refused after scaling; the scale is positive, so the sign is
        // the caller's.
        if (r <= 0)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (circle) radius must be positive.",
                "Provide radius>0 (or a positive diameter)."));
        }

        return (new SketchEntitySpec { Kind = kind, X1 = cx, Y1 = cy, Radius = r, ConstructionGeometry = constructionGeometry }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParsePerimeterCircle(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor Mm, bool constructionGeometry, int index)
    {
        // Three perimeter points → circle through them.
        var x1 = C("x1");
        var y1 = C("y1");
        var x2 = C("x2");
        var y2 = C("y2");
        var x3 = C("x3");
        var y3 = C("y3");
        // The three points are taken as given; a set that cannot define a circle is not detected
        // here.
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2, x3, y3))
        {
            return (null, MissingCoords(index, "perimeterCircle", "x1,y1 + x2,y2 + x3,y3 (three perimeter points)"));
        }

        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, X3 = x3, Y3 = y3, ConstructionGeometry = constructionGeometry }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseCenterArc(
        SketchEntityKind kind, CoordAccessor C, int direction, bool tangent, bool constructionGeometry, int index)
    {
        // Slot layout for this kind: X1/Y1 the centre, X2/Y2 the start, X3/Y3 the end; x1 counts
        // as the centre and x2 as the start.
        var cx = C("cx", "x1", "centerx");
        var cy = C("cy", "y1", "centery");
        var sx = C("startx", "x2", "sx");
        var sy = C("starty", "y2", "sy");
        var ex = C("endx", "x3", "ex");
        var ey = C("endy", "y3", "ey");
        if (SketchEntityParse.AnyNaN(cx, cy, sx, sy, ex, ey))
        {
            return (null, MissingCoords(index, "arc", "cx,cy,startX,startY,endX,endY"));
        }

        // The direction sign and the tangent flag go into the spec unchanged.
        return (new SketchEntitySpec { Kind = kind, X1 = cx, Y1 = cy, X2 = sx, Y2 = sy, X3 = ex, Y3 = ey, Direction = direction, TangentToPrevious = tangent, ConstructionGeometry = constructionGeometry }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseThreePointArc(
        SketchEntityKind kind, CoordAccessor C, bool tangent, bool constructionGeometry, int index)
    {
        var x1 = C("x1", "startx", "sx");
        var y1 = C("y1", "starty", "sy");
        var x2 = C("x2", "midx", "mx");
        var y2 = C("y2", "midy", "my");
        var x3 = C("x3", "endx", "ex");
        var y3 = C("y3", "endy", "ey");
        // The tangent form follows on from the previous entity, so the start point becomes
        // optional.
        if (tangent)
        {
            // Tangent form accepts (mid, end) plus optional start. Anchor on
            // mid when start is absent.
            if (SketchEntityParse.AnyNaN(x2, y2, x3, y3))
            {
                return (null, MissingCoords(index, "threePointArc (tangent)", "x2,y2 (mid), x3,y3 (end)"));
            }

            // Without a start the mid point is copied into it, so X1/Y1 equal X2/Y2. For example,
            // mid (5,5) and end (10,0) give start (5,5).
            if (SketchEntityParse.AnyNaN(x1, y1))
            {
                x1 = x2;
                y1 = y2;
            }
        }
        else if (SketchEntityParse.AnyNaN(x1, y1, x2, y2, x3, y3))
        {
            return (null, MissingCoords(index, "threePointArc", "x1,y1 (start), x2,y2 (mid), x3,y3 (end)"));
        }

        // In the non-tangent form, all six values were required before reaching here.
        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, X3 = x3, Y3 = y3, TangentToPrevious = tangent, ConstructionGeometry = constructionGeometry }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseTangentArc(
        SketchEntityKind kind, CoordAccessor C, int direction,
        bool constructionGeometry, int index)
    {
        // Only the through point and the end are read; X1/Y1 are not set on this spec.
        var x2 = C("x2", "midx", "throughx");
        var y2 = C("y2", "midy", "throughy");
        var x3 = C("x3", "endx", "ex");
        var y3 = C("y3", "endy", "ey");
        if (SketchEntityParse.AnyNaN(x2, y2, x3, y3))
        {
            return (null, MissingCoords(index, "tangentArc", "x2,y2 (through/mid point), x3,y3 (end)"));
        }

        // The direction sign goes with the spec; the tangent flag is not used by this kind.
        return (new SketchEntitySpec { Kind = kind, X2 = x2, Y2 = y2, X3 = x3, Y3 = y3, Direction = direction, ConstructionGeometry = constructionGeometry }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseStraightSlot(
        SketchEntityKind kind, CoordAccessor C, int index)
    {
        // Straight Slot: x1/y1 = cap center 1, x2/y2 = cap center 2, width = slot width.
        var x1 = C("x1", "startx");
        var y1 = C("y1", "starty");
        var x2 = C("x2", "endx");
        var y2 = C("y2", "endy");
        // The width is a length, so it is scaled like the points.
        var width = C("width", "w");
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2) || double.IsNaN(width))
        {
            return (null, MissingCoords(index, "straightSlot", "x1,y1 (cap center 1), x2,y2 (cap center 2), width"));
        }

        // The width check runs after scaling and refuses zero, so a degenerate slot never reaches
        // the spec.
        if (width <= 0)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (straightSlot) width must be positive.",
                "Provide width>0."));
        }

        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Width = width }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseCenterpointStraightSlot(
        SketchEntityKind kind, CoordAccessor C, int index)
    {
        // Centerpoint Straight Slot: x1/y1 = slot center, x2/y2 = cap center, width = slot width.
        var x1 = C("cx", "x1", "centerx");
        var y1 = C("cy", "y1", "centery");
        var x2 = C("x2", "endx");
        var y2 = C("y2", "endy");
        var width = C("width", "w");
        // The centre accepts cx and x1; the cap centre needs x2,y2 or endX,endY.
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2) || double.IsNaN(width))
        {
            return (null, MissingCoords(index, "centerpointStraightSlot", "cx,cy (slot center), x2,y2 (cap center), width"));
        }

        if (width <= 0)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (centerpointStraightSlot) width must be positive.",
                "Provide width>0."));
        }

        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Width = width }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseThreePointArcSlot(
        SketchEntityKind kind, CoordAccessor C, int index)
    {
        // Three-Point Arc Slot: x1/y1 = arc start, x2/y2 = arc mid, x3/y3 = arc end, width = slot width.
        var x1 = C("x1");
        var y1 = C("y1");
        var x2 = C("x2", "midx");
        var y2 = C("y2", "midy");
        var x3 = C("x3", "endx");
        var y3 = C("y3", "endy");
        // The start has no alias besides x1,y1, while the mid and end accept midX/endX forms.
        var width = C("width", "w");
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2, x3, y3) || double.IsNaN(width))
        {
            return (null, MissingCoords(index, "3pointArcSlot", "x1,y1 (arc start), x2,y2 (arc mid), x3,y3 (arc end), width"));
        }

        if (width <= 0)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (3pointArcSlot) width must be positive.",
                "Provide width>0."));
        }

        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, X3 = x3, Y3 = y3, Width = width }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseCenterpointArcSlot(
        SketchEntityKind kind, CoordAccessor C, int direction, int index)
    {
        // Centerpoint Arc Slot: x1/y1 = arc center, x2/y2 = arc start, x3/y3 = arc end, width = slot width.
        var x1 = C("cx", "x1", "centerx");
        var y1 = C("cy", "y1", "centery");
        var x2 = C("startx", "x2");
        var y2 = C("starty", "y2");
        var x3 = C("endx", "x3");
        var y3 = C("endy", "y3");
        // Here x2 is the arc start and x3 the end; startX and endX also map onto those slots.
        var width = C("width", "w");
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2, x3, y3) || double.IsNaN(width))
        {
            return (null, MissingCoords(index, "centerpointArcSlot", "cx,cy (arc center), x2,y2 (arc start), x3,y3 (arc end), width"));
        }

        if (width <= 0)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (centerpointArcSlot) width must be positive.",
                "Provide width>0."));
        }

        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, X3 = x3, Y3 = y3, Direction = direction, Width = width }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParsePolygon(
        SketchEntityKind kind, CoordAccessor C, bool? inscribed, int numSides, int index)
    {
        var cx = C("cx", "x1", "centerx");
        var cy = C("cy", "y1", "centery");
        var vx = C("vx", "x2", "vertexx");
        var vy = C("vy", "y2", "vertexy");
        // The vertex or reference point is X2/Y2; its distance from the centre sets the size.
        if (SketchEntityParse.AnyNaN(cx, cy, vx, vy))
        {
            return (null, MissingCoords(index, "polygon", "cx,cy (center), x2,y2 (vertex/reference point), numSides"));
        }

        // The bounds are inclusive, so 3 and 40 pass. A count of 0 left by a plain 'polygon' type
        // without numSides is refused here with the value shown.
        if (numSides < 3 || numSides > 40)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (polygon) requires numSides between 3 and 40, got {numSides}.",
                "Set numSides: 3=triangle, 4=square, 5=pentagon, 6=hexagon, 8=octagon, etc."));
        }

        // A corner radius on a polygon is refused rather than silently
        // producing square corners.
        var notRadiused = RejectUnsupportedCornerRadius(C, index, "polygon");
        // Polygons accept no corner radius; only a positive value is refused.
        if (notRadiused != null) { return (null, notRadiused); }

        // Default to inscribed; the caller passes false for circumscribed
        var inscribedVal = inscribed.GetValueOrDefault(true);
        // An absent or unreadable inscribed flag gives true, and circumscribed=true reached here
        // as false.
        return (new SketchEntitySpec { Kind = kind, X1 = cx, Y1 = cy, X2 = vx, Y2 = vy, NumSides = numSides, Inscribed = inscribedVal }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseEllipse(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor Mm, bool constructionGeometry, int index)
    {
        // Ellipse: center + major axis endpoint + minor axis endpoint.
        var cx = C("cx", "x1", "centerx");
        var cy = C("cy", "y1", "centery");
        var ax = C("ax", "x2", "majorx");
        var ay = C("ay", "y2", "majory");
        var bx = C("bx", "x3", "minorx");
        var by = C("by", "y3", "minory");
        // All three points are required; the axes are not checked for being perpendicular.
        if (SketchEntityParse.AnyNaN(cx, cy, ax, ay, bx, by))
        {
            return (null, MissingCoords(index, "ellipse", "cx,cy (center), x2,y2 (major axis endpoint), x3,y3 (minor axis endpoint)"));
        }

        // The centre and the two axis endpoints fill the same three slots the partial ellipse
        // uses.
        return (new SketchEntitySpec { Kind = kind, X1 = cx, Y1 = cy, X2 = ax, Y2 = ay, X3 = bx, Y3 = by, ConstructionGeometry = constructionGeometry }, null);
    }

    // An ellipse with a start angle and an end angle, in degrees (not length-scaled).
    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParsePartialEllipse(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CNoScale, bool constructionGeometry,
        double? sweepFraction, int index)
    {
        var cx = C("cx", "x1", "centerx");
        var cy = C("cy", "y1", "centery");
        var ax = C("ax", "x2", "majorx");
        var ay = C("ay", "y2", "majory");
        var bx = C("bx", "x3", "minorx");
        var by = C("by", "y3", "minory");
        // Angles come through the no-scale accessor, so 30 means 30 degrees whatever the unit
        // hint.
        var startDeg = CNoScale("startangledeg", "startangle", "angledegstart", "sa");
        var endDeg = CNoScale("endangledeg", "endangle", "angledegend", "ea");
        // Only the points are required; both angles have defaults below.
        if (SketchEntityParse.AnyNaN(cx, cy, ax, ay, bx, by))
        {
            return (null, MissingCoords(index, "partialEllipse", "cx,cy (center), x2,y2 (major axis endpoint), x3,y3 (minor axis endpoint), startAngleDeg, endAngleDeg"));
        }

        // An absent start angle defaults to 0.
        if (double.IsNaN(startDeg))
        {
            // A missing start angle becomes 0 before the end is worked out, so the sweep fraction
            // counts from 0.
            startDeg = 0.0;
        }

        // When no explicit end angle is given, a sweep fraction spans that
        // fraction of a full turn from the start; otherwise the end defaults
        // to 90 degrees. An explicit end angle always wins.
        if (double.IsNaN(endDeg))
        {
            if (sweepFraction.HasValue)
            {
                // Example: start 30 with fraction 0.25 gives end 30 + 90 = 120. A fraction of 1
                // gives a full turn from the start.
                endDeg = startDeg + (360.0 * sweepFraction.Value);
            }
            else
            {
                // With no end angle and no fraction, the default sweep of 90 degrees is measured
                // from 0, not from the start.
                endDeg = 90.0;
            }
        }

        return (new SketchEntitySpec { Kind = kind, X1 = cx, Y1 = cy, X2 = ax, Y2 = ay, X3 = bx, Y3 = by, StartAngleDeg = startDeg, EndAngleDeg = endDeg, ConstructionGeometry = constructionGeometry }, null);
    }

    // Equation-driven curve: expressions plus a range, with optional rotation and offset.
    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseEquationDrivenCurve(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CNoScale, bool constructionGeometry,
        string? xExpression, string? yExpression, string? zExpression,
        string? rangeStart, string? rangeEnd, bool isAngleRange, bool lockStart, bool lockEnd, int index)
    {
        // Rotation is an angle (degrees) and is not length-scaled; the
        // translation offsets are lengths and take the explicit unit.
        var rotation = CNoScale("rotationangledeg", "rotationangle", "rotation");
        var xOffset = C("xoffset", "offsetx");
        var yOffset = C("yoffset", "offsety");
        // Missing rotation and offsets all become 0, so only the expressions and the range are
        // required.
        if (double.IsNaN(rotation)) { rotation = 0.0; }
        if (double.IsNaN(xOffset)) { xOffset = 0.0; }
        if (double.IsNaN(yOffset)) { yOffset = 0.0; }

        // Refused only when both expressions are blank; a lone xExpression passes this check.
        if (string.IsNullOrWhiteSpace(yExpression) && string.IsNullOrWhiteSpace(xExpression))
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (equationCurve) requires yExpression or xExpression+yExpression.",
                "Explicit 2D: yExpression='10*sin(x/10)', rangeStart='0', rangeEnd='100' (mm strings)."));
        }

        // The range bounds are required strings; they are not parsed or compared here.
        if (string.IsNullOrWhiteSpace(rangeStart) || string.IsNullOrWhiteSpace(rangeEnd))
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (equationCurve) requires rangeStart and rangeEnd strings.",
                "Use document length units, e.g. rangeStart='0', rangeEnd='100' for mm."));
        }

        // Null expressions become empty strings, so the spec never carries null expression text.
        return (new SketchEntitySpec
        {
            Kind = kind,
            XExpression = xExpression ?? "",
            YExpression = yExpression ?? "",
            ZExpression = zExpression ?? "",  // Empty for 2D plane curves
            RangeStart = rangeStart,
            RangeEnd = rangeEnd,
            IsAngleRange = isAngleRange,
            RotationAngleDeg = rotation,
            XOffset = xOffset,
            YOffset = yOffset,
            LockStart = lockStart,
            LockEnd = lockEnd,
            ConstructionGeometry = constructionGeometry
        }, null);
    }

    /// <summary>
    /// Text on a sketch plane. Required: x, y (insertion point) and a NON-EMPTY
    /// text string; optional: charHeight, alignment, widthFactor,
    /// spaceBetweenChars, constructionGeometry.
    /// </summary>
    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseSketchText(
        SketchEntityKind kind, CoordAccessor C, bool constructionGeometry, string? text,
        double charHeight, int alignment, int widthFactor, int spaceBetweenChars, int index)
    {
        // The insertion point accepts x, x1, px and cx, tried in that order.
        var x = C("x", "x1", "px", "cx");
        var y = C("y", "y1", "py", "cy");
        if (SketchEntityParse.AnyNaN(x, y))
        {
            return (null, MissingCoords(index, "sketchText", "x,y (insertion point) and text"));
        }

        // Whitespace-only text counts as missing.
        if (string.IsNullOrWhiteSpace(text))
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (sketchText) requires a text string.",
                "Example: {type:'sketchText', x:0, y:0, text:'VELLAFEN', charHeight:15}"));
        }

        // A charHeight of 0 stays in the spec when no height key was given; it is not replaced
        // here.
        return (new SketchEntitySpec
        {
            Kind = kind,
            X1 = x,
            Y1 = y,
            Text = text,
            CharHeight = charHeight,
            Alignment = alignment,
            WidthFactor = widthFactor,
            SpaceBetweenChars = spaceBetweenChars,
            ConstructionGeometry = constructionGeometry
        }, null);
    }

    // Parabola: focus, apex, curve start and curve end points.
    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseParabola(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor Mm, bool constructionGeometry, int index)
    {
        // All four points are required. The aliases map focus, apex, start and end onto slots 1 to
        // 4 in that order.
        var fx = C("fx", "x1", "focalx", "focusx");
        var fy = C("fy", "y1", "focaly", "focusy");
        var ax = C("ax", "x2", "apexx");
        var ay = C("ay", "y2", "apexy");
        var sx = C("sx", "x3", "startx");
        var sy = C("sy", "y3", "starty");
        var ex = C("ex", "x4", "endx");
        var ey = C("ey", "y4", "endy");
        if (SketchEntityParse.AnyNaN(fx, fy, ax, ay, sx, sy, ex, ey))
        {
            return (null, MissingCoords(index, "parabola", "x1,y1 (focus), x2,y2 (apex), x3,y3 (curve start), x4,y4 (curve end)"));
        }

        // The parabola is the only kind here that fills X4/Y4.
        return (new SketchEntitySpec { Kind = kind, X1 = fx, Y1 = fy, X2 = ax, Y2 = ay, X3 = sx, Y3 = sy, X4 = ex, Y4 = ey, ConstructionGeometry = constructionGeometry }, null);
    }

    /// <summary>
    /// Conic section: start, end and apex points plus rho (0 &lt; rho &lt; 1):
    /// rho=0.5 is a parabola, &lt;0.5 an ellipse, &gt;0.5 a hyperbola.
    /// </summary>
    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseConic(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CNoScale, bool constructionGeometry, int index)
    {
        // Points take the explicit unit; rho is a ratio and is never scaled.
        var x1 = C("x1", "startx", "sx", "xstart");
        var y1 = C("y1", "starty", "sy", "ystart");
        var x2 = C("x2", "endx", "ex", "xend");
        var y2 = C("y2", "endy", "ey", "yend");
        // The apex has the widest alias list; shoulder, vertex and top names all fill X3/Y3.
        var rawCoord3 = C("x3", "apexx", "xapex", "shoulderx", "vertexx", "topx");
        var rawCoord3Y = C("y3", "apexy", "yapex", "shouldery", "vertexy", "topy");
        // rho is a ratio, read raw so that no unit scale changes it.
        var rho = CNoScale("rho", "rhovalue", "shapefactor");

        if (double.IsNaN(rho))
        {
            // The default is applied before the bound check, so an omitted rho always passes it.
            rho = 0.5;  // Default to parabola
        }

        // Validate finite x,y pairs and rho bounds
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2, rawCoord3, rawCoord3Y))
        {
            return (null, MissingCoords(index, "conic", "x1,y1 (start), x2,y2 (end), x3,y3 (apex/virtual vertex), rho (0-1, default 0.5)"));
        }

        // Both ends are excluded: 0 and 1 are refused, and 0.5 passes.
        if (rho <= 0 || rho >= 1)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (conic) rho must be strictly between 0 and 1; got {rho}.",
                "Use rho=0.5 for a parabola, <0.5 for an ellipse, >0.5 for a hyperbola."));
        }

        return (new SketchEntitySpec { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, X3 = rawCoord3, Y3 = rawCoord3Y, Rho = rho, ConstructionGeometry = constructionGeometry }, null);
    }

    /// <summary>Free-form spline through an ordered points array.</summary>
    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseSpline(
        SketchEntityKind kind, bool constructionGeometry, bool simulateNaturalEnds, List<double[]>? splinePoints, int index)
    {
        // A spline without points is invalid
        if (splinePoints == null || splinePoints.Count < 2)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (spline) requires a 'points' array with at least 2 [x,y] pairs.",
                "Example: points: [[0,0],[10,20],[30,15],[50,0]]"));
        }

        // Points were scaled and filtered while the array was read; the spec takes the list as it
        // is.
        return (new SketchEntitySpec
        {
            Kind = kind,
            SplinePoints = splinePoints,
            SimulateNaturalEnds = simulateNaturalEnds,
            ConstructionGeometry = constructionGeometry
        }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseSketchPoint(
        SketchEntityKind kind, CoordAccessor C, int index)
    {
        // Single sketch point at (x1, y1).
        var x1 = C("x", "x1", "px");
        var y1 = C("y", "y1", "py");
        // Only a position is needed; a sketch point carries nothing else.
        if (SketchEntityParse.AnyNaN(x1, y1))
        {
            return (null, MissingCoords(index, "point", "x,y"));
        }

        return (new SketchEntitySpec
        {
            Kind = kind,
            X1 = x1,
            Y1 = y1,
        }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseFillet(
        SketchEntityKind kind, CoordAccessor C, Dictionary<string, double> coords, double scale, double? radius, int index)
    {
        // Corner fillet at the intersection of two adjoining lines. 'vertex' is
        // the shared corner. filletRadius (or radius) is converted here with the
        // explicit unit.
        var vx = C("vertexx", "vx", "x", "x1", "cornerx");
        var vy = C("vertexy", "vy", "y", "y1", "cornery");
        double r;
        double rMm;
        // filletradius in the dictionary wins over the radius keys; either value is raw and is
        // scaled here.
        if (coords.TryGetValue("filletradius", out rMm))
        {
            r = rMm * scale;
        } else if (radius.HasValue)
        {
            // This is the value of the last radius key; a diameter halved into the size slot is
            // not used here.
            r = radius.Value * scale;
        } else
        {
            r = double.NaN;
        }

        // The missing check comes before the sign check, so an unreadable radius is reported as
        // missing, not as non-positive.
        if (SketchEntityParse.AnyNaN(vx, vy) || double.IsNaN(r))
        {
            return (null, MissingCoords(index, "fillet", "vertexX,vertexY and filletRadius (or radius)"));
        }

        // The check runs on the scaled value; zero is refused as well as negatives.
        if (r <= 0)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (fillet) filletRadius must be positive.",
                "Provide filletRadius>0 (mm)."));
        }

        return (new SketchEntitySpec { Kind = kind, VertexX = vx, VertexY = vy, FilletRadius = r }, null);
    }

    private static (SketchEntitySpec? Spec, OperationResult? Failure) ParseChamfer(
        SketchEntityKind kind, CoordAccessor C, Dictionary<string, double> coords, double scale, int index)
    {
        // Corner chamfer at the intersection of two adjoining lines: a distance
        // (chamferDistance) and an angle (chamferAngleDeg), or a SECOND distance
        // (chamferDistance2) for an asymmetric chamfer. Distances are converted
        // here with the explicit unit; the angle is in degrees and is NOT
        // length-scaled.
        var vx = C("vertexx", "vx", "x", "x1", "cornerx");
        var vy = C("vertexy", "vy", "y", "y1", "cornery");
        double d;
        // chamferdistance wins over distance; whichever is found is scaled, and no distance leaves
        // NaN for the missing check.
        if (coords.TryGetValue("chamferdistance", out var dMm))
        {
            d = dMm * scale;
        } else if (coords.TryGetValue("distance", out var dMmAlt))
        {
            d = dMmAlt * scale;
        } else
        {
            d = double.NaN;
        }

        double d2;
        // A missing second distance is 0, which means distance-angle mode unless an angle is also
        // missing.
        if (coords.TryGetValue("chamferdistance2", out var d2Mm))
        {
            d2 = d2Mm * scale;
        } else if (coords.TryGetValue("distance2", out var d2MmAlt))
        {
            d2 = d2MmAlt * scale;
        } else
        {
            d2 = 0.0;
        }

        double angleDeg;
        // Three angle aliases are tried in order and read raw in degrees; with none present the
        // angle is 0.
        if (coords.TryGetValue("chamferangledeg", out var aDeg))
        {
            angleDeg = aDeg;
        } else if (coords.TryGetValue("angle", out var aDegAlt))
        {
            angleDeg = aDegAlt;
        } else if (coords.TryGetValue("angledeg", out var aDeg2))
        {
            angleDeg = aDeg2;
        } else
        {
            angleDeg = 0.0;
        }

        // Vertex and first distance are required; the second distance and the angle are tested
        // together below.
        if (SketchEntityParse.AnyNaN(vx, vy) || double.IsNaN(d))
        {
            return (null, MissingCoords(index, "chamfer",
                "vertexX,vertexY and chamferDistance"));
        }

        if (d <= 0)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (chamfer) chamferDistance must be positive.",
                "Provide chamferDistance>0 (mm) plus chamferAngleDeg or chamferDistance2."));
        }

        // Example: distance 2 with angle 45 passes, distance 2 with distance2 1.5 passes, but
        // distance 2 alone is refused. Both values may be sent, and both go into the spec.
        if (angleDeg <= 0 && d2 <= 0)
        {
            return (null, OperationResult.PreconditionFailed(
                $"Entity #{index} (chamfer) needs an angle or a second distance.",
                "Provide chamferAngleDeg (e.g. 45) for distance-angle, or chamferDistance2 for distance-distance."));
        }

        return (new SketchEntitySpec { Kind = kind, VertexX = vx, VertexY = vy, ChamferDistance = d, ChamferDistance2 = d2, ChamferAngleDeg = angleDeg }, null);
    }

    /// <summary>
    /// Returns only the points that have both X and Y; other elements are skipped without error, so
    /// ParseSpline judges the count that survives.
    /// </summary>
    private static List<double[]>? ParsePointsArray(JsonElement arr, double scale)
    {
        var points = new List<double[]>();
        // Elements that are neither arrays nor objects, such as bare numbers, are ignored.
        foreach (var elem in arr.EnumerateArray())
        {
            if (elem.ValueKind == JsonValueKind.Array)
            {
                // Array form [x, y, z?]: a spline is 2D, so the first two numbers
                // are X,Y and any further component is ignored. Non-numeric
                // tokens are skipped; a point without both X and Y is dropped.
                double x = double.NaN;
                double y = double.NaN;
                var n = 0;
                // Only numeric tokens advance n. For example, [1, 'a', 2, 9] gives x=1, y=2, and
                // the 9 is ignored as a third component.
                foreach (var coord in elem.EnumerateArray())
                {
                    var v = JsonScalarReader.TryReadDouble(coord);
                    if (!v.HasValue) { continue; }
                    if (n == 0) { x = v.Value; }
                    else if (n == 1) { y = v.Value; }
                    n++;
                }
                // [5] alone yields no point, so a list like [[0,0],[5]] leaves one point, which
                // ParseSpline refuses.
                if (!double.IsNaN(x) && !double.IsNaN(y))
                {
                    points.Add(new[] { x * scale, y * scale });
                }
            }
            else if (elem.ValueKind == JsonValueKind.Object)
            {
                // Object form: {x, y, z?} or {x1, y1, z1?}
                double x = double.NaN;
                double y = double.NaN;
                // In the object form, keys match without case; x and x1 both set X, and a later
                // one overwrites an earlier one.
                foreach (var p in elem.EnumerateObject())
                {
                    // Spline is 2D: take x/y only, ignore z/z1.
                    var v = JsonScalarReader.TryReadDouble(p.Value);
                    if (!v.HasValue) { continue; }
                    var k = p.Name.ToLowerInvariant();
                    // The key is lower-cased, so 'X' and 'Y1' match too; any other key, such as z,
                    // is ignored.
                    if (k == "x" || k == "x1") { x = v.Value; }
                    else if (k == "y" || k == "y1") { y = v.Value; }
                }
                if (!double.IsNaN(x) && !double.IsNaN(y))
                {
                    points.Add(new[] { x * scale, y * scale });
                }
            }
        }
        // An empty list is returned rather than null, so ParseSpline refuses it by count.
        return points;
    }

    /// <summary>
    /// Both size forms were given for the same shape. A shape has one size, so
    /// naming the conflict is safer than taking whichever happens to be read first.
    /// </summary>
    private static OperationResult SizeConflict(int index, string clash) =>
        OperationResult.PreconditionFailed(
            $"Entity #{index}: {clash}",
            "Send the size once — radius on its own, or diameter on its own. A shape has one size, so the tool refuses rather than picking one of two numbers you asked for.");

    // ===== Common helpers =====

    private static OperationResult MissingCoords(int index, string type, string required)
    {
        // One message shape serves every kind: the entity's 1-based index, the kind name and the
        // list of required fields.
        return OperationResult.PreconditionFailed(
            $"Entity #{index} ({type}) is missing required coordinates: {required}.",
            $"Provide all of: {required} (millimetres).");
    }
}
