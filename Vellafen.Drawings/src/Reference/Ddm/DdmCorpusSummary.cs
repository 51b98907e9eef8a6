using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The headline numbers of a read over a whole corpus, computed from the <see cref="DrawingDocumentModel"/>s
/// alone.
/// </summary>
/// <remarks>
/// Every figure is a <em>count of reads</em> or a <em>count of DDM elements</em> — never a count of
/// entities SolidWorks holds in the file, which no Reference-DDM method can report.
///
/// Computed rather than measured as it happens: the numbers are over the saved models, not the run, so they
/// regenerate whenever the model changes.
/// </remarks>
public sealed class DdmCorpusSummary
{
    /// <summary>The drawings in it.</summary>
    public int Files { get; init; }

    /// <summary>The COM reads measured, and the estimated ones.</summary>
    public int Measured { get; init; }

    /// <inheritdoc cref="Measured"/>
    public int Estimated { get; init; }

    /// <summary>The COM reads left unread, and the ones the Reference-DDM read has no method for.</summary>
    public int Unread { get; init; }

    /// <inheritdoc cref="Unread"/>
    public int Unsupported { get; init; }

    /// <summary>Unread (not unsupported) COM reads, by the family they would have produced.</summary>
    public SortedDictionary<string, int> UnreadByFamily { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Unread COM reads, by source part.</summary>
    public SortedDictionary<string, int> UnreadBySource { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Unread over measured and unread COM reads, rounded to four places.</summary>
    public double UnreadRate => Measured + Unread == 0 ? 0 : Math.Round(Unread / (double)(Measured + Unread), 4);

    /// <summary>Dimensions read.</summary>
    public int Dimensions { get; init; }

    /// <summary>Dimensions whose attachment names an entity.</summary>
    public int DimensionsAttached { get; init; }

    /// <summary>Dimensions attached as a model item.</summary>
    public int DimensionsModelItems { get; init; }

    /// <summary>Dimensions that neither name an entity nor are a model item.</summary>
    public int DimensionsUnattached { get; init; }

    /// <summary>Dimensions flagged as dangling.</summary>
    public int DimensionsDangling { get; init; }

    /// <summary>Notes read.</summary>
    public int Notes { get; init; }

    /// <summary>Notes read as format-owned.</summary>
    public int NotesFormatOwned { get; init; }

    /// <summary>Notes whose ownership was not read.</summary>
    public int NotesOwnershipUnread { get; init; }

    /// <summary>Notes with leaders.</summary>
    public int NotesLeadered { get; init; }

    /// <summary>Notes whose attachment names an entity.</summary>
    public int NotesAttached { get; init; }

    /// <summary>Weld symbols read.</summary>
    public int WeldSymbols { get; init; }

    /// <summary>Weld symbols whose attachment names an entity.</summary>
    public int WeldSymbolsAttached { get; init; }

    /// <summary>Views read.</summary>
    public int Views { get; init; }

    /// <summary>Views whose polylines were decoded into at least one entity.</summary>
    public int ViewsWithDecodedGeometry { get; init; }

    /// <summary>Title-block cells across the drawings.</summary>
    public int TitleBlockCells { get; init; }

    /// <summary>Sheets with at least one title-block note.</summary>
    public int SheetsWithTitleBlockCells { get; init; }

    /// <summary>
    /// Sheets across the drawings; the denominator of both title-block figures in the table.
    /// </summary>
    public int Sheets { get; init; }

    /// <summary>
    /// Sums the figures over the given models. An empty sequence gives all zeros, an unread rate of
    /// 0, and empty breakdowns.
    /// </summary>
    public static DdmCorpusSummary Of(IEnumerable<DrawingDocumentModel> models)
    {
        ArgumentNullException.ThrowIfNull(models);
        // Materialised once because every figure below enumerates the models again, and a lazy
        // sequence could be re-read or change between passes.
        var all = models.ToList();

        var unreadByFamily = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var unreadBySource = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // Only ledger entries whose status matches the Unread status name count, so unsupported
        // reads never reach the two breakdowns.
        foreach (var entry in all.SelectMany(m => m.Ledger).Where(e => e.Status == DdmReadEntry.StatusName(ComReadStatus.Unread)))
        {
            // The family is the subject text before its first colon; a subject with no colon is
            // its own family, e.g. "note:12" gives "note" and "note" gives "note".
            var family = entry.Subject.Split(':')[0];
            // Counts start at 1 on first sight; ordinal keys keep "Note" and "note" as separate
            // families.
            unreadByFamily[family] = unreadByFamily.TryGetValue(family, out var f) ? f + 1 : 1;
            unreadBySource[entry.Source] = unreadBySource.TryGetValue(entry.Source, out var s) ? s + 1 : 1;
        }

        // Dimensions here are only those held in views; sheet-owned dimensions are not counted.
        var dimensions = all.SelectMany(m => m.Dimensions).ToList();
        var notes = all.SelectMany(m => m.Notes).ToList();
        var welds = all.SelectMany(m => m.Annotations.WeldSymbols).ToList();
        var views = all.SelectMany(m => m.Views).ToList();
        // The dimension figures are built so that attached, model items and unattached partition
        // Dimensions, while dangling is counted across all three.
        return new DdmCorpusSummary
        {
            Files = all.Count,
            Measured = all.Sum(m => m.ReadSummary.Measured),
            Estimated = all.Sum(m => m.ReadSummary.Estimated),
            Unread = all.Sum(m => m.ReadSummary.Unread),
            Unsupported = all.Sum(m => m.ReadSummary.Unsupported),
            UnreadByFamily = unreadByFamily,
            UnreadBySource = unreadBySource,
            Dimensions = dimensions.Count,
            DimensionsAttached = dimensions.Count(d => DdmAttachmentStatus.NamesAnEntity(d.AttachmentStatus)),
            DimensionsModelItems = dimensions.Count(d => d.AttachmentStatus == "model_item"),
            DimensionsUnattached = dimensions.Count(d => !DdmAttachmentStatus.NamesAnEntity(d.AttachmentStatus) && d.AttachmentStatus != "model_item"),
            DimensionsDangling = dimensions.Count(d => d.IsDangling == true),
            Notes = notes.Count,
            NotesFormatOwned = notes.Count(n => n.FormatOwned == true),
            NotesOwnershipUnread = notes.Count(n => n.FormatOwned is null),
            NotesLeadered = notes.Count(DdmNotes.IsLeadered),
            NotesAttached = notes.Count(n => DdmAttachmentStatus.NamesAnEntity(n.AttachmentStatus)),
            WeldSymbols = welds.Count,
            WeldSymbolsAttached = welds.Count(w => DdmAttachmentStatus.NamesAnEntity(w.AttachmentStatus)),
            Views = views.Count,
            ViewsWithDecodedGeometry = views.Count(v => v.Polylines is { Decoded: true, Entities: { Count: > 0 } }),
            TitleBlockCells = all.Sum(m => m.TitleBlock.Cells.Count),
            SheetsWithTitleBlockCells = all.Sum(m => m.Sheets.Count(s => s.TitleBlockNoteIds.Count > 0)),
            Sheets = all.Sum(m => m.Sheets.Count),
        };
    }

    /// <summary>The corpus figures as a markdown table.</summary>
    public string ToMarkdown()
    {
        // Rows follow a fixed order with no blank lines, so the output can be pasted into a
        // markdown document as one table.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("| Measure | Value |");
        sb.AppendLine("| --- | --- |");
        sb.AppendLine($"| Drawings read | {Files} ({Sheets} sheets) |");
        sb.AppendLine($"| COM reads measured / estimated / unread / unsupported | {Measured} / {Estimated} / {Unread} / {Unsupported} |");
        // P2 scales by 100 in the current culture, so a stored 0.1234 shows as 12.34 %.
        sb.AppendLine($"| Unread rate | {UnreadRate:P2} |");
        // Entries come out in ordinal key order because the dictionary is sorted; an empty
        // breakdown leaves the cell blank.
        sb.AppendLine($"| Unread by family | {string.Join(", ", UnreadByFamily.Select(p => $"{p.Key}={p.Value}"))} |");
        sb.AppendLine($"| Unread by source | {string.Join(", ", UnreadBySource.Select(p => $"{p.Key}={p.Value}"))} |");
        sb.AppendLine($"| Dimensions attached / model items / unattached / dangling | {DimensionsAttached} / {DimensionsModelItems} / {DimensionsUnattached} / {DimensionsDangling} of {Dimensions} |");
        sb.AppendLine($"| Notes format-owned / ownership unread | {NotesFormatOwned} / {NotesOwnershipUnread} of {Notes} |");
        // Attached notes are set against leadered notes, not all notes, so this row can read more
        // than "of" when notes attach without a leader.
        sb.AppendLine($"| Notes attached | {NotesAttached} of {NotesLeadered} leadered |");
        sb.AppendLine($"| Weld symbols attached | {WeldSymbolsAttached} of {WeldSymbols} |");
        sb.AppendLine($"| Views with decoded geometry | {ViewsWithDecodedGeometry} of {Views} |");
        sb.AppendLine($"| Title block cells | {TitleBlockCells} on {SheetsWithTitleBlockCells} of {Sheets} sheets |");
        return sb.ToString();
    }
}
