using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a drawing's title block shows, for the status line: how many of its
/// fields are visible on the sheet, and which are stored but not displayed, not
/// stored, displayed by the sheet format from the model, or without model data.
/// </summary>
public static class TitleBlockCoverage
{
    /// <param name="formatResolvedFields">Fields the sheet format draws from the model itself.</param>
    public static string? Report(
        TitleBlockPlan? titleBlock,
        IReadOnlyCollection<KeyValuePair<string, string>> written,
        IReadOnlyCollection<string> invisibleFields,
        IReadOnlyCollection<string>? formatResolvedFields = null)
    {
        // A null title block just means there is nothing to report, but null collections are
        // treated as caller errors.
        ArgumentNullException.ThrowIfNull(written);
        ArgumentNullException.ThrowIfNull(invisibleFields);
        if (titleBlock is null) return null;

        // Field names are compared without regard to case everywhere, matching the keys in the
        // written set.
        var fields = TitleBlockWriter.SlotFields(titleBlock)
            // A field written only where linked counts only when it was written.
            .Where(field => !TitleBlockFieldMapper.IsWrittenOnlyWhereLinked(field.Slot)
                || written.Any(stored => string.Equals(stored.Key, field.Name, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // Whitespace-only values count as missing, the same as empty ones.
        var missing = fields.Where(f => string.IsNullOrWhiteSpace(f.Value))
            .Select(f => f.Name)
            .ToList();
        var fieldValued = fields.Where(f => !string.IsNullOrWhiteSpace(f.Value))
            .Select(f => f.Name)
            .ToList();
        // Fields without a value that the sheet format draws from the model itself.
        var structureResolved = formatResolvedFields is null
            ? []
            : missing.Where(f => formatResolvedFields.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
        // A field missing a value goes into exactly one of two places: drawn by the format, or
        // listed as having no model data.
        var noModelData = missing.Except(structureResolved, StringComparer.OrdinalIgnoreCase).ToList();
        var stored = fieldValued.Where(f => written.Any(
                fld => string.Equals(fld.Key, f, StringComparison.OrdinalIgnoreCase))).ToList();
        // A field with a value that was never written is reported as not stored, whether or not
        // the format would show it.
        var unstored = fieldValued.Except(stored, StringComparer.OrdinalIgnoreCase).ToList();
        var invisible = stored
            .Where(f => invisibleFields.Contains(f, StringComparer.OrdinalIgnoreCase))
            .ToList();
        // Only stored fields can be visible, so the visible count never exceeds the field total.
        var visible = stored.Except(invisible, StringComparer.OrdinalIgnoreCase).ToList();

        // The total is the filtered field count, so fields written only where linked and not
        // written are left out of the denominator.
        var line = $"title block data: {visible.Count}/{fields.Length} fields visible on the sheet";
        if (visible.Count > 0)
            line += " (" + string.Join(", ", visible) + ")";
        if (invisible.Count > 0)
            line += " — stored but NOT displayed by this sheet format: " + string.Join(", ", invisible);
        if (unstored.Count > 0)
            line += " — not stored on the drawing: " + string.Join(", ", unstored);
        if (structureResolved.Count > 0)
            line += " — displayed by the sheet format from the model itself: " + string.Join(", ", structureResolved);
        if (noModelData.Count > 0)
            line += $" — no model data for: {string.Join(", ", noModelData)} (add these custom properties on the part to fill the cells)";
        return line;
    }
}
