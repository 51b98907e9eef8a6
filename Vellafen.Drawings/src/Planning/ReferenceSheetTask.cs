/*
 * Holds one reference-sheet task's slots, layout sheet, bounding box, scales, size token and
 * keep-out regions as a single value.
 */
using System.Collections.Generic;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The record's generated equality compares the arrays and lists by reference, not by their element
/// contents.
/// </summary>
internal sealed record ReferenceSheetTask(
    IReadOnlyList<ReferenceSlot> Slots,
    ReferenceLayoutSheet Seen,
    double[] BboxMm,
    double Scale,
    double SmallerScale,
    string SizeToken,
    IReadOnlyList<double[]> KeepOutsNormalized
);
