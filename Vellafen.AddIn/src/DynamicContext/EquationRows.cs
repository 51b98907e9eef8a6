using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The authored equations a tool read, already projected into the rows the model reads.
/// </summary>
/// <param name="Equations"><c>equations</c> — the rows of the non-global relations.</param>
/// <param name="GlobalVariables"><c>globalVariables</c> — the rows of the global variables.</param>
internal readonly record struct EquationRows(
    List<Dictionary<string, object?>> Equations,
    List<Dictionary<string, object?>> GlobalVariables);

/// <summary>
/// The equations a tool reported on, given to the model. Both <c>recalculate</c> and <c>explain_equations</c>
/// list authored equations the same way; the projection lives here once so the two cannot disagree.
/// </summary>
internal static class EquationRowProjection
{
    /// <summary>
    /// The wire key for the features an equation drives transitively, distinct from the direct
    /// <c>drives</c> edge. Named once so the serializer (<see cref="Of"/>) and its readers cannot drift.
    /// </summary>
    internal const string DrivesFeaturesKey = "drivesFeatures";

    /// <summary>
    /// The wire key for the count of global variables that drive a component's equations.
    /// </summary>
    internal const string DrivingGlobalVariableCountKey = "drivingGlobalVariableCount";

    /// <summary>
    /// One row per relation, with its index, expression, left-hand side, value, the identifiers it
    /// references (<c>drivenBy</c>), what it drives (<c>drives</c>) and the features it drives
    /// transitively (<c>drivesFeatures</c>, null when there are none). Global relations go to
    /// <c>globalVariables</c>, the rest to <c>equations</c>.
    /// </summary>
    internal static EquationRows Of(EquationGraph graph, EquationRowValues values)
    {
        List<Dictionary<string, object?>> equations = [];
        List<Dictionary<string, object?>> globalVariables = [];

        // Rows keep the order of graph.Relations, and each row's index field records the
        // relation's place in the equation list.
        foreach (EquationRelation relation in graph.Relations)
        {
            IReadOnlyList<string> drivesFeatures = graph.TransitivelyDrivenOwners(relation.Lhs);
            // The value column's key comes from values, not from this method, so rows can name
            // their value differently; ByIndex must hold an entry for every relation index.
            EquationRowValue value = values.ByIndex[relation.Index];
            Dictionary<string, object?> row = new()
            {
                // The relation's place in the equation list.
                ["index"] = relation.Index,
                ["expression"] = relation.Expression,
                ["lhs"] = relation.Lhs,
                [value.Key] = value.Value,
                ["drivenBy"] = relation.References,
                ["drives"] = graph.Drives(relation.Lhs),
                [DrivesFeaturesKey] = drivesFeatures.Count > 0 ? drivesFeatures : null,
            };
            // Each relation lands in exactly one list, so the two lists together hold every
            // relation once.
            if (relation.IsGlobal) globalVariables.Add(row);
            else equations.Add(row);
        }

        return new(equations, globalVariables);
    }
}
