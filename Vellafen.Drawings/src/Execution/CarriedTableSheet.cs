/*
 * Immutable record grouping the SolidWorks session, drawing document, drawing and sheet plans,
 * views by name, and sheet size.
 */
using Vellafen.Drawings.Contracts;

using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Record equality compares the Views dictionary and COM objects by reference.
/// </summary>
internal sealed record CarriedTableSheet(
    ISldWorks SwApp,
    IModelDoc2 Doc,
    IDrawingDoc Drawing,
    string DrawingPath,
    DrawingPlan Plan,
    DrawingSheetPlan SheetPlan,
    IReadOnlyDictionary<string, IView> Views,
    bool StockFormatAttached,
    double SheetW,
    double SheetH);
