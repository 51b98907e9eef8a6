using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;
using Ddm = Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// What a made dimension prints, read back, and set against what the
/// reference printed.
/// </summary>
internal static class ReplicaPrintedText
{
    /// <summary>
    /// What the dimension prints - its text box read back - or null where
    /// it cannot be read.
    /// </summary>
    public static string? Of(IDisplayDimension display)
    {
        // The annotation may be unreadable; DisplayText is handed whatever value the attempt
        // produced.
        var annotation = ComRead.Attempt("IDisplayDimension.GetAnnotation",
            () => display.GetAnnotation() as IAnnotation);
        return Supplied.Text(AnnotationTextBoxReader.DisplayText(annotation.Value));
    }

    /// <summary>
    /// What the dimension prints set against what the reference printed -
    /// the reason recorded when they differ, or null when they read the
    /// same. The drawing is redrawn once before a difference is trusted.
    /// </summary>
    public static PrintedComparison Compare(ReplicaContext context,
        IDisplayDimension display, DdmDimension reference)
    {
        var wanted = Supplied.Text(reference.DisplayText);
        var printed = Of(display);
        if (!Ddm.PrintedText.Same(printed, wanted))
        {
            // A first read can lag behind the text box until the sheet is redrawn, so one redraw
            // and a second read come before a difference is recorded as a fault.
            context.Doc.GraphicsRedraw2();
            printed = Of(display);
        }

        // Compared again after the redraw, so a fault reflects the second read, not the first.
        var fault = Ddm.PrintedText.Same(printed, wanted) ? null : Fault(printed, wanted);
        return new PrintedComparison(printed, fault);
    }

    /// <summary>
    /// How the numbers the dimension prints differ from the numbers the
    /// reference prints - null where they are the same numbers or either
    /// side prints nothing.
    /// </summary>
    public static string? OtherValues(IDisplayDimension display,
        DdmDimension reference)
    {
        var printed = Of(display);
        // Either side printing nothing gives no numbers to compare, so no difference is reported
        // here; Compare is where a missing side becomes a fault.
        if (printed is null || Supplied.Text(reference.DisplayText) is not { } wanted)
        {
            return null;
        }

        // Numbers are compared in order and as spelled, so "6.60" against "6.6" or the same
        // numbers in another order count as different.
        return Values(printed).SequenceEqual(Values(wanted))
            ? null
            : Differs(printed, wanted);
    }

    /// <summary>
    /// Why what the replica prints is not taken as what the reference prints.
    /// </summary>
    private static string Fault(string? printed, string? wanted) => wanted is null
        ? "the reference records no printed words for it, so "
            + $"'{Ddm.PrintedText.Normalised(printed)}' is not known to be what it prints"
        : printed is null
            ? $"what it prints could not be read back, so it is not known to print '{Ddm.PrintedText.Normalised(wanted)}'"
            : Differs(printed, wanted);

    /// <summary>
    /// What the replica prints against what the reference prints, both quoted.
    /// </summary>
    private static string Differs(string printed, string wanted) =>
        $"it prints '{Ddm.PrintedText.Normalised(printed)}' where the reference prints '{Ddm.PrintedText.Normalised(wanted)}'";

    /// <summary>
    /// The numbers a line of printed words carries, spelled the way they
    /// are compared: "6.6008" and "350.0" differ, and "6.6008" and
    /// "6.600" too.
    /// </summary>
    private static IEnumerable<string> Values(string text) => Value.Matches(text)
        .Select(match => match.Value);

    /// <summary>
    /// A run of digits with at most one decimal part after a dot or comma; signs and exponents are
    /// not part of a match, so "-3" yields "3".
    /// </summary>
    private static readonly Regex Value = new(
        @"\d+(?:[.,]\d+)?",
        RegexOptions.Compiled);
}

/// <summary>
/// What the replica prints, and why it differs from the reference when it does.
/// </summary>
internal sealed record PrintedComparison(string? Printed, string? Fault);
