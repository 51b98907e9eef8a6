using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Writes one roughness symbol from a finish: the seven texts the insert takes go in with it, and
/// any other text is set afterwards one part at a time.
/// </summary>
public static class SurfaceFinishWriter
{
    /// <summary>The text handed to the insert for a part the finish does not specify.</summary>
    private const string EmptyText = "";

    /// <summary>The Z coordinate of the symbol: it is placed on the sheet plane.</summary>
    private const double OnTheSheet = 0.0;

    /// <summary>Open arrowhead for the symbol's leader.</summary>
    private const swArrowStyle_e LeaderArrow = swArrowStyle_e.swOPEN_ARROWHEAD;

    /// <summary>The texts the <c>InsertSurfaceFinishSymbol3</c> call itself writes into the symbol.</summary>
    private static readonly swSurfaceFinishSymbolText_e[] InsertedWithTheSymbol =
    [
        swSurfaceFinishSymbolText_e.swSFSymbolMaterialRemovalAllowance,
        swSurfaceFinishSymbolText_e.swSFSymbolOtherRoughnessValue,
        swSurfaceFinishSymbolText_e.swSFSymbolProductionMethod,
        swSurfaceFinishSymbolText_e.swSFSymbolSamplingLength,
        swSurfaceFinishSymbolText_e.swSFSymbolMaximumRoughness,
        swSurfaceFinishSymbolText_e.swSFSymbolMinimumRoughness,
        swSurfaceFinishSymbolText_e.swSFSymbolRoughnessSpacing
    ];

    public static SurfaceFinishWrite Insert(
        IModelDoc2 drawingModelDoc,
        SurfaceFinish finish,
        swLeaderStyle_e leader,
        double[] sheetPosition)
    {
        // A part the finish leaves out is passed as an empty string, so the insert always receives
        // all seven texts whatever the finish holds.
        ISFSymbol? symbol = drawingModelDoc.Extension.InsertSurfaceFinishSymbol3(
            (int)finish.Symbol,
            (int)leader,
            sheetPosition[0],
            sheetPosition[1],
            OnTheSheet,
            (int)finish.Lay,
            (int)LeaderArrow,
            Text(swSurfaceFinishSymbolText_e.swSFSymbolMaterialRemovalAllowance),
            Text(swSurfaceFinishSymbolText_e.swSFSymbolOtherRoughnessValue),
            Text(swSurfaceFinishSymbolText_e.swSFSymbolProductionMethod),
            Text(swSurfaceFinishSymbolText_e.swSFSymbolSamplingLength),
            Text(swSurfaceFinishSymbolText_e.swSFSymbolMaximumRoughness),
            Text(swSurfaceFinishSymbolText_e.swSFSymbolMinimumRoughness),
            Text(swSurfaceFinishSymbolText_e.swSFSymbolRoughnessSpacing));

        // When the insert returns no symbol, nothing is written and the failed list stays empty,
        // so a caller has to test the symbol itself to tell that the insert failed.
        if (symbol is null)
        {
            return new(null, []);
        }

        // The texts the insert already wrote are skipped; the rest go through SetText, and every part whose set
        // failed is returned so the caller can report it.
        IReadOnlyList<swSurfaceFinishSymbolText_e> failed = finish.Texts.Keys
            .Except(InsertedWithTheSymbol)
            .Where(part => !symbol.SetText((int)part, finish.Texts[part]))
            .ToList();
        // The failed list is built before returning, so SetText has run for every remaining part
        // by this point.
        return new(symbol, failed);

        string Text(swSurfaceFinishSymbolText_e part) =>
            finish.Texts.TryGetValue(part, out string? value) ? value : EmptyText;
    }
}
