using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What one pick of reference files holds once it is read: each model with the drawings made of it,
/// the templates, and the files refused. A drawing whose model was not found is refused and kept,
/// so the next pick that brings the model joins it (<see cref="KeptForPickAgain"/>).
/// </summary>
internal sealed record StandardReferencePick(
    IReadOnlyList<StandardReferencePair> Pairs,
    IReadOnlyList<string> Templates,
    IReadOnlyList<RefusedReference> Refused)
{
    /// <summary>The file types the pick's dialog offers: drawings, their models, and templates.</summary>
    public static IReadOnlyList<string> Extensions { get; } =
        new[] { ".slddrw", ".pdf", ".sldprt", ".sldasm", ".drwdot", ".slddrt" };

    /// <summary>The drawings left waiting for their model, which a pick again carries over.</summary>
    public IReadOnlyList<string> KeptForPickAgain { get; init; } = Array.Empty<string>();

    /// <summary>True when there is no file to send: no pair and no template.</summary>
    public bool UploadsNothing => Pairs.Count == 0 && Templates.Count == 0;

    /// <summary>
    /// Reads the picked paths: a native drawing pairs with a model it references (a picked one first,
    /// then one on disk), a PDF with the picked model of the same name. A model no drawing pairs with
    /// is refused, as is a file that is missing, empty or of a type the standard does not take.
    /// </summary>
    public static StandardReferencePick Of(
        IReadOnlyList<string> paths, Func<string, IReadOnlyList<string>> modelsOfDrawing, PickedFiles files)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(modelsOfDrawing);
        ArgumentNullException.ThrowIfNull(files);

        var refused = new List<RefusedReference>();
        var templates = new List<string>();
        var drawings = new List<string>();
        var models = new List<string>();
        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!files.Exists(path)) refused.Add(new RefusedReference(path, DrawingStandardUploadFailures.FileMissing));
            else if (files.IsEmpty(path)) refused.Add(new RefusedReference(path, DrawingStandardUploadFailures.EmptyFile));
            else if (DrawingReferenceKinds.ArtifactTypeOf(path) is "drawing_template" or "sheet_format") templates.Add(path);
            else if (DrawingReferenceKinds.IsLearnable(path)) drawings.Add(path);
            else if (DrawingReferenceKinds.PairsWithADrawing(path)) models.Add(path);
            else refused.Add(new RefusedReference(path, DrawingStandardUploadFailures.UnsupportedType));
        }

        var byModel = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<string>();
        foreach (var drawing in drawings)
        {
            var model = ModelOf(drawing, models, modelsOfDrawing, files);
            if (model is null)
            {
                refused.Add(new RefusedReference(drawing, DrawingStandardUploadFailures.NeedsItsPart));
                kept.Add(drawing);
                continue;
            }

            if (!byModel.TryGetValue(model, out var pinned)) byModel[model] = pinned = new List<string>();
            pinned.Add(drawing);
        }

        foreach (var model in models.Where(model => !byModel.ContainsKey(model)))
            refused.Add(new RefusedReference(model, DrawingStandardUploadFailures.ModelWithoutDrawing));

        return new StandardReferencePick(
            byModel.Select(pair => new StandardReferencePair(pair.Key, pair.Value)).ToList(),
            templates,
            refused)
        {
            KeptForPickAgain = kept,
        };
    }

    private static string? ModelOf(
        string drawing, IReadOnlyList<string> picked, Func<string, IReadOnlyList<string>> modelsOfDrawing, PickedFiles files)
    {
        if (DrawingReferenceKinds.IsNativeDrawing(drawing))
        {
            var referenced = modelsOfDrawing(drawing);
            return referenced.Select(model => picked.FirstOrDefault(p => SameFile(p, model))).FirstOrDefault(p => p is not null)
                   ?? referenced.FirstOrDefault(files.Exists);
        }

        var name = Path.GetFileNameWithoutExtension(drawing);
        return picked.FirstOrDefault(model =>
            string.Equals(Path.GetFileNameWithoutExtension(model), name, StringComparison.OrdinalIgnoreCase));
    }

    private static bool SameFile(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
