using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Contracts;

/// <summary>Shares only the alignment with another value.</summary>
public sealed record LinesUpWith(
    RequestedValue Alignment,
    RequestedValue Other) : OpRequirement;

/// <summary>The target stops being observable.</summary>
public sealed record RemovesTarget : OpRequirement;

/// <summary>Another element appears somewhere recognizable.</summary>
public sealed record AddsElement(
    DdmElementKind Kind,
    DdmScope Scope,
    AddedCount Count,
    DdmFilter Filter) : OpRequirement
{
    // The requires text for the added element itself, when the delta knows it
    // (a comment's body, a BOM header's label). Null when only the count is
    // pinned and no individual note is.
    public DdmField? ReadingField { get; init; }
    /// <summary>
    /// Set together with ReadingField by AddsReading. Both stay null otherwise.
    /// </summary>
    public RequestedValue? ReadingValue { get; init; }
}

/// <summary>One cell of a row, in a recognized column, holding an IR value.</summary>
public sealed record RowCell(RevisionColumnRole Column, RequestedValue Value);

/// <summary>
/// A row lands in a recognized table region (layout-anchored):
/// something added *to* a table, positioned among its elements rather than
/// floating alone somewhere on the sheet.
/// </summary>
public sealed record AddsTableRow(
    DdmSelector Where,
    IReadOnlyList<RowCell> Cells) : OpRequirement;

/// <summary>
/// A table's *contents* changed without the table's *shape* changing: the
/// derived-surface response to a property edit. A BOM's PartNo
/// tracking the model's name.
/// </summary>
public sealed record MentionsText(
    DdmSelector Where,
    IReadOnlyList<DdmField> Fields,
    IReadOnlyList<RequestedValue> Values) : OpRequirement;

/// <summary>
/// The placement property reads the value. Carries no row/cell identity:
/// writing <c>SectionScale</c> does not identify which directive row, which
/// pool entry, or which caption moves.
/// </summary>
public sealed record WritesProperty(
    RequestedValue Name,
    RequestedValue Value) : OpRequirement;

/// <summary>
/// What an operation is *supposed* to produce, derived from what it did — an
/// operation family's response as testable data, not displacement prose.
/// </summary>
public sealed record OpDelta
{
    // Kept out of the constructor chain deliberately: the copy constructor
    // copies it, and a primary constructor's compiler-synthesized property
    // initializers run after the copy assignment and would overwrite it.
    private readonly IReadOnlyList<OpCascade> cascades = [];

    /// <summary>
    /// Private so every instance comes through a factory, which keeps exactly one of Requires and
    /// UnobservableBecause non-null. A factory passing both or neither would break Observable.
    /// </summary>
    private OpDelta(OpRequirement? requires, string? unobservableBecause)
    {
        Requires = requires;
        UnobservableBecause = unobservableBecause;
    }

    /// <summary>What was declared; <c>null</c> when unobservable.</summary>
    public OpRequirement? Requires { get; }

    /// <summary>The named defeater; <c>null</c> when observable.</summary>
    public string? UnobservableBecause { get; }

    /// <summary>Derived downstream effects, each of its own kind.</summary>
    public IReadOnlyList<OpCascade> Explains { get => cascades; private init => cascades = value; }

    /// <summary>
    /// Keyed on Requires alone, so an Unobservable delta built with a null reason would still read
    /// as unobservable.
    /// </summary>
    public bool Observable => Requires is not null;

    /// <summary>Attribute value edits: everything known, requires equality.</summary>
    public static OpDelta Sets(DdmField field, RequestedValue value) =>
        Sets(new FieldValue(field, value));

    /// <summary>One <c>SetValue</c> call writing several fields — e.g. a link reload writes <c>Quantity</c> and <c>In Direction</c> together.</summary>
    public static OpDelta Sets(params FieldValue[] values) =>
        new(new SetsFields(values), null);

    /// <summary>A table header cell: renders shorter, the column tails left.</summary>
    public static OpDelta Shrinks(DdmField field) => new(new ShrinksField(field), null);

    /// <summary>``:align-with`` semantics: shares only the alignment.</summary>
    public static OpDelta LinesUp(RequestedValue alignment, RequestedValue other) =>
        new(new LinesUpWith(alignment, other), null);

    /// <summary>
    /// Takes no arguments: the removal applies to whatever target the operation acted on.
    /// </summary>
    public static OpDelta Removes() => new(new RemovesTarget(), null);

    /// <summary>
    /// The defaults give one added element with no filter. Neither ReadingField nor ReadingValue is
    /// set.
    /// </summary>
    public static OpDelta Adds(
        DdmElementKind kind,
        DdmScope scope,
        AddedCount count = AddedCount.ExactlyOne,
        DdmFilter filter = DdmFilter.None) => new(new AddsElement(kind, scope, count, filter), null);

    /// <summary>
    /// The count is always ExactlyOne here, because a reading text describes one element. To pin
    /// only a count, use Adds, which leaves ReadingField and ReadingValue null.
    /// </summary>
    public static OpDelta AddsReading(
        DdmElementKind kind, DdmScope scope, DdmFilter filter, DdmField field, RequestedValue value) =>
        new(new AddsElement(kind, scope, AddedCount.ExactlyOne, filter)
        {
            ReadingField = field,
            ReadingValue = value,
        }, null);

    /// <summary>A row added to a recognized table region — layout-anchored.</summary>
    public static OpDelta AddsRow(DdmSelector where, params RowCell[] cells) =>
        new(new AddsTableRow(where, cells), null);

    /// <summary>
    /// Values come before the params fields and are stored unpaired. Nothing here checks that the
    /// two lists have the same length or that values[i] belongs to fields[i].
    /// </summary>
    public static OpDelta Mentions(DdmSelector where, RequestedValue[] values, params DdmField[] fields) =>
        new(new MentionsText(where, fields, values), null);

    /// <summary>
    /// Only the property name and value are pinned, with no row or cell identity; see
    /// WritesProperty.
    /// </summary>
    public static OpDelta Writes(RequestedValue name, RequestedValue value) => new(new WritesProperty(name, value), null);

    /// <summary>Not a failure: an honest inability with its defeater.</summary>
    public static OpDelta Unobservable(string because) => new(null, because);

    /// <summary>
    /// Appends to the existing cascades rather than replacing them, so chained calls accumulate:
    /// two calls of one cascade each leave Explains with two entries. The with-copy leaves this
    /// instance unchanged.
    /// </summary>
    public OpDelta Explaining(params OpCascade[] cascades) =>
        this with { Explains = Explains.Concat(cascades).ToList() };
}
