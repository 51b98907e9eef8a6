using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Replicates the reference's weld symbols, one per element, each placed on the sheet or view that
/// carries it.
///
/// Insert-then-set: InsertWeldSymbol3 creates the symbol — with no leader at all on a selected sheet —
/// and the text, the contour, and the flags are set on it afterwards.
///
/// Where no attachment resolved, the symbol joins an edge picked at its recorded leader tip.
/// </summary>
internal static class ReplicaWelds
{
    private const string Phase = "welds";
    private const string TextTypePrefix = "swWeld";
    private const string ElementPrefix = "weld";
    private const int OneBased = 1;
    private const bool ProcessShown = true, ProcessUnboxed = false;
    private const string SheetSelectType = "SHEET";
    private const string OnTheSheetAlone = "the sheet, without a leader of its own";

    // The operand picked at the leader tip when no attachment resolved.
    private static readonly DdmAttachment UnnamedEdge = new() { Kind = "edge" };

    private readonly record struct Side(string Name, bool Top, swWeldSymbolTextTypes_e Left, swWeldSymbolTextTypes_e Symbol,
        swWeldSymbolTextTypes_e Right, swWeldSymbolTextTypes_e Stagger);

    private static readonly Side Above = new("above", true,
        swWeldSymbolTextTypes_e.swWeldLeftTextAbove, swWeldSymbolTextTypes_e.swWeldSymbolTextAbove,
        swWeldSymbolTextTypes_e.swWeldRightTextAbove, swWeldSymbolTextTypes_e.swWeldStaggerTextAbove);
    private static readonly Side Below = new("below", false,
        swWeldSymbolTextTypes_e.swWeldLeftTextBelow, swWeldSymbolTextTypes_e.swWeldSymbolTextBelow,
        swWeldSymbolTextTypes_e.swWeldRightTextBelow, swWeldSymbolTextTypes_e.swWeldStaggerTextBelow);

