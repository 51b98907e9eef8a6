using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// The stand the geometric tolerancing steps take while the policy holding them is off: the set
/// of steps held back, and the notice that records them as missed together.
/// </summary>
internal static class ReplicaGeometricTolerancing
{
    /// <summary>
    /// The geometric tolerancing steps — its frames, its datum tags and its datum targets. They
    /// are held back while <see cref="GeometricTolerancePolicy.IsEnabled"/> is off.
    /// </summary>
    private static readonly string[] Phases = ["geometric tolerances", "datum tags", "datum targets"];

    public const string NotRecreated = "GD&T is not recreated in this build";

    private const string Element = "GD&T";

    /// <summary>
    /// All held-back steps collapse into one element; the list of left-out items is captured when
    /// the element is made and logged when it runs.
    /// </summary>
    private const int NoticeOrder = 1;

    /// <summary>
    /// Whether a step's elements are left off the build — a geometric tolerancing step while the
    /// policy is off.
    /// </summary>
    public static bool HeldBack(string phase)
        => Phases.Contains(phase) && !GeometricTolerancePolicy.IsEnabled();

    /// <summary>
    /// The single element the held-back steps are replaced by, which records them all as missed
    /// together; none where nothing was held back.
    /// </summary>
    public static IEnumerable<ReplicaElement> Elements(IReadOnlyCollection<ReplicaLeftOut> heldBack)
        => heldBack.Count == 0
            ? Enumerable.Empty<ReplicaElement>()
            : new[]
            {
                new ReplicaElement("geometric tolerances", Element, context =>
                    context.Log.MissedTogether("geometric tolerances",
                        ReplicaSummary.Counted(heldBack.Select(left => left.Phase)), NotRecreated, heldBack),
                    NoticeOrder)
            };
}
