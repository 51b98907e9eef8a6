using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

// The values THIS model writes into the title block where the copied sheet format carries another
// model's own. Pure: the plan is data, and nothing here runs SolidWorks.
internal static class ReferenceValuesPlanner
{
    public static ReferenceValuesPlan? For(
        ReferenceSheet? reference,
        DocumentStyle? copiedStyle,
        ModelContextSummary model,
        TitleBlockPlan titleBlock)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(titleBlock);
        // A plan is made only when the reference records its model and own values, a sheet format
        // file was copied, and the reference's model differs from this one; otherwise the title
        // block keeps whatever it has.
        if (reference is not { Model: { } referenceModel, OwnValues: { } own }
            || copiedStyle?.SheetFormatFile is not { Length: > 0 }
            || !DrawnModels.Another(referenceModel, model.File))
            return null;

        (TitleBlockSlot Slot, string Field, string Value)[] slots =
            TitleBlockWriter.SlotFields(titleBlock);
        // Company-convention fields are left as the reference has them, and a value that already
        // matches ordinally is dropped, so only real rewrites remain.
        List<ReferenceValue> values = own
            .Select(own => (own, Slot: TitleBlockFieldMapper.Map(own.Property)))
            .Where(own => !TitleBlockFieldMapper.IsCompanyConvention(own.Slot))
            .Select(own => new ReferenceValue
            {
                Property = own.own.Property,
                Was = own.own.Value,
                Value = ThisModels(own.own.Property, own.Slot, slots, model),
                Cells = own.own.Cells.ToList()
            })
            .Where(value => !string.Equals(value.Value, value.Was, StringComparison.Ordinal))
            .ToList();
        // An empty list yields null rather than an empty plan, so callers test only for null.
        return values.Count == 0
            ? null
            : new ReferenceValuesPlan
            {
                Reference = reference.Reference,
                ReferenceModel = referenceModel,
                Values = values
            };
    }

    // This model's own reading: its planned value where the title block carries the property, else
    // its own property — trimmed and never null.
    private static string ThisModels(
        string property,
        TitleBlockSlot slot,
        IReadOnlyList<(TitleBlockSlot Slot, string Field, string Value)> slots,
        ModelContextSummary model) =>
        (SlotValue(slot, slots) ?? TitleBlockPlanBuilder.PropertyOf(model, [property]))?.Trim() ?? "";

    // The planned value the title blocks carry for one property, where a supplied value fills its slot.
    private static string? SlotValue(
        TitleBlockSlot slot,
        IReadOnlyList<(TitleBlockSlot Slot, string Field, string Value)> slots) =>
        slot is TitleBlockSlot.None
            ? null
            : Supplied.Text(TitleBlockValue.Meaningful(
                slot, slots.FirstOrDefault(field => field.Slot == slot).Value));
}
