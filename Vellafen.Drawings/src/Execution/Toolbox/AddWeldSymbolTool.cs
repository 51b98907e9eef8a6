using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// <c>add_weld_symbol</c> — a welding symbol whose leader attaches to an edge of one view: the
/// weld‑type glyph (the request's free‑form <c>weld_symbol</c> text), the weld size left of it and
/// the pitch/length right of it, above and/or below the reference line.
///
/// On an assembly view the edge is resolved through the component the view shows. Each side the
/// request writes is set with <c>SetText</c>; verification reads the texts back by index
/// (1–3 above: size, symbol, text; 5–7 below), then the symmetric and field‑weld flags, then
/// what the symbol's annotation is attached to.
/// </summary>
internal sealed class AddWeldSymbolTool : IDrawingTool
{
    public ToolSpec Spec { get; } = new(
        Tool,
        "Add a welding symbol whose leader attaches to an edge of ONE view: the weld-type symbol, " +
        "the size left of it and the length/pitch note right of it, above and/or below the " +
        "reference line. On an assembly view name the component or send an entityId from " +
        "list_entities for the exact edge.",
        ToolCategory.Annotation,
        EditToolKind.Annotation,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        ["WeldSymbolInsert"],
        20_000,
        Undo: ToolUndo.DeleteCreated);

    private const string Tool = "add_weld_symbol";

    private const string NoStagger = "";
    private const int NoContour = 0;

    private static readonly string[] Nothing = [];

    private static readonly string[] Members =
    [
        // The edge is chosen by picking it — the only place a leader's attachment can come from.
        "IView.GetVisibleEntities2", "IEntity.Select4", "IModelDoc2.InsertWeldSymbol3",
        // The texts are written with this call.
        "IWeldSymbol.SetText",
    ];

    private const string Above = "above";
    private const string Below = "below";

    private readonly record struct WeldSide(bool IsAbove, string? Size, string? Text)
    {
        public bool IsAbove { get; init; } = IsAbove;
        public string? Size { get; init; } = Size;
        public string? Text { get; init; } = Text;
        public bool Written => Size is not null || Text is not null;
        public string Label => IsAbove ? Above : Below;

        // GetText's indices of this side's size, symbol and text.
        public (int Size, int Symbol, int Text) TextIndices =>
            IsAbove ? (1, 2, 3) : (5, 6, 7);
    }

    /// <summary>
    /// Passed to both attachment resolution and component lookup, so that Precondition, Execute and
    /// Verify all resolve the edge and the view in the same way.
    /// </summary>
    private const bool TheWeldNamesItsInstance = false;

    public string Precondition(ToolContext context, DrawingEditRequest request) =>
        EntityAttachment.Resolve(
            context.Drawing, Tool, request, TheWeldNamesItsInstance,
            ViewShowing.TheComponent(context, Tool, request, TheWeldNamesItsInstance)).Refusal;

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var component = ViewShowing.TheComponent(context, Tool, request, TheWeldNamesItsInstance);
        using var held = EntityAttachment.Select(context, Tool, request, Members, watch, TheWeldNamesItsInstance, component);
        // The selection stays held, and is disposed, until Execute returns, so InsertWeldSymbol3
        // below still sees the picked edge as selected.
        if (held.Stop is { } stopped) return stopped;

        var entity = held.Edge;
        var warnings = held.Warnings;
        // The component may be drawn in a different view from the one requested; the symbol is
        // still placed and the move is passed on only as a warning.
        var moved = ViewShowing.MovedFrom(request.ViewName, component, Tool, request.Component);
        if (moved is not null)
            warnings.Add(moved + " — a weld symbol names the joint it points at, wherever that joint is drawn");

        // A leader needs something to point at: this leaves it pointing at the selected entity.
        if (context.Doc.InsertWeldSymbol3() is not IWeldSymbol weld)
            return ToolReceipt.Failed($"{Tool}: InsertWeldSymbol3 returned no symbol for the selected edge {entity.Id}",
                watch.ElapsedMilliseconds, Members);

        // A missing weld_symbol becomes "", which is what SetText writes and what Verify expects
        // to read back at the symbol index.
        var weldSymbol = Supplied.Text(request.WeldSymbol) ?? "";
        foreach (var side in Sides(request))
        {
            var (indexSize, indexSymbol, indexText) = side.TextIndices;
            // The same weld-type symbol text is written on every side this loop visits; NoStagger
            // and NoContour keep the stagger text empty and the contour at 0 whatever the request
            // says.
            var set = ComRead.Attempt("IWeldSymbol.SetText", () => weld.SetText(side.IsAbove, side.Size ?? "", weldSymbol, side.Text ?? "", NoStagger, NoContour));
            // A failed SetText leaves only a warning, because the symbol is already placed; the
            // gap is reported later by Verify as a mismatch on that side's indices.
            if (!set.ValueOr(false))
                warnings.Add($"{Tool}: the {side.Label} side of the symbol could not be written " +
                             $"({set.WhyFalse()}) — GetText({indexSize}) will read back empty");
        }

