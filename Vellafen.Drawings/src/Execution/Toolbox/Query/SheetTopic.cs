namespace Vellafen.Drawings.Execution.Toolbox.Query;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Reference;

/// <summary>The document and its sheets — the facts the rest of the file is read against.</summary>
/* Units, drafting standard, sheets with their paper, size, scale, projection, format and template, and the title-block fields. */
internal static class SheetTopic
{
    /// <summary>
    /// The document line always comes first, then every sheet, then every title-block field, in
    /// recorded order.
    /// </summary>
    public static IEnumerable<QueryItem> Items(QueryScope scope)
    {
        // Sheets and fields are not filtered by scope here, unlike views.
        yield return Document(scope.Ddm.Document);
        foreach (var sheet in scope.Ddm.Sheets) yield return Sheet(scope, sheet);
        foreach (var cell in scope.Ddm.TitleBlock.Cells) yield return Field(scope, cell);
    }

    /// <summary>The document's own settings: drafting standard, length unit and decimals.</summary>
    static QueryItem Document(DdmDocument document) => new QueryLine("document")
        .With("standard", QueryText.Token(document.DraftingStandard))
        .With("standardName", QueryText.FencedOrAbsent(document.DraftingStandardName))
        .With("units", QueryText.Token(Units(document.LinearUnit)))
        .With("decimals", document.LinearDecimals is { } decimals ? QueryText.Count(decimals) : QueryText.Unread)
        .As(QueryItemKinds.Document);

    /// <summary>
    /// Active is "?" when the active sheet is unknown, so "no" is only ever written when the active
    /// sheet is known.
    /// </summary>
    internal static QueryItem Sheet(QueryScope scope, DdmSheet sheet) => new QueryLine(QueryItemKinds.Sheet, scope.Handles.Of(sheet))
        .With("active", scope.ActiveSheet is null ? QueryText.Unread : QueryText.Flag(sheet.Id == scope.ActiveSheet))
        .With("paper", QueryText.Token(Paper(sheet.PaperSize)))
        .With("size", QueryText.Size(sheet.WidthM, sheet.HeightM))
        .With("scale", Scale(sheet))
        .With("projection", sheet.FirstAngle is { } firstAngle ? DrawingProjections.Of(firstAngle) : QueryText.Unread)
        .With("format", QueryText.Name(sheet.SheetFormatName))
        .With("template", QueryText.Name(sheet.TemplateName is { Length: > 0 } path ? Contracts.ComponentFiles.NameOf(path) : null))
        .With("views", QueryText.Count(scope.Ddm.Views.Count(view => view.Sheet == sheet.Id)))
        .As(QueryItemKinds.Sheet);

    /// <summary>
    /// A field is fenced even when empty, so an empty cell reads as an empty fence rather than "-",
    /// while a missing link reads as "-".
    /// </summary>
    static QueryItem Field(QueryScope scope, DdmTitleBlockCell cell) =>
        scope.OnSheet(new(QueryItemKinds.Field), cell.Sheet)
             .With("at", QueryText.Point(cell.PositionM))
             .With("text", QueryText.Fenced(cell.Text))
             .With("link", QueryText.FencedOrAbsent(cell.LinkedText))
             .As(QueryItemKinds.Field);

    /// <summary>
    /// The vocabulary's canonical token for a recorded linear-unit token, or the token unchanged when the
    /// vocabulary does not recognise it.
    /// </summary>
    static string Units(string recorded)
    {
        // A default result means the recorded token was not recognised; it is then written as
        // recorded.
        var unit = LinearUnitVocabulary.Canonical(recorded);
        return unit == default ? recorded : LinearUnitVocabulary.Token(unit);
    }

    /// <summary>The paper-size name for a recorded paper size, or the recorded value when none matches.</summary>
    static string Paper(string recorded) => DrawingStructureReader.PaperSizeNameOf(recorded) ?? recorded;

    /* The sheet's scale as a ratio, or `?` when either number is missing or the denominator is not positive. */
    static string Scale(DdmSheet sheet) =>
        sheet.ScaleNumerator is { } numerator && sheet.ScaleDenominator is { } denominator && denominator > 0
            ? Drafting.ScaleSheetSolver.Ratio(numerator / denominator)
            : QueryText.Unread;
}
