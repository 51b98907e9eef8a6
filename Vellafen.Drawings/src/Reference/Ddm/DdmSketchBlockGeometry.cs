/*
 * Names the geometry kinds counted in a sketch block and turns a map of counts into readable text.
 */
namespace Vellafen.Drawings.Reference.Ddm;

public static class DdmSketchBlockGeometry
{
    public const string Lines = "lines";
    public const string Arcs = "arcs";
    public const string Ellipses = "ellipses";
    public const string Parabolas = "parabolas";
    public const string Splines = "splines";
    public const string Dimensions = "dimensions";

    const string ListSeparator = ", ";
    const int One = 1;

    static readonly (string Kind, string Singular, string Plural)[] Nouns =
    [
        (Lines, "line", "lines"),
        (Arcs, "arc", "arcs"),
        (Ellipses, "ellipse", "ellipses"),
        (Parabolas, "parabola", "parabolas"),
        (Splines, "spline", "splines"),
        (Dimensions, "dimension", "dimensions"),
    ];

    public static IEnumerable<string> Kinds => Nouns.Select(noun => noun.Kind);

    public static string Described(IReadOnlyDictionary<string, int> geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        // Walks Nouns in fixed order, skipping kinds that are absent or counted zero or below and
        // ignoring unknown keys; {"arcs": 1, "lines": 2} gives "2 lines, 1 arc", and an empty map
        // gives an empty string.
        IEnumerable<string> kinds = Nouns
            .Where(noun => geometry.GetValueOrDefault(noun.Kind) > 0)
            .Select(noun => geometry[noun.Kind] is One ? $"{geometry[noun.Kind]} {noun.Singular}" : $"{geometry[noun.Kind]} {noun.Plural}");
        return string.Join(ListSeparator, kinds);
    }
}
