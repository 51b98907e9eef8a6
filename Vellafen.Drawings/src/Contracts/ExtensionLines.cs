using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One extension line, from its origin on the feature to the arrowhead tip it serves.
/// </summary>
public sealed record ExtensionLine(double[] Origin, double[] Tip);

/// <summary>The extension lines drawn on the sheet, as the drawer composed them.</summary>
public static class ExtensionLines
{
    /// <summary>
    /// Within half a millimetre, a line is taken to touch an arrowhead tip.
    /// </summary>
    private const double TouchesItsArrowheadMetres = 5e-4;

    /// <summary>
    /// Two lines run along each other when the other's direction has almost no component square to
    /// this one's.
    /// </summary>
    private const double LeanTolerance = 0.3;

    /// <summary>
    /// The feature origins of a usage's extension lines. With exactly one tip, the tip itself;
    /// otherwise the origin of each extension line found, in tip order.
    /// </summary>
    public static IReadOnlyList<double[]> FeatureOrigins(
        IReadOnlyList<double[]> arrowheads, IReadOnlyList<DisplayLine> lines)
    {
        // Arrowheads with fewer than two coordinates are dropped first.
        var tips = Tips(arrowheads);

        // With one tip there is no axis to test lines against, so the tip stands as the origin;
        // zero tips give no extension lines.
        return tips.Count == 1
            ? [[tips[0][0], tips[0][1]]]
            : Of(arrowheads, lines).Select(line => line.Origin).ToList();
    }

    /// <summary>A placed two-ended span, from its own arrowheads and its own extension lines — or
    /// null where that is not what such a span composes.</summary>
    /// <remarks>
    /// Only a non-angular span with exactly two extension lines is placed. The dimension line is
    /// read geometrically: it runs along the span and touches one of its tips.
    /// </remarks>
    public static MeasuredSpan? SpanOf(
        IReadOnlyList<double[]> arrowheads, IReadOnlyList<DisplayLine> lines, bool angular)
    {
        var tips = Tips(arrowheads);
        // Both the angular and extension-line-count checks run before the axis test; Of returns an
        // empty list when the tips give no axis.
        if (angular || Of(arrowheads, lines) is not { Count: 2 } drawn) return null;

        // Coincident tips give no direction and therefore no span.
        if (SheetVectors.Direction(tips[0], tips[1]) is not { } axis) return null;

        return new MeasuredSpan(
            axis, drawn[0], drawn[1],
            DimensionLineOf(tips, lines, axis))
        {
            Arrowheads = arrowheads.Select(Arrowhead.Of).OfType<Arrowhead>().ToList(),
        };
    }

    /// <summary>Lying along the span, touching one of its tips.</summary>
    private static IReadOnlyList<DisplayLine> DimensionLineOf(
        IReadOnlyList<double[]> tips, IReadOnlyList<DisplayLine> lines, double[] along) =>
        lines.Where(line =>
            SheetVectors.Direction(line.Start, line.End) is { } dir
            && RunsAlong(along, dir)
            && TouchesATip(tips, line)).ToList();

    /// <summary>Every extension line among the placed lines — what the drawer composed
    /// for <i>these</i> tips — one per tip that has one, in tip order.</summary>
    public static IReadOnlyList<ExtensionLine> Of(
        IReadOnlyList<double[]> arrowheads, IReadOnlyList<DisplayLine> lines)
    {
        // Only the first two tips define the axis; any further tips are still matched against that
        // same axis.
        var tips = Tips(arrowheads);
        // Fewer than two tips or coincident tips give an empty list rather than null.
        if (tips.Count < 2 || SheetVectors.Direction(tips[0], tips[1]) is not { } axis)
            return Array.Empty<ExtensionLine>();

        // An extension line runs square to the span's axis and touches the tip it serves.
        return Reaching(tips, lines, along => RunsSquareTo(axis, along));
    }

    /// <summary>
    /// Whether a line runs square to the span's axis, within <see cref="LeanTolerance"/>.
    /// </summary>
    private static bool RunsSquareTo(double[] axis, double[] along) =>
        Math.Abs(SheetVectors.Dot(along, axis)) <= LeanTolerance;

    /// <summary>
    /// Reads the cross product of two directions; 0.3 lets a line lean about 17 degrees off the
    /// axis.
    /// </summary>
    private static bool RunsAlong(double[] axis, double[] along) =>
        Math.Abs(SheetVectors.Cross(along, axis)) <= LeanTolerance;

    /// <summary>One extension line per tip of an angle, whatever its direction.</summary>
    public static IReadOnlyList<ExtensionLine> OfAnAngle(
        IReadOnlyList<double[]> arrowheads, IReadOnlyList<DisplayLine> lines)
    {
        // Malformed arrowheads are dropped before the count.
        var tips = Tips(arrowheads);
        // An angle needs two tips; otherwise the result is empty.
        if (tips.Count < 2) return new ExtensionLine[0];

        // Any direction qualifies; only touching the tip selects a line.
        return Reaching(tips, lines, _ => true);
    }

