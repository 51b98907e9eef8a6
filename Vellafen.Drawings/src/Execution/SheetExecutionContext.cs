/*
 * Carries one sheet's application handles, plans, sheet size and scale state through the
 * materialisation pipeline, and derives its drafting standard and scale ladder from the plans.
 */
using System;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>State shared by the per-sheet materialisation pipeline.</summary>
internal sealed record SheetExecutionContext(
    ISldWorks SwApp,
    IModelDoc2 DrawingModelDoc,
    IDrawingDoc Drawing,
    string ModelPath,
    DrawingPlan Plan,
    DrawingSheetPlan SheetPlan,
    WrapperResolver Resolver,
    bool StockFormatAttached,
    double SheetWidthMetres,
    double SheetHeightMetres,
    double InitialSheetScale,
    bool SheetScaleApplied,
    ModelGeometryIndex ModelGeometry,
    Action<PipelineStep>? OnStep,
    double[]? ProjectionSymbolBox = null)
{
    public string DraftingStandard => FamilyNames.Canonical(Plan.Meta.Standard);
    /// <summary>
    /// The ladder is requested again on every read, not stored.
    /// </summary>
    public double[] ScaleLadder => StandardScaleLadder.ForSheet(Plan, SheetPlan);

    /// <summary>
    /// Without an OnStep callback, a step is silently dropped.
    /// </summary>
    public void Step(PipelineStep step) => OnStep?.Invoke(step);
}
