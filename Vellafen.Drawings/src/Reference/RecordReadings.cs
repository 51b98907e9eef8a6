using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Review;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Shared;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// One standard, re-read against the record of one imported file.
/// </summary>
public sealed record RecordReread(
    CompanyDrawingStandard Standard,
    IReadOnlyList<ReadingFault> Faults);

/// <summary>
/// One reading that could not be made against a record; the learned value stands.
/// </summary>
public sealed record ReadingFault(
    string Deriver,
    string ReaderVersion,
    string Reference,
    string Error,
    bool Threw)
{
    /// <summary>
    /// The sentence a fault reports, naming the deriver, the record's reader version and the
    /// reference whose learned value was kept.
    /// </summary>
    public string Said =>
        $"{Deriver} could not read the {ReaderVersion} record of '{Reference}', so its learned value stands — {Error}";
}

/// <summary>
/// Every value a company standard reports about the drawing it was learned from, re-derived
/// from the record of a file — so a recipe and its diagnosis answer about the same drawing out
/// of one source.
/// </summary>
/// <remarks>
/// A pattern that failed, or that was learned from another file, is kept as it is.
/// </remarks>
public static class RecordReadings
{
    /// <summary>
    /// The deriver a fault names when the record itself could not be read.
    /// </summary>
    public const string RecordScope = "record";

    /// <summary>
    /// Ledger entries are compared by this status name, so an entry counts as unread only when its
    /// status reads exactly this way.
    /// </summary>
    private static readonly string Unread = DdmReadEntry.StatusName(ComReadStatus.Unread);

    public static RecordReread Over(CompanyDrawingStandard learned, string fingerprint, DrawingDocumentModel record)
    {
        ArgumentNullException.ThrowIfNull(learned);
        ArgumentNullException.ThrowIfNull(record);

        var faults = new List<ReadingFault>();
        // Only a pattern that did not fail and was learned from this fingerprint is re-read; every
        // other pattern passes through as the same instance.
        var patterns = learned.SourcePatterns
            .Select(pattern => !PatternAccumulator.IsFailed(pattern)
                               && DrawingFingerprintKey.Matches(pattern.Fingerprint, fingerprint)
                ? Reread(pattern, record, faults)
                : pattern)
            .ToList();
        // Faults from every re-read pattern gather in one list, and the standard keeps its
        // patterns in their learned order.
        return new RecordReread(learned.WithSourcePatterns(patterns), faults);
    }

    /// <summary>
    /// The frozen pattern with every reported value re-derived from <paramref name="record"/>.
    /// Values the record could not be read for are left as frozen.
    /// </summary>
    public static ExtractedDrawingPattern Reread(
        ExtractedDrawingPattern frozen, DrawingDocumentModel record, ICollection<ReadingFault> faults) =>
        Reread(frozen, record, faults, PatternReadings.All);

    /// <summary>
    /// The same re-read over the given readings. A reading that throws is recorded as a fault,
    /// and the others still run.
    /// </summary>
    internal static ExtractedDrawingPattern Reread(
        ExtractedDrawingPattern frozen,
        DrawingDocumentModel record,
        ICollection<ReadingFault> faults,
        IReadOnlyList<PatternReading> readings)
    {
        ArgumentNullException.ThrowIfNull(frozen);
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(faults);
        ArgumentNullException.ThrowIfNull(readings);

        // A record missing a whole list would make every reading disagree with the drawing, so the
        // frozen pattern is returned untouched with a single non-throwing fault.
        var missed = ListTheRecordMissed(record);
        if (missed is not null)
        {
            faults.Add(new ReadingFault(RecordScope, record.ReaderVersion, frozen.Reference,
                $"the record could not read {missed.Subject} ({missed.Diagnostic})", Threw: false));
            return frozen;
        }

        // When the inputs themselves cannot be built, no reading can run; the fault is scoped to
        // the record and the frozen pattern stands.
        var inputs = InputsOrFault(frozen, record, faults);
        if (inputs is null)
        {
            return frozen;
        }

        // Readings write onto a copy, so a reading that throws mid-way leaves the frozen pattern
        // as it was; fields already written to the copy stay re-derived.
        var teaches = frozen.Copy();
        foreach (var reading in readings)
        {
            try
            {
                reading.Write(teaches, inputs);
            }
            catch (Exception ex)
            {
                // One failed reading keeps its learned value on the copy and the remaining
                // readings still run.
                faults.Add(Fault(reading.Deriver, record, frozen, ex));
            }
        }
        return teaches;
    }

