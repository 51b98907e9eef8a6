/*
 * Narrows a drawing document model to one sheet's content, working on a model rebuilt through
 * DdmJson from the reference so the removals act on the result. Only keeps just the chosen sheet
 * and its views, dimensions, notes, tables and title-block cells. EveryViewWithTheSheetContentOf
 * keeps every view and dimension, and filters only content that no view owns. Both filter
 * annotations by owner, not by sheet, through KeepOwnedBy with an owner set like the one OwnersOn
 * builds.
 */
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

public static class DdmSheetScope
{
    public static DrawingDocumentModel Only(DrawingDocumentModel reference, string sheetId)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Sheet ids compare ordinally, and an unknown id throws before any copy is made.
        var sheet = reference.Sheets.FirstOrDefault(candidate => OnSheet(candidate.Id, sheetId))
            ?? throw new ArgumentException($"'{reference.File}' has no sheet '{sheetId}'", nameof(sheetId));
        var model = DdmJson.Deserialize(DdmJson.Serialize(reference));
        var owners = OwnersOn(model, sheet.Id);
        model.ActiveSheet = sheet.Id;
        model.Sheets.RemoveAll(candidate => !OnSheet(candidate.Id, sheetId));
        model.Views.RemoveAll(view => !OnSheet(view.Sheet, sheetId));
        model.Dimensions.RemoveAll(dimension => !OnSheet(dimension.Sheet, sheetId));
        model.SheetOwnedDimensions.RemoveAll(dimension => !OnSheet(dimension.Sheet, sheetId));
        model.Notes.RemoveAll(note => !OnSheet(note.Sheet, sheetId));
        model.Tables.RemoveAll(table => !OnSheet(table.Sheet, sheetId));
        model.TitleBlock.Cells.RemoveAll(cell => !OnSheet(cell.Sheet, sheetId));
        KeepOwnedBy(model.Annotations, owners);
        return model;
    }

    public static DrawingDocumentModel EveryViewWithTheSheetContentOf(DrawingDocumentModel reference, string sheetId)
    {
        ArgumentNullException.ThrowIfNull(reference);
        var model = DdmJson.Deserialize(DdmJson.Serialize(reference));
        // Every view name counts as an owner, so annotations of views on any sheet survive, as do
        // those owned by the sheet id.
        var owners = model.Views.Select(view => view.Name)
            .Append(sheetId)
            .ToHashSet(StringComparer.Ordinal);
        // Notes and tables that name an owner view are kept whatever their sheet.
        model.Notes.RemoveAll(note => note.OwnerView is null && !OnSheet(note.Sheet, sheetId));
        model.Tables.RemoveAll(table => table.OwnerView is null && !OnSheet(table.Sheet, sheetId));
        model.SheetOwnedDimensions.RemoveAll(dimension => !OnSheet(dimension.Sheet, sheetId));
        model.TitleBlock.Cells.RemoveAll(cell => !OnSheet(cell.Sheet, sheetId));
        KeepOwnedBy(model.Annotations, owners.ToReadOnlySet());
        return model;
    }

    public static IReadOnlySet<string> OwnersOn(DrawingDocumentModel reference, string sheetId)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // The sheet id joins the view names so annotations owned by the sheet itself are kept.
        return reference.Views
            .Where(view => OnSheet(view.Sheet, sheetId))
            .Select(view => view.Name)
            .Append(sheetId)
            .ToHashSet(StringComparer.Ordinal).ToReadOnlySet();
    }

    static void KeepOwnedBy(DdmAnnotationFamilies families, IReadOnlySet<string> owners)
    {
        // Returns true, and so removes the item, when the owner view is null or not in the set.
        bool ownedByView(string? owner) => owner is null || !owners.Contains(owner);
        families.GeometricTolerances.RemoveAll(item => ownedByView(item.OwnerView));
        families.DatumTags.RemoveAll(item => ownedByView(item.OwnerView));
        families.DatumTargets.RemoveAll(item => ownedByView(item.OwnerView));
        families.DatumOrigins.RemoveAll(item => ownedByView(item.OwnerView));
        families.SurfaceFinishes.RemoveAll(item => ownedByView(item.OwnerView));
        families.WeldSymbols.RemoveAll(item => ownedByView(item.OwnerView));
        families.CenterLines.RemoveAll(item => ownedByView(item.OwnerView));
        families.CenterMarkStyles.RemoveAll(item => ownedByView(item.OwnerView));
        families.HatchStyles.RemoveAll(item => ownedByView(item.OwnerView));
        families.Symbols.RemoveAll(item => ownedByView(item.OwnerView));
    }

    /// <summary>
    /// Case-sensitive, and a null sheet never matches a non-null id.
    /// </summary>
    static bool OnSheet(string? sheet, string sheetId) => string.Equals(sheet, sheetId, StringComparison.Ordinal);
}
