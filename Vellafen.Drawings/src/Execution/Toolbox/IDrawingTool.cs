using System.Diagnostics;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// One formal drawing tool: a declared input contract, a declared success contract, and the
/// receipt it produces.
/// </summary>
/// <remarks>
/// A tool either succeeds with its receipt or fails with a typed <see cref="ToolRefusal"/>. It returns a
/// <see cref="ToolReceipt"/>, so the caller can act on what the tool reports instead of re-opening the
/// model and asking a second question afterwards.
/// </remarks>
public interface IDrawingTool
{
    /// <summary>The tool's declared contract.</summary>
    ToolSpec Spec { get; }

    /// <summary>
    /// Returns why this request cannot run now, or <c>null</c> if it can.
    /// </summary>
    /// <remarks>
    /// Checked before execution, so a request that would not be acted on is refused <i>before</i>
    /// it changes anything.
    /// </remarks>
    string? Precondition(ToolContext context, DrawingEditRequest request);

    /// <summary>Executes the tool and reports what it did as a <see cref="ToolReceipt"/>.</summary>
    ToolReceipt Execute(ToolContext context, DrawingEditRequest request);

    /// <summary>
    /// An independent read of what the execution left on the sheet, against what the receipt claims.
    /// </summary>
    /// <remarks>
    /// It returns the receipt, updated, and nothing else. A result-only edit returns the receipt
    /// unchanged: it has nothing an independent read could probe.
    /// </remarks>
    ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt);
}

/// <summary>
/// One expectation's verdict after comparing it with what the tool reported.
/// </summary>
public sealed record ExpectationVerdict(string Kind, ExpectationOutcome Outcome, string Evidence)
{
    /// <summary>
    /// A claim that could not be checked is not one that failed; only a failed one is unmet.
    /// </summary>
    public bool Unmet => Outcome == ExpectationOutcome.Failed;
}

/// <summary>
/// Compares what a tool's receipt claims with what the program asked of it.
/// </summary>
/// <remarks>
/// Deliberately cheap and local: it makes no drawing call, and compares one number or text the receipt
/// states with one the expectation names. An expectation the receipt cannot answer is
/// <c>unmeasured</c>, with the reason, rather than failed.
/// </remarks>
public static class IncrementalCheck
{
    /// <summary>The verdicts for every expectation of the operation, one each.</summary>
    public static IReadOnlyList<ExpectationVerdict> Against(
        Vellafen.Drawings.Contracts.Program.ProgramOp op, ToolReceipt receipt, double[]? sheetExtentMm)
    {
        ArgumentNullException.ThrowIfNull(op);
        ArgumentNullException.ThrowIfNull(receipt);
        // The result holds one verdict per expectation, in the operation's order. An operation
        // with no expectations yields an empty list.
        return op.Expects.Select(expectation => Judge(expectation, receipt, sheetExtentMm)).ToList();
    }

    private static ExpectationVerdict Judge(
        Vellafen.Drawings.Contracts.Program.OpExpectation expectation, ToolReceipt receipt, double[]? sheetExtentMm)
    {
        // Kinds are matched exactly and case-sensitively. Any other spelling falls through to
        // unmeasured, never failed.
        return expectation.Kind switch
        {
            "view_placed" => ViewPlaced(expectation, receipt, sheetExtentMm),
            "view_scale" => ViewScale(expectation, receipt),
            "dimension_value" => DimensionValue(expectation, receipt),
            "note_text" => NoteText(expectation, receipt),
            "annotation_added" => AnnotationAdded(expectation, receipt),
            _ => Unmeasured(expectation, NoReceiptField(expectation.Kind)),
        };
    }

    /// <summary>
    /// This is the evidence text for an unknown kind. It points the verdict at the sheet read-back
    /// rather than the receipt.
    /// </summary>
    private static string NoReceiptField(string kind) =>
        $"a {nameof(ToolReceipt)} carries no field a '{kind}' expectation can be read from, so the sheet read-back " +
        "is the only place it can be proven";

