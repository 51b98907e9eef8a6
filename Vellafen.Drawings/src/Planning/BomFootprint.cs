using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Planning;

public static class BomFootprint
{
    /// <summary>The standard's legibility floor: the smallest scale that keeps the table's text at
    /// the smallest legible character height, never above 1.</summary>
    private static double LegibleScale(FamilyTable table)
    {
        // Capped at 1 so a table whose text is already at or below the legible height never
        // demands enlargement; e.g. 1.8 mm floor over 3.5 mm text gives about 0.51.
        return Math.Min(1.0,
            TableCornerFit.SmallestLegibleCharHeightMetres
            / table.Metres(FamilyClauses.BomTextHeightMm));
    }

    /// <summary>
    /// Where the parts list goes. The default spot reserves a zone from the sheet's origin; any
    /// other corner hangs the list's box from its anchor, clamped to the sheet.
    /// </summary>
    public static SheetFormatCatalog.Zone ReserveAt(
        PartsListCorner home,
        ModelGeometryIndex? geometry,
        string bomType,
        IReadOnlyCollection<string> columns,
        string sheetSize,
        string draftingStandard)
    {
        ArgumentNullException.ThrowIfNull(home);
        // Room is computed for every corner, including the default, so the legibility shrink
        // applies to both branches.
        var (width, height) = Room(home, geometry, bomType, columns, sheetSize, draftingStandard);
        if (home.IsTheDefault)
        {
            // The default zone starts at the sheet origin and adds the same 0.02 and 0.05 margins
            // that Room subtracts when there is no geometry, so both paths reserve the same
            // default zone.
            return new SheetFormatCatalog.Zone(
                0, 0, Math.Min(1.0, 0.02 + width),
                Math.Min(1.0, 0.05 + height));
        }

        // Any other corner hangs its box from the anchor; each edge is then clamped into the 0..1
        // sheet fraction so a large list cannot reserve space off the sheet.
        var zone = home.Corner.BoxHanging(home.AnchorOn(sheetSize), width, height);
        return new SheetFormatCatalog.Zone(Math.Max(0, zone[0]), Math.Max(0, zone[1]), Math.Min(1, zone[2]), Math.Min(1, zone[3]));
    }

    /// <summary>Whether the list can use that corner and still print at a legible text size.</summary>
    public static bool FitsAtLegibleText(
        PartsListCorner home, ModelGeometryIndex? geometry, string bomType,
        IReadOnlyCollection<string> columns, string sheetSize, string draftingStandard)
    {
        // The comparison is against the legibility floor, so a corner fails only when fitting
        // would force text below the smallest legible height.
        return ShrinkToFit(home, geometry, bomType, columns, sheetSize, draftingStandard)
               >= LegibleScale(FamilyTables.ForDraftingStandard(draftingStandard));
    }

    /// <summary>
    /// The largest scale at which the list still fits inside the safe area. The table is anchored
    /// at the corner it is asked for and grows outward from it.
    /// </summary>
    private static double ShrinkToFit(
        PartsListCorner home, ModelGeometryIndex? geometry, string bomType,
        IReadOnlyCollection<string> columns, string sheetSize, string draftingStandard)
    {
        ArgumentNullException.ThrowIfNull(home);
        ArgumentNullException.ThrowIfNull(columns);
        // With no geometry or no components there are no rows to measure, so the list is treated
        // as fitting at full size.
        if (geometry is not { Components.Count: > 0 })
        {
            return 1;
        }

        var table = FamilyTables.ForDraftingStandard(draftingStandard);
        var (sheetWidth, sheetHeight) = SheetGeometry.ResolveMm(sheetSize);
        var anchor = home.AnchorOn(sheetSize);

        // The box is built in millimetres, with the fractional anchor scaled by the sheet size, so
        // it can be tested against the safe area in the same units.
        var own = home.Corner.BoxHanging(
            [anchor[0] * sheetWidth, anchor[1] * sheetHeight],
            WidthMm(table, columns), HeightMm(table, Listed(geometry, bomType)));
        var safe = SheetFormatCatalog.SafeArea(sheetSize);
        var clear = new[]
        {
            safe.Left * sheetWidth, safe.Bottom * sheetHeight, safe.Right * sheetWidth, safe.Top * sheetHeight
        };
        return TableCornerFit.ScaleThatStaysInside(own, home.Corner, clear);
    }

