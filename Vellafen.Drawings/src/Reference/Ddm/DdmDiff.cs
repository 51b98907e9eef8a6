using System.Text.Json;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Finds where one DDM stops agreeing with another.
/// </summary>
/// <remarks>
/// It compares the two models as the JSON they would be shipped as, not as .NET objects: a difference
/// the document does not show is not one anyone can act on. Fields that change every time a document is
/// read are left out - they are when and how the document was read, not what is in it.
/// </remarks>
public static class DdmDiff
{
    /// <summary>
    /// Stop being helpful after this many.
    /// </summary>
    public const int MaxDifferences = 80;

    /// <summary>
    /// What a drawing holds in its extents is a little more than the text it draws - the cell it was
    /// stretched to occupy - so matching text metrics exactly would call two copies of the same drawing
    /// apart over nothing. A millimetre and a half is still well under a character's height at drawing
    /// scale.
    /// </summary>
    public const double TextMetricToleranceM = 0.0015;

    /// <summary>
    /// Matched as a fragment of the path, so any sheet's texts[N] qualifies; the index between the
    /// brackets is never read.
    /// </summary>
    private const string DisplayTextPosition = ".texts[";

    /// <summary>
    /// Both models go through the same serializer and are parsed back, so what gets compared is
    /// exactly the JSON each would ship as.
    /// </summary>
    public static IReadOnlyList<Difference> Compare(DrawingDocumentModel left, DrawingDocumentModel right)
    {
        using var leftJson = JsonDocument.Parse(DdmJson.Serialize(left));
        using var rightJson = JsonDocument.Parse(DdmJson.Serialize(right));

        var differences = new List<Difference>();
        // The root path is "$", and every difference path grows from it as ".name" or "[index]".
        Walk(leftJson.RootElement, rightJson.RootElement, "$", differences);
        return differences;
    }

    private static void Walk(JsonElement left, JsonElement right, string path, List<Difference> differences)
    {
        // The cap is checked on entry to every node, so a walk already past it adds nothing more;
        // the list never grows beyond MaxDifferences.
        if (differences.Count >= MaxDifferences)
            return;

        if (left.ValueKind != right.ValueKind)
        {
            differences.Add(new(path, Describe(left), Describe(right)));
            return;
        }

        switch (left.ValueKind)
        {
            case JsonValueKind.Object:
                // Names from both sides go into one ordinally sorted set, so a property missing on
                // either side is still seen, and the differences come out in the same order on
                // every run.
                var names = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var property in left.EnumerateObject())
                    names.Add(property.Name);
                foreach (var property in right.EnumerateObject())
                    names.Add(property.Name);

                foreach (var name in names)
                {
                    // Volatile names are skipped at every depth, not only at the root.
                    if (Volatile.Contains(name))
                        continue;

                    var inLeft = left.TryGetProperty(name, out var a);
                    var inRight = right.TryGetProperty(name, out var b);

                    if (!inLeft || !inRight)
                    {
                        differences.Add(new(path + "." + name, inLeft ? Describe(a) : "<absent>", inRight ? Describe(b) : "<absent>"));
                        continue;
                    }

                    Walk(a, b, path + "." + name, differences);
                }
                break;

            case JsonValueKind.Array:
                var leftLength = left.GetArrayLength();
                var rightLength = right.GetArrayLength();

                // Arrays of different lengths are reported once, as counts, and their items are
                // not compared, because every later index would be misaligned.
                if (leftLength != rightLength)
                {
                    differences.Add(new(path, leftLength + " item(s)", rightLength + " item(s)"));
                    return;
                }

                var index = 0;
                foreach (var (a, b) in Zip(left, right))
                {
                    Walk(a, b, $"{path}[{index}]", differences);
                    index++;
                }
                break;

            default:
                var leftText = left.GetRawText();
                var rightText = right.GetRawText();

                // Scalars are compared by their raw JSON text. Only a number at a text-metric path
                // may differ by up to the tolerance; for example 0.1200 against 0.1210 differs by
                // 0.001 and passes.
                if (!string.Equals(leftText, rightText, StringComparison.Ordinal)
                    && !(left.ValueKind == JsonValueKind.Number
                        && IsTextMetric(path)
                        && Math.Abs(left.GetDouble() - right.GetDouble()) <= TextMetricToleranceM))
                    differences.Add(new(path, leftText, rightText));
                break;
        }
    }

    /// <summary>
    /// The places the document holds how big a piece of text is (and where it sits) - any
    /// <c>extentM</c> or <c>textBoxM</c> array, and the <c>positionM</c> of a sheet's <c>texts[N]</c>.
    /// A tolerance of <see cref="TextMetricToleranceM"/> on each one.
    /// </summary>
    private static bool IsTextMetric(string path)
    {
        foreach (var key in TextMetricKeys)
        {
            // Requiring "[" after the key matches only the items of an extentM or textBoxM array,
            // never a property that merely begins with that name.
            if (path.Contains("." + key + "[", StringComparison.Ordinal))
                return true;
        }

        // Both fragments must appear in the same path, so a positionM outside a texts[N] entry is
        // still compared exactly.
        return path.Contains(DisplayTextPosition, StringComparison.Ordinal)
            && path.Contains(".positionM[", StringComparison.Ordinal);
    }

    private static IEnumerable<(JsonElement, JsonElement)> Zip(JsonElement left, JsonElement right)
    {
        var a = left.EnumerateArray();
        var b = right.EnumerateArray();
        // Callers only zip arrays of equal length, so stopping at the shorter array never drops an
        // item.
        while (a.MoveNext() && b.MoveNext())
            yield return (a.Current, b.Current);
    }

    /// <summary>
    /// Objects and arrays are summarised rather than printed in full, which keeps a kind-mismatch
    /// difference to one short line.
    /// </summary>
    private static string Describe(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => "{object}",
        JsonValueKind.Array => "[" + element.GetArrayLength() + " item(s)]",
        _ => element.GetRawText()
    };

    private static readonly HashSet<string> Volatile = new(StringComparer.Ordinal)
    {
        "capturedAtUtc", "readMs", "hostVersion", "readSummary"
    };

    private static readonly string[] TextMetricKeys = ["extentM", "textBoxM"];

    public sealed record Difference(string Path, string Left, string Right);
}
