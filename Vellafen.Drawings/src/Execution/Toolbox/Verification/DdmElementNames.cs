using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// An element's human name, as used in failure messages.
/// </summary>
internal static class DdmElementNames
{
    /// <summary>
    /// A balloon is pinned under a note handle but must be named as a balloon; OfNote uses this in
    /// place of the note noun.
    /// </summary>
    private const string Balloon = "balloon";

    /// <summary>
    /// The name of the element <paramref name="kind"/> is for. A kind with a plural names the collection in
    /// <paramref name="label"/> (<c>dimensions in Front</c>); otherwise the noun, followed by the label if there is one.
    /// </summary>
    public static string Of(DdmElementKind kind, string label)
    {
        // Kinds with a plural name a collection, so the label is read as the containing view;
        // otherwise the label names the element itself.
        var plural = DdmFields.Census.PluralOf(kind);
        // An empty label gives the bare noun alone, so no trailing space is left, e.g. "sheet"
        // rather than "sheet ".
        return plural is not null ? $"{plural} in {label}" : label.Length == 0 ? Noun(kind) : $"{Noun(kind)} {label}";
    }

    /// <summary>A note handle, naming the kind of note it is pinned under — which is not always <c>note</c>.</summary>
    public static string OfNote(bool balloon, string id) => balloon ? $"{Balloon} {id}" : Of(DdmElementKind.Note, id);

    /// <summary>The bare noun for an element kind.</summary>
    public static string Noun(DdmElementKind kind) => kind switch
    {
        DdmElementKind.Document             => "document",
        DdmElementKind.Property             => "property",
        DdmElementKind.Preference           => "preference",
        DdmElementKind.TextFormat           => "text format",
        DdmElementKind.Sheet                => "sheet",
        DdmElementKind.TitleBlockCell       => "title-block cell",
        DdmElementKind.View                 => "view",
        DdmElementKind.Dimension            => "dimension",
        DdmElementKind.Note                 => "note",
        DdmElementKind.Table                => "table",
        DdmElementKind.WeldSymbols          => "weld symbol",
        DdmElementKind.GeometricTolerances  => "GD&T frame",
        DdmElementKind.DatumTags            => "datum tag",
        DdmElementKind.DatumTargets         => "datum target",
        DdmElementKind.SurfaceFinishes      => "surface finish",
        DdmElementKind.CentreMarks          => "centre mark",
        DdmElementKind.Hatches              => "hatch",
        _ => throw new System.ArgumentOutOfRangeException(nameof(kind), kind, "a DDM element kind with no name"),
    };
}
