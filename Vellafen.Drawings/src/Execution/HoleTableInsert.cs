using ITableAnnotation = SolidWorks.Interop.sldworks.ITableAnnotation;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The outcome of asking a sheet for a hole table. Structured rather than a tuple because the
/// execution trace serializes it, and "refused" carries its reason at the same time as its table.
/// </summary>
internal sealed record HoleTableInsert(ITableAnnotation? Table, string? Missing)
{
    /// <summary>
    /// A refusal always has a null table and a reason, which keeps the two states apart in the
    /// serialized trace.
    /// </summary>
    public static HoleTableInsert Refused(string why) => new(Table: null, Missing: why);
}
