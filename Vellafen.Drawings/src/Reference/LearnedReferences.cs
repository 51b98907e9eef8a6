using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Shared;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Which of a company standard's learned readings a drawing answers to, and with which sheet.
/// </summary>
/// <remarks>
/// A standard keeps every reading learning has gathered from a reference drawing. Which readings
/// answer to a drawing is decided by the fingerprint each reading recorded; which of a drawing's
/// several readings answers to the rule being checked is decided by the sheet the rule is about.
/// </remarks>
public static class LearnedReferences
{
    /// <summary>
    /// Every learned reading of a drawing that did not fail, whatever rule is being checked.
    /// </summary>
    /// <param name="standard">The standard whose references are sought.</param>
    /// <param name="fingerprint">The fingerprint of the drawing the reading was taken from.</param>
    public static IReadOnlyList<ExtractedDrawingPattern> PatternsOf(
        CompanyDrawingStandard standard, string fingerprint)
    {
        // A null standard or a blank fingerprint yields an empty list rather than throwing. Failed
        // readings are dropped, so a drawing whose readings all failed counts as never learned.
        IReadOnlyList<ExtractedDrawingPattern> patterns =
            standard != null && !string.IsNullOrWhiteSpace(fingerprint)
                ? standard.SourcePatterns
                    .Where(pattern => !PatternAccumulator.IsFailed(pattern)
                                      && DrawingFingerprintKey.Matches(pattern.Fingerprint, fingerprint))
                    .ToList()
                : Array.Empty<ExtractedDrawingPattern>();

        return patterns;
    }

    /// <summary>
    /// The readings of a drawing that answer to the rule a check is about, which are the readings
    /// whose sheet the rule is about.
    /// </summary>
    /// <remarks>
    /// When the check names no sheet, each drawing is answered by one reading of its sheets, or by
    /// all of its readings when none of them names a sheet.
    /// </remarks>
    public static IReadOnlyList<ExtractedDrawingPattern> PatternsFor(
        CompanyDrawingStandard standard,
        ReferenceCandidate candidate,
        string drawnAs)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        IReadOnlyList<ExtractedDrawingPattern> patterns =
            PatternsOf(standard, candidate.Fingerprint);

        LearnedSheet sheet = candidate.Sheet;
        // When the candidate names no sheet, readings are cut down to one per drawing; when it
        // names one, every reading on that sheet is kept, however many there are.
        if (sheet == null)
        {
            return OneSheetEach(patterns, drawnAs);
        }

        return patterns
            .Where(pattern => sheet.Names(pattern.Sheet?.Name)).ToList();
    }

    /// <summary>
    /// The role of the rule's sheet the learned reading carries: what it was and what it read its
    /// part as, or nothing when the reference did not identify the sheet being checked.
    /// </summary>
    public static LearnedSheetRole RoleFor(
        CompanyDrawingStandard standard, ReferenceCandidate candidate, string drawnAs)
        => RoleOf(PatternsFor(standard, candidate, drawnAs));

    /// <summary>
    /// The role of the sheet a single learned reading carries, or nothing when there is not
    /// exactly one reading or the reading names no sheet.
    /// </summary>
    public static LearnedSheetRole RoleOf(IReadOnlyList<ExtractedDrawingPattern> patterns)
    {
        // Two readings for one sheet, or none at all, yield no role rather than a guess between
        // them.
        if (patterns is not { Count: 1 } || patterns[0] is not { } pattern || pattern.Sheet is not { } sheet)
        {
            return null;
        }

        return LearnedSheetRole.Of(sheet, pattern.PartType);
    }

    /// <summary>
    /// Whether a drawing of an answering document has been learned from at all.
    /// </summary>
    public static bool Holds(CompanyDrawingStandard standard, string fingerprint)
        => PatternsOf(standard, fingerprint).Count > 0;

    /// <summary>
    /// Whether the drawing has been learned from and none of its readings asks for its type to be
    /// read again.
    /// </summary>
    public static bool HoldsWithItsTypeRead(
        CompanyDrawingStandard standard, string fingerprint, bool withItsModel)
    {
        IReadOnlyList<ExtractedDrawingPattern> patterns = PatternsOf(standard, fingerprint);

        // A drawing with no readings fails here even though none of its readings asks to be read
        // again.
        return patterns is { Count: > 0 }
               && !patterns.Any(pattern => pattern.ReadsItsTypeAgain(withItsModel));
    }

    /// <summary>
    /// Whether a reading of the drawing carries a type check.
    /// </summary>
    public static bool TypeWasRead(CompanyDrawingStandard standard, string fingerprint)
        => PatternsOf(standard, fingerprint).Any(pattern => pattern.TypeCheck != null);

    /// <summary>
    /// Whether a reading of the drawing asks for its type to be read again at the next learning.
    /// </summary>
    public static bool TypeWaitsToBeRead(CompanyDrawingStandard standard, string fingerprint)
        => PatternsOf(standard, fingerprint).Any(pattern => pattern.TypeCheck?.ReadAgainNextLearn ?? false);

    /// <summary>
    /// Whether the standard has learned a reading of this drawing that names the sheet the rule is
    /// about, when the rule is about one.
    /// </summary>
    public static bool Holds(CompanyDrawingStandard standard, ReferenceCandidate candidate)
        => PatternsFor(standard, candidate, drawnAs: null).Count > 0;

    /// <summary>
    /// Keeps one reading per drawing when that drawing's readings name sheets, preferring one whose
    /// part type matches whether an exploded view is wanted; a drawing whose readings name no sheet,
    /// or that has no fingerprint, keeps all of its readings.
    /// </summary>
    public static IReadOnlyList<ExtractedDrawingPattern> OneSheetEach(
        IReadOnlyList<ExtractedDrawingPattern> patterns, string drawnAs)
    {
        ArgumentNullException.ThrowIfNull(patterns);

        // Exploded and non-exploded readings are told apart by the same test on both sides, so a
        // drawnAs with no exploded meaning prefers readings that are not exploded.
        bool wantsExploded = RuleScopes.IsExploded(drawnAs);
        return patterns
            .GroupBy(pattern => pattern.Fingerprint ?? "", StringComparer.Ordinal)
            .SelectMany(IEnumerable<ExtractedDrawingPattern> (drawing) => drawing.Key.Length != 0
                    && !drawing.All(pattern => pattern.Sheet == null)
                ? drawing
                    .Where(pattern => RuleScopes.IsExploded(pattern.PartType) == wantsExploded)
                    .Take(1)
                    .DefaultIfEmpty(drawing.First())
                : drawing)
            .ToList();
    }

    /// <summary>
    /// The sheets a drawing's readings were learned as, in sheet order. Nothing is returned unless
    /// one of them is part of a set of several sheets or shows an exploded assembly.
    /// </summary>
    public static IReadOnlyList<LearnedSheetType> SheetsTaughtBy(
        IReadOnlyList<ExtractedDrawingPattern> drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);

        // Readings with no sheet are left out before the sort, so Sheet.Number is never read from
        // a null sheet.
        List<LearnedSheetType> sheets = drawing
            .Select(pattern => pattern.Sheet is { } learned
                ? new LearnedSheetType(pattern.PartType, learned)
                : null)
            .OfType<LearnedSheetType>()
            .OrderBy(learned => learned.Sheet.Number)
            .ToList();

        // A single plain sheet, such as sheet 1 of 1 that is not exploded, gives nothing to tell
        // apart, so the empty list is returned.
        return sheets.Any(learned => learned.Sheet.Of > 1 || RuleScopes.IsExploded(learned.PartType))
            ? sheets
            : Array.Empty<LearnedSheetType>();
    }
}
