using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Program;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The outcome of reinstating the per-dimension-type preferences of a document that differ from what the
/// reference implies. <see cref="Drifted"/> are the keys that differed; <see cref="Written"/> is the
/// minimal document style that holds them; <see cref="Report"/> is what the applier reported on writing it;
/// <see cref="Warnings"/> is the applier's account for every preference it could not write.
/// </summary>
public sealed record DimensionTypeHold(
    IReadOnlyList<string> Drifted,
    DocumentStyle Written,
    StyleReplayReport Report,
    IReadOnlyList<string> Warnings)
{
    /// <summary>The dimension types <see cref="Describe"/> names on their own; the rest is summarised.</summary>
    private const int ShownKeys = 3;
    /// <summary>Separates the named dimension types.</summary>
    private const string KeySeparator = ", ";

    /// <summary>
    /// Held when every drifted value was written and verified on the document.
    /// </summary>
    public bool Held => Report.Verified == Drifted.Count;
    /// <summary>
    /// What became of a held deviation, for the operator: how many values were written, which dimension types
    /// they were, and the applier's account of the values that could not be written.
    /// </summary>
    public string Describe()
    {
        string shown = string.Join(KeySeparator, Drifted.Take(ShownKeys));
        // With five drifted keys, three are named and " and 2 more" follows.
        string more = Drifted.Count > ShownKeys ? $" and {Drifted.Count - ShownKeys} more" : "";
        // Warnings join after a semicolon, so none adds no trailing text.
        string whereNot = Warnings.Count == 0 ? "" : "; " + string.Join("; ", Warnings);
        return $"{Report.Verified} of {Drifted.Count} value(s) the template sets apart for one dimension type "
             + $"were written to the reference's, which holds them equal to its document value: {shown}{more}" + whereNot;
    }
}

/// <summary>
/// The per-dimension-type preferences a reference style implies, and their reinstatement on a document.
/// </summary>
public static class DimensionTypeStyle
{
    /// <summary>
    /// The per-type preferences of <paramref name="doc"/> that differ from what <paramref name="reference"/>
    /// implies, written back to the implied values, or <see langword="null"/> when the reference implies none or
    /// none differ.
    /// </summary>
    public static DimensionTypeHold? Hold(IModelDoc2 doc, DocumentStyle reference)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(reference);
        DocumentStyle implied = Implied(reference);
        if (implied.Preferences.Count == 0) return null;
        // Only keys whose document value differs from the implied one are written, keeping the
        // applied style minimal.
        var drifted = DocumentStyleReplayer.Read(doc, implied).Differing.Select(drift => drift.Key).ToList();
        if (drifted.Count == 0) return null;
        var written = new DocumentStyle();
        // Every drifted key comes from implied, so this lookup cannot miss.
        foreach (string key in drifted) written.Preferences[key] = implied.Preferences[key];
        var warnings = new List<string>();
        // The applier appends to warnings for each value it cannot write; Held compares its
        // verified count against the drifted count.
        StyleReplayReport report = DocumentStyleReplayer.Apply(doc, written, warnings);
        return new DimensionTypeHold(drifted, written, report, warnings);
    }

    /// <summary>
    /// The per-type style <paramref name="reference"/> answers to: the values <see cref="Implied"/> gives,
    /// overlaid with every per-type preference the reference sets itself.
    /// </summary>
    public static DocumentStyle ByType(DocumentStyle reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        DocumentStyle implied = Implied(reference);
        // The reference's own per-type values override the implied ones, so for a key set both
        // ways the explicit value wins.
        foreach ((string key, string value) in reference.Preferences)
            if (PerType(key)) implied.Preferences[key] = value;
        return implied;
    }

    /// <summary>
    /// Every base preference of <paramref name="reference"/> that holds per dimension type, is replayable and
    /// is not the drafting standard, copied to each dimension type the reference neither sets nor left unread.
    /// Empty when the reference names no per-type preference at all, set or unread.
    /// </summary>
    private static DocumentStyle Implied(DocumentStyle reference)
    {
        var implied = new DocumentStyle();
        // UnreadPreferences may be null; treated as empty, and compared ordinally so keys match
        // exactly as written.
        var occluded = (reference.UnreadPreferences ?? []).ToHashSet(StringComparer.Ordinal);
        // A reference that names any per-type key, set or unread, counts as speaking per type;
        // otherwise nothing is implied and callers see an empty style.
        bool wordsPerType = reference.Preferences.Keys.Concat(occluded).Any(PerType);
        if (!wordsPerType) return implied;
        foreach ((string key, string value) in reference.Preferences)
        {
            // Only base keys (no option) spread to the dimension types; the drafting standard is
            // excluded and so never copied per type.
            if (PreferenceKey.Parse(key) is { Option: swUserPreferenceOption_e.swDetailingNoOptionSpecified } parsed
                && parsed.HoldsPerDimensionType && DocumentStyleReplayer.IsReplayable(key)
                && !BaseDraftingStandard.IsAStandard(key))
                foreach (string option in PreferenceKey.DimensionTypes.Select(option => (parsed with { Option = option }).ToString()))
                    if (!reference.Preferences.ContainsKey(option) && !occluded.Contains(option))
                        implied.Preferences[option] = value;
        }
        return implied;
    }
    /// <summary>
    /// <see langword="true"/> for a preference key that names a dimension type rather than the base option.
    /// </summary>
    private static bool PerType(string key) => PreferenceKey.Parse(key) is not null and not { Option: swUserPreferenceOption_e.swDetailingNoOptionSpecified };
}
