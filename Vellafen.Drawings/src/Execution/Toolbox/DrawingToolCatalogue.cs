/*
 * Gathers the legacy tools and the native tools into one list ordered by the declared tool names.
 * A declared name that matches no tool makes the call throw. Tool names are matched exactly and
 * case-sensitively.
 */
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Every tool the registry may admit, named once: the legacy tools and the native
/// ones, ordered by the declared tool names.
/// </summary>
internal static class DrawingToolCatalogue
{
    /// <summary>Every tool the registry may admit, in declaration order.</summary>
    public static IReadOnlyList<IDrawingTool> Tools()
    {
        // ToDictionary throws if a legacy tool and a native tool share a name, or if either group
        // repeats a name.
        Dictionary<string, IDrawingTool> byName = LegacyEditTools.Catalogue()
            .Concat(Native())
            .ToDictionary(static tool => tool.Spec.Name, StringComparer.Ordinal);

        // The output order follows the declared names, not the order tools are built in. A tool
        // whose name is not declared is left out of the result. ToList runs the lookup at once, so
        // a missing tool throws on this call and not later.
        return DrawingEditToolNames.Declared
            .Select(name => byName.TryGetValue(name, out IDrawingTool? tool)
                ? tool
                : throw new InvalidOperationException(
                    $"'{name}' is a {nameof(DrawingEditToolNames)} const with no tool in the catalogue"))
            .ToList();
    }

    private static IEnumerable<IDrawingTool> Native()
    {
        // The order of this list does not matter, because Tools reorders it by declared name.
        return
        [
            new AddBomTableTool(),
            new ListEntitiesTool(),
            new AddLeaderNoteTool(),
            new AddDetailViewTool(),
            new CropViewTool(),
            new AddBrokenOutSectionTool(),
            new AlignViewTool(),
            new RotateViewTool(),
            new AddLinearDimensionTool(),
            new AddRadialDimensionTool(),
            new AddOrdinateSetTool(),
            new MarkReferenceTool(),
            new AddWeldSymbolTool(),
            new AddItemBalloonTool(),
            new AddGeneralTableTool(),
            new AddWeldmentCutListTableTool(),
            new NewDrawingTool(),
            new AttachSheetFormatTool(),
            new SetProjectionTool(),
            new AddDiameterDimensionTool(),
            new AddFlatPatternViewTool(),
            new SetDocumentUnitsTool(),
            new ReplayDocumentStyleTool(),
            new FillSheetFormatCompanyTool(),
        ];
    }
}