        // Flags are set only when the request sets them to true; false or null leaves whatever
        // InsertWeldSymbol3 produced, and Verify checks only the flags that were set here.
        if (request.WeldSymmetric == true)
            Flag("IWeldSymbol.SetSymmetric", () => weld.SetSymmetric(1), "symmetric", warnings);
        if (request.WeldFieldWeld == true)
            Flag("IWeldSymbol.SetFieldWeld", () => weld.SetFieldWeld(2), "the field-weld flag", warnings);

        var note = ComRead.Attempt("IWeldSymbol.GetAnnotation", () => weld.GetAnnotation() as IAnnotation);
        var described = Describe(request);
        // The symbol already exists on the sheet at this point, so the result is Incomplete and
        // not Failed: without an annotation there is no name to put on the receipt, so Created
        // stays empty and Verify has nothing to look up.
        if (note.Value is not { } annotation)
            return new ToolReceipt(ToolStatus.Incomplete,
                $"added weld symbol {described} on {EntityAttachment.Describe(entity)} in '{component}' — its " +
                $"annotation could not be read ({note.Describe()}), so nothing can address it later",
                Nothing, ["sheet:active"],
                Warnings: warnings, Unmeasured: [note.Describe()], ComMembers: Members,
                ElapsedMs: watch.ElapsedMilliseconds);

        var readName = ComRead.Attempt("IAnnotation.GetName", () => Supplied.Text(annotation.GetName()));
        // Supplied.Text turns a name that cannot be used into null, which is handled here the same
        // way as an unreadable annotation.
        if (readName.Value is not { } symbolId)
            return new ToolReceipt(ToolStatus.Incomplete,
                $"added weld symbol {described} on {EntityAttachment.Describe(entity)} in '{component}' — its " +
                $"name could not be read ({readName.Describe()}), so nothing can address it later",
                Nothing, ["sheet:active"],
                Warnings: warnings, Unmeasured: [readName.Describe()], ComMembers: Members,
                ElapsedMs: watch.ElapsedMilliseconds);

        return ToolReceipt.Ok(
            ToolHandles.Symbol(symbolId),
            $"added weld symbol {described} on {EntityAttachment.Describe(entity)} in '{component}'",
            watch.ElapsedMilliseconds) with { Warnings = warnings, ComMembers = Members };
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // The instance this call made, named by what InsertWeldSymbol3 reported making (the handle on
        // the receipt) — never "a weld symbol on the sheet".
        var name = receipt.Created.Select(ToolHandles.SymbolName).FirstOrDefault(n => n is not null);
        if (name is null)
            return receipt.Unverified("the weld symbol has no readable name, so its texts could not be re-read");

        var what = $"weld symbol '{name}'";
        // The view is resolved again the same way Execute resolved it, so Find only looks in the
        // view the symbol was inserted into and not across the whole sheet.
        var component = ViewShowing.TheComponent(context, Tool, request, TheWeldNamesItsInstance);
        var weld = Find(context.Drawing, component, name);
        if (weld is null)
            return receipt.Unverified($"{what} is not in '{component}' after InsertWeldSymbol3 reported it");

        // The texts first, then the flags, then what the symbol is attached to.
        var mismatches = new List<string>();

        foreach (var side in Sides(request))
        {
            var (indexSize, indexSymbol, indexText) = side.TextIndices;
            Compare(weld, indexSize, side.Size ?? "", $"the {side.Label} size", mismatches);
            // The symbol index is checked on each written side, because Execute wrote the
            // request's weld_symbol text on every side in Sides, not only above.
            Compare(weld, indexSymbol, Supplied.Text(request.WeldSymbol) ?? "", $"the {side.Label} symbol", mismatches);
            Compare(weld, indexText, side.Text ?? "", $"the {side.Label} text", mismatches);
        }

        if (request.WeldSymmetric == true)
            CompareFlag(ComRead.Attempt("IWeldSymbol.GetSymmetric", () => weld.GetSymmetric()), 1, "symmetric", mismatches);
        if (request.WeldFieldWeld == true)
            CompareFlag(ComRead.Attempt("IWeldSymbol.GetFieldWeld", () => weld.GetFieldWeld()), 2, "the field-weld flag", mismatches);

        if (mismatches.Count > 0)
            return receipt.Unverified($"{what} reads back with {string.Join("; ", mismatches)}");

