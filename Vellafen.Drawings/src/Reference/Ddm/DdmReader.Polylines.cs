using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The reader's polyline part: what a view draws, read off the host, and the set it decodes to.
/// </summary>
public sealed partial class DdmReader
{
    private const string PolylinesMember = "IView.GetPolylines7";

    /// <summary>
    /// The raw polylines <paramref name="view"/> draws. The host fills them lazily, so an empty
    /// answer is read again after <paramref name="settle"/> has run, up to
    /// <paramref name="retries"/> more times; still empty, the read is unread, never an empty drawing.
    /// </summary>
    public static ComRead<double[]> DrawnPolylines(IView view, int retries, Action settle)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(settle);
        for (var attempt = 0; ; attempt++)
        {
            var read = ComRead.Attempt(PolylinesMember, () =>
            {
                view.GetPolylines7(1, out var lines);
                return lines as double[];
            });
            if (read.Value is { Length: > 0 }) return read;
            if (attempt >= retries)
            {
                return read.HasValue
                    ? ComRead<double[]>.Unread(PolylinesMember, $"the view drew no polylines after {attempt + 1} read(s)")
                    : read;
            }

            settle();
        }
    }

    /// <summary>
    /// The decoded set of <paramref name="raw"/>, with its view-space box and, where the view's
    /// placement and a positive scale are known, its box on the sheet (<c>position + v·scale</c>).
    /// The reason is null for a set with drawn points, and says why the set is empty otherwise.
    /// </summary>
    public static (DdmPolylineSet Set, string? WhyEmpty) PolylineSet(double[] raw, double[]? placement, double? scale, bool keepRaw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var (entities, padding) = PolylineDecoder.Decode(raw);
        var set = new DdmPolylineSet
        {
            RawLength = raw.Length,
            Raw = keepRaw ? RoundAll(raw)! : Array.Empty<double>(),
            PaddingValues = padding,
            Decoded = true,
            Entities = entities,
        };
        foreach (var entity in entities)
            entity.Points = RoundAll(entity.Points)!;

        var points = entities.SelectMany(entity => Enumerable.Range(0, entity.Points.Length / 3).Select(i => (X: entity.Points[i * 3], Y: entity.Points[i * 3 + 1]))).ToList();
        if (points.Count == 0)
            return (set, entities.Count == 0 ? "the polylines decoded to no entity" : "the decoded entities carry no points");

        set.BboxView = [Round(points.Min(p => p.X)), Round(points.Min(p => p.Y)), Round(points.Max(p => p.X)), Round(points.Max(p => p.Y))];
        if (placement is not { Length: >= 2 } || scale is not { } factor || factor <= 0)
            return (set, null);

        set.BboxSheetM =
        [
            Round(placement[0] + set.BboxView[0] * factor), Round(placement[1] + set.BboxView[1] * factor),
            Round(placement[0] + set.BboxView[2] * factor), Round(placement[1] + set.BboxView[3] * factor),
        ];
        return (set, null);
    }
}