    /// <summary>
    /// Where the receipt says the view is, against where the program placed it. The receipt carries the
    /// view's centre normalized onto the sheet while the expectation carries millimetres, so the sheet extent
    /// is what turns one into the other; without it the verdict is <b>unmeasured</b>.
    /// </summary>
    private static ExpectationVerdict ViewPlaced(
        Vellafen.Drawings.Contracts.Program.OpExpectation expectation, ToolReceipt receipt, double[]? sheetExtentMm)
    {
        if (expectation.SheetMm is not { Length: >= 2 } asked)
        {
            return Unmeasured(expectation, "the expectation names no sheet position");
        }

        if (receipt.View?.Center is not { Length: >= 2 } center)
        {
            return Unmeasured(expectation, "the receipt carries no view centre");
        }

        // A zero or negative extent would make every converted centre collapse or flip. It is
        // treated as unreadable rather than compared.
        if (sheetExtentMm is not { Length: >= 2 } extent || extent[0] <= 0 || extent[1] <= 0)
        {
            return Unmeasured(expectation, "the sheet extent could not be read, so a normalized centre cannot be turned into millimetres");
        }

        // 0.1 mm unless the expectation states its own tolerance.
        var tolerance = expectation.ToleranceMm ?? 0.1;
        // The centre is normalized to the sheet, so scaling by the extent gives millimetres. For
        // example, (0.5, 0.25) on a 420×297 sheet gives (210, 74.25) mm.
        var actual = new[] { center[0] * extent[0], center[1] * extent[1] };
        // This is the straight-line distance, so the tolerance bounds both axes together, not each
        // one separately.
        var distance = Math.Sqrt(Squared(actual[0] - asked[0]) + Squared(actual[1] - asked[1]));
        var here = $"({Mm(actual[0])}, {Mm(actual[1])}) mm";
        return distance <= tolerance
            ? Passed(expectation, $"the view reads back at {here}")
            : Failed(
                expectation,
                $"the view reads back at {here}, {Mm(distance)} mm from the " +
                $"({Mm(asked[0])}, {Mm(asked[1])}) mm the program placed it at");
    }

    private static ExpectationVerdict ViewScale(
        Vellafen.Drawings.Contracts.Program.OpExpectation expectation, ToolReceipt receipt)
    {
        if (expectation.Scale is not { } asked)
        {
            return Unmeasured(expectation, "the expectation names no scale");
        }

        if (receipt.View?.ScaleDecimal is not { } drawn)
        {
            return Unmeasured(expectation, "the receipt carries no view scale");
        }

        // Exact agreement is the claim, up to floating-point noise.
        return Math.Abs(drawn - asked) <= 1e-6
            ? Passed(expectation, $"the view reads back at {Drafting.ScaleSheetSolver.Ratio(drawn)}")
            : Failed(
                expectation,
                $"the view reads back at {Drafting.ScaleSheetSolver.Ratio(drawn)}, not the " +
                $"{Drafting.ScaleSheetSolver.Ratio(asked)} it was drawn at");
    }

    /// <summary>
    /// A dimension's read-back value against the value the model measures, within 0.05 mm unless the
    /// expectation states its own tolerance.
    /// </summary>
    private static ExpectationVerdict DimensionValue(
        Vellafen.Drawings.Contracts.Program.OpExpectation expectation, ToolReceipt receipt)
    {
        if (expectation.ValueMm is not { } asked)
        {
            return Unmeasured(expectation, "the expectation names no value");
        }

        if (receipt.Dimension?.ValueMm is not { } read)
        {
            return Unmeasured(expectation, "the receipt carries no dimension value");
        }

        // The default tolerance is 0.05 mm, half the 0.1 mm used for positions and hole diameters.
        var tolerance = expectation.ToleranceMm ?? 0.05;
        return Math.Abs(read - asked) <= tolerance
            ? Passed(expectation, $"the dimension reads back {Mm(read)} mm")
            : Failed(expectation, $"the dimension reads back {Mm(read)} mm, not the {Mm(asked)} mm the model measures");
    }

