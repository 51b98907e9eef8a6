using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>Writes a hole callout's <i>definition</i> from the reference drawing, where the callout does not
/// already print the reference's text. The definition's parts — the above callout, the prefix with the suffix,
/// and the below callout — are written as lines; nothing is written when they are all blank.</summary>
internal static class ReplicaCalloutDefinition
{
    /// <summary>Writes the reference's definition into the replica's hole callout when what it prints differs
    /// from the reference's printed text, and logs what it printed before and after.</summary>
    public static void Write(ReplicaContext context, IDisplayDimension callout, DdmDimension reference, string label)
    {
        var expected = Composed(reference.HoleCalloutDefinition);
        if (expected is null)
        {
            return;
        }

        var held = ReplicaPrintedText.Compare(context, callout, reference);
        // A null fault means the callout already prints the reference's text, and nothing is
        // written.
        if (held.Fault is null)
        {
            return;
        }

        var result = DrawingDimensionEditOps.SetHoleCalloutDefinition(context.Doc, callout, label, expected);
        // Clears the selection the definition edit may leave behind before the printed text is
        // read again.
        context.Doc.ClearSelection2(true);
        // Read again after writing so the log shows what the callout prints now, even when the
        // write failed.
        var printed = ReplicaPrintedText.Compare(context, callout, reference);
        context.Log.Note("diagnostics", label, result.Success
            ? $"SolidWorks composed it as '{PrintedText.Normalised(held.Printed)}', so the reference's callout definition was written; "
                + $"it prints '{PrintedText.Normalised(printed.Printed)}'"
            : "SolidWorks composed it as '" + PrintedText.Normalised(held.Printed)
                + "', and the reference's callout definition was not written: " + result.Message);
    }

    /// <summary>The definition's non-blank parts joined as lines, or null when there are none.</summary>
    private static string? Composed(DdmCalloutDefinition? definition)
    {
        if (definition is null)
        {
            return null;
        }

        // Prefix and suffix share one line; for example an above part, a blank prefix with suffix
        // "THRU" and a blank below part give two lines.
        var parts = new[] { definition.CalloutAbove, definition.Prefix + definition.Suffix, definition.CalloutBelow }
            .Where(part => part.Trim().Length > 0)
            .ToList();
        // CRLF separates lines within the callout text.
        return parts.Count > 0 ? string.Join("\r\n", parts) : null;
    }
}