    /// <summary>One element per weld symbol the reference shows, each in the sheet or view the sidecar tied it to.</summary>
    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet)
    {
        var owners = ReplicaContext.OwnersOn(reference, sheet);
        return reference.Annotations.WeldSymbols
            .Where(weld => owners.Contains(weld.OwnerView))
            .Select((weld, ordinal) =>
            {
                // The ordinal counts only the welds kept by the owner filter, so numbering is per
                // sheet, starting at 1.
                var element = $"{ElementPrefix} {ordinal + OneBased} '{ReplicaAnnotations.Excerpt(string.Join(" ", weld.Texts.Values))}' in '{weld.OwnerView}'";
                // An element that ReplicaUnshown reports takes the place of the replica; otherwise
                // one weld action is queued.
                return ReplicaUnshown.Element(Phase, element, weld.Why())
                    ?? new ReplicaElement(Phase, element, context => Weld(context, weld, element), 1);
            });
    }

    private static void Weld(ReplicaContext context, WeldSymbolInfo reference, string element)
    {
        // The owner is matched against the sheet id ignoring case; any other owner is treated as a
        // view name.
        var onSheet = string.Equals(reference.OwnerView, context.Sheet.Id, StringComparison.OrdinalIgnoreCase);
        using var host = onSheet ? ReplicaAnnotations.OnTheSheet(context) : ReplicaAnnotations.InView(context, reference.OwnerView);
        if (host.Refusal is { } refused) { context.Log.Missed(Phase, element, refused); return; }

        // A null attachment list is treated as empty, which leads to the leaderless path when no
        // tip is recorded.
        var attachments = reference.Attachments ?? [];
        var unnamed = attachments.Select(ReplicaEntities.UnnamedLeader).OfType<string>().ToList();
        // A sheet weld with nothing to join goes on the selected sheet, without a leader.
        var leaderless = onSheet && IsLeaderless(reference, attachments);
        var problem = leaderless ? SelectTheSheet(context) : null;
        if (problem != null) { context.Log.Missed(Phase, element, problem); return; }

        // The attachments are selected in the view; on the sheet the first resolved one is picked at the leader tip.
        var selection = leaderless
            ? ReplicaSelection.Unpicked(unnamed)
            : host.View is { } view
                ? ReplicaEntities.SelectAll(context, view, attachments, reference.LeaderTipM, attachments.Count)
                : Tipped(context, reference.LeaderTipM, attachments, unnamed);
        var how = leaderless ? OnTheSheetAlone : selection.How;
        // In a view, insertion goes through ReplicaAnnotations.Insert with the selection; on the
        // sheet the selection made just before is what InsertWeldSymbol3 uses.
        var symbol = host.View is { } inView
            ? ReplicaAnnotations.Insert(context, inView, selection, () => context.Doc.InsertWeldSymbol3() as IWeldSymbol)
            : context.Doc.InsertWeldSymbol3() as IWeldSymbol;
        if (symbol is null)
        {
            // The insert failure is logged together with every selection gap, so the cause is
            // visible in the one log entry.
            context.Log.Missed(Phase, element, string.Join("; ", selection.Gaps.Prepend($"InsertWeldSymbol3 returned no symbol on {how}")));
            return;
        }

        var problems = new List<string>(selection.Gaps);
        // Above is written before Below, and each failing side adds its own problem without
        // stopping the others.
        Write(symbol, reference, Above, reference.ContourAbove, problems);
        Write(symbol, reference, Below, reference.ContourBelow, problems);
        Flags(symbol, reference, problems);

        // The symbol's position, then its multi-jog leaders when leaderless, or a check on its leader count.
        var annotation = ComRead.Attempt("IWeldSymbol.GetAnnotation", () => symbol.GetAnnotation() as IAnnotation).Value;
        // The position is set before the leaders are replayed or counted, because both act on the
        // same annotation.
        if (ReplicaAnnotations.Place(annotation, reference.Position) is { } shortfall) problems.Add(shortfall);
        // Only a leaderless symbol gets its multi-jog leaders replayed; a symbol attached through
        // a selection is checked for as many leaders as there are attachments instead.
        if (leaderless) problems.AddRange(ReplicaMultiJogLeaders.Replay(context, annotation, reference.MultiJogLeaders));
        else if (ReplicaAnnotations.LeaderShortfall(annotation, attachments.Count) is { } shortLeader) problems.Add(shortLeader);

        context.Log.Outcome(Phase, element, $"on {how}", problems);
    }

    /// <summary>
    /// Whether the reference's weld goes on without a leader: no attachment resolved, and either no
    /// leader tip is recorded or there are attachments, none of which could be used.
    /// </summary>
    private static bool IsLeaderless(WeldSymbolInfo reference, List<DdmAttachment> attachments) =>
        !attachments.Exists(a => a.Resolved) && (reference.LeaderTipM is null || attachments.Count > 0);

    /// <summary>
    /// Selects the current sheet by name, for InsertWeldSymbol3's no-leader path. Nothing else is
    /// selected first. A name that cannot be read, or a sheet that cannot be selected, is a miss.
    /// </summary>
    private static string? SelectTheSheet(ReplicaContext context)
    {
        // The selection is cleared first so that the sheet is the only selected entity when
        // InsertWeldSymbol3 runs, since the weld is inserted without a leader only on a selected
        // sheet.
        context.Doc.ClearSelection2(true);
        var read = ComRead.Attempt("ISheet.GetName", () => (context.Drawing.GetCurrentSheet() as ISheet)?.GetName());
        var name = Supplied.Text(read.Value);
        if (name is null)
            return $"the sheet's name could not be read ({read.Describe()}), and InsertWeldSymbol3 inserts a weld without a leader only on a selected sheet";
        var selected = ReplicaEntities.SelectByName(context, name, SheetSelectType);
        return selected.ValueOr(false) ? null
            : $"sheet '{name}' could not be selected ({selected.WhyFalse()}), and InsertWeldSymbol3 inserts a weld without a leader only on a selected sheet";
    }

    /// <summary>
    /// Picks the first resolved attachment — or an edge, where none resolved — at the reference's
    /// leader tip, with nothing else selected.
    /// </summary>
    private static ReplicaSelection Tipped(ReplicaContext context, double[]? tip, List<DdmAttachment> attachments, IReadOnlyList<string> unnamed)
    {
        // Clearing first keeps earlier selections from becoming extra leader targets, so the
        // single picked operand is the only selection.
        context.Doc.ClearSelection2(true);
        // Only the first resolved attachment is used on the sheet; the others are not selected,
        // and the leader count is checked against all attachments afterwards.
        var operand = attachments.Find(a => a.Resolved) ?? UnnamedEdge;
        // The tip needs at least an X and a Y; a shorter or absent tip skips the pick and records
        // why through NotAtTheTip.
        if (tip is { Length: >= 2 } && ReplicaEntities.PickAt(context, null, operand, null, new[] { tip }) is { } picked)
            return new ReplicaSelection([picked], [.. unnamed.Append(ReplicaEntities.Approximated(operand, picked)).OfType<string>()]);
        return ReplicaSelection.Unpicked([.. unnamed, NotAtTheTip(operand, tip)]);
    }

    private static string NotAtTheTip(DdmAttachment operand, double[]? tip)
    {
        var what = ReferenceEquals(operand, UnnamedEdge) ? "an edge" : $"the {ReplicaEntities.Describe(operand)}";
        return tip is { Length: >= 2 } ? $"{what} was not found at the reference's leader tip" : $"the reference records no leader tip to find {what} at";
    }

    private static void Write(IWeldSymbol weld, WeldSymbolInfo reference, Side side, string contourName, List<string> problems)
    {
        var contour = SwEnumNames.ValueOf<swWeldSymbolContourTypes_e>(contourName);
        // A side is skipped only when all four of its texts are empty and its contour name is
        // unknown; otherwise SetText runs with empty strings for missing texts, and 1 stands in as
        // the contour when the name did not map.
        if ((new[] { side.Left, side.Symbol, side.Right, side.Stagger }.All(type => TextOf(reference, type) is not { Length: > 0 }))
            && contour is null)
            return;
        var result = ComRead.Attempt("IWeldSymbol.SetText",
            () => weld.SetText(side.Top, TextOf(reference, side.Left) ?? "", TextOf(reference, side.Symbol) ?? "", TextOf(reference, side.Right) ?? "",
                TextOf(reference, side.Stagger) ?? "", contour ?? 1));
        if (!result.ValueOr(false)) problems.Add($"the {side.Name} side could not be written ({result.WhyFalse()})");
    }

    private static void Flags(IWeldSymbol weld, WeldSymbolInfo reference, List<string> problems)
    {
        // Symmetric and field flags are set only when their names map to SDK values; an unknown
        // name is skipped without a problem entry.
        if (SwEnumNames.ValueOf<swWeldSymbolSymmetric_e>(reference.Symmetric) is { } symmetric)
            Set("IWeldSymbol.SetSymmetric", () => weld.SetSymmetric(symmetric), $"{(swWeldSymbolSymmetric_e)symmetric}", problems);
        if (SwEnumNames.ValueOf<swWeldSymbolField_e>(reference.FieldWeld) is { } field)
            Set("IWeldSymbol.SetFieldWeld", () => weld.SetFieldWeld(field), $"{(swWeldSymbolField_e)field}", problems);
        // Peripheral and stagger are only ever set to true; false or null leaves the inserted
        // symbol's defaults.
        if (reference.Peripheral == true) Set("IWeldSymbol.SetPeripheral", () => weld.SetPeripheral(true), "peripheral", problems);
        if (reference.Staggered == true) Set("IWeldSymbol.SetStagger", () => weld.SetStagger(true), "stagger", problems);
        // Process text is set only when it is present and not empty, as shown and without a box.
        if (TextOf(reference, swWeldSymbolTextTypes_e.swWeldProcessText) is { } process)
            Set("IWeldSymbol.SetProcess", () => weld.SetProcess(ProcessShown, process, ProcessUnboxed), "the process text", problems);
    }

    private static void Set(string member, Func<bool> set, string what, List<string> problems)
    {
        var result = ComRead.Attempt(member, set);
        if (!result.ValueOr(false)) problems.Add($"{member} would not take {what} ({result.WhyFalse()})");
    }

    /// <summary>
    /// The reference's text for a line, keyed by the SDK constant's token with the "swWeld" prefix.
    /// </summary>
    private static string? TextOf(WeldSymbolInfo reference, swWeldSymbolTextTypes_e type) =>
        reference.Texts.TryGetValue(SwEnumNames.Token<swWeldSymbolTextTypes_e>((int)type, TextTypePrefix), out var text) ? Supplied.Text(text) : null;
}
