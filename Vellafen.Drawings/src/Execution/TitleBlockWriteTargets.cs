using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Target derivation for the title-block write: a <i>label-only</i> cell (no value links,
/// only literal caption text — "DWG NO:") is matched to its field by its caption through
/// <see cref="TitleBlockFieldMapper"/>, and a field's value is written under every
/// property name that applies to it.
/// </summary>
internal static class TitleBlockWriteTargets
{
    /// <summary>
    /// The canonical property a caption labels, when the note's text is a caption of one
    /// of the label-only slots; otherwise null.
    /// </summary>
    public static string? PropertyLabelledBy(string noteText)
    {
        // Only text recognised as a caption is mapped, so a note holding a value is never mistaken
        // for a label.
        if (!TitleBlockCaption.IsCaption(noteText)) return null;
        var slot = TitleBlockFieldMapper.Map(noteText);
        // A slot that maps but is not label-only gives null, even if it has a canonical name.
        return LabelOnlySlots.Contains(slot) ? TitleBlockFieldMapper.CanonicalPropertyName(slot) : null;
    }

    /// <summary>
    /// The fill's label-only slots — the single source for both
    /// <see cref="PropertyLabelledBy"/> and <see cref="LabelOnlyProperties"/>.
    /// </summary>
    private static readonly TitleBlockSlot[] LabelOnlySlots =
    [
        TitleBlockSlot.DrawingNumber, TitleBlockSlot.Description, TitleBlockSlot.Revision,
        TitleBlockSlot.Material, TitleBlockSlot.Finish, TitleBlockSlot.DrawnBy,
        TitleBlockSlot.Weight, TitleBlockSlot.Company,
    ];

    /// <summary>
    /// The canonical property names the label-only slots resolve to; slots without a
    /// canonical name are left out.
    /// </summary>
    public static readonly IReadOnlyList<string> LabelOnlyProperties =
        LabelOnlySlots.Select(TitleBlockFieldMapper.CanonicalPropertyName).OfType<string>().ToList();

    /// <summary>
    /// The full list of document-property names a field's value must be written under: the
    /// planner's own name for the field, the slot's canonical property, PLUS every $PRP name
    /// some sheet-format note links to that slot. Names are compared case-insensitively.
    /// </summary>
    public static List<string> Resolve(string field, TitleBlockSlot slot,
        IReadOnlyDictionary<TitleBlockSlot, List<string>>? linkedNamesBySlot)
    {
        // The planner's own name comes first so it is written before any alias.
        var names = new List<string> { field };
        var canonical = TitleBlockFieldMapper.CanonicalPropertyName(slot);
        // A duplicate check that ignores case keeps one slot from writing the same property twice
        // under names that differ only in case; for example, "PartNo" and "PARTNO" give one entry.
        if (canonical is not null && !Contains(names, canonical)) names.Add(canonical);
        // An unresolved field keeps only its own names; it has no slot to share linked names with.
        if (slot != TitleBlockSlot.UnresolvedField &&
            linkedNamesBySlot is not null && linkedNamesBySlot.TryGetValue(slot, out var linked))
        {
            foreach (var name in linked)
            {
                if (!Contains(names, name)) names.Add(name);
            }
        }
        return names;
    }

    /// <summary>
    /// A linear scan is enough, since a slot has only a few names.
    /// </summary>
    private static bool Contains(List<string> names, string candidate)
    {
        foreach (var n in names)
        {
            if (string.Equals(n, candidate, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