    private static ExpectationVerdict NoteText(
        Vellafen.Drawings.Contracts.Program.OpExpectation expectation, ToolReceipt receipt)
    {
        if (expectation.Text is not { } asked)
        {
            return Unmeasured(expectation, "the expectation names no text");
        }

        if (receipt.Note?.Text is not { } read)
        {
            return Unmeasured(expectation, "the receipt carries no note text");
        }

        // Compared trimmed at both ends, and case-sensitively.
        return string.Equals(read.Trim(), asked.Trim(), StringComparison.Ordinal)
            ? Passed(expectation, $"the note reads \"{read.Trim()}\"")
            : Failed(expectation, $"the note reads \"{read.Trim()}\", not \"{asked.Trim()}\"");
    }

    private static ExpectationVerdict AnnotationAdded(
        Vellafen.Drawings.Contracts.Program.OpExpectation expectation, ToolReceipt receipt)
    {
        // Created entities, a note and a dimension each count as an added annotation.
        var required = expectation.AtLeast ?? 1;
        // Each created entity counts once, plus one for a note and one for a dimension. A receipt
        // with two created entities and a dimension counts 3.
        var added = receipt.Created.Count + (receipt.Note is null ? 0 : 1) + (receipt.Dimension is null ? 0 : 1);
        if (added >= required)
        {
            return Passed(expectation, $"the receipt names {added} annotation(s)");
        }

        // A short count with changes reported is unmeasured rather than failed, because the
        // receipt cannot name what those changes were. Only a receipt reporting no change at all
        // fails.
        return receipt.Changed.Count > 0
            ? Unmeasured(expectation, "the sheet changed but the receipt names no annotation, so the count cannot be read from it")
            : Failed(expectation, "the receipt names nothing added and nothing changed");
    }

    private static double Squared(double value) => value * value;

    private static string Mm(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    private static ExpectationVerdict Passed(Vellafen.Drawings.Contracts.Program.OpExpectation expectation, string evidence) =>
        new(expectation.Kind, ExpectationOutcome.Passed, expectation.Describe() + " — " + evidence);

    private static ExpectationVerdict Failed(Vellafen.Drawings.Contracts.Program.OpExpectation expectation, string evidence) =>
        new(expectation.Kind, ExpectationOutcome.Failed, expectation.Describe() + " — " + evidence);

    private static ExpectationVerdict Unmeasured(Vellafen.Drawings.Contracts.Program.OpExpectation expectation, string evidence) =>
        new(expectation.Kind, ExpectationOutcome.Unmeasured, expectation.Describe() + " — " + evidence);
}

/// <summary>
/// Adapts an existing free-form edit tool to the structured request/result contract, without rewriting it.
/// </summary>
/// <remarks>
/// These edits resolve their targets from free text rather than a concrete handle, so they declare no
/// precondition, and their result is turned into a receipt as it stands.
/// </remarks>
internal sealed class LegacyEditTool : IDrawingTool
{
    private readonly Func<ToolContext, DrawingEditRequest, DrawingEditResult> _body;

    public LegacyEditTool(ToolSpec spec, Func<ToolContext, DrawingEditRequest, DrawingEditResult> body)
    {
        Spec = spec;
        _body = body;
    }

    public ToolSpec Spec { get; }

    /// <summary>
    /// No precondition is declared, so every request reaches execution. Any refusal has to come
    /// from the body's own result.
    /// </summary>
    public string? Precondition(ToolContext context, DrawingEditRequest request) => null;

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        // The time measured covers only the wrapped body and its conversion, not any precondition
        // or verification.
        var stopwatch = Stopwatch.StartNew();
        return ToolReceipt.FromEditResult(_body(context, request), stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// This matches the interface default: the receipt comes back unchanged, with no independent
    /// read of the sheet.
    /// </summary>
    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt) => receipt;
}
