namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Difference between two lists of signatures, compared as multisets: <see cref="Added"/>
/// holds indices into the later list, <see cref="Lost"/> indices into the earlier one.
/// </summary>
internal sealed record SignatureDifference(IReadOnlyList<int> Added, IReadOnlyList<int> Lost)
{
    internal bool None => Added.Count == 0 && Lost.Count == 0;

    /// <summary>
    /// Duplicate signatures are matched one for one. For example, before [a,a,b] and after [a,c]
    /// give Added [1] and Lost [1,2].
    /// </summary>
    internal static SignatureDifference Between(
        IReadOnlyList<string> before,
        IReadOnlyList<string> after)
    {
        // Each signature keeps a queue of its indices in order, so matches use up the earliest
        // earlier occurrence first.
        var unmatched = before
            .Select((signature, index) => (signature, index))
            .GroupBy(pair => pair.signature, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => new Queue<int>(group.Select(pair => pair.index)),
                StringComparer.Ordinal);

        var added = new List<int>();
        for (int i = 0; i < after.Count; i++)
        {
            if (unmatched.TryGetValue(after[i], out var indices) && indices.Count > 0)
            {
                indices.Dequeue();
            }
            else
            {
                added.Add(i);
            }
        }

        // Indices left unmatched are the lost ones; they are sorted because dictionary order is
        // not index order.
        var lost = unmatched.Values.SelectMany(indices => indices).Order().ToList();
        return new SignatureDifference(added, lost);
    }
}