    /// <summary>
    /// Whether the drawing carries no extension lines for these tips at all.
    ///
    /// <para>An angle draws none only where there are no lines at all. A span draws none where no
    /// line runs square to it and no line that does not run along it touches one of its tips.</para>
    /// </summary>
    public static bool DrawsNone(
        IReadOnlyList<double[]> arrowheads, IReadOnlyList<DisplayLine> lines, bool angular)
    {
        // Only tips with at least two coordinates count.
        var tips = Tips(arrowheads);
        // With fewer than two tips nothing can be judged, so this reports false rather than "draws
        // none".
        if (tips.Count < 2) return false;

        // For an angle, any line at all counts as possibly an extension line.
        if (angular) return lines.Count == 0;

        // Coincident tips leave no axis, giving false rather than true.
        if (SheetVectors.Direction(tips[0], tips[1]) is not { } axis) return false;

        // A line running along the axis that touches a tip is the dimension line itself, so it
        // does not count against "none".
        return !lines.Any(line =>
        {
            // Zero-length lines have no direction and are ignored.
            if (SheetVectors.Direction(line.Start, line.End) is not { } dir) return false;
            // A line square to the axis counts even without touching a tip.
            return RunsSquareTo(axis, dir) || (!RunsAlong(axis, dir) && TouchesATip(tips, line));
        });
    }

    /// <summary>Whether a line passes where this span's own tips are.</summary>
    private static bool TouchesATip(IReadOnlyList<double[]> tips, DisplayLine line) =>
        tips.Any(tip => SheetVectors.ToSegment(tip, line) <= TouchesItsArrowheadMetres);

    /// <summary>
    /// Shared surface for <see cref="OfAnAngle"/> and <see cref="Of"/>: one extension line
    /// per tip, from the far end of a qualifying line that touches that tip, preferring the
    /// origin farthest from the tip.
    /// </summary>
    private static IReadOnlyList<ExtensionLine> Reaching(
        IReadOnlyList<double[]> tips, IReadOnlyList<DisplayLine> lines,
        Func<double[], bool> runsAsAnExtensionLine) =>
        tips.Select(tip =>
                lines.Where(line =>
                        {
                            // Zero-length lines are skipped, since they give no direction.
                            if (SheetVectors.Direction(line.Start, line.End) is not { } dir) return false;
                            // Both the direction rule and the half-millimetre touch must hold; of
                            // the line's ends, the one farther from the tip becomes the origin.
                            return runsAsAnExtensionLine(dir)
                                && SheetVectors.ToSegment(tip, line) <= TouchesItsArrowheadMetres;
                        })
                    .Select(line =>
                        SheetVectors.Distance(tip, line.Start) >= SheetVectors.Distance(tip, line.End)
                            ? line.Start : line.End)
                    .OrderByDescending(end => SheetVectors.Distance(tip, end))
                    .Select(origin => new ExtensionLine(origin, [tip[0], tip[1]]))
                    .FirstOrDefault())
            .OfType<ExtensionLine>().ToList();

    /// <summary>Arrowheads with fewer than two coordinates are not tips.</summary>
    private static List<double[]> Tips(IReadOnlyList<double[]> arrowheads) =>
        arrowheads.Where(tip => tip is { Length: >= 2 }).ToList();
}

/// <summary>
/// What an extraction was produced from and by which pipeline version — the first thing to check
/// before comparing against such an artifact.
/// </summary>
public sealed record ExtractionStamp
{
    /// <summary>
    /// The pipeline version recorded at extract time.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; init; } = "";

    /// <summary>
    /// Omitted from the JSON while null.
    /// </summary>
    [JsonPropertyName("model")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Model { get; init; }

    /// <summary>Where the extraction was pointed.</summary>
    [JsonPropertyName("input")] public string Input { get; init; } = "";

    /// <summary>
    /// SHA-256 (hex) of the extracted record, where one was recorded.
    /// </summary>
    [JsonPropertyName("recordSha256")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RecordSha256 { get; init; }

    /// <summary>
    /// Whether this extraction was made by the current pipeline version.
    /// </summary>
    [JsonIgnore]
    public bool IsCurrent => Version == Vellafen.Drawings.Learning.ReferenceExtraction.Version;
}

/// <summary>
/// The three axes a measurement composes along, numbered as X=0, Y=1, Z=2 and named
/// for display as "X"/"Y"/"Z".
/// </summary>
public static class GeometryAxis
{
    /// <summary>
    /// These numbers double as indices into coordinate arrays.
    /// </summary>
    public const int X = 0;
    public const int Y = 1;
    public const int Z = 2;

    /// <summary>All three axes, in order.</summary>
    public static readonly IReadOnlyList<int> All = [X, Y, Z];

    /// <summary>"X", "Y" or "Z" — the axis's own name for display.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Not one of the three axes.</exception>
    public static string Name(int axis) => axis switch
    {
        X => "X",
        Y => "Y",
        Z => "Z",
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    /// <summary>Case-insensitively reads "X"/"Y"/"Z" back into the axis number.</summary>
    public static bool TryParse(string? name, out int axis)
    {
        // Null reads as empty and fails; surrounding whitespace and lower case are accepted.
        switch ((name ?? "").Trim().ToUpperInvariant())
        {
            case "X": axis = X; return true;
            case "Y": axis = Y; return true;
            case "Z": axis = Z; return true;
            // On failure axis is still set to X, so callers must check the return value.
            default: axis = X; return false;
        }
    }

    /// <summary>
    /// The plane perpendicular to an axis: the YZ plane is normal to X, and so on.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Not one of the three axes.</exception>
    public static string PlaneNormalTo(int axis) => axis switch
    {
        X => "YZ",
        Y => "XZ",
        Z => "XY",
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };
}