    /// <summary>
    /// The unread entry that makes <paramref name="record"/> unfit to stand in for the
    /// drawing — the first whole list it could not read — or null.
    /// </summary>
    private static DdmReadEntry? ListTheRecordMissed(DrawingDocumentModel record)
    {
        // Only an unread entry for a whole list disqualifies the record; unread single entries let
        // the re-read go ahead.
        return record.Ledger.FirstOrDefault(entry => entry.Status == Unread
                                                     && DdmReadSubjects.IsAWholeList(entry.Subject));
    }

    private static ReadingInputs? InputsOrFault(
        ExtractedDrawingPattern frozen, DrawingDocumentModel record, ICollection<ReadingFault> faults)
    {
        try
        {
            return InputsOf(frozen, record);
        }
        catch (Exception ex)
        {
            faults.Add(Fault(RecordScope, record, frozen, ex));
            return null;
        }
    }

    private static ReadingInputs InputsOf(ExtractedDrawingPattern frozen, DrawingDocumentModel record)
    {
        var structure = StructureOf(frozen, record);
        var sheet = CopiedSheetOf(frozen, record);
        // Without a matching sheet there is no format ruling, and the inputs carry null for it.
        var ruling = sheet is null ? null : FormatRuling.Of(sheet);
        var filled = TitleBlockCells.Filled(record, frozen.Sheet?.Name).ToList();
        return new ReadingInputs(structure, ruling, filled);
    }

    /// <summary>
    /// The structure a diagnosis reads its measurements from, off the record alone, with the
    /// learned dimension font laid back onto it.
    /// </summary>
    public static DrawingStructure StructureOf(ExtractedDrawingPattern frozen, DrawingDocumentModel record)
    {
        ArgumentNullException.ThrowIfNull(frozen);
        ArgumentNullException.ThrowIfNull(record);

        var name = frozen.Sheet?.Name;
        var sheet = CopiedSheetOf(frozen, record);
        // A named sheet scopes to that sheet alone; with no name and several sheets, the views
        // sharing the matched sheet's content; otherwise the whole record.
        var scope = name is not null
            ? DdmSheetScope.Only(record, name)
            : sheet is not null && record.Sheets.Count > 1
                ? DdmSheetScope.EveryViewWithTheSheetContentOf(record, sheet.Id)
                : record;
        var derived = RecordedStructure.Of(scope);
        // Must come after deriving, since the derived structure has no dimension font until the
        // learned one is recorded onto it.
        TakeWhatTheRecordDoesNotHold(derived, frozen);
        return derived;
    }

    /// <summary>
    /// The lowest-indexed sheet carrying the pattern's sheet name — any sheet when the pattern
    /// names none — or null.
    /// </summary>
    private static DdmSheet? CopiedSheetOf(ExtractedDrawingPattern frozen, DrawingDocumentModel record)
        => record.Sheets
            .Where(candidate => frozen.Sheet?.Name is not { } name || candidate.Id == name)
            .MinBy(candidate => candidate.Index);

    /// <summary>
    /// Records the standard's learned dimension font onto the structure, which the record does
    /// not hold.
    /// </summary>
    private static void TakeWhatTheRecordDoesNotHold(DrawingStructure structure, ExtractedDrawingPattern frozen)
    {
        // With no learned dimension font the structure carries none, and nothing is recorded.
        if (frozen.Typography?.DimensionFont is { } dimensionFont)
        {
            ViewAnnotationReader.RecordTextStyle(structure, "dimension",
                dimensionFont.TypeFace, dimensionFont.HeightMm, dimensionFont.Bold, 1);
        }
    }

    private static ReadingFault Fault(
        string deriver, DrawingDocumentModel record, ExtractedDrawingPattern frozen, Exception ex)
        => new(deriver, record.ReaderVersion, frozen.Reference, $"{ex.GetType().Name}: {ex.Message}", Threw: true);
}
