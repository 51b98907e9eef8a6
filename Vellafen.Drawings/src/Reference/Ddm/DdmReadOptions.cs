namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// What to descend into while reading a DDM, and whether to let the host settle first.
/// </summary>
public sealed class DdmReadOptions
{
    /// <summary>Line segments of view geometry and sketches.</summary>
    public bool IncludePolylines { get; init; } = true;

    /// <summary>The segments of each view that comes from an assembly.</summary>
    public bool IncludeAssemblyViewPolylines { get; init; } = true;

    /// <summary>Raw polyline accessors as well as decoded geometry.</summary>
    public bool KeepRawPolylines { get; init; }

    /// <summary>Notes, dimensions and their appearance.</summary>
    public bool IncludeDisplayData { get; init; } = true;

    /// <summary>Callout text, prefix and suffix resolved.</summary>
    public bool IncludeAttachments { get; init; } = true;

    /// <summary>
    /// Off by default, so view sketches are read only when asked for, as ForTheRecord does.
    /// </summary>
    public bool IncludeViewSketches { get; init; }

    /// <summary>The bodies a view was drawn from.</summary>
    public bool IncludeViewBodies { get; init; }

    /// <summary>The sketches a drawing holds as its own.</summary>
    public bool IncludeOwnSketches { get; init; }

    /// <summary>
    /// On by default, and none of the presets turn it off.
    /// </summary>
    public bool IncludePreferences { get; init; } = true;

    /// <summary>Each view's ordinate bases.</summary>
    public bool IncludeOrdinateBases { get; init; }

    /// <summary>The drawing's current layer.</summary>
    public bool IncludeCurrentLayer { get; init; }

    /// <summary>Let SOLIDWORKS settle pending work before reading.</summary>
    public bool SettleBeforeRead { get; init; } = true;

    /// <summary>Extra settle rounds before declining lazily inflated collections (e.g. view polylines).</summary>
    public int LazyReadRetries { get; init; } = 3;

    /// <summary>Upper bound on table rows kept per table — a guard against runaway sheets.</summary>
    public int MaxTableRows { get; init; } = 200;

    /// <summary>Everything, settling first.</summary>
    public static DdmReadOptions Default { get; } = new();

    /// <summary>Everything, settling nothing.</summary>
    public static DdmReadOptions AsItStands { get; } = new() { SettleBeforeRead = false };

    /// <summary>Settling nothing, and leaving the assembly views' polylines out.</summary>
    public static DdmReadOptions ForTheTidyUp { get; } =
        new() { SettleBeforeRead = false, IncludeAssemblyViewPolylines = false };

    /// <summary>
    /// Everything Default reads, plus every optional family: view sketches, view bodies, own
    /// sketches, ordinate bases and the current layer, with settling left to the caller.
    /// </summary>
    public static DdmReadOptions ForTheRecord(bool settleBeforeRead) => new()
    {
        SettleBeforeRead = settleBeforeRead,
        IncludeViewSketches = true,
        IncludeViewBodies = true,
        IncludeOwnSketches = true,
        IncludeOrdinateBases = true,
        IncludeCurrentLayer = true,
    };
}
