using System.IO;
using Vellafen.AddIn.Core.Drawings;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Joins returned saved parts to the drawing rows that reference them. Two
/// edited parts on one sheet make two referenced models modified; matching by
/// basename on every row would smear that fact across the sheet.
/// </summary>
internal static class PartsLeftModified
{
    public static IReadOnlyList<DrawingArtifactUpload> On(
        IReadOnlyList<DrawingArtifactUpload> rows,
        IReadOnlyList<SavedSheetMetalPart> parts)
    {
        if (parts.Count == 0 || rows.Count == 0)
            return rows;

        // Parts that match no row by path fall back to the first learnable row, else the first
        // row, so their modification is still reported once.
        var told = rows.FirstOrDefault(row => Vellafen.Shared.DrawingReferenceKinds.IsLearnable(row.FileName))
                  ?? rows[0];
        var owners = parts
            .Select(part => (Row: rows.FirstOrDefault(row => SamePath(row.Path, part.Path)) ?? told, Part: part))
            .ToList();

        // Rows with no owned part are returned unchanged, keeping any LeftModified they already
        // carry.
        return rows.Select(row => Named(row, owners
            .Where(owned => ReferenceEquals(owned.Row, row))
            .Select(owned => owned.Part))).ToList();
    }

    private static DrawingArtifactUpload Named(
        DrawingArtifactUpload row,
        IEnumerable<SavedSheetMetalPart> parts)
    {
        var names = parts.Select(part => Path.GetFileName(part.Path)).ToList();
        if (names is not { Count: > 0 })
            return row;
        // Only basenames are shown, e.g. a part at C:\a\b.sldprt becomes b.sldprt.
        return row with { LeftModified = names };
    }

    private static bool SamePath(string left, string right) =>
        string.Equals(
            Path.GetFullPath(left),
            Path.GetFullPath(right),
            StringComparison.OrdinalIgnoreCase);
}
