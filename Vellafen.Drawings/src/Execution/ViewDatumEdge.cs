using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The sheet edge a view's geometric datum is identified with.
/// </summary>
public sealed record ViewDatumEdge(
    /// <summary>"left" | "right" | "top" | "bottom".</summary>
    string Side,
    /// <summary>1 when the edge's span runs along A1, 2 along A2.</summary>
    int AlongAxis,
    /// <summary>The other in-plane axis: the one the datum's across coordinate lives on.</summary>
    int AcrossAxis,
    /// <summary>+1 when larger across coordinates sit further from the sheet centre.</summary>
    int AcrossDirection,
    /// <summary>The edge's 2-D extent in sheet coordinates.</summary>
    double[] SheetSegment,
    /// <summary>A point just outside the edge: where the datum symbol renders and where the leader starts.</summary>
    double[] SheetSymbolPoint);
