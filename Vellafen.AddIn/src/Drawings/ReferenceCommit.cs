using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One confirmed reference pick, ready to write into the context pipeline: what the
/// user pointed at (<see cref="Here"/>), what it replaces (<see cref="Replacing"/>),
/// and a standard piece it also defines (<see cref="NewStandard"/>, when the pick
/// matched none of the existing ones and so makes a standard of its own).
/// </summary>
/// <param name="CreationKey">if the user answered the prompt again, the same key, so the pipeline routes the correction to this pick instead of asking about it again</param>
internal sealed record ReferenceCommit(
    StandardReferencePick Here,
    IReadOnlyList<ReplacedReferences> Replacing,
    NewStandardPick? NewStandard,
    string CreationKey)
{
    // keyed once per pick, then its answers can share a map: turning a refusal into a
    // refusal that also enters the view must not free the slot the answer to the same
    // pick still occupies
    private const string KeepSuffix = ":keep";

    /// <summary>
    /// True for a reference the user accepted as correct where it is: it still counts as
    /// part of the view, but the pipeline keeps it off the reference lists and off the
    /// image (the refusal path, the per-pick prompt).
    /// </summary>
    public bool Keep { get; init; }

    /// <summary>
    /// The same answer, but counted in the view as well: the refusal prompt kept being
    /// shown while this drawing's pick was not part of the view, so a second prompt
    /// offers what the first could not, on this view alone. Every reference in it is
    /// limited to the one drawing, so the rest of the user's view is untouched. A
    /// standard this pick would have defined is attached only when the pick satisfies
    /// it on its own; the kept reference is not a partner of one that was refused.
    /// </summary>
    public ReferenceCommit AddedAnyway(IReadOnlySet<string> drawings, string madeStandardId) => new(
        Only(Here, drawings),
        Replacing.Where(replace => drawings.Contains(replace.DrawingPath)).ToList(),
        NewStandard is { } made && Only(made.Pick, drawings) is { Pairs.Count: > 0 } pick
            ? made with { Pick = pick, MadeAs = madeStandardId }
            : null,
        Sha256Hex.OfText(CreationKey + KeepSuffix))
    { Keep = true };

    /// <summary>
    /// Narrows a pick to the given drawings: each pair keeps only the paths in the set, and a pair
    /// left with none is dropped, so the count filter must run after the path filter. The second
    /// and third arguments are always empty, so nothing from those lists of the original pick
    /// carries over. An empty set, or one sharing no path with the pick, gives a pick with no
    /// pairs; AddedAnyway then attaches no standard. For example, a pair on drawings A and B,
    /// filtered to {B}, keeps only B, while a pair on A alone disappears.
    /// </summary>
    private static StandardReferencePick Only(StandardReferencePick pick, IReadOnlySet<string> drawings) => new(
        pick.Pairs
            .Select(pair => pair with
            {
                DrawingPaths = pair.DrawingPaths.Where(drawings.Contains).ToList(),
            })
            .Where(pair => pair.DrawingPaths.Count > 0)
            .ToList(),
        Array.Empty<string>(),
        Array.Empty<RefusedReference>());
}