    private static (double Width, double Height) Room(
        PartsListCorner home, ModelGeometryIndex? geometry, string bomType,
        IReadOnlyCollection<string> columns, string sheetSize, string draftingStandard)
    {
        ArgumentNullException.ThrowIfNull(columns);
        // Without components the default reserved zone is returned minus the margins ReserveAt
        // adds back, so the default spot keeps exactly SheetLayoutPolicy.BomReservedZone.
        if (geometry is not { Components.Count: > 0 })
        {
            return (SheetLayoutPolicy.BomReservedZone.Right - 0.02,
                SheetLayoutPolicy.BomReservedZone.Top - 0.05);
        }

        var table = FamilyTables.ForDraftingStandard(draftingStandard);
        var (sheetWidth, sheetHeight) = SheetGeometry.ResolveMm(sheetSize);
        var gap = DrawingLayoutConstants.MinViewGapMm;
        var scale = ShrinkToFit(home, geometry, bomType, columns, sheetSize, draftingStandard);
        // The gap is added after scaling, so the spacing to nearby views does not shrink with the
        // table; both results are sheet fractions.
        return ((WidthMm(table, columns) * scale + gap) / sheetWidth,
            (HeightMm(table, Listed(geometry, bomType)) * scale + gap) / sheetHeight);
    }

    // The legend: one header row and one row per listed item.
    private const int HeaderRows = 1;
    private const double Whole = 1.0;

    /// <summary>The components the parts list names: not suppressed, not excluded from the BOM,
    /// and of a level the BOM type lists.</summary>
    public static IReadOnlyList<IndexedComponent> Listed(ModelGeometryIndex geometry, string bomType)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        // ExcludedFromBom is compared with true, so a component with an unknown exclusion flag is
        // still listed.
        return [.. geometry.Components
            .Where(component => !component.Suppressed && component.ExcludedFromBom != true)
            .Where(component => ListedBy(bomType, component))];
    }

    /// <summary>How tall the legend is, with every row as many lines as its description or part number needs.</summary>
    public static double HeightMm(FamilyTable table, IReadOnlyCollection<IndexedComponent> listed)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(listed);
        // A single-line row adds nothing here; only lines past the first cost the wrapped-line
        // height.
        var extraLines = listed.Sum(component => LinesOf(table, component) - 1);
        return
            (HeaderRows + listed.Count) * table.Mm(FamilyClauses.BomRowHeightMm)
            + extraLines * table.Mm(FamilyClauses.BomWrappedLineMm);
    }

    /// <summary>How wide the legend is, in mm.</summary>
    public static double WidthMm(FamilyTable table, IReadOnlyCollection<string> columns)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(columns);
        var width = table.Mm(FamilyClauses.BomWidthMm);
        // With no columns the full table width is used; otherwise the width scales with the share
        // of the standard's column count, e.g. 3 of 6 columns gives half.
        return columns.Count == 0
            ? width
            : width * columns.Count / table.Count(FamilyClauses.BomColumns);
    }

    /// <summary>Whether the BOM type lists the component: a parts-only list skips subassemblies, a
    /// top-level list skips components known not to be top level.</summary>
    private static bool ListedBy(string? bomType, IndexedComponent component) =>
        BomKinds.Is(bomType, "parts_only")
            ? !component.IsSubAssembly
            : !BomKinds.Is(bomType, "top_level") || component.TopLevel != false;

    /// <summary>
    /// A row is as tall as the wrapped description or the wrapped part number, whichever needs more
    /// lines.
    /// </summary>
    private static int LinesOf(FamilyTable table, IndexedComponent component) =>
        Math.Max(LinesOf(component.Description, table.Count(FamilyClauses.BomDescriptionCharsPerLine)),
            LinesOf(component.Name, table.Count(FamilyClauses.BomPartNumberCharsPerLine)));

    /// <summary>
    /// Empty or null text still takes one line; e.g. 41 characters at 20 per line gives 3 lines.
    /// </summary>
    private static int LinesOf(string? text, int charactersPerLine) =>
        Math.Max(1, (int)Math.Ceiling((text?.Trim().Length ?? 0) / (double)charactersPerLine));
}
