namespace Vellafen.Drawings.Execution;

/// <summary>The outcome of siting a projection symbol: a footprint to anchor, or the decided refusal.</summary>
public abstract record ProjectionSymbolSite
{
    /// <summary>
    /// A private constructor means only the nested Found and Refused records can derive, so a site
    /// is always one of those two cases.
    /// </summary>
    private ProjectionSymbolSite()
    {
    }

    /// <summary>The projection symbol is sited; <see cref="Box"/> is its footprint, in the symbol's own local space.</summary>
    public sealed record Found(ProjectionSymbolBox Box) : ProjectionSymbolSite;

    /// <summary>The projection symbol is not sited; <see cref="Reason"/> says why.</summary>
    public sealed record Refused(string Reason) : ProjectionSymbolSite;
}
