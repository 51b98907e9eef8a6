using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;

namespace Vellafen.Drawings.Execution.Ops;

/// <summary>
/// What <c>ops.json</c> claims about the finished drawing; every field optional, absent one not checked.
/// </summary>
/// <param name="LeaderNotesAttached">How many <c>add_leader_note</c> ops must read their attachment back.</param>
/// <param name="BomRows">Item numbers the BOM table's first column must carry.</param>
/// <param name="BomColumns">Titles the BOM's header row must carry.</param>
public sealed record OpsExpectation(
    int? LeaderNotesAttached,
    IReadOnlyList<string> BomRows,
    IReadOnlyList<string> BomColumns,
    IReadOnlyList<string> AllowIncomplete,
    int? Refusals)
{
    /// <summary>
    /// A single shared empty array serves as the "no failures" result and as the empty lists of
    /// None.
    /// </summary>
    private static readonly string[] Nothing = Array.Empty<string>();

    /// <summary>The empty expectation — checks nothing.</summary>
    public static OpsExpectation None { get; } = new(null, Nothing, Nothing, Nothing, null);

    public const string LeaderNotesAttachedField = "leaderNotesAttached";
    public const string RefusalsField = "refusals";
    public const string BomRowsField = "bomRows";
    public const string BomColumnsField = "bomColumns";
    public const string AllowIncompleteField = "allowIncomplete";

    /// <summary>
    /// Whether this op's outcome is what the file asked for. A refusal passes when the file gives a refusal
    /// count, an incomplete op when the file allows it for that tool, and an optional op refused is skipped by design.
    /// </summary>
    public bool Accepts(OpOutcome outcome)
    {
        if (outcome.Receipt.Status == ToolStatus.Ok || SkippedByDesign(outcome))
        {
            return true;
        }

        // && binds tighter than ||, so this reads as (a refusal with a refusal count given) or (an
        // incomplete op whose tool is listed in AllowIncomplete). A refusal passes here whatever
        // the count; CheckReceipts compares the total afterwards.
        return Refusals.HasValue && outcome.Receipt.Status == ToolStatus.Refused
            || outcome.Receipt.Status == ToolStatus.Incomplete
                && AllowIncomplete.Contains(outcome.Op.Tool, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An optional op whose toolbox refused it never ran, so it is not a missed expectation.
    /// </summary>
    public static bool SkippedByDesign(OpOutcome outcome) =>
        outcome.Op.Optional && outcome.Receipt.Status == ToolStatus.Refused;

    /// <summary>Expectations no single receipt decides: agreement between receipts and on the sheet.</summary>
    public IReadOnlyList<string> CheckReceipts(IReadOnlyList<OpOutcome> outcomes)
    {
        var failures = new List<string>();

        if (Refusals is int expected)
        {
            // Optional ops refused by design are left out, so the expected count covers only
            // refusals the file has to account for. With three refusals, one of them an optional
            // op, the count compared is 2.
            var refused = outcomes.Count(outcome =>
                outcome.Receipt.Status == ToolStatus.Refused && !SkippedByDesign(outcome));
            if (refused != expected)
            {
                failures.Add(
                    $"{RefusalsField}: the toolbox refused {refused} op(s), not the {expected} this file says "
                    + "the sheet cannot carry — read the refusal codes above");
            }
        }

        failures.AddRange(CheckLeaderNotes(outcomes));
        return failures;
    }

    private IReadOnlyList<string> CheckLeaderNotes(IReadOnlyList<OpOutcome> outcomes)
    {
        if (LeaderNotesAttached is not int expected)
        {
            return Nothing;
        }

        var leaderNotes = outcomes.Where(outcome =>
            string.Equals(outcome.Op.Tool, "add_leader_note", StringComparison.OrdinalIgnoreCase)).ToList();

        // Only Ok counts as attached. A note whose attachment does not read back comes back
        // Unverified, and the message says so.
        var attached = leaderNotes.Count(outcome => outcome.Receipt.Status == ToolStatus.Ok);
        return attached == expected
            ? Nothing
            : new[]
            {
                $"{LeaderNotesAttachedField}: {attached} of {leaderNotes.Count} add_leader_note op(s) "
                    + $"read an attachment back, not {expected} — a leader note whose attachment does not re-read comes "
                    + $"back {ToolStatus.Unverified}, never {ToolStatus.Ok}",
            };
    }

    /// <summary>Expectations the drawing decides. The drawing must be the active sheet's.</summary>
    public IReadOnlyList<string> CheckDrawing(
        SolidWorks.Interop.sldworks.IDrawingDoc drawing,
        IReadOnlyList<OpOutcome> outcomes)
    {
        // The sheet is read only when a BOM expectation is set. Without one, a sheet that has no
        // BOM adds no failure.
        if (BomRows.Count == 0 && BomColumns.Count == 0)
        {
            return Nothing;
        }

        var failures = new List<string>();
        var bom = BomTableWriter.FindOnCurrentSheet(drawing);
        if (bom is null)
        {
            failures.Add($"{BomRowsField}/{BomColumnsField}: the active sheet carries no BOM to read back");
            return failures;
        }

        // The name check runs first but does not stop the column and row checks, so a wrongly
        // named table also reports what was read off it.
        CheckTheProgramBuiltIt(bom, outcomes, failures);
        if (BomColumns.Count > 0)
        {
            CheckColumns(bom, failures);
        }

        if (BomRows.Count > 0)
        {
            CheckRows(bom, failures);
        }

        return failures;
    }

    /// <summary>
    /// The BOM on the sheet must be the one an <c>add_bom_table</c> op named. Without the name a sheet
    /// whose own template carried a table would let this check pass while the program built none.
    /// </summary>
    private static void CheckTheProgramBuiltIt(
        SolidWorks.Interop.sldworks.IBomTableAnnotation bom,
        IReadOnlyList<OpOutcome> outcomes,
        IList<string> failures)
    {
        var built = outcomes.Where(outcome =>
            string.Equals(outcome.Op.Tool, "add_bom_table", StringComparison.OrdinalIgnoreCase)).ToList();
        // When no add_bom_table op ran, the table is accepted as found, so a BOM carried in by the
        // template can satisfy the row and column checks.
        if (built.Count == 0)
        {
            return;
        }

        // The first add_bom_table receipt that yields a "bom" table name wins. Later named tables
        // are never compared against the sheet.
        var named = built.SelectMany(outcome => outcome.Receipt.Created)
            .Select(handle => ToolHandles.TableName(handle, "bom"))
            .FirstOrDefault(name => name is not null);
        if (named is null)
        {
            failures.Add(
                $"{BomRowsField}/{BomColumnsField}: no add_bom_table op created a named table, so "
                + "the BOM read back cannot be shown to be the one this program built rather than one the "
                + "sheet already carried");
            return;
        }

        var read = BomTableReader.Name(bom);
        if (!Same(read, named))
        {
            failures.Add(
                $"{BomRowsField}/{BomColumnsField}: the BOM on the sheet is "
                + $"'{(read.Length == 0 ? "unnamed" : read)}', not the '{named}' that add_bom_table created "
                + "— the rows below would be read off the wrong table");
        }
    }

    private void CheckColumns(SolidWorks.Interop.sldworks.IBomTableAnnotation bom, IList<string> failures)
    {
        var headers = BomTableReader.HeaderTitles(bom);
        // A header that cannot be read yields a single failure that says why, and the per-title
        // check is skipped.
        if (headers.Value is not { } titles)
        {
            failures.Add($"{BomColumnsField}: {headers.Describe()}");
            return;
        }

        // Only containment is checked, so extra header columns and column order never fail. Titles
        // match after trimming, ignoring case.
        var missing = BomColumns.Where(title => !titles.Any(read => Same(read, title))).ToList();
        if (missing.Count > 0)
        {
            failures.Add($"{BomColumnsField}: [{Listed(missing)}] not in the header [{Listed(titles)}]");
        }
    }

    private void CheckRows(SolidWorks.Interop.sldworks.IBomTableAnnotation bom, IList<string> failures)
    {
        var first = BomTableReader.ItemNumbers(bom);
        if (first.Value is not { } numbers)
        {
            failures.Add($"{BomRowsField}: {first.Describe()}");
            return;
        }

        // As with columns, extra item numbers on the sheet and row order are ignored. "1 " matches
        // "1", but "01" does not match "1".
        var missing = BomRows.Where(row => !numbers.Any(read => Same(read, row))).ToList();
        if (missing.Count > 0)
        {
            failures.Add(
                $"{BomRowsField}: item number(s) [{Listed(missing)}] are not in the BOM's first column "
                + $"[{Listed(numbers)}]");
        }
    }

    /// <summary>
    /// Both sides are trimmed, because whitespace in cells read back from the sheet would otherwise
    /// fail a match that looks equal.
    /// </summary>
    private static bool Same(string read, string expected) =>
        string.Equals(read.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string Listed(IEnumerable<string> values) => string.Join(", ", values);
}

/// <summary>One op as <c>ops.json</c> names it, plus the request the composer actually filed.</summary>
public sealed record ComposedOp(
    int Index,
    string Tool,
    string Mode,
    bool Optional,
    string Arguments,
    DrawingEditRequest Request);

/// <summary>One filed op and the toolbox's receipt for it.</summary>
public sealed record OpOutcome(ComposedOp Op, ToolReceipt Receipt);

/// <summary>A validated program: the file the sheet resolves to, the ops, and the expectation.</summary>
public sealed record OpsProgram(string DrawingPath, IReadOnlyList<ComposedOp> Ops, OpsExpectation Expect);
