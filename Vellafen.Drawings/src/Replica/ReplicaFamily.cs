/*
 * Records how a replica handles each drawing family, as one of four closed cases sharing a Phases
 * view: written by several listed phases, carried by one phase, left out in one phase with a
 * reason, or not drawn at all. NotDrawn reports no phases.
 */
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Replica;

internal sealed record ReplicaLeftOut(string Phase, string Element, string Printed, string Why);

/// <summary>An element's printed form; the element itself stands in when nothing is printed.</summary>
internal sealed record PrintedElement(string Element, string Printed)
{
    /// <summary>
    /// A null or empty printed form falls back to the element, so Of("A") yields Printed "A".
    /// </summary>
    public static PrintedElement Of(string element, string printed = "")
        => new(element, printed is { Length: > 0 } ? printed : element);
}

internal abstract record ReplicaFamily(DdmFamily Family)
{
    public abstract IReadOnlyList<string> Phases { get; }

    internal sealed record Written(DdmFamily Family, IReadOnlyList<string> By) : ReplicaFamily(Family)
    {
        public override IReadOnlyList<string> Phases => By;
    }

    internal sealed record Carried(
        DdmFamily Family, string Phase, string With) : ReplicaFamily(Family)
    {
        /// <summary>
        /// Each read builds a new one-element array.
        /// </summary>
        public override IReadOnlyList<string> Phases => new[] { Phase };
    }

    /// <summary>
    /// On yields, for a given model and sheet, the printed elements this entry covers.
    /// </summary>
    internal sealed record LeftOut(
        DdmFamily Family, string Phase, string Why,
        Func<DrawingDocumentModel, DdmSheet, IEnumerable<PrintedElement>> On) : ReplicaFamily(Family)
    {
        public override IReadOnlyList<string> Phases => new[] { Phase };
    }

    internal sealed record NotDrawn(DdmFamily Family, string Why) : ReplicaFamily(Family)
    {
        public override IReadOnlyList<string> Phases => Array.Empty<string>();
    }
}
