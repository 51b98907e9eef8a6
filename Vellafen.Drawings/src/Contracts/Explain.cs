using Vellafen.Drawings.Execution.Toolbox.Verification;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The change contract of each mutation the tool offers an agent. Vocabulary lives here
/// so handlers cannot misspell a field name or forget to justify a move
/// </summary>
public static class Explain
{
    /// <summary>
    /// This element moved; everything about it is otherwise the same. <see cref="DdmSelector.WithOwned"/>
    /// says whether what it owns is to move with it too, because that is the request's to choose
    /// </summary>
    public static OpCascade Placement(DdmScope scope, bool withOwned = false, params DdmElementKind[] kinds) =>
        Placement(new DdmSelector(scope, kinds) { WithOwned = withOwned });

    /// <summary>
    /// Any element of any kind the selector names may have moved; everything else kept
    /// its own properties
    /// </summary>
    public static OpCascade Placement(DdmSelector where) =>
        new(where, ExplainedChange.Placement, Array.Empty<DdmField>());

    /// <summary>
    /// These fields may have been rewritten; every other field of that element is
    /// unchanged. The selector covers each kind the fields belong to
    /// </summary>
    public static OpCascade Fields(DdmScope scope, params DdmField[] fields) =>
        Fields(new DdmSelector(scope, fields.Select(field => field.Kind).Distinct().ToList()), fields);

    /// <summary>
    /// The caller's selector is used as given; nothing checks that it covers the kinds of these
    /// fields.
    /// </summary>
    public static OpCascade Fields(DdmSelector where, params DdmField[] fields) =>
        new(where, ExplainedChange.NamedFields, fields);

    /// <summary>
    /// Elements in that scope may be gone; everything else is unchanged. <c>withOwned</c>
    /// tells the reader whether the things a removed element owned may have gone too
    /// </summary>
    public static OpCascade Disappearance(DdmScope scope, bool withOwned = false) =>
        new(new DdmSelector(scope, Array.Empty<DdmElementKind>()) { WithOwned = withOwned }, ExplainedChange.Disappearance, Array.Empty<DdmField>());

    /// <summary>
    /// Elements of any of these kinds may have appeared; nothing else changed
    /// </summary>
    public static OpCascade Appearance(DdmScope scope, params DdmElementKind[] kinds) =>
        Appearance(new DdmSelector(scope, kinds));

    /// <summary>
    /// A selector with no kinds is passed through unchanged, so how wide it reaches is decided by
    /// the selector itself.
    /// </summary>
    public static OpCascade Appearance(DdmSelector where) =>
        new(where, ExplainedChange.Appearance, Array.Empty<DdmField>());

    /// <summary>
    /// Anything may have changed, for cascades that are bounded rather than understood. Still
    /// narrower than no declaration: the selector names which elements may be affected
    /// </summary>
    public static OpCascade Anything(DdmSelector where) =>
        new(where, ExplainedChange.Anything, Array.Empty<DdmField>());

    /// <summary>
    /// With no kinds given, the selector is built with an empty kind list.
    /// </summary>
    public static OpCascade Anything(DdmScope scope, params DdmElementKind[] kinds) =>
        Anything(new DdmSelector(scope, kinds));
}