        var anchored = ComRead.Attempt("IWeldSymbol.GetAnnotation", () => weld.GetAnnotation() as IAnnotation);
        if (anchored.Value is not { } note)
            return receipt.Unverified($"{what} exposes no annotation ({anchored.Describe()})");

        // The attachment is checked last, only after the texts and flags all matched, so the first
        // reported reason is the earliest difference found.
        var attachment = EntityAttachment.Check(note, context, request, what);
        return attachment.Unverified is { } unverified
            ? receipt.Unverified(unverified)
            : receipt with { Message = $"{receipt.Message} — read back: {attachment.Attached}, {Describe(request)}" };
    }

    // ------------------------------------------------------------- Internals

    private static void Flag(string member, Func<bool> set, string what, List<string> warnings)
    {
        var call = ComRead.Attempt(member, set);
        if (!call.ValueOr(false)) warnings.Add($"{Tool}: {what} could not be set ({call.WhyFalse()})");
    }

    // An empty expected text still has to PROVE the range is empty — a measured, empty reading. A
    // range SolidWorks refused to read is not that, and counts as a mismatch.
    private static void Compare(IWeldSymbol weld, int index, string expected, string what, List<string> mismatches)
    {
        // A null from GetText is read as "", so a side that was written empty still compares equal
        // to an expected "" and is not reported as a mismatch; only a call that failed or was
        // refused leaves the read unmeasured.
        var read = ComRead.Attempt("IWeldSymbol.GetText", () => weld.GetText(index) ?? "");
        if (!read.IsMeasured)
        {
            mismatches.Add($"{what} unread ({read.Describe()})");
            return;
        }
        if (!string.Equals(read.Value, expected, StringComparison.Ordinal))
            mismatches.Add($"{what} reading '{read.Value}', not '{expected}'");
    }

    private static void CompareFlag(ComRead<int> read, int expected, string what, List<string> mismatches)
    {
        if (!read.IsMeasured) { mismatches.Add($"{what} unread ({read.Describe()})"); return; }
        if (read.Value != expected) mismatches.Add($"{what} reading {read.Value}, not {expected}");
    }

    private static IWeldSymbol? Find(IDrawingDoc drawing, string? viewName, string symbolId)
    {
        // A null view name or a view that cannot be found gives null, which Verify reports as "not
        // in the view" rather than throwing.
        if (viewName is null || DrawingDocumentProbe.FindView(drawing, viewName) is not { } view) return null;
        // A failed or non-array GetWeldSymbols read falls back to an empty list, so the symbol is
        // reported as missing.
        var symbols = ComRead.Attempt("IView.GetWeldSymbols", () => view.GetWeldSymbols() as object[]).ValueOr([]);
        // The annotation name is matched case-insensitively, while the texts are compared
        // ordinally in Compare; if several symbols share the name, the first one returned by
        // GetWeldSymbols wins.
        return symbols.OfType<IWeldSymbol>().FirstOrDefault(candidate =>
            string.Equals(NameOf(candidate), symbolId, StringComparison.OrdinalIgnoreCase));
    }

    private static string? NameOf(IWeldSymbol weld)
    {
        if (ComRead.Attempt("IWeldSymbol.GetAnnotation", () => weld.GetAnnotation() as IAnnotation).Value is not { } annotation)
            return null;
        return ComRead.Attempt("IAnnotation.GetName", () => Supplied.Text(annotation.GetName())).Value;
    }

    // The sides the request writes (WeldSide.Written); when it writes neither, the above side
    // alone, so the symbol still carries its weld-type glyph.
    private static IReadOnlyList<WeldSide> Sides(DrawingEditRequest request)
    {
        var above = new WeldSide(IsAbove: true, Supplied.Text(request.WeldSizeAbove), Supplied.Text(request.WeldTextAbove));
        var below = new WeldSide(IsAbove: false, Supplied.Text(request.WeldSizeBelow), Supplied.Text(request.WeldTextBelow));
        var written = new[] { above, below }.Where(side => side.Written).ToList();
        // When neither side has a size or text, only the above side is returned, so an empty
        // request still writes and later verifies the weld-type symbol above the line (indices
        // 1–3), and the below side is never touched.
        return written.Count > 0 ? written : [above];
    }

    private static string Describe(DrawingEditRequest request)
    {
        var parts = Sides(request).Select(side =>
            $"{side.Label} {string.Join(" ", new[] { side.Size, Supplied.Text(request.WeldSymbol), side.Text }.Where(part => part is not null))}")
            .ToList();
        if (request.WeldSymmetric == true) parts.Add("symmetric");
        if (request.WeldFieldWeld == true) parts.Add("field weld");
        return string.Join(", ", parts);
    }
}
