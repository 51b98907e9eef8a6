using Vellafen.FeatureEngine.Context;
using Vellafen.Drawings.Contracts;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What one saved reference package means to make, per attachment's own file name
/// rather than folder place: the folder is advisory, a file's name is the signal.
/// </summary>
internal sealed record DrawingAttachmentRoles(
    IReadOnlyList<ReferenceFile> ReferenceDrawings,
    IReadOnlyList<ReferenceFile> UnreadableReferences,
    IReadOnlyList<ReferenceFile> StandardSourceModels,
    IReadOnlyList<ReferenceFile> GenerationModels,
    IReadOnlyList<ReferenceFile> Templates,
    IReadOnlyList<ReferenceFile> Storable)
{
    /// <summary>
    /// True as soon as one readable reference drawing is present; unreadable files do not count.
    /// </summary>
    public bool HasReferenceDrawings => ReferenceDrawings.Count > 0;
    public bool HasTemplate => Templates.Count > 0;
}

/// <summary>
/// The rules turning a reference package's loose files into their meanings, kept in
/// one place so a learnable drawing is never mistaken for a template and an unreadable
/// reference is stored once rather than as two copies.
/// </summary>
internal static class DrawingAttachmentRolePolicy
{
    public static DrawingAttachmentRoles Classify(ReferenceDrawingPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        // A file may land in more than one list here, since each list tests its own property of
        // the same kind lookup.
        var references = package.Files.Where(file => DrawingReferenceKinds.IsLearnable(NameOf(file))).ToList();
        var unreadable = package.Files
            .Where(file => DrawingReferenceKinds.For(NameOf(file)).Learning == DrawingReferenceLearning.Unreadable)
            .ToList();
        var templates = package.Files
            .Where(file => DrawingReferenceKinds.For(NameOf(file)).ArtifactType == "drawing_template")
            .ToList();
        var models = package.Files
            .Where(file => DrawingReferenceKinds.For(NameOf(file)).ArtifactType == "source_model")
            .ToList();
        // A model counts as a drawing's source once it pairs with any learnable reference; one
        // model may serve several references.
        var sources = models.Where(model => references.Any(reference => Pairs(reference, model))).ToList();
        // Every model that no reference claims becomes a generation model, so each model lands in
        // exactly one of the two lists.
        var generators = models.Where(model => sources.Contains(model) is false).ToList();
        var drawnHere = generators.ToHashSet();
        // Generation models are left out of the stored set; everything else, references,
        // unreadables, templates and source models, is stored once.
        var storable = package.Files.Where(file => drawnHere.Contains(file) is false).ToList();
        return new DrawingAttachmentRoles(references, unreadable, sources, generators, templates, storable);
    }

    /// <summary>
    /// Whether a model belongs with a drawing: equal pair keys, or a name the
    /// companion-name test accepts, since packages saved before pair keys carry none.
    /// </summary>
    private static bool Pairs(ReferenceFile reference, ReferenceFile model) =>
        string.Equals(Key(reference), Key(model), StringComparison.OrdinalIgnoreCase) ||
        VellafenDrawingNames.IsNamedFor(NameOf(reference), NameOf(model));

    /// <summary>
    /// A file with neither name nor path classifies under the empty name and keys on it too.
    /// </summary>
    private static string NameOf(ReferenceFile file) => file.FileName ?? file.LocalPath ?? "";

    /// <summary>
    /// A blank pair key falls back to the bare file name, so "bracket.SLDDRW" and "bracket.SLDPRT"
    /// share the key "bracket"; the comparison ignores case.
    /// </summary>
    private static string Key(ReferenceFile file) => string.IsNullOrWhiteSpace(file.PairKey)
        ? Path.GetFileNameWithoutExtension(NameOf(file))
        : file.PairKey!.Trim();
}
