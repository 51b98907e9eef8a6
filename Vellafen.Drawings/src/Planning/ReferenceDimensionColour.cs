using System.Linq;

using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Planning;

/// <summary>What the reference wrote, no matter which sheet it was written on.</summary>
/// <remarks>
/// <para>A dimension has one colour, and it is document-wide. When a reference carries a
/// colour, that colour is the one the table plans to write back, and the grey reading of
/// the same table does not survive the write-back.</para>
/// <para>A document with none has none to write, and the dimensions follow the model.</para>
/// </remarks>
public static partial class ReferenceDimensionColour
{
    private const double Most = 0.5d;

    /// <summary>
    /// The colour most of the reference's dimensions are printed in, or <c>null</c> when
    /// none of them is, or when no more than half of the dimensions in that colour chose it.
    /// </summary>
    public static int? Of(DrawingDocumentModel? reference)
    {
        // A null reference, or one with no coloured dimensions, leaves printed null and gives no
        // colour.
        var printed = reference?.Dimensions
            .Where(dimension => dimension.Color is not null)
            .GroupBy(dimension => dimension.Color)
            .OrderByDescending(colour => colour.Count())
            .ThenBy(colour => colour.Key)
            .FirstOrDefault();

        // The top colour is kept only when more than half of its dimensions chose it; with 4
        // dimensions in that colour, 3 choosing it passes and 2 does not.
        if (printed is null || printed.Count(ChoseItsColour) <= printed.Count() * Most)
        {
            return null;
        }
        return printed.Key;
    }

    /// <summary>Whether the dimension was given its colour rather than keeping the default.</summary>
    private static bool ChoseItsColour(DdmDimension dimension) =>
        Execution.AnnotationLayerOverride.ExplicitColour(dimension) is not null;
}
