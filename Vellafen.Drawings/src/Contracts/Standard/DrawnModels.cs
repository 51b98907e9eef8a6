namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// Telling one model from another by its file name: a standard's references, and the read
/// models a drawing is checked against.
/// </summary>
/// <remarks>
/// File names compare ordinally, ignoring case.
/// </remarks>
public static class DrawnModels
{
    /// <summary>Whether two file names name one model.</summary>
    public static bool Same(string? referenceModel, string? targetModel) =>
        !string.IsNullOrWhiteSpace(referenceModel)
        && string.Equals(referenceModel, targetModel, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether both file names are given and name different models.</summary>
    public static bool Another(string? referenceModel, string? targetModel) =>
        !string.IsNullOrWhiteSpace(referenceModel)
        && !string.IsNullOrWhiteSpace(targetModel)
        && !Same(referenceModel, targetModel);
}
