using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Everything the replica has made, so that one part of its work finds what another part
/// drew without going over again what it has already done.
/// </summary>
public sealed class ReplicaContext
{
    public required ISldWorks Sw { get; init; }

    public required IModelDoc2 Doc { get; init; }
    public required IDrawingDoc Drawing { get; init; }
    public required string DrawingPath { get; init; }

    /// <summary>The model the sheet's views are of when it is the sketches' own.</summary>
    public required string ModelPath { get; init; }

    /// <summary>
    /// Opened when a model is needed, or supplied for the first time the drawing is depiecewised.
    /// Set after the drawing is made, when the sheet's own model is known. A view that shows
    /// another model is drawn through its own, <see cref="ModelOf"/>, and this is what the rest of
    /// the replica asks of each model and model list on.
    /// </summary>
    public IModelDoc2 Model { get; set; } = null!;

    /// <summary>The reference, for children that find what they draw by its name.</summary>
    public required DrawingDocumentModel Reference { get; init; }

    /// <summary>The sheet being drawn.</summary>
    public required DdmSheet Sheet { get; set; }

    /// <summary>The sheet's size, in meters.</summary>
    public double SheetWidthM { get; set; }

    public double SheetHeightM { get; set; }

    /// <summary>
    /// The sheets of the model, by number and format, for the views whose sketch is put back
    /// one at a time. The rest never read it.
    /// </summary>
    public IReadOnlyDictionary<int, string> SheetFormats { get; init; } = ReplicaSheetFormats.None;

    /// <summary>
    /// The models a sheet may draw and place dimensions of. Valid only while the models do not
    /// change; <see cref="ReplicaModels.Bind"/> starts them again when a replace rewrites them.
    /// </summary>
    internal ReplicaModels Models { get; init; } = ReplicaModels.OnlyTheTarget;

    /// <summary>What each view is drawn of. When it is not <see cref="Model"/>, its annotations
    /// belong to that model and are found and taken back in it.</summary>
    internal ReplicaViewModel ModelOf(DdmView reference) =>
        Models.Of(reference, ModelPath, Model);

