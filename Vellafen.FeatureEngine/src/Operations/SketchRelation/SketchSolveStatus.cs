using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Reads the sketch solver's status and renders it for a message the agent will act on.
///
/// The raw status is ISketch.GetConstrainedStatus's constants, which Vellafen otherwise
/// restates as bare numbers — "5" in an error is noise, "unsolvable (no solution)" is not.
/// </summary>
public static class SketchSolveStatus
{
    /// <summary>
    /// These match ISketch.GetConstrainedStatus values. Describe, IsBroken and the other predicates
    /// key off them, so all must change together.
    /// </summary>
    private const int UnderDefined = 2;
    private const int FullyDefined = 3;
    private const int OverDefined = 4;
    private const int Unsolvable = 5;
    private const int InvalidSolution = 6;
    /// <summary>
    /// NotUpToDate and Undetermined both count as indeterminate. They are worded differently only
    /// so the auto-solve-off case gets its own message.
    /// </summary>
    private const int NotUpToDate = 1;
    private const int Undetermined = 7;

    /// <summary>The solver's status, or null when it can't be read.</summary>
    public static int? Read(ISketch? sketch)
    {
        // A null status falls into IsIndeterminate and the default Describe text, so callers need
        // no separate null path.
        if (sketch is null)
            return null;
        try
        {
            return sketch.GetConstrainedStatus();
        }
        catch
        {
            // Any COM failure reads as "no status", never as an exception.
            return null; // best-effort readback; the caller falls back to what it can say
        }
    }

    /// <summary>FullyDefined — the sketch is completely constrained.</summary>
    public static bool IsFullyDefined(int? status) => status == FullyDefined;

    /// <summary>
    /// Broken — the solver could not or would not honour the applied relations.
    /// </summary>
    public static bool IsBroken(int? status) => status is Unsolvable or InvalidSolution;

    /// <summary>OverDefined — at least one relation or dimension is contradicted.</summary>
    public static bool IsOverDefined(int? status) => status == OverDefined;

    /// <summary>
    /// The solver never answered — NotUpToDate, Undetermined, or a status that could not be
    /// read at all.
    /// </summary>
    public static bool IsIndeterminate(int? status) =>
        status is null or NotUpToDate or Undetermined;

    /// <summary>
    /// The status worded for a message ("under-defined", "unsolvable (no solution)"), or
    /// "in an unknown constraint state" when it can't be read or named.
    /// </summary>
    public static string Describe(int? status) => status switch
    {
        UnderDefined => "under-defined",
        FullyDefined => "fully defined",
        OverDefined => "over-defined",
        Unsolvable => "unsolvable (no solution)",
        InvalidSolution => "an invalid solution",
        NotUpToDate => "in an unknown constraint state",
        Undetermined => "in an unknown state (auto-solve is off)",
        _ => "in an unknown constraint state",
    };
}
