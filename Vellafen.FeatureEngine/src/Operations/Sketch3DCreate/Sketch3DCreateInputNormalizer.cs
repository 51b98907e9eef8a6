/*
 * Turns the JSON input of the create_3d_sketch operation into a Sketch3DCreateSpec, which holds a
 * list of checked Sketch3DEntitySpec items and a require-closed flag, or into a validation failure
 * naming the first problem found. Parse reads the root object and fixes one length scale from any
 * unit hint. It then finds the entities list, given either as a JSON array or as a string holding
 * one, and passes it to ParseEntitiesArray. ParseEntity reads each element's named fields and
 * numeric coordinates, then chooses one builder per entity kind; that builder checks the required
 * values and fills the spec. Lengths are multiplied by the shared scale as they are read, while
 * angles, fractions and counts are kept as given. Methods return a (value, failure) pair, and any
 * non-null failure ends parsing at once.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Sketch3DCreate;

/// <summary>
/// Normalizes a polymorphic <c>entities</c> array (same JSON shape as <c>create_sketch</c>: <c>x</c> /
/// <c>y</c> / <c>z</c>, <c>cx</c> / <c>cy</c> / <c>cz</c>, …) into 3D sketch entity specs.
/// Coordinates are millimetres by default (or the given unit hint) and are converted to metres.
/// </summary>
public static class Sketch3DCreateInputNormalizer
{
    /// <summary>
    /// Any top-level key in this set is taken as the entities list. Matching follows whatever
    /// comparer InputAliases built the set with.
    /// </summary>
    private static readonly IReadOnlySet<string> EntitiesKeys = InputAliases.SketchEntities;
    /// <summary>
    /// Any top-level key in this set is read as the closed-profile flag.
    /// </summary>
    private static readonly IReadOnlySet<string> RequireClosedKeys = InputAliases.RequireClosed;

    public static (Sketch3DCreateSpec? spec, IOperationResult? failure) Parse(string inputJson)
    {
        // Blank input is rejected before any JSON parsing, so the caller gets a message that names
        // the required entities array instead of a parser error.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "create_3d_sketch received empty input. Required: a non-empty 'entities' array. Coordinates are in millimetres (omit Z for 0)."));
        }

        // When the text is not a usable JSON document, the failure produced by TryParse is
        // returned unchanged.
        if (!ToolInputDocument.TryParse(inputJson, "create_3d_sketch", out var doc, out var failure))
        {
            return (null, failure);
        }

        // The document is disposed when this block ends, and every JsonElement taken from it,
        // entitiesEl included, must be read before then. That is why the array is parsed inside
        // the block and not after it.
        using (doc)
        {
            var root = doc.RootElement;
            // This is the default scale when no unit hint is given: bare numbers are millimetres,
            // and every length read later is multiplied by this factor.
            var scale = UnitConvert.MmToMeters(1.0);
            bool requireClosed = false;
            JsonElement entitiesEl = default;
            List<Sketch3DEntitySpec>? inlineEntities = null;
            bool hasEntities = false;

            // The first pass reads only unit hints, over the whole object, before any entity is
            // touched. The inline-string branch below parses entities at once with the current
            // scale, so a hint written after entities would arrive too late if both were read in
            // one pass. When several hint keys appear, the last one read sets the scale.
            foreach (var p in root.EnumerateObject())
            {
                if (LinearUnits.IsHintKey(p.Name))
                {
                    var hint = JsonScalarReader.ReadString(p.Value);
                    // An unrecognised hint fails the whole call; it does not fall back to
                    // millimetres.
                    if (!LinearUnits.TryParse(hint, out var unit))
                    {
                        return (null, OperationResult.ValidationFailed(
                            $"create_3d_sketch received an unrecognized unit '{hint}'. Supported linear units: {LinearUnits.SupportedHints}. Bare coordinates with no unit are millimetres."));
                    }
                    // TryParse can succeed and still yield no unit, and that case restores the
                    // millimetre default. Otherwise the scale is one of the given unit expressed
                    // in metres, so a coordinate of 10 becomes 10 × that factor.
                    scale = unit is null
                        ? UnitConvert.MmToMeters(1.0)
                        : LinearUnits.ToMeters(1.0, unit.Value);
                }
            }

            // The second pass picks the entities source and the closed flag. The closed flag is
            // tested before the hasEntities guard, so it is read wherever it appears, and a later
            // closed-flag alias overwrites an earlier one.
            foreach (var p in root.EnumerateObject())
            {
                var key = p.Name;
                if (RequireClosedKeys.Contains(key))
                {
                    // A value that TryReadBool does not read as a boolean leaves the flag false.
                    requireClosed = JsonScalarReader.TryReadBool(p.Value) ?? false;
                    continue;
                }
                // Only the first usable entities source is kept. Once one is found, later entities
                // aliases are skipped without any checking.
                if (hasEntities)
                {
                    continue;
                }
                if (!EntitiesKeys.Contains(key))
                {
                    continue;
                }

                // An array is only recorded here, and its elements are parsed after the loop,
                // still inside the using block. An empty array still counts as found, and it is
                // reported further down as an empty array.
                if (p.Value.ValueKind == JsonValueKind.Array)
                {
                    entitiesEl = p.Value;
                    hasEntities = true;
                    continue;
                }
                // A string value is treated as JSON text that holds the array, and it is parsed at
                // once with the scale fixed in the first pass. A blank string, or one that parses
                // to zero entities, leaves hasEntities false, so scanning goes on and a later
                // alias can still supply the list. Values of any other kind are ignored.
                if (p.Value.ValueKind == JsonValueKind.String)
                {
                    var (inline, inlineFailure) = ParseEntitiesFromJsonString(p.Value.GetString(), scale);
                    // A bad inline string fails the whole call, even when a later alias in the
                    // object would have been valid.
                    if (inlineFailure is not null)
                    {
                        return (null, inlineFailure);
                    }
                    if (inline is { Count: > 0 })
                    {
                        inlineEntities = inline;
                        hasEntities = true;
                    }
                }
            }

            // This is reached when no alias held an array or a non-empty inline list. Examples are
            // an entities string that parses to an empty array, or an object with no entities key
            // at all.
            if (!hasEntities)
            {
                return (null, OperationResult.ValidationFailed(
                    "create_3d_sketch requires a non-empty 'entities' array describing the 3D profile."));
            }

            List<Sketch3DEntitySpec> entities;
            // Inline entities were already parsed during the scan, so only the array case is
            // parsed here.
            if (inlineEntities is not null)
            {
                entities = inlineEntities;
            }
            else
            {
                var (parsedEntities, entitiesFailure) = ParseEntitiesArray(entitiesEl, scale);
                if (entitiesFailure is not null)
                {
                    return (null, entitiesFailure);
                }
                // ParseEntitiesArray returns a list whenever its failure is null, so the
                // null-forgiving operator holds.
                entities = parsedEntities!;
            }
            // Only the direct-array path can reach this point with no entities, because an empty
            // inline list never sets hasEntities.
            if (entities.Count == 0)
            {
                return (null, OperationResult.ValidationFailed(
                    "create_3d_sketch 'entities' array is empty."));
            }

            return (new Sketch3DCreateSpec
            {
                Entities = entities,
                RequireClosed = requireClosed,
            }, null);
        }
    }

    /// <summary>
    /// Parses a JSON string that should hold the entities array. A blank string returns (null,
    /// null), so Parse can keep looking at other aliases. Text that is not a JSON array returns a
    /// failure: it carries the parser's message when TryParseArray gives one, and a general shape
    /// message when it does not.
    /// </summary>
    private static (List<Sketch3DEntitySpec>? entities, IOperationResult? failure)
        ParseEntitiesFromJsonString(string? json, double scale)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return (null, null);
        }

        if (!ToolInputDocument.TryParseArray(json, out var doc, out var error))
        {
            return (null, OperationResult.ValidationFailed(
                error is null
                    ? "create_3d_sketch 'entities' must be a JSON array (or a JSON string that parses to an array)."
                    : $"create_3d_sketch 'entities' string is not valid JSON: {error}"));
        }

        // The temporary document is disposed only after ParseEntitiesArray has read every value it
        // needs into plain spec objects.
        using (doc)
        {
            return ParseEntitiesArray(doc.RootElement, scale);
        }
    }

    /// <summary>
    /// Turns each array element, in order, into a spec. The first element that is not an object, or
    /// that fails ParseEntity, stops the loop and returns only that failure, never a partial list.
    /// An empty array yields an empty list and no failure.
    /// </summary>
    private static (List<Sketch3DEntitySpec>? entities, IOperationResult? failure)
        ParseEntitiesArray(JsonElement arrayEl, double scale)
    {
        var entities = new List<Sketch3DEntitySpec>();
        int index = 0;
        foreach (var el in arrayEl.EnumerateArray())
        {
            // The counter is raised before any check, so entity numbers in messages start at 1:
            // the third element is reported as Entity #3.
            index++;
            if (el.ValueKind != JsonValueKind.Object)
            {
                return (null, OperationResult.ValidationFailed(
                    $"Entity #{index} is not a JSON object."));
            }

            var (spec, failure) = ParseEntity(el, index, scale);
            if (failure is not null)
            {
                return (null, failure);
            }
            // A null failure from ParseEntity always comes with a spec, so the null-forgiving
            // operator holds.
            entities.Add(spec!);
        }

        return (entities, null);
    }

    /// <summary>
    /// Reads one entity object in a single pass over its properties. Known named fields (type,
    /// flags, radius, expressions, text settings, spline points) go into locals, and every other
    /// property with a numeric value goes into coords. After the loop the kind picks the builder,
    /// and the builder pulls coordinates from coords through the accessor functions below. Property
    /// order matters only for repeated fields, where the later value wins; type is the exception.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseEntity(JsonElement el, int index, double scale)
    {
        SketchEntityKind? kind = null;
        // The dictionary ignores case, so builders can ask for lower-case aliases such as startx
        // whatever casing the input used. A later property that maps to the same key overwrites
        // the earlier value.
        var coords = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // These defaults apply to absent fields. Direction is 1, there is no radius or diameter,
        // and the side count is 0, which ParsePolygon rejects. Natural spline ends are on, both
        // equation ends are locked, width factor and character spacing are 100, and alignment and
        // character height are 0.
        int direction = 1;
        double? radius = null;
        double? diameter = null;
        bool tangentToPrevious = false;
        bool constructionGeometry = false;
        bool? inscribed = null;
        int numSides = 0;
        bool simulateNaturalEnds = true;
        List<double[]>? splinePoints = null;
        string? xExpression = null;
        string? yExpression = null;
        string? zExpression = null;
        string? rangeStart = null;
        string? rangeEnd = null;
        string? entityText = null;
        bool isAngleRange = false;
        bool lockStart = true;
        bool lockEnd = true;
        double charHeight = 0;
        int alignment = 0;
        int widthFactor = 100;
        int spaceBetweenChars = 100;
        double? sweepFraction = null;
        foreach (var p in el.EnumerateObject())
        {
            var key = p.Name;
            // Only the first type or kind property sets the kind. After that, another type or kind
            // key is no longer caught here and is handled like any other property below.
            if (!kind.HasValue && (key.Equals("type", StringComparison.OrdinalIgnoreCase)
                                    || key.Equals("kind", StringComparison.OrdinalIgnoreCase)))
            {
                var typeName = JsonScalarReader.ReadString(p.Value)?.Trim();
                // The name is looked up in SketchEntityKindMap.Names, so the accepted spellings
                // are whatever that map holds. A missing, blank or unknown name fails the entity
                // at once with the list of accepted names, and a null name shows as empty quotes.
                if (!string.IsNullOrWhiteSpace(typeName)
                    && SketchEntityKindMap.Names.TryGetValue(typeName, out var k))
                {
                    kind = k;
                    continue;
                }

                return (null, OperationResult.ValidationFailed(
                    $"Entity #{index} has unknown type '{typeName}'. " +
                    "Use one of: line, centerline, midline, circle, arc, threePointArc, tangentArc, rectangle, " +
                    "centerRectangle, 3pointCornerRectangle, 3pointCenterRectangle, parallelogram, perimeterCircle, " +
                    "ellipse, partialEllipse, equationCurve, sketchText, parabola, conic, spline, polygon, straightSlot, " +
                    "centerpointStraightSlot, 3pointArcSlot, centerpointArcSlot, point, fillet, chamfer."));
            }
            if (key.Equals("tangentToPrevious", StringComparison.OrdinalIgnoreCase)
                || key.Equals("tangent_to_previous", StringComparison.OrdinalIgnoreCase)
                || key.Equals("tangent", StringComparison.OrdinalIgnoreCase))
            {
                // Boolean flags read with TryReadBool fall back to a default when the value is not
                // read as a boolean; the default here is false.
                tangentToPrevious = JsonScalarReader.TryReadBool(p.Value) ?? false;
                continue;
            }
            if (key.Equals("direction", StringComparison.OrdinalIgnoreCase)
                || key.Equals("dir", StringComparison.OrdinalIgnoreCase))
            {
                // ParseDirection decides how the value maps to the integer. Only centre arcs,
                // tangent arcs and centre-point arc slots forward it to their spec.
                direction = SketchEntityParse.ParseDirection(p.Value);
                continue;
            }
            if (key.Equals("radius", StringComparison.OrdinalIgnoreCase)
                || key.Equals("r", StringComparison.OrdinalIgnoreCase))
            {
                // Radius and diameter are stored unscaled, and ParseCircle and ParseFillet
                // multiply them by scale later. Because r is an alias here, a property named r
                // never reaches coords.
                radius = JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                continue;
            }
            if (key.Equals("diameter", StringComparison.OrdinalIgnoreCase)
                || key.Equals("dia", StringComparison.OrdinalIgnoreCase)
                || key.Equals("d", StringComparison.OrdinalIgnoreCase))
            {
                // d is also a diameter alias, so a property named d is never stored as a
                // coordinate.
                diameter = JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                continue;
            }
            if (key.Equals("constructionGeometry", StringComparison.OrdinalIgnoreCase)
                || key.Equals("construction_geometry", StringComparison.OrdinalIgnoreCase)
                || key.Equals("construction", StringComparison.OrdinalIgnoreCase)
                || key.Equals("isConstruction", StringComparison.OrdinalIgnoreCase))
            {
                constructionGeometry = JsonScalarReader.TryReadBool(p.Value) ?? false;
                continue;
            }
            if (key.Equals("inscribed", StringComparison.OrdinalIgnoreCase)
                || key.Equals("isInscribed", StringComparison.OrdinalIgnoreCase))
            {
                // This stays null when absent, so ParsePolygon can apply its own default of
                // inscribed.
                inscribed = JsonScalarReader.TryReadBool(p.Value);
                continue;
            }
            if (key.Equals("circumscribed", StringComparison.OrdinalIgnoreCase)
                || key.Equals("isCircumscribed", StringComparison.OrdinalIgnoreCase))
            {
                // Circumscribed is stored as the inverse of inscribed, so circumscribed true gives
                // inscribed false. Both keys write the same variable, so whichever appears last
                // decides; a non-boolean value changes nothing.
                var b = JsonScalarReader.TryReadBool(p.Value);
                if (b is bool bb)
                {
                    inscribed = !bb;
                }
                continue;
            }
            if (key.Equals("numSides", StringComparison.OrdinalIgnoreCase)
                || key.Equals("num_sides", StringComparison.OrdinalIgnoreCase)
                || key.Equals("sides", StringComparison.OrdinalIgnoreCase)
                || key.Equals("numberOfSides", StringComparison.OrdinalIgnoreCase))
            {
                // The side count is read as a number and rounded to the nearest integer, so 5.6
                // becomes 6. Math.Round rounds halves to the even neighbour by default, so 4.5
                // becomes 4.
                var ns = JsonScalarReader.TryReadDouble(p.Value);
                if (ns is double d)
                {
                    numSides = (int)Math.Round(d);
                }
                continue;
            }
            if (key.Equals("xExpression", StringComparison.OrdinalIgnoreCase)
                || key.Equals("x_expression", StringComparison.OrdinalIgnoreCase))
            {
                xExpression = JsonScalarReader.ReadString(p.Value);
                continue;
            }
            if (key.Equals("yExpression", StringComparison.OrdinalIgnoreCase)
                || key.Equals("y_expression", StringComparison.OrdinalIgnoreCase)
                || key.Equals("formula", StringComparison.OrdinalIgnoreCase)
                || key.Equals("equation", StringComparison.OrdinalIgnoreCase))
            {
                // formula and equation are also aliases for the y expression, which is the only
                // expression an explicit curve needs.
                yExpression = JsonScalarReader.ReadString(p.Value);
                continue;
            }
            if (key.Equals("zExpression", StringComparison.OrdinalIgnoreCase)
                || key.Equals("z_expression", StringComparison.OrdinalIgnoreCase))
            {
                zExpression = JsonScalarReader.ReadString(p.Value);
                continue;
            }
            // Range bounds are kept as strings and passed on unparsed; later code only checks that
            // they are present.
            if (key.Equals("rangeStart", StringComparison.OrdinalIgnoreCase)
                || key.Equals("range_start", StringComparison.OrdinalIgnoreCase))
            {
                rangeStart = JsonScalarReader.ReadString(p.Value);
                continue;
            }
            if (key.Equals("rangeEnd", StringComparison.OrdinalIgnoreCase)
                || key.Equals("range_end", StringComparison.OrdinalIgnoreCase))
            {
                rangeEnd = JsonScalarReader.ReadString(p.Value);
                continue;
            }
            if (key.Equals("text", StringComparison.OrdinalIgnoreCase)
                || key.Equals("label", StringComparison.OrdinalIgnoreCase))
            {
                entityText = JsonScalarReader.ReadString(p.Value);
                continue;
            }
            // isAngleRange, lockStart, lockEnd, alignment, widthFactor and spaceBetweenChars are
            // matched only by these exact names, ignoring case, with no snake_case alias.
            if (key.Equals("isAngleRange", StringComparison.OrdinalIgnoreCase))
            {
                isAngleRange = JsonScalarReader.TryReadBool(p.Value) ?? false;
                continue;
            }
            if (key.Equals("lockStart", StringComparison.OrdinalIgnoreCase))
            {
                // A non-boolean value keeps the end locked, because the fallback here is true, not
                // false.
                lockStart = JsonScalarReader.TryReadBool(p.Value) ?? true;
                continue;
            }
            if (key.Equals("lockEnd", StringComparison.OrdinalIgnoreCase))
            {
                lockEnd = JsonScalarReader.TryReadBool(p.Value) ?? true;
                continue;
            }
            if (key.Equals("alignment", StringComparison.OrdinalIgnoreCase))
            {
                var av = JsonScalarReader.TryReadDouble(p.Value);
                if (av is double adouble)
                {
                    // Alignment, width factor and character spacing are rounded to integers the
                    // same way as the side count, and they are not scaled.
                    alignment = (int)Math.Round(adouble);
                }
                continue;
            }
            if (key.Equals("widthFactor", StringComparison.OrdinalIgnoreCase))
            {
                var wf = JsonScalarReader.TryReadDouble(p.Value);
                if (wf is double w)
                {
                    widthFactor = (int)Math.Round(w);
                }
                continue;
            }
            if (key.Equals("spaceBetweenChars", StringComparison.OrdinalIgnoreCase))
            {
                var sbc = JsonScalarReader.TryReadDouble(p.Value);
                if (sbc is double s)
                {
                    spaceBetweenChars = (int)Math.Round(s);
                }
                continue;
            }
            // height is an alias here, so a height property on any entity becomes the character
            // height and never reaches coords.
            if (key.Equals("charHeight", StringComparison.OrdinalIgnoreCase)
                || key.Equals("char_height", StringComparison.OrdinalIgnoreCase)
                || key.Equals("height", StringComparison.OrdinalIgnoreCase))
            {
                var ch = JsonScalarReader.TryReadDouble(p.Value);
                if (ch is double cdouble)
                {
                    // Character height is the only text length scaled during this loop: 5 with the
                    // default scale becomes 5 × scale before ParseSketchText sees it.
                    charHeight = cdouble * scale;
                }
                continue;
            }
            if (key.Equals("sweepFraction", StringComparison.OrdinalIgnoreCase)
                || key.Equals("arcFraction", StringComparison.OrdinalIgnoreCase)
                || key.Equals("fraction", StringComparison.OrdinalIgnoreCase))
            {
                // The sweep fraction is a plain ratio and is not scaled; ParsePartialEllipse
                // multiplies it by 360 degrees.
                sweepFraction = JsonScalarReader.TryReadDouble(p.Value);
                continue;
            }
            if (key.Equals("simulateNaturalEnds", StringComparison.OrdinalIgnoreCase)
                || key.Equals("simulate_natural_ends", StringComparison.OrdinalIgnoreCase)
                || key.Equals("naturalEnds", StringComparison.OrdinalIgnoreCase))
            {
                simulateNaturalEnds = JsonScalarReader.TryReadBool(p.Value) ?? true;
                continue;
            }
            // Only an array value is taken as the point list. Any other value under these keys
            // falls through to the numeric handling below, so a scalar points value ends up in
            // coords.
            if (key.Equals("points", StringComparison.OrdinalIgnoreCase)
                || key.Equals("splinePoints", StringComparison.OrdinalIgnoreCase)
                || key.Equals("spline_points", StringComparison.OrdinalIgnoreCase)
                || key.Equals("controlPoints", StringComparison.OrdinalIgnoreCase))
            {
                if (p.Value.ValueKind == JsonValueKind.Array)
                {
                    splinePoints = ParsePoints3DArray(p.Value, scale);
                    continue;
                }
            }
            // Each remaining property whose value TryReadDouble accepts becomes a coordinate,
            // still unscaled. Anything else, such as an unknown string or an object, is dropped
            // without a message.
            var raw = JsonScalarReader.TryReadDouble(p.Value);
            if (raw is double d3)
            {
                coords[SketchEntityParse.NormalizeCoordKey(key)] = d3;
            }
        }

        // The kind is checked only after the loop because type may come after the coordinates.
        if (!kind.HasValue)
        {
            return (null, OperationResult.ValidationFailed($"Entity #{index} is missing 'type'."));
        }

        // Accessor for required lengths. It returns the first alias found in coords, scaled, or
        // NaN when none is found, so the builder's AnyNaN check can report it. Alias order sets
        // priority: a midline given both midx 5 and cx 7 takes midx, giving 5 × scale.
        double EpR(params string[] aliases)
        {
            foreach (var a in aliases)
            {
                if (coords.TryGetValue(a, out var v))
                {
                    return v * scale;
                }
            }
            return double.NaN;
        }

        // Same lookup for Z values, except that an absent Z gives 0. Input with no z keys
        // therefore yields points in the Z = 0 plane, and Z is never reported as missing.
        double EpZ(params string[] aliases)
        {
            foreach (var a in aliases)
            {
                if (coords.TryGetValue(a, out var v))
                {
                    return v * scale;
                }
            }
            return 0;
        }

        // Unscaled lookup for angles and other values that are not lengths. It returns NaN when
        // absent, so the caller can apply its own default.
        double EpT(params string[] aliases)
        {
            foreach (var a in aliases)
            {
                if (coords.TryGetValue(a, out var v))
                {
                    return v;
                }
            }
            return double.NaN;
        }

        // Each builder receives only the values its kind uses. Flags such as constructionGeometry,
        // direction or tangent are not forwarded to kinds that do not take them.
        switch (kind.Value)
        {
            case SketchEntityKind.Line:
                return ParseLine(kind.Value, EpR, EpZ, constructionGeometry, index);
            case SketchEntityKind.Centerline:
                return ParseCenterline(kind.Value, EpR, EpZ, index);
            case SketchEntityKind.Midline:
                return ParseMidline(kind.Value, EpR, EpZ, constructionGeometry, index);
            case SketchEntityKind.Rectangle:
                return ParseRectangle(kind.Value, EpR, EpZ, constructionGeometry, index);
            case SketchEntityKind.CenterRectangle:
                return ParseCenterRectangle(kind.Value, EpR, EpZ, constructionGeometry, index);
            case SketchEntityKind.ThreePointCornerRectangle:
                return ParseThreePointCornerRectangle(kind.Value, EpR, EpZ, constructionGeometry, index);
            case SketchEntityKind.ThreePointCenterRectangle:
                return ParseThreePointCenterRectangle(kind.Value, EpR, EpZ, constructionGeometry, index);
            case SketchEntityKind.Parallelogram:
                return ParseParallelogram(kind.Value, EpR, EpZ, constructionGeometry, index);
            case SketchEntityKind.Circle:
                return ParseCircle(kind.Value, EpR, EpZ, scale, radius, diameter, constructionGeometry, index);
            case SketchEntityKind.PerimeterCircle:
                return ParsePerimeterCircle(kind.Value, EpR, EpZ, constructionGeometry, index);
            case SketchEntityKind.CenterArc:
                return ParseCenterArc(kind.Value, EpR, EpZ, direction, tangentToPrevious, constructionGeometry, index);
            case SketchEntityKind.ThreePointArc:
                return ParseThreePointArc(kind.Value, EpR, EpZ, tangentToPrevious, constructionGeometry, index);
            case SketchEntityKind.TangentArc:
                return ParseTangentArc(kind.Value, EpR, EpZ, direction, constructionGeometry, index);
            case SketchEntityKind.StraightSlot:
                return ParseStraightSlot(kind.Value, EpR, EpZ, index);
            case SketchEntityKind.CenterpointStraightSlot:
                return ParseCenterpointStraightSlot(kind.Value, EpR, EpZ, index);
            case SketchEntityKind.ThreePointArcSlot:
                return ParseThreePointArcSlot(kind.Value, EpR, EpZ, index);
            case SketchEntityKind.CenterpointArcSlot:
                return ParseCenterpointArcSlot(kind.Value, EpR, EpZ, direction, index);
            case SketchEntityKind.Polygon:
                return ParsePolygon(kind.Value, EpR, EpZ, inscribed, numSides, index);
            case SketchEntityKind.Ellipse:
                return ParseEllipse(kind.Value, EpR, EpZ, constructionGeometry, index);
            case SketchEntityKind.PartialEllipse:
                return ParsePartialEllipse(kind.Value, EpR, EpZ, EpT, constructionGeometry, sweepFraction, index);
            case SketchEntityKind.EquationDrivenCurve:
                return ParseEquationDrivenCurve(
                    kind.Value,
                    EpR,
                    EpT,
                    constructionGeometry,
                    xExpression,
                    yExpression,
                    zExpression,
                    rangeStart,
                    rangeEnd,
                    isAngleRange,
                    lockStart,
                    lockEnd,
                    index);
            case SketchEntityKind.SketchText:
                return ParseSketchText(kind.Value, EpR, EpZ, constructionGeometry, entityText, charHeight, alignment, widthFactor, spaceBetweenChars, index);
            case SketchEntityKind.Parabola:
                return ParseParabola(kind.Value, EpR, EpZ, constructionGeometry, index);
            case SketchEntityKind.Conic:
                return ParseConic(kind.Value, EpR, EpZ, constructionGeometry, index);
            case SketchEntityKind.Spline:
                return ParseSpline(kind.Value, constructionGeometry, simulateNaturalEnds, splinePoints, index);
            case SketchEntityKind.SketchPoint:
                return ParseSketchPoint(kind.Value, EpR, EpZ, index);
            case SketchEntityKind.Fillet:
                return ParseFillet(kind.Value, EpR, EpZ, coords, scale, radius, index);
            case SketchEntityKind.Chamfer:
                return ParseChamfer(kind.Value, EpR, EpZ, coords, scale, index);
            // This is reached for a kind that SketchEntityKindMap accepts but that has no builder
            // in this switch.
            default:
                return (null, OperationResult.ValidationFailed(
                    $"Entity #{index} has an unsupported type '{kind}'."));
        }
    }

    /// <summary>
    /// Builds a line from a start point and an end point. Z is optional through CZ, so only x and y
    /// are checked for NaN. Points that match within 1e-9 on all three axes are rejected; the
    /// comparison uses scaled values, so the tolerance is in output units. Two points that differ
    /// only in Z still form a valid line.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseLine(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool constructionGeometry, int index)
    {
        double x1 = C("x1", "startx", "sx");
        double y1 = C("y1", "starty", "sy");
        double z1 = CZ("z1", "startz", "sz");
        double x2 = C("x2", "endx", "ex");
        double y2 = C("y2", "endy", "ey");
        double z2 = CZ("z2", "endz", "ez");
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2))
        {
            return (null, MissingCoords(index, "line", "x1,y1,z1,x2,y2,z2"));
        }
        if (Math.Abs(x1 - x2) < 1e-9 && Math.Abs(y1 - y2) < 1e-9 && Math.Abs(z1 - z2) < 1e-9)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (line) has identical start and end points."));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = x1, Y1 = y1, Z1 = z1,
            X2 = x2, Y2 = y2, Z2 = z2,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Takes the same inputs as a line, but has no coincident-point check and carries no
    /// construction flag.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseCenterline(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, int index)
    {
        double x1 = C("x1", "startx", "sx");
        double y1 = C("y1", "starty", "sy");
        double z1 = CZ("z1", "startz", "sz");
        double x2 = C("x2", "endx", "ex");
        double y2 = C("y2", "endy", "ey");
        double z2 = CZ("z2", "endz", "ez");
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2))
        {
            return (null, MissingCoords(index, "centerline", "x1,y1,z1,x2,y2,z2"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = x1, Y1 = y1, Z1 = z1,
            X2 = x2, Y2 = y2, Z2 = z2,
        }, null);
    }

    /// <summary>
    /// X1 to Z1 hold the midpoint and X2 to Z2 an end point. Here x1 and y1 are midpoint aliases,
    /// tried after midx and cx, while x2 names the end.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseMidline(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool constructionGeometry, int index)
    {
        double mx = C("midx", "cx", "x1", "centerx");
        double my = C("midy", "cy", "y1", "centery");
        double mz = CZ("midz", "cz", "z1", "centerz");
        double ex = C("endx", "x2", "ex");
        double ey = C("endy", "y2", "ey");
        double ez = CZ("endz", "z2", "ez");
        if (SketchEntityParse.AnyNaN(mx, my, ex, ey))
        {
            return (null, MissingCoords(index, "midline", "midX(cx),midY(cy),midZ(cz) + endX,endY,endZ"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = mx, Y1 = my, Z1 = mz,
            X2 = ex, Y2 = ey, Z2 = ez,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Rectangle from one corner to the opposite corner. The zero-size check looks only at X and Y,
    /// so corners that share an X or a Y within 1e-9 are rejected even when their Z values differ.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseRectangle(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool constructionGeometry, int index)
    {
        double x1 = C("x1", "startx", "sx", "cornerx");
        double y1 = C("y1", "starty", "sy", "cornery");
        double z1 = CZ("z1", "startz", "sz", "cornerz");
        double x2 = C("x2", "endx", "ex");
        double y2 = C("y2", "endy", "ey");
        double z2 = CZ("z2", "endz", "ez");
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2))
        {
            return (null, MissingCoords(index, "rectangle", "x1,y1,z1 (corner), x2,y2,z2 (opposite corner)"));
        }
        if (Math.Abs(x1 - x2) < 1e-9 || Math.Abs(y1 - y2) < 1e-9)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (rectangle) is degenerate (zero width or height)."));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = x1, Y1 = y1, Z1 = z1,
            X2 = x2, Y2 = y2, Z2 = z2,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// The centre goes in X1 to Z1 and one corner in X2 to Z2. Unlike the corner rectangle there is
    /// no zero-size check, so a corner equal to the centre is accepted.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseCenterRectangle(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool constructionGeometry, int index)
    {
        double cx = C("cx", "x1", "centerx");
        double cy = C("cy", "y1", "centery");
        double cz = CZ("cz", "z1", "centerz");
        double px = C("px", "x2", "cornerx2");
        double py = C("py", "y2", "cornery2");
        double pz = CZ("pz", "z2", "cornerz2");
        if (SketchEntityParse.AnyNaN(cx, cy, px, py))
        {
            return (null, MissingCoords(index, "centerRectangle", "cx,cy,cz (center), x2,y2,z2 (corner)"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = cx, Y1 = cy, Z1 = cz,
            X2 = px, Y2 = py, Z2 = pz,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Three points given only by the numbered keys x1 to z3, with no named aliases. The first two
    /// define an edge and the third gives the far corner.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseThreePointCornerRectangle(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool constructionGeometry, int index)
    {
        double p1x = C("x1");
        double p1y = C("y1");
        double p1z = CZ("z1");
        double p2x = C("x2");
        double p2y = C("y2");
        double p2z = CZ("z2");
        double p3x = C("x3");
        double p3y = C("y3");
        double p3z = CZ("z3");
        if (SketchEntityParse.AnyNaN(p1x, p1y, p2x, p2y, p3x, p3y))
        {
            return (null, MissingCoords(index, "3pointCornerRectangle",
                "x1,y1,z1 (edge start), x2,y2,z2 (edge end), x3,y3,z3 (third corner)"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = p1x, Y1 = p1y, Z1 = p1z,
            X2 = p2x, Y2 = p2y, Z2 = p2z,
            X3 = p3x, Y3 = p3y, Z3 = p3z,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// The centre comes first, as x1, cx or centerx; the edge midpoint and the corner take numbered
    /// keys only.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseThreePointCenterRectangle(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool constructionGeometry, int index)
    {
        double px = C("x1", "cx", "centerx");
        double py = C("y1", "cy", "centery");
        double pz = CZ("z1", "cz", "centerz");
        double p2x = C("x2");
        double p2y = C("y2");
        double p2z = CZ("z2");
        double p3x = C("x3");
        double p3y = C("y3");
        double p3z = CZ("z3");
        if (SketchEntityParse.AnyNaN(px, py, p2x, p2y, p3x, p3y))
        {
            return (null, MissingCoords(index, "3pointCenterRectangle",
                "x1,y1,z1 (center), x2,y2,z2 (edge midpoint), x3,y3,z3 (corner)"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = px, Y1 = py, Z1 = pz,
            X2 = p2x, Y2 = p2y, Z2 = p2z,
            X3 = p3x, Y3 = p3y, Z3 = p3z,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Two points of the first edge plus a third point that sets the width direction, all under
    /// numbered keys only.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseParallelogram(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool constructionGeometry, int index)
    {
        double a1x = C("x1");
        double a1y = C("y1");
        double a1z = CZ("z1");
        double b1x = C("x2");
        double b1y = C("y2");
        double b1z = CZ("z2");
        double px = C("x3");
        double py = C("y3");
        double pz = CZ("z3");
        if (SketchEntityParse.AnyNaN(a1x, a1y, b1x, b1y, px, py))
        {
            return (null, MissingCoords(index, "parallelogram",
                "x1,y1,z1 (first edge start), x2,y2,z2 (first edge end), x3,y3,z3 (width direction point)"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = a1x, Y1 = a1y, Z1 = a1z,
            X2 = b1x, Y2 = b1y, Z2 = b1z,
            X3 = px, Y3 = py, Z3 = pz,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseCircle(
        SketchEntityKind kind,
        CoordAccessor C,
        CoordAccessor CZ,
        double scale,
        double? radius,
        double? diameter,
        bool constructionGeometry,
        int index)
    {
        double cx = C("cx", "x1", "x", "centerx");
        double cy = C("cy", "y1", "y", "centery");
        double cz = CZ("cz", "z1", "z", "centerz");
        // Radius wins over diameter when both are given. A diameter is scaled and then halved, so
        // diameter 20 gives 10 × scale. With neither, r is NaN and the circle is reported as
        // missing coordinates.
        double r = radius.HasValue ? radius.Value * scale : (diameter.HasValue ? diameter.Value * scale / 2.0 : double.NaN);
        if (SketchEntityParse.AnyNaN(cx, cy) || double.IsNaN(r))
        {
            return (null, MissingCoords(index, "circle", "cx,cy,cz and radius (or diameter)"));
        }
        // A zero or negative size is rejected separately from an absent one, so the message says
        // which problem occurred.
        if (r <= 0)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (circle) radius must be positive."));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = cx, Y1 = cy, Z1 = cz,
            Radius = r,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Circle through three perimeter points; collinear or repeated points are not checked here.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParsePerimeterCircle(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool constructionGeometry, int index)
    {
        double p1x = C("x1");
        double p1y = C("y1");
        double p1z = CZ("z1");
        double p2x = C("x2");
        double p2y = C("y2");
        double p2z = CZ("z2");
        double p3x = C("x3");
        double p3y = C("y3");
        double p3z = CZ("z3");
        if (SketchEntityParse.AnyNaN(p1x, p1y, p2x, p2y, p3x, p3y))
        {
            return (null, MissingCoords(index, "perimeterCircle", "x1,y1,z1 + x2,y2,z2 + x3,y3,z3 (three perimeter points)"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = p1x, Y1 = p1y, Z1 = p1z,
            X2 = p2x, Y2 = p2y, Z2 = p2z,
            X3 = p3x, Y3 = p3y, Z3 = p3z,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseCenterArc(
        SketchEntityKind kind,
        CoordAccessor C,
        CoordAccessor CZ,
        int direction,
        bool tangent,
        bool constructionGeometry,
        int index)
    {
        // Centre, start and end go in slots 1, 2 and 3. For the centre, cx is tried before x1; for
        // start and end, the named key is tried before the numbered one. Direction and the tangent
        // flag pass through without checks.
        double cx = C("cx", "x1", "centerx");
        double cy = C("cy", "y1", "centery");
        double cz = CZ("cz", "z1", "centerz");
        double sx = C("startx", "x2", "sx");
        double sy = C("starty", "y2", "sy");
        double sz = CZ("startz", "z2", "sz");
        double ex = C("endx", "x3", "ex");
        double ey = C("endy", "y3", "ey");
        double ez = CZ("endz", "z3", "ez");
        if (SketchEntityParse.AnyNaN(cx, cy, sx, sy, ex, ey))
        {
            return (null, MissingCoords(index, "arc", "cx,cy,cz,startX,startY,startZ,endX,endY,endZ"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = cx, Y1 = cy, Z1 = cz,
            X2 = sx, Y2 = sy, Z2 = sz,
            X3 = ex, Y3 = ey, Z3 = ez,
            Direction = direction,
            TangentToPrevious = tangent,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseThreePointArc(
        SketchEntityKind kind,
        CoordAccessor C,
        CoordAccessor CZ,
        bool tangent,
        bool constructionGeometry,
        int index)
    {
        double sx = C("x1", "startx", "sx");
        double sy = C("y1", "starty", "sy");
        double sz = CZ("z1", "startz", "sz");
        double mx = C("x2", "midx", "mx");
        double my = C("y2", "midy", "my");
        double mz = CZ("z2", "midz", "mz");
        double ex = C("x3", "endx", "ex");
        double ey = C("y3", "endy", "ey");
        double ez = CZ("z3", "endz", "ez");
        // When the arc is tangent to the previous entity, only the mid and end points are
        // required. A missing start is filled with the mid point so the spec holds no NaN, and Z
        // is copied too, replacing any start Z that was given.
        if (tangent)
        {
            if (SketchEntityParse.AnyNaN(mx, my, ex, ey))
            {
                return (null, MissingCoords(index, "threePointArc (tangent)", "x2,y2,z2 (mid), x3,y3,z3 (end)"));
            }
            if (SketchEntityParse.AnyNaN(sx, sy))
            {
                sx = mx; sy = my; sz = mz;
            }
        }
        else if (SketchEntityParse.AnyNaN(sx, sy, mx, my, ex, ey))
        {
            return (null, MissingCoords(index, "threePointArc", "x1,y1,z1 (start), x2,y2,z2 (mid), x3,y3,z3 (end)"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = sx, Y1 = sy, Z1 = sz,
            X2 = mx, Y2 = my, Z2 = mz,
            X3 = ex, Y3 = ey, Z3 = ez,
            TangentToPrevious = tangent,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Reads only the through point and the end point; X1 to Z1 are not set on the spec.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseTangentArc(
        SketchEntityKind kind,
        CoordAccessor C,
        CoordAccessor CZ,
        int direction,
        bool constructionGeometry,
        int index)
    {
        double mx = C("x2", "midx", "throughx");
        double my = C("y2", "midy", "throughy");
        double mz = CZ("z2", "midz", "throughz");
        double ex = C("x3", "endx", "ex");
        double ey = C("y3", "endy", "ey");
        double ez = CZ("z3", "endz", "ez");
        if (SketchEntityParse.AnyNaN(mx, my, ex, ey))
        {
            return (null, MissingCoords(index, "tangentArc", "x2,y2,z2 (through/mid point), x3,y3,z3 (end)"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X2 = mx, Y2 = my, Z2 = mz,
            X3 = ex, Y3 = ey, Z3 = ez,
            Direction = direction,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Slot from two cap centres and a width. Width is read through C, so it is scaled like a
    /// coordinate and is required, and a zero or negative width is rejected.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseStraightSlot(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, int index)
    {
        double x1 = C("x1", "startx");
        double y1 = C("y1", "starty");
        double z1 = CZ("z1", "startz");
        double x2 = C("x2", "endx");
        double y2 = C("y2", "endy");
        double z2 = CZ("z2", "endz");
        double width = C("width", "w");
        if (SketchEntityParse.AnyNaN(x1, y1, x2, y2) || double.IsNaN(width))
        {
            return (null, MissingCoords(index, "straightSlot",
                "x1,y1,z1 (cap center 1), x2,y2,z2 (cap center 2), width"));
        }
        if (width <= 0)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (straightSlot) width must be positive."));
        }

        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = x1, Y1 = y1, Z1 = z1,
            X2 = x2, Y2 = y2, Z2 = z2,
            Width = width,
        }, null);
    }

    /// <summary>
    /// The first point is the centre of the slot and the second is the centre of one cap.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseCenterpointStraightSlot(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, int index)
    {
        double cx = C("cx", "x1", "centerx");
        double cy = C("cy", "y1", "centery");
        double cz = CZ("cz", "z1", "centerz");
        double x2 = C("x2", "endx");
        double y2 = C("y2", "endy");
        double z2 = CZ("z2", "endz");
        double width = C("width", "w");
        if (SketchEntityParse.AnyNaN(cx, cy, x2, y2) || double.IsNaN(width))
        {
            return (null, MissingCoords(index, "centerpointStraightSlot", "cx,cy,cz (slot center), x2,y2,z2 (cap center), width"));
        }
        if (width <= 0)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (centerpointStraightSlot) width must be positive."));
        }

        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = cx, Y1 = cy, Z1 = cz,
            X2 = x2, Y2 = y2, Z2 = z2,
            Width = width,
        }, null);
    }

    /// <summary>
    /// Three points along the slot arc plus a width. The start accepts only x1, y1 and z1, with no
    /// named alias.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseThreePointArcSlot(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, int index)
    {
        double sx = C("x1");
        double sy = C("y1");
        double sz = CZ("z1");
        double mx = C("x2", "midx");
        double my = C("y2", "midy");
        double mz = CZ("z2", "midz");
        double ex = C("x3", "endx");
        double ey = C("y3", "endy");
        double ez = CZ("z3", "endz");
        double width = C("width", "w");
        if (SketchEntityParse.AnyNaN(sx, sy, mx, my, ex, ey) || double.IsNaN(width))
        {
            return (null, MissingCoords(index, "3pointArcSlot",
                "x1,y1,z1 (arc start), x2,y2,z2 (arc mid), x3,y3,z3 (arc end), width"));
        }
        if (width <= 0)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (3pointArcSlot) width must be positive."));
        }

        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = sx, Y1 = sy, Z1 = sz,
            X2 = mx, Y2 = my, Z2 = mz,
            X3 = ex, Y3 = ey, Z3 = ez,
            Width = width,
        }, null);
    }

    /// <summary>
    /// Centre, start and end of the slot arc, plus width and arc direction. The short aliases sx,
    /// sy, ex and ey are not accepted here, unlike for the centre arc.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseCenterpointArcSlot(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, int direction, int index)
    {
        double cx = C("cx", "x1", "centerx");
        double cy = C("cy", "y1", "centery");
        double cz = CZ("cz", "z1", "centerz");
        double sx = C("startx", "x2");
        double sy = C("starty", "y2");
        double sz = CZ("startz", "z2");
        double ex = C("endx", "x3");
        double ey = C("endy", "y3");
        double ez = CZ("endz", "z3");
        double width = C("width", "w");
        if (SketchEntityParse.AnyNaN(cx, cy, sx, sy, ex, ey) || double.IsNaN(width))
        {
            return (null, MissingCoords(index, "centerpointArcSlot",
                "cx,cy,cz (arc center), x2,y2,z2 (arc start), x3,y3,z3 (arc end), width"));
        }
        if (width <= 0)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (centerpointArcSlot) width must be positive."));
        }

        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = cx, Y1 = cy, Z1 = cz,
            X2 = sx, Y2 = sy, Z2 = sz,
            X3 = ex, Y3 = ey, Z3 = ez,
            Direction = direction,
            Width = width,
        }, null);
    }

    /// <summary>
    /// Centre and one reference vertex, plus the side count. ParseEntity leaves the count at 0 when
    /// it is absent, so a polygon with no side count fails the range check. The range is 3 to 40
    /// inclusive: 3 and 40 pass, 2 and 41 fail.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParsePolygon(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool? inscribed, int numSides, int index)
    {
        double cx = C("cx", "x1", "centerx");
        double cy = C("cy", "y1", "centery");
        double cz = CZ("cz", "z1", "centerz");
        double vx = C("vx", "x2", "vertexx");
        double vy = C("vy", "y2", "vertexy");
        double vz = CZ("vz", "z2", "vertexz");
        if (SketchEntityParse.AnyNaN(cx, cy, vx, vy))
        {
            return (null, MissingCoords(index, "polygon", "cx,cy,cz (center), x2,y2,z2 (vertex/reference point), numSides"));
        }
        if (numSides < 3 || numSides > 40)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (polygon) requires numSides between 3 and 40, got {numSides}."));
        }

        // With no inscribed or circumscribed key the polygon is inscribed.
        bool inscr = inscribed ?? true;
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = cx, Y1 = cy, Z1 = cz,
            X2 = vx, Y2 = vy, Z2 = vz,
            NumSides = numSides,
            Inscribed = inscr,
        }, null);
    }

    /// <summary>
    /// A centre, a point that fixes the major axis and a point that fixes the minor axis. Axis
    /// lengths are not compared with each other or checked for zero.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseEllipse(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool constructionGeometry, int index)
    {
        double cx = C("cx", "x1", "centerx");
        double cy = C("cy", "y1", "centery");
        double cz = CZ("cz", "z1", "centerz");
        double ax = C("ax", "x2", "majorx");
        double ay = C("ay", "y2", "majory");
        double az = CZ("az", "z2", "majorz");
        double bx = C("bx", "x3", "minorx");
        double by = C("by", "y3", "minory");
        double bz = CZ("bz", "z3", "minorz");
        if (SketchEntityParse.AnyNaN(cx, cy, ax, ay, bx, by))
        {
            return (null, MissingCoords(index, "ellipse", "cx,cy,cz (center), x2,y2,z2 (major axis endpoint), x3,y3,z3 (minor axis endpoint)"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = cx, Y1 = cy, Z1 = cz,
            X2 = ax, Y2 = ay, Z2 = az,
            X3 = bx, Y3 = by, Z3 = bz,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParsePartialEllipse(
        SketchEntityKind kind,
        CoordAccessor C,
        CoordAccessor CZ,
        CoordAccessor CNoScale,
        bool constructionGeometry,
        double? sweepFraction,
        int index)
    {
        double cx = C("cx", "x1", "centerx");
        double cy = C("cy", "y1", "centery");
        double cz = CZ("cz", "z1", "centerz");
        double ax = C("ax", "x2", "majorx");
        double ay = C("ay", "y2", "majory");
        double az = CZ("az", "z2", "majorz");
        double bx = C("bx", "x3", "minorx");
        double by = C("by", "y3", "minory");
        double bz = CZ("bz", "z3", "minorz");
        // Angles are read through the unscaled accessor and stay in degrees.
        double startAngle = CNoScale("startangledeg", "startangle", "angledegstart", "sa");
        double endAngle = CNoScale("endangledeg", "endangle", "angledegend", "ea");
        if (SketchEntityParse.AnyNaN(cx, cy, ax, ay, bx, by))
        {
            return (null, MissingCoords(index, "partialEllipse", "cx,cy,cz (center), x2,y2,z2 (major axis endpoint), x3,y3,z3 (minor axis endpoint), startAngleDeg, endAngleDeg"));
        }
        // A missing start angle means 0 degrees.
        if (double.IsNaN(startAngle))
        {
            startAngle = 0;
        }
        if (double.IsNaN(endAngle))
        {
            // An explicit end angle always wins over the fraction. Otherwise the end is the start
            // plus that fraction of a full turn, so start 30 with fraction 0.25 gives 30 + 90 =
            // 120. The fraction has no range check, so 1.5 sweeps 540 degrees.
            if (sweepFraction.HasValue)
            {
                endAngle = startAngle + 360.0 * sweepFraction.Value;
            }
            else
            {
                // With neither an end angle nor a fraction, the sweep is a quarter turn starting
                // from startAngle. The end is start + 90.
                endAngle = startAngle + 90;
            }
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = cx, Y1 = cy, Z1 = cz,
            X2 = ax, Y2 = ay, Z2 = az,
            X3 = bx, Y3 = by, Z3 = bz,
            StartAngleDeg = startAngle,
            EndAngleDeg = endAngle,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Builds an equation-driven curve. Rotation is read unscaled in degrees and both offsets as
    /// scaled lengths, each defaulting to 0. It needs at least one of the x or y expressions and
    /// both range bounds, all passed on as text without parsing. No Z offset and no point
    /// coordinates are read.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseEquationDrivenCurve(
        SketchEntityKind kind,
        CoordAccessor C,
        CoordAccessor CNoScale,
        bool constructionGeometry,
        string? xExpression,
        string? yExpression,
        string? zExpression,
        string? rangeStart,
        string? rangeEnd,
        bool isAngleRange,
        bool lockStart,
        bool lockEnd,
        int index)
    {
        var rot = CNoScale("rotationangledeg", "rotationangle", "rotation");
        double xOff = C("xoffset", "offsetx");
        double yOff = C("yoffset", "offsety");
        if (double.IsNaN(rot))
        {
            rot = 0;
        }
        if (double.IsNaN(xOff))
        {
            xOff = 0;
        }
        if (double.IsNaN(yOff))
        {
            yOff = 0;
        }
        // Either expression alone is enough, so a curve with only an x expression passes this
        // check.
        if (string.IsNullOrWhiteSpace(yExpression) && string.IsNullOrWhiteSpace(xExpression))
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (equationCurve) requires yExpression or parametric expressions."));
        }
        if (string.IsNullOrWhiteSpace(rangeStart) || string.IsNullOrWhiteSpace(rangeEnd))
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (equationCurve) requires rangeStart and rangeEnd."));
        }
        // Absent expressions become empty strings, so the spec never holds a null expression.
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            XExpression = xExpression ?? "",
            YExpression = yExpression ?? "",
            ZExpression = zExpression ?? "",
            RangeStart = rangeStart,
            RangeEnd = rangeEnd,
            IsAngleRange = isAngleRange,
            RotationAngleDeg = rot,
            XOffset = xOff,
            YOffset = yOff,
            LockStart = lockStart,
            LockEnd = lockEnd,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Text anchored at one point, where cx, cy and cz also name the anchor. charHeight arrives
    /// already scaled, and alignment, width factor and spacing arrive as rounded integers that
    /// default to 0, 100 and 100. Blank text is rejected only after the position check passes.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseSketchText(
        SketchEntityKind kind,
        CoordAccessor C,
        CoordAccessor CZ,
        bool constructionGeometry,
        string? text,
        double charHeight,
        int alignment,
        int widthFactor,
        int spaceBetweenChars,
        int index)
    {
        double x = C("x", "x1", "px", "cx");
        double y = C("y", "y1", "py", "cy");
        double z = CZ("z", "z1", "pz", "cz");
        if (SketchEntityParse.AnyNaN(x, y))
        {
            return (null, MissingCoords(index, "sketchText", "x,y,z and text"));
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (sketchText) requires text."));
        }

        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = x, Y1 = y, Z1 = z,
            Text = text,
            CharHeight = charHeight,
            Alignment = alignment,
            WidthFactor = widthFactor,
            SpaceBetweenChars = spaceBetweenChars,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Focus, apex, curve start and curve end go in slots 1 to 4. Only the X and Y of all four
    /// points are required.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseParabola(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool constructionGeometry, int index)
    {
        double fx = C("fx", "x1", "focalx", "focusx");
        double fy = C("fy", "y1", "focaly", "focusy");
        double fz = CZ("fz", "z1", "focalz", "focusz");
        double ax = C("ax", "x2", "apexx");
        double ay = C("ay", "y2", "apexy");
        double az = CZ("az", "z2", "apexz");
        double sx = C("sx", "x3", "startx");
        double sy = C("sy", "y3", "starty");
        double sz = CZ("sz", "z3", "startz");
        double ex = C("ex", "x4", "endx");
        double ey = C("ey", "y4", "endy");
        double ez = CZ("ez", "z4", "endz");
        if (SketchEntityParse.AnyNaN(fx, fy, ax, ay, sx, sy, ex, ey))
        {
            return (null, MissingCoords(index, "parabola", "x1,y1,z1 (focus), x2,y2,z2 (apex), x3,y3,z3 (curve start), x4,y4,z4 (curve end)"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = fx, Y1 = fy, Z1 = fz,
            X2 = ax, Y2 = ay, Z2 = az,
            X3 = sx, Y3 = sy, Z3 = sz,
            X4 = ex, Y4 = ey, Z4 = ez,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Uses the same four slots as the parabola but accepts other aliases: the short names fx and
    /// ax are not accepted, while xfocus and xapex forms are.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseConic(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, bool constructionGeometry, int index)
    {
        double fx = C("x1", "focusx", "xfocus");
        double fy = C("y1", "focusy", "yfocus");
        double fz = CZ("z1", "focusz", "zfocus");
        double ax = C("x2", "apexx", "xapex");
        double ay = C("y2", "apexy", "yapex");
        double az = CZ("z2", "apexz", "zapex");
        double sx = C("x3", "startx");
        double sy = C("y3", "starty");
        double sz = CZ("z3", "startz");
        double ex = C("x4", "endx");
        double ey = C("y4", "endy");
        double ez = CZ("z4", "endz");
        if (SketchEntityParse.AnyNaN(fx, fy, ax, ay, sx, sy, ex, ey))
        {
            return (null, MissingCoords(index, "conic", "x1,y1,z1 (focus), x2,y2,z2 (apex), x3,y3,z3 (curve start), x4,y4,z4 (curve end)"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = fx, Y1 = fy, Z1 = fz,
            X2 = ax, Y2 = ay, Z2 = az,
            X3 = sx, Y3 = sy, Z3 = sz,
            X4 = ex, Y4 = ey, Z4 = ez,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// Needs at least two points after ParsePoints3DArray has dropped entries that lack x or y.
    /// Three input points of which only one is valid are therefore rejected. The points arrive
    /// already scaled.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseSpline(
        SketchEntityKind kind,
        bool constructionGeometry,
        bool simulateNaturalEnds,
        List<double[]>? splinePoints,
        int index)
    {
        if (splinePoints is null || splinePoints.Count < 2)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (spline) requires a 'points' array with at least 2 [x,y,z] triples."));
        }

        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            Points = splinePoints,
            SimulateNaturalEnds = simulateNaturalEnds,
            ConstructionGeometry = constructionGeometry,
        }, null);
    }

    /// <summary>
    /// A single sketch point, which carries no construction flag.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseSketchPoint(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, int index)
    {
        double x = C("x", "x1", "px");
        double y = C("y", "y1", "py");
        double z = CZ("z", "z1", "pz");
        if (SketchEntityParse.AnyNaN(x, y))
        {
            return (null, MissingCoords(index, "point", "x,y,z"));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            X1 = x, Y1 = y, Z1 = z,
        }, null);
    }

    /// <summary>
    /// The vertex of the corner to round, plus a radius. A numeric filletradius entry in coords
    /// takes priority over the radius or r field, and either one is scaled: filletradius 3 with
    /// radius 5 gives 3 × scale.
    /// </summary>
    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseFillet(
        SketchEntityKind kind,
        CoordAccessor C,
        CoordAccessor CZ,
        Dictionary<string, double> coords,
        double scale,
        double? radius,
        int index)
    {
        // x and y also name the vertex here, tried after vertexx and vx.
        double vx = C("vertexx", "vx", "x", "x1", "cornerx");
        double vy = C("vertexy", "vy", "y", "y1", "cornery");
        double vz = CZ("vertexz", "vz", "z", "z1", "cornerz");
        double r;
        if (coords.TryGetValue("filletradius", out var r1))
        {
            r = r1 * scale;
        }
        else if (radius.HasValue)
        {
            r = radius.Value * scale;
        }
        else
        {
            r = double.NaN;
        }

        if (SketchEntityParse.AnyNaN(vx, vy) || double.IsNaN(r))
        {
            return (null, MissingCoords(index, "fillet", "vertexX,vertexY,vertexZ and filletRadius (or radius)"));
        }
        if (r <= 0)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (fillet) filletRadius must be positive."));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            VertexX = vx, VertexY = vy, VertexZ = vz,
            FilletRadius = r,
        }, null);
    }

    private static (Sketch3DEntitySpec? spec, IOperationResult? failure) ParseChamfer(
        SketchEntityKind kind, CoordAccessor C, CoordAccessor CZ, Dictionary<string, double> coords, double scale, int index)
    {
        double vx = C("vertexx", "vx", "x", "x1", "cornerx");
        double vy = C("vertexy", "vy", "y", "y1", "cornery");
        double vz = CZ("vertexz", "vz", "z", "z1", "cornerz");
        // The first distance comes from chamferdistance, or else from distance. It is required and
        // must be positive.
        double d;
        if (coords.TryGetValue("chamferdistance", out var c0))
        {
            d = c0 * scale;
        }
        else if (coords.TryGetValue("distance", out var c1))
        {
            d = c1 * scale;
        }
        else
        {
            d = double.NaN;
        }
        // The second distance is optional and defaults to 0.
        double d2;
        if (coords.TryGetValue("chamferdistance2", out var c2))
        {
            d2 = c2 * scale;
        }
        else if (coords.TryGetValue("distance2", out var c3))
        {
            d2 = c3 * scale;
        }
        else
        {
            d2 = 0;
        }

        // The angle is read unscaled from the first of chamferangledeg, angle and angledeg that is
        // present, and defaults to 0.
        double angle;
        if (coords.TryGetValue("chamferangledeg", out var c4))
        {
            angle = c4;
        }
        else if (coords.TryGetValue("angle", out var c5))
        {
            angle = c5;
        }
        else if (coords.TryGetValue("angledeg", out var c6))
        {
            angle = c6;
        }
        else
        {
            angle = 0;
        }

        if (SketchEntityParse.AnyNaN(vx, vy) || double.IsNaN(d))
        {
            return (null, MissingCoords(index, "chamfer", "vertexX,vertexY,vertexZ and chamferDistance"));
        }
        if (d <= 0)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (chamfer) chamferDistance must be positive."));
        }
        // At least one of the angle or the second distance must be positive. Distance 2 with angle
        // 45 passes, distance 2 alone fails, and a negative angle counts as no angle.
        if (angle <= 0 && d2 <= 0)
        {
            return (null, OperationResult.ValidationFailed(
                $"Entity #{index} (chamfer) needs an angle or a second distance."));
        }
        return (new Sketch3DEntitySpec
        {
            Kind = kind,
            VertexX = vx, VertexY = vy, VertexZ = vz,
            ChamferDistance = d,
            ChamferDistance2 = d2,
            ChamferAngleDeg = angle,
        }, null);
    }

    /// <summary>
    /// Converts a list of points into scaled [x, y, z] triples. Each entry may be an array of
    /// numbers or an object with x, y and z keys (or x1, y1 and z1) in any case, and other entry
    /// kinds are skipped. Z defaults to 0, and entries without both x and y are dropped without a
    /// message, so the result can be shorter than the input.
    /// </summary>
    private static List<double[]> ParsePoints3DArray(JsonElement arr, double scale)
    {
        var list = new List<double[]>();
        foreach (var pt in arr.EnumerateArray())
        {
            if (pt.ValueKind == JsonValueKind.Array)
            {
                double x = double.NaN, y = double.NaN, z = 0;
                int sub = 0;
                // A value that TryReadDouble rejects is skipped without moving to the next slot,
                // so ["a", 1, 2] gives x 1 and y 2. Values after the third number are ignored.
                foreach (var c in pt.EnumerateArray())
                {
                    var d = JsonScalarReader.TryReadDouble(c);
                    if (d is null)
                    {
                        continue;
                    }
                    if (sub == 0)
                    {
                        x = d.Value;
                    }
                    else if (sub == 1)
                    {
                        y = d.Value;
                    }
                    else if (sub == 2)
                    {
                        z = d.Value;
                    }
                    sub++;
                }
                if (!double.IsNaN(x) && !double.IsNaN(y))
                {
                    // All three components are scaled, so [10, 20] gives [10 × scale, 20 × scale,
                    // 0].
                    list.Add(new[] { x * scale, y * scale, z * scale });
                }
            }
            else if (pt.ValueKind == JsonValueKind.Object)
            {
                double x = double.NaN, y = double.NaN, z = 0;
                foreach (var c in pt.EnumerateObject())
                {
                    var d = JsonScalarReader.TryReadDouble(c.Value);
                    if (d is null)
                    {
                        continue;
                    }
                    // Lower-casing makes key matching ignore case. When a key repeats, the last
                    // numeric value wins.
                    var k = c.Name.ToLowerInvariant();
                    if (k == "x" || k == "x1")
                    {
                        x = d.Value;
                    }
                    else if (k == "y" || k == "y1")
                    {
                        y = d.Value;
                    }
                    else if (k == "z" || k == "z1")
                    {
                        z = d.Value;
                    }
                }
                if (!double.IsNaN(x) && !double.IsNaN(y))
                {
                    list.Add(new[] { x * scale, y * scale, z * scale });
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Shared message for an entity whose required values are still NaN after lookup. The required
    /// text lists the accepted key names, and the message notes that bare numbers are millimetres.
    /// </summary>
    private static OperationResult MissingCoords(int index, string type, string required)
        => OperationResult.ValidationFailed(
            $"Entity #{index} ({type}) is missing required coordinates: {required} (millimetres by default).");
}
