using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The comparisons and the wording of the body half of <see cref="DdmConformance"/>.
/// </summary>
public static class DdmViewBodies
{
    private const int One = 1;

    /// <summary>What the names in a body list are joined with.</summary>
    private const string ListSeparator = ", ";

    /// <summary>Whether <paramref name="shown"/> holds every body of <paramref name="part"/>.</summary>
    public static bool ShowsEvery(IEnumerable<string> shown, IEnumerable<string> part)
    {
        var ours = shown.ToHashSet(NameComparer);

        // A subset test, so the view may show bodies beyond the part's. Duplicate names on either
        // side collapse into one entry.
        return part.ToHashSet(NameComparer).IsSubsetOf(ours);
    }

    /// <summary>
    /// Whether <paramref name="shown"/> names exactly the wanted bodies, no more and no fewer.
    /// </summary>
    public static bool Same(IEnumerable<DdmViewBody> wanted, IEnumerable<string> shown)
    {
        var ours = shown.ToHashSet(NameComparer);

        // Set equality ignores order and repeats: 'a', 'a', 'b' against 'b', 'a' is the same.
        return wanted.Select(body => body.Name)
                     .ToHashSet(NameComparer)
                     .SetEquals(ours);
    }

    /// <summary>The named bodies as a phrase, in name order.</summary>
    public static string Listed(IEnumerable<string> names)
    {
        var ordered = names.Order(NameComparer).ToList();

        // The singular is used for exactly one name. An empty list reads "bodies " with nothing
        // after it.
        return (ordered.Count == One ? "body" : "bodies")
             + " "
             + string.Join(ListSeparator, ordered.Select(name => $"'{name}'"));
    }

    /// <summary>The reference's body list by name.</summary>
    public static string Listed(IEnumerable<DdmViewBody> bodies) =>
        Listed(bodies.Select(body => body.Name));

    /// <summary>
    /// Holds each wanted body to the open model's body of its name and its face count,
    /// as far as either can be read back.
    /// </summary>
    /// <param name="wanted">The reference's bodies, in the order it states them.</param>
    /// <param name="candidates">The open model's visible bodies, named as the model names them.</param>
    /// <param name="faces">A body's face count, <see langword="null"/> when it could not be counted.</param>
    public static DdmBodyMatch<T> Match<T>(
        IReadOnlyList<DdmViewBody> wanted,
        IReadOnlyList<(string Name, T Body)> candidates,
        Func<T, int?> faces)
    {
        ArgumentNullException.ThrowIfNull(wanted);
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(faces);

        var matched = new List<T>();
        var missing = new List<string>();

        foreach (var body in wanted)
        {
            var named = candidates
                .Where(candidate => NameComparer.Equals(candidate.Name, body.Name))
                .Select(candidate => candidate.Body)
                .ToList();

            // Each wanted body is checked on its own. If the reference names a body twice, the
            // same candidate answers for both.
            var reason = Unmatched(body, named, faces);

            if (reason is not null)
            {
                missing.Add(reason);
                continue;
            }

            // Reached only when exactly one body bears the name and its face count agrees, so the
            // first entry is the only one.
            matched.Add(named[0]);
        }

        return new DdmBodyMatch<T>(matched, missing);
    }

    /// <summary>Why a reference body has no body to answer for it, <see langword="null"/> when one does.</summary>
    private static string? Unmatched<T>(DdmViewBody wanted, IReadOnlyList<T> named, Func<T, int?> faces)
    {
        if (named.Count == 0)
        {
            return $"the open model has no body '{wanted.Name}'";
        }

        // Two bodies of one name count as a miss rather than picking one, so the match never
        // depends on the model's body order.
        if (named.Count > 1)
        {
            return $"the open model has {named.Count} bodies named '{wanted.Name}'";
        }

        var counted = faces(named[0]);

        if (counted is null)
        {
            return $"the faces of its body '{wanted.Name}' could not be counted";
        }

        // A face count of zero is compared like any other and is not treated as unknown.
        if (counted != wanted.FaceCount)
        {
            return $"its body '{wanted.Name}' has {counted} face(s) where the reference's has {wanted.FaceCount}";
        }

        return null;
    }

    /// <summary>
    /// How body names are compared, exact and case-sensitive: 'shell' is not 'Shell' to
    /// the models the references were taken from.
    /// </summary>
    public static StringComparer NameComparer { get; } = StringComparer.Ordinal;
}
