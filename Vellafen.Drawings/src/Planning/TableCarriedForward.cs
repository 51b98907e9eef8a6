using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Planning;

/// What there is to carry forward from what the sheet just before this one already has:
/// the model, the sheet it is drawn on, its views and tables, the template it came from and
/// the date convention it uses.
public sealed record TableCarryTarget(ModelContextSummary? Model, bool IsAssembly,
                                      int? DrawnOnSheet,
                                      IReadOnlyList<DrawingViewSpec>? Views,
                                      BomTablePlan? Bom,
                                      RevisionTablePlan? RevisionTable,
                                      string? TemplateSource, DateConvention Dates);

/// What the draw assembles to go with its own: the tables the earlier sheets carry, and the
/// project's own BOM. The plan is absent when the rule carries nothing.
public sealed record CarriedTables(CarriedTablesPlan? Plan, BomTablePlan Bom)
{
    /// What a draw that carries nothing forward gets.
    public static CarriedTables None(BomTablePlan bom) => new(null, bom);
}
