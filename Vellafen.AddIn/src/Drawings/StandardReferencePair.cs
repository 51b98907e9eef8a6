namespace Vellafen.AddIn.Core.Drawings;

/// <summary>One model picked as a reference, with the drawings of it that were picked with it.</summary>
/// <param name="ModelPath">The part or assembly.</param>
/// <param name="DrawingPaths">Its drawings, each once.</param>
public sealed record StandardReferencePair(string ModelPath, IReadOnlyList<string> DrawingPaths)
{
    /// <summary>
    /// The names the pair's files go by without their extensions — the model's and each drawing's — so that an
    /// upload of the model can be tied back to the drawings of it.
    /// </summary>
    public IReadOnlyList<string> PairKeys =>
        DrawingPaths.Prepend(ModelPath)
            .Select(Path.GetFileNameWithoutExtension)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
