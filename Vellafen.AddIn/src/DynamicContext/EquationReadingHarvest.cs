using System.Text.Json;
using System.Text.RegularExpressions;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.FeatureEngine.Operations.Equation;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Reads the decoded reply of an <c>explain_equations</c> call into an <see cref="EquationReading"/>.
/// The inverse of <see cref="EquationRowProjection"/>: that puts the relations onto the wire, this reads
/// them back.
/// </summary>
internal static class EquationReadingHarvest
{
    // The suffixes that mark a dimension owner as a component document.
    private static readonly string[] ComponentDimensionSuffixes = [".Part", ".Assembly"];

    // The trailing instance number of a component name, such as the `-1` in `WidgetDemo-1`.
    private static readonly Regex InstanceNumber = new("-\\d+$", RegexOptions.Compiled);

    internal static EquationReading Read(JsonElement root)
    {
        // A missing or non-string documentName gives an empty document name rather than failing
        // the read.
        string document = root.TryGetProperty("documentName", out JsonElement d) && d.ValueKind == JsonValueKind.String
            ? BuildDocument.StemOf(d.GetString() ?? string.Empty)
            : string.Empty;

        // The globals whose rows name no driven feature.
        List<JsonElement> globals = [.. Rows(root, "globalVariables")];
        // A row counts as document-scoped when drivesFeatures is absent, null or an empty array.
        // It is named by its lhs, else its expression, else an empty string, so a row with neither
        // still counts.
        List<string> documentScoped = [
            .. globals
                .Where(row => !row.TryGetProperty(EquationRowProjection.DrivesFeaturesKey, out JsonElement drives)
                    || drives.ValueKind != JsonValueKind.Array
                    || drives.GetArrayLength() == 0)
                .Select(row => Text(row, "lhs") ?? Text(row, "expression") ?? string.Empty),
        ];

        // The component documents whose dimensions an equation drives, plus the component equations
        // driven by at least one global variable, each named once. The instance number is stripped so
        // one document instanced twice reads once.
        List<string> drivenComponents = [.. Rows(root, "equations")
            .Select(row => ComponentDocumentDrivenBy(Text(row, "lhs")))
            .Concat(Rows(root, "componentEquations")
                .Where(row => row.TryGetProperty("drivingGlobalVariableCount", out JsonElement count)
                    && count.ValueKind == JsonValueKind.Number
                    && count.TryGetInt32(out int n) && n > 0)
                .Select(row => Text(row, "path") is { } path ? BuildDocument.StemOf(path) : null))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)];

        // The second count is the globals that drive at least one feature: every global minus the
        // document-scoped ones.
        return new EquationReading(
            document,
            globals.Count - documentScoped.Count,
            documentScoped,
            drivenComponents);
    }

    /// <summary>
    /// The name of the component document whose dimension this is — <c>WidgetDemo</c> for
    /// <c>"Width@Sketch1@WidgetDemo-1.Part"</c> — or null when the dimension's owner carries no
    /// component suffix. The suffix and the trailing instance number are stripped from the owner.
    /// </summary>
    private static string? ComponentDocumentDrivenBy(string? dimensionName)
    {
        // Dimension names may arrive quoted, so the quotes come off before the owner is taken.
        string owner = EquationName.Owner(dimensionName?.Trim('"'));
        string? suffix = ComponentDimensionSuffixes.FirstOrDefault(s => owner.EndsWith(s, StringComparison.OrdinalIgnoreCase));
        // For the owner "WidgetDemo-1.Part", ".Part" is removed to give "WidgetDemo-1", then "-1"
        // is removed to give "WidgetDemo". Only the last "-digits" run goes, so "A-1-2" becomes
        // "A-1".
        return suffix is null ? null : InstanceNumber.Replace(owner[..^suffix.Length], string.Empty);
    }

    /// <summary>
    /// A missing or non-array property reads as no rows, and array items that are not objects are
    /// skipped, so a malformed reply yields empty lists rather than an exception.
    /// </summary>
    private static IEnumerable<JsonElement> Rows(JsonElement root, string property)
        => root.TryGetProperty(property, out JsonElement array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Where(row => row.ValueKind == JsonValueKind.Object)
            : [];

    private static string? Text(JsonElement row, string property)
        => row.TryGetProperty(property, out JsonElement p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;
}
