/*
 * Sets the dimension annotations of the given views to one colour and reports the outcome in up to
 * two warnings. Each annotation whose colour reads back different is set through Given, which
 * reads the colour again to confirm the change. Confirmed and still-different annotations are
 * counted apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

internal static class DimensionColours
{
    private const string ColourMember = "IAnnotation.Color";

    public static void HoldTo(
        int colour,
        IEnumerable<IView> views,
        List<string> warnings)
    {
        var annotations = views.SelectMany(ViewDimensions.AnnotationsOf).ToList();

        // An annotation whose colour cannot be read is skipped, so it is counted in neither
        // warning.
        var given = annotations.Where(annotation =>
        {
            var read = ComRead.Attempt(ColourMember, () => annotation.Color);
            return read.IsMeasured && read.Value != colour;
        }).ToList();

        // Given is called here for its side effect while failures are counted: with 5 differing
        // annotations and 2 failing, remaining is 2 and the first warning says 3.
        var remaining = given.Count(annotation => !Given(annotation, colour));

        if (given.Count > remaining)
        {
            warnings.Add(
                $"dimensions: {given.Count - remaining} printed in a SolidWorks status colour (such as a design table's) " +
                "and now print in the reference's colour");
        }

        if (remaining > 0)
        {
            warnings.Add(
                $"dimensions: {remaining} kept a SolidWorks status colour (such as a design table's) instead of the " +
                "reference's colour — set their colour before printing");
        }
    }

    /// <summary>
    /// True only when the write succeeds and a fresh read returns the same colour.
    /// </summary>
    private static bool Given(IAnnotation annotation, int colour)
    {
        var set = ComRead.Attempt(ColourMember, () =>
        {
            annotation.Color = colour;
            return true;
        });

        if (!set.IsMeasured)
        {
            return false;
        }

        var read = ComRead.Attempt(ColourMember, () => annotation.Color);
        return read.IsMeasured && read.Value == colour;
    }
}
