using System.Runtime.InteropServices;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations;

/// <summary>
/// Resolution of a parameter field typed as a <i>named reference</i> — a profile, path, placement plane,
/// or direction axis — written as the owning document's entity name, the way the SolidWorks UI writes a
/// pre-selection.
/// </summary>
/// <remarks>
/// Resolution order per candidate: the literal name, then the standard plane back-map, then — when the
/// name already carries an <c>@</c> qualifier — the name qualified by the document's title. A
/// well-formed persistent id that resolves by none of these is selected by its id.
/// </remarks>
public static class PreselectedReference
{
    /// <summary>Entity types a revolve/sweep direction axis may be written as.</summary>
    public static readonly IReadOnlyList<string> AxisTypes =
        new[] { "AXIS", "EDGE", "FACE", "SKETCHSEGMENT", "EXTSKETCHSEGMENT" };

    /// <summary>Entity types a mate translation direction may be written as.</summary>
    public static readonly IReadOnlyList<string> DirectionTypes =
        new[] { "AXIS", "EDGE", "PLANE", "FACE", "SKETCHSEGMENT", "EXTSKETCHSEGMENT" };

    /// <summary>Entity types a revolved/swept path may be written as.</summary>
    public static readonly IReadOnlyList<string> PathTypes =
        new[] { "SKETCH", "REFCURVE", "EDGE", "SKETCHSEGMENT", "EXTSKETCHSEGMENT" };

    /// <summary>Entity types a sketch's placement face may be written as.</summary>
    public static readonly IReadOnlyList<string> PlaneTypes = new[] { "PLANE", "FACE" };

    /// <summary>Entity types a body feature may be written as.</summary>
    public static readonly IReadOnlyList<string> FeatureTypes =
        new[] { "BODYFEATURE" };

    /// <summary>Entity types a link endpoint may be written as: any topology a mutation can attach to.</summary>
    public static readonly IReadOnlyList<string> LinkTypes =
        new[] { "FACE", "EDGE", "AXIS", "VERTEX", "SKETCHPOINT", "EXTSKETCHPOINT" };

    /// <summary>Count of pre-selected entities. A selection manager that does not answer is zero.</summary>
    public static int SelectedCount(IModelDoc2 doc)
    {
        return doc.SelectionManager is ISelectionMgr selection ? selection.GetSelectedObjectCount2(-1) : 0;
    }

    /// <summary>
    /// Pre-selects a component, appended to the selection with the given mark. A component is typed,
    /// not named, so the selection cannot miss on name.
    /// </summary>
    public static bool TrySelectComponent(IModelDoc2 doc, IComponent2 component, int mark)
    {
        return component.Select4(true, MarkData(doc, mark), false);
    }

    /// <summary>
    /// Pre-selects the single entity named by <paramref name="reference"/>.
    /// </summary>
    /// <param name="doc">The document the reference belongs to (the active document for a sibling
    /// reference, the named document for a <c>name@document</c> one).</param>
    /// <param name="reference">The reference text as the caller wrote it.</param>
    /// <param name="mark">
    /// Where the reference registers in the next feature's reference order. A <c>SelectByID2</c> call's
    /// default mark is 0, so named operands carry an explicit mark.
    /// </param>
    /// <param name="entityTypes">
    /// The entity types this reference may name, first to try first. A type the reference is not one of
    /// <i>misses</i>.
    /// </param>
    public static bool TrySelect(IModelDoc2 doc, string reference, int mark,
        IReadOnlyList<string> entityTypes)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return false;
        }

        // Each candidate name is tried against every allowed type before the next name, so the
        // literal name wins over the normalized and title-qualified forms; selection appends with
        // the given mark.
        foreach (string candidate in CandidateNames(doc, reference.Trim()))
        {
            foreach (string type in entityTypes)
            {
                if (doc.Extension.SelectByID2(candidate, type, 0, 0, 0, true, mark, null, 0))
                {
                    return true;
                }
            }
        }

        // The id path is reached only after every name misses, so an entity whose name looks like
        // an id is still selected by name first.
        if (EntityWireToken.IsWellFormed(reference, out _))
        {
            // A well-formed persistent id resolves through the id selector, appending like the name path.
            return PidEntitySelector.TrySelectByPid(doc, reference.Trim(), append: true, mark);
        }

        return false;
    }

    /// <summary>
    /// The refusal text for a reference that resolved neither by name nor by persistent id.
    /// </summary>
    public static string NotResolved(string role, string reference, IReadOnlyList<string> entityTypes)
    {
        return $"The {role} '{reference}' resolved neither as a name of type " +
               $"{string.Join("/", entityTypes)} nor as a persistent id or topology handle, " +
               $"so nothing was built on a guessed reference.";
    }

    /// <summary>
    /// The literal name, its standard-plane normalization, and — when the name already carries an
    /// <c>@</c> qualifier — its form qualified by the document's title, each distinct and in that order.
    /// </summary>
    private static IEnumerable<string> CandidateNames(IModelDoc2 doc, string reference)
    {
        yield return reference;

        string normalized = StandardPlaneNames.Normalize(reference);
        // The normalized form is yielded only when it differs, so the same selection is never
        // tried twice.
        if (!string.Equals(normalized, reference, StringComparison.Ordinal))
        {
            yield return normalized;
        }

        // An unqualified name belongs to the active document, so appending a title is tried only
        // for names already carrying an '@' qualifier.
        if (reference.IndexOf('@') < 0)
        {
            yield break;
        }

        // A qualified name is tried once more with the document's own title appended.
        string documentTitle = Path.GetFileNameWithoutExtension(doc.GetTitle() ?? "");
        // An empty title adds no candidate, and a name already ending in the title is not
        // qualified twice; the comparison ignores case.
        if (documentTitle.Length > 0 &&
            !reference.EndsWith("@" + documentTitle, StringComparison.OrdinalIgnoreCase))
        {
            yield return reference + "@" + documentTitle;
        }
    }

    private static SelectData? MarkData(IModelDoc2 doc, int mark)
    {
        // Without a selection manager no mark can be carried, and the component is selected with
        // null data.
        SelectData? data = doc.SelectionManager is ISelectionMgr selection ? selection.CreateSelectData() : null;
        if (data is null)
        {
            return null;
        }

        return WithMark(data, mark);
    }

    private static SelectData? WithMark(SelectData data, int mark)
    {
        data.Mark = mark;
        return data;
    }
}
