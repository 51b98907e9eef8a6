namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>Which of a view's loaded bodies belong to it, beside the names that found none.</summary>
public sealed record DdmBodyMatch<T>(
    IReadOnlyList<T> Bodies,
    IReadOnlyList<string> Unmatched);