    /// <summary>
    /// The model a view is drawn of, or <see cref="Model"/> when it cannot be found as one of
    /// the document's views. What a depiecewiser leaves there is what is read and what sketches
    /// are placed in; a view of another model has no place in it to read the sketches of.
    /// </summary>
    internal IModelDoc2 ModelDrawnIn(IView view)
    {
        // Views are found by reference identity, not by name, because the IView given may be held
        // under any name; a view not held gives a null key.
        string? name = Views.FirstOrDefault(pair => ReferenceEquals(pair.Value, view)).Key;
        // The reference's names are matched ignoring case, the same as the Views dictionary.
        var reference = name is null
            ? null
            : Reference.Views.FirstOrDefault(
                v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        // A view that cannot be matched falls back to Model. A matched view whose model is not
        // Drawn, such as TheSheet, gives null in spite of the non-null return type.
        return reference is null
            ? Model
            : (ModelOf(reference) as ReplicaViewModel.Drawn)?.Doc!;
    }

    /// <summary>The views the sheet has, by name.</summary>
    public Dictionary<string, IView> Views { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The view a reference view was drawn as, if any. What the depiecewiser replaced is
    /// looked at under its own name and drawn under its new one, so that whatever refers to it
    /// under the old one finds the same bytes under the other.
    /// </summary>
    public IView? ViewFor(string? referenceViewName) =>
        referenceViewName is { Length: > 0 } name && Views.TryGetValue(name, out var view) ? view : null;

    /// <summary>
    /// The annotations the replica drew, whether named by it or named by the reference,
    /// so that a view the reference did not put a dimension on does not pick up the leftovers.
    /// Drawn as the sheet is, and the single thing the replica compares in the end.
    /// </summary>
    public HashSet<string> ClaimedAnnotations { get; } = new(StringComparer.Ordinal);

    /// <summary>The geometry the replica has reached for each view's sketches.</summary>
    internal Dictionary<string, List<DrawnSketchEntity>> ViewSketch { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The reference's sketches, drawn once and then taken off rather than put away.</summary>
    internal Dictionary<string, ModelSketches> ModelSketches { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The bend lines the reference has folded out of each flat-pattern view's sketches.</summary>
    internal FoldedBendLines BendLines => _bendLines ??= new FoldedBendLines(Doc, Drawing);
    /// <summary>
    /// Created on first use, and only then, from Doc and Drawing.
    /// </summary>
    FoldedBendLines? _bendLines;

    /// <summary>The bend lines a sketch hides away, by the view it is drawn into.</summary>
    internal Dictionary<string, BendLinesInView> BendLinesHiddenIn { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The sketches shown for their dimensions, and whether the view could help it.</summary>
    internal List<SketchShownForDimensions> ShownForDimensions { get; } = [];

    /// <summary>The references those sketches showed that nothing could be found to show.</summary>
    internal HashSet<(string View, string Sketch)> UnshowableSketches { get; } = [];

    /// <summary>The choices taken from the template, <see cref="ReplicaProperties"/>.</summary>
    internal IReadOnlyDictionary<DisplayToggle, bool> TemplateShownItems { get; set; } =
        new Dictionary<DisplayToggle, bool>();

    /// <summary>
    /// The annotations a sketch showed that the sketch's hide took back, read when it was
    /// hidden but not put back after it, so to be put back with its view's.
    /// </summary>
    internal Dictionary<string, ConcealedViewAnnotations> ConcealedAnnotations { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The dimensions the replica has placed, by the reference's identity for them.</summary>
    internal Dictionary<string, IDisplayDimension> DrawnDimensions { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The tables the replica has drawn, by the reference's identity for each, so that a
    /// description the reference places beside a table finds it with its text rather than
    /// with the default.
    /// </summary>
    internal Dictionary<string, ITableAnnotation> DrawnTables { get; } = new(StringComparer.Ordinal);

    /// <summary>The annotations drawn for a dimension the replica did not have and did not place.</summary>
    internal HashSet<string> Unverified { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The element at which the sheet's own annotations began, so that a replace can take
    /// back what the sketches placed between here and the failure rather than only the
    /// element about to be tried.
    /// </summary>
    internal SheetAnnotations? ElementStart { get; set; }

    /// <summary>
    /// Puts back what the element last tried placed. Whether an element succeeds is settled
    /// when the sheet is done, and a failure leaves a document whose own replacements hide
    /// the name's own, so an element that turned out to have failed must not leave a part of
    /// itself behind for the reference's to appear beside.
    /// </summary>
    internal string TakeBackThisElement() => ElementStart?.TakeBack(this) ?? "";

    /// <summary>
    /// The context owns its log, and every element of one rebuild writes into it.
    /// </summary>
    public ReplicaLog Log { get; init; } = new();

    /// <summary>The views the reference drew on the sheet.</summary>
    /// <remarks>
    /// Resolved through the sheet's own record of its views: the name a view opened under
    /// is what the sheet records, but reopening the file assigns each view a different
    /// ordinal name, so a compare that kept the reference's own model could not make that
    /// match and counted the whole sheet as changed.
    /// </remarks>
    public IEnumerable<DdmView> ReferenceViews => ViewsOn(Reference, Sheet);

    /// <summary>The views the reference drew on a sheet, whether it records them by id or by name.</summary>
    public static IEnumerable<DdmView> ViewsOn(DrawingDocumentModel reference, DdmSheet sheet) =>
        reference.Views.Where(v =>
            string.Equals(v.Sheet, sheet.Id, StringComparison.OrdinalIgnoreCase)
            || sheet.ViewIds.Contains(v.Id, StringComparer.OrdinalIgnoreCase));

    /// <summary>The names a sheet's own annotations belong to, by any of its ways of writing them.</summary>
    public static ISet<string> OwnersOn(DrawingDocumentModel reference, DdmSheet sheet) =>
        ViewsOn(reference, sheet).Select(view => view.Name)
            .Append(sheet.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
