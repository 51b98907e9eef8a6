using System;
using System.Collections.Generic;
using System.Linq;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The revision the reference is issued under.
/// </summary>
internal static class ReferenceFirstIssue
{
    private static readonly string RevisionProperty =
            TitleBlockFieldMapper.PropertyNamed(TitleBlockSlot.Revision);

    /// <summary>
    /// The revision the sheet's revision table releases when it lists any, otherwise the
    /// revision the reference gives when that is a first issue, or <c>null</c>.
    /// </summary>
    public static string? Of(
            DrawingDocumentModel reference,
            ReferenceTables tables,
            DdmSheet sheet,
            int sheetNumber)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(sheet);

        var entries = tables.OnSheet(sheetNumber)
                .Where(entry => DrawingTableKinds.Is(entry.Kind, "revision"))
                .ToList();

        // A revision table with any filled row decides the answer, even when its release revision
        // is blank and null results.
        if (entries.Any(entry => entry.Revisions.Any(row => Supplied.Text(row.Revision) is not null)))
        {
            return entries.Select(entry => Supplied.Text(entry.Release?.Revision))
                .OfType<string>().FirstOrDefault();
        }

        // Stated properties take precedence; the sheet's own cells are read only when no property
        // names a revision.
        var revisions = Stated(reference);
        return OnlyAFirstIssue(revisions.Count > 0 ? revisions : Typed(reference, sheet));
    }

    /// <summary>What the reference states it was issued under.</summary>
    /// <remarks>Every custom property is read, not only the ones a title block prints.</remarks>
    private static IReadOnlyList<string> Stated(DrawingDocumentModel reference)
    {
        // The resolved value is preferred, and the raw value is used only when the resolved one is
        // blank.
        return reference.Document.CustomProperties
                .Where(property => TitleBlockFieldMapper.Map(property.Key) == TitleBlockSlot.Revision)
                .Select(property => Supplied.Text(property.Value.Resolved)
                        ?? Supplied.Text(property.Value.Value))
                .OfType<string>()
                .ToList();
    }

    private static string? OnlyAFirstIssue(IReadOnlyList<string> revisions)
    {
        // Values are trimmed and compared ignoring case, so "a" and "A " count as one revision.
        var distinct = revisions.Select(revision => revision.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        // More than one distinct revision, or none, or one that is not a first issue, gives null.
        if (distinct is not [var revision] || !IsAFirstIssue(revision))
        {
            return null;
        }
        return revision;
    }

    /// <summary>What the reference put in its own revision cells, when it has no revision table.</summary>
    private static IReadOnlyList<string> Typed(DrawingDocumentModel reference, DdmSheet sheet)
    {
        // Ordinal comparison, so note ids match only exactly.
        var fields = sheet.TitleBlockNoteIds.ToHashSet(StringComparer.Ordinal);
        var cells = reference.Notes
                .Where(note => note.Sheet == sheet.Id && note.FormatOwned == true)
                .Select(note => new ReferenceFillIns.FormatCell(
                        note.Id,
                        note.LinkedText ?? note.Text,
                        note.ExtentM,
                        fields.Contains(note.Id),
                        note.Text))
                .ToList();

        var values = ReferenceOwnValue.Of(reference)
                .Select(value => value.Value)
                .ToList();

        return ReferenceFillIns.Of(
                cells,
                values,
                FillInSource.ReferenceDrawing)
        .Where(fillIn => fillIn.Property == RevisionProperty)
        .Select(fillIn => fillIn.Was)
        .ToList();
    }

    private static bool IsAFirstIssue(string revision)
    {
        return new RevisionRow(revision, null).IsTheFirstIssue;
    }
}
