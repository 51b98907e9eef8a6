using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// What <see cref="OpenDocuments.Walk"/> got back: the documents it collected before
/// SolidWorks stopped offering another wrapper, and whether the stop was an end or an error.
/// </summary>
public readonly record struct OpenDocumentWalk(
    IReadOnlyList<IModelDoc2> Documents,
    string? Failure)
{
    /// <summary>
    /// Whether the walk reached the end of the list rather than giving up.
    /// </summary>
    public bool Completed => Failure is null;
}
