using System.Linq;

using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// One element read back from a drawing, with the fields it carries.
/// </summary>
internal sealed record DdmElement(
    DdmElementKey Key,
    string Name,
    System.Collections.Generic.IReadOnlyList<(DdmField Field, DdmValue Value)> Values)
{
    /// <summary>
    /// The name of the owning view. Null where there is no owner.
    /// </summary>
    public string? OwnerView { get; init; }

    /// <summary>The view's own name, where this element is a view.</summary>
    public string? ViewName { get; init; }

    /// <summary>The name of the view this one is derived from, if any.</summary>
    public string? BaseView { get; init; }

    /// <summary>True if the view is aligned to another.</summary>
    public bool Aligned { get; init; }

    /// <summary>True if the view takes its scale from the sheet.</summary>
    public bool FollowsSheetScale { get; init; }

    /// <summary>True if the view takes its scale from its parent view.</summary>
    public bool FollowsParentScale { get; init; }

    /// <summary>The kind of view this is, where this element is a view.</summary>
    public string? ViewType { get; init; }

    /// <summary>The section labels this element carries.</summary>
    public System.Collections.Generic.IReadOnlyList<string> SectionLabels { get; init; } = System.Array.Empty<string>();

    /// <summary>True if the element is a view label.</summary>
    public bool ViewLabel { get; init; }

    /// <summary>True if the element is a balloon.</summary>
    public bool Balloon { get; init; }

    /// <summary>True if the element belongs to the sheet format.</summary>
    public bool FormatOwned { get; init; }

    /// <summary>True if the element's content depends on the current date or time.</summary>
    public bool ReadsTheClock { get; init; }

    /// <summary>The links this element carries, in order.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Links { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// The kind of table this element is, where it is a table.
    /// </summary>
    public string? TableKind { get; init; }

    /// <summary>
    /// The table that this element is listed against, if any.
    /// </summary>
    public string? ListOwner { get; init; }

    /// <summary>The reading of <see cref="ListOwner"/> for this element's kind; null where there is no owner.</summary>
    public string? ListedBy => ListOwner is { } owner ? ListReads.Of(Key.Kind, owner) : null;

    /// <summary>
    /// The owning sheet's index.
    /// </summary>
    public int? SheetIndex { get; init; }

    /// <summary>
    /// The table rows this element carries, where it is a table.
    /// </summary>
    public TableRows? Rows { get; init; }

    /// <summary>
    /// The handles this element answers to; matched case-sensitively.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Handles { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Fields that could not be read, each with a reason.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<DdmField, string> Unread { get; init; }
        = new System.Collections.Generic.Dictionary<DdmField, string>();

    /// <summary>The value of <paramref name="field"/>.</summary>
    /// <exception cref="System.ArgumentException">The element reports no such field.</exception>
    public DdmValue Value(DdmField field)
        => Values.Where(pair => pair.Field == field).Select(pair => pair.Value).FirstOrDefault()
           ?? throw new System.ArgumentException($"{Name} carries no {field.Kind} field '{field.Name}'", nameof(field));

    /// <summary>True if this element carries <paramref name="field"/>.</summary>
    public bool Carries(DdmField field) => Values.Any(pair => pair.Field == field);

    /// <summary>
    /// True if this element belongs to the view named <paramref name="viewName"/>, by ordinal comparison with
    /// <see cref="OwnerView"/>.
    /// </summary>
    public bool OwnedBy(string viewName) => string.Equals(OwnerView, viewName, System.StringComparison.Ordinal);

    /// <summary>
    /// True if this element answers to <paramref name="handle"/>. Handles are case-sensitive.
    /// </summary>
    public bool AnswersTo(string handle) => Handles.Contains(handle, System.StringComparer.Ordinal);
}
