/*
 * Marks a dimension row with the equation that drives it. The row's selection name and each
 * equation's left-hand side are reduced to their first two '@' segments, after trimming whitespace
 * and quotes. They are then compared without regard to case. Global relations are skipped, and
 * only the first match is recorded, under the drivenByEquation key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static class DimensionEquationLink
{
    internal const string Key = "drivenByEquation";

    internal static void Apply(
        Dictionary<string, object?> row,
        EquationGraph? equations,
        string? selectionName)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A missing equation graph or an empty selection name leaves the row unchanged.
        if (equations is null || selectionName is not { Length: > 0 })
        {
            return;
        }
        var relation = Match(equations, selectionName);
        if (relation is null)
        {
            return;
        }
        row[Key] = new Dictionary<string, object?>
        {
            ["index"] = relation.Index,
            ["expression"] = relation.Expression,
            ["drivenBy"] = relation.References,
        };
    }

    private static EquationRelation? Match(EquationGraph equations, string selectionName)
    {
        string wanted = Normalize(selectionName);
        // Returns the first match in the relation list's order, so later relations with the same
        // left-hand side are ignored.
        return equations.Relations.FirstOrDefault(r =>
            !r.IsGlobal &&
            string.Equals(Normalize(r.Lhs), wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Example: "\"D1@Sketch1@Part1\"" becomes D1@Sketch1, while a name with no '@' is returned
    /// trimmed but otherwise whole.
    /// </summary>
    private static string Normalize(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }
        string trimmed = name.Trim().Trim('"');
        string[] parts = trimmed.Split('@');
        if (parts.Length < 2)
        {
            return trimmed;
        }
        return parts[0] + "@" + parts[1];
    }
}
