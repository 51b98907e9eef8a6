using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// One stage of the recreation: its name, the element it works on, its
/// time budget and what it runs.
/// </summary>
public sealed record ReplicaStage(string Name, string Element,
    TimeSpan Budget, Func<ReplicaResult> Run)
{
    /// <summary>The sheet of the drawing a row stage adds to, null before it.</summary>
    public int? Sheet { get; init; }

    /// <summary>
    /// True where the stage was cut short by its deadline.
    /// </summary>
    public bool Capped { get; init; }

    /// <summary>
    /// True where the call the stage ran in is still in SolidWorks' hands
    /// after the deadline cut it, so following work waits that call out first.
    /// </summary>
    public bool WaitsForAnAbandonedCall { get; init; }

    /// <summary>
    /// Where the recreation is, in words for a reader: the sheet the stage
    /// adds to where it has one, the drawing's own step otherwise.
    /// </summary>
    public string Describe() => Name switch
    {
        ReplicaStages.Open => "opening " + Element + " to draw it",
        ReplicaStages.Save => "saving the drawing as " + Element,
        ReplicaStages.Discard => "closing the unfinished drawing " + Element,
        _ when Sheet is { } sheet
            => $"{ReplicaStages.Doing(Name)} on sheet {sheet} of the drawing",
        _ => ReplicaStages.Doing(Name),
    };
}

/// <summary>
/// Where the recreation stopped part-way: the stage, the sheet, the number
/// of sheets, and what the unfinished drawing was kept as.
/// </summary>
public sealed record ReplicaStop(string Stage, int? Sheet, int Sheets,
    string KeptAs);

/// <summary>
/// One element's construction step, with its phase, its name, what builds
/// it, and how many budgets it may spend.
/// </summary>
internal sealed record ReplicaElement(string Phase, string Name,
    Action<ReplicaContext> Build, int Budgets = ReplicaElement.OneBudget)
{
    /// <summary>The budget one ordinary element gets.</summary>
    public const int OneBudget = 1;

    /// <summary>
    /// The budgets for an element that rebuilds the drawing.
    /// </summary>
    public const int RebuildingBudgets = 9;

    /// <summary>
    /// The sheet a row element puts on the drawing, null where the element
    /// is not a row's whole.
    /// </summary>
    public DdmSheet? Sheet { get; init; }

    /// <summary>
    /// What the element prints, null where it prints nothing to compare.
    /// </summary>
    public string? Printed { get; init; }
}

/// <summary>
/// One unit of drawn progress: the stage it settled at, what it cost, and
/// the element it was.
/// </summary>
internal sealed record ReplicaDrawn(string Stage, int Milliseconds,
    ReplicaElement Element);
