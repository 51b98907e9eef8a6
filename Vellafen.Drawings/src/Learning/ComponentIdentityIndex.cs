using System;
using System.Collections.Generic;
using System.Linq;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// <para>
/// Every identity each component has been seen to carry across the document's own BOM rows. Like
/// <see cref="DimensionTextReading"/>, the identities are quoted back from the document rather than inferred.
/// </para>
/// <para>
/// A component here can carry several identities at once, because a weldment carries a description NAME, an
/// attribute TITLE, and a part CODE, and any of them is a true statement of it. Collapsing to one of them would
/// be tidy and wrong.
/// </para>
/// </summary>
public sealed class ComponentIdentityIndex
{
    private const string DescriptionProperty = "description";

    /// <summary>
    /// The property reported when text matches a component's own name rather than any BOM cell.
    /// </summary>
    public const string ComponentNameProperty = "componentName";

    private readonly Dictionary<string, List<(LabelTextOrigin Origin, IReadOnlyList<string> Words)>> _byComponent;

    private ComponentIdentityIndex(
        Dictionary<string, List<(LabelTextOrigin Origin, IReadOnlyList<string> Words)>> byComponent)
    {
        _byComponent = byComponent;
    }

    public static ComponentIdentityIndex From(DrawingDocumentModel ddm)
    {
        ArgumentNullException.ThrowIfNull(ddm);

        Dictionary<string, List<(LabelTextOrigin, IReadOnlyList<string>)>> byComponent =
            new(StringComparer.Ordinal);

        // Only tables that carry a BOM contribute; identities come from nothing else in the
        // document.
        foreach (DdmTable table in ddm.Tables.Where(t => t.Bom is not null))
        {
            DdmBom bom = table.Bom!;
            foreach (DdmBomRow row in bom.Rows.Where(r => r.Components.Count > 0))
            {
                // A BOM row that points outside the table's text rows is skipped rather than read,
                // so a stale index yields no identity instead of throwing.
                if (row.Row < 0 || row.Row >= table.Rows.Count)
                    continue;

                List<string> texts = table.Rows[row.Row];
                // Columns without a custom property name are skipped, because the origin would
                // have no property to report.
                foreach (DdmBomColumn column in bom.Columns.Where(c => !string.IsNullOrWhiteSpace(c.CustomProperty)))
                {
                    // Same guard per cell: a column index past this row's text count means the row
                    // is short, and the cell is skipped.
                    if (column.Index < 0 || column.Index >= texts.Count)
                        continue;

                    IReadOnlyList<string> words = DraftingProse.NameWordsOf(texts[column.Index]);
                    // A blank cell certifies nothing, so it adds no identity.
                    if (words.Count == 0)
                        continue;

                    // One origin, not one per component: the same cell describes every component the row lists,
                    // and the identity came from the DOCUMENT, not from the component being asked about.
                    LabelTextOrigin origin = new(SourceOf(column, row), column.CustomProperty);
                    // Distinct keeps a component listed twice in one row from holding the same
                    // identity twice.
                    foreach (string component in row.Components.Distinct(StringComparer.Ordinal))
                        Add(byComponent, component, origin, words);
                }
            }
        }

        return new ComponentIdentityIndex(byComponent);
    }

    /// <summary>
    /// The origin <paramref name="text"/> certifies for <paramref name="component"/>: among the component's
    /// recorded identities whose words contain the text's words, the one whose source ranks first. Failing
    /// that, the component's own name when its words contain the text's words. Unmatched when neither claims
    /// it, or when the text carries no letters.
    /// </summary>
    public LabelTextOrigin OriginOf(string? component, string? text)
    {
        IReadOnlyList<string> words = DraftingProse.NameWordsOf(text);
        // Text without letters, such as a bare item number, is never matched, even if a cell holds
        // the same digits.
        if (component is null || words.Count == 0 || !AnnotationWords.HasLetters(words))
            return LabelTextOrigin.Unmatched;

        if (_byComponent.TryGetValue(component, out List<(LabelTextOrigin Origin, IReadOnlyList<string> Words)>? identities))
        {
            // OrderBy is stable, so among equally ranked sources the identity recorded first, in
            // table and row order, wins.
            LabelTextOrigin? matched = identities
                .Where(identity => AnnotationWords.Contains(identity.Words, words))
                .OrderBy(identity => LabelTextSources.Rank(identity.Origin.Source))
                .Select(identity => identity.Origin)
                .FirstOrDefault();

            if (matched is not null)
                return matched;
        }

        // The component's own name is offered only where no recorded cell contains the text.
        if (AnnotationWords.Contains(DraftingProse.NameWordsOf(component), words))
            return new LabelTextOrigin("custom_property", ComponentNameProperty);

        return LabelTextOrigin.Unmatched;
    }

    private static void Add(
        Dictionary<string, List<(LabelTextOrigin, IReadOnlyList<string>)>> byComponent,
        string component,
        LabelTextOrigin origin,
        IReadOnlyList<string> words)
    {
        // Lists are created on first use, so every key present holds at least one identity.
        if (!byComponent.TryGetValue(component, out List<(LabelTextOrigin, IReadOnlyList<string>)>? identities))
            byComponent[component] = identities = [];
        identities.Add((origin, words));
    }

    /// <summary>
    /// A description column reads as a cut-list description on a cut-list body row and as a component
    /// description otherwise; any other column is a custom property.
    /// </summary>
    private static string SourceOf(DdmBomColumn column, DdmBomRow row)
    {
        // Only the description column is told apart by row kind; the match ignores case, so
        // "Description" counts too.
        if (!string.Equals(column.CustomProperty, DescriptionProperty, StringComparison.OrdinalIgnoreCase))
            return "custom_property";

        return row.CutListBody
            ? "cutlist_description"
            : "component_description";
    }
}
