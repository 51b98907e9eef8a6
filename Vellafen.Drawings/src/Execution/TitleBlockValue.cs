namespace Vellafen.Drawings.Execution;

/// <summary>
/// The value a title-block field is written with. The planner sometimes copies a model's file name
/// or path into a field that names the part; such a value is reduced to the part it identifies.
/// </summary>
public static class TitleBlockValue
{
    private static readonly string[] ModelExtensions = [".sldprt", ".sldasm", ".slddrw"];

    /// <summary>
    /// The value trimmed; in a slot that names the part (drawing number, part number, description)
    /// a model file name or path becomes the file's bare name. Null reads as empty.
    /// </summary>
    public static string Meaningful(TitleBlockSlot slot, string? value)
    {
        var trimmed = (value ?? "").Trim();
        if (slot is not (TitleBlockSlot.DrawingNumber or TitleBlockSlot.PartNumber or TitleBlockSlot.Description))
            return trimmed;

        return ModelExtensions.Any(extension => trimmed.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            ? Path.GetFileNameWithoutExtension(trimmed.Replace('\\', '/').Split('/').Last()).Trim()
            : trimmed;
    }
}
