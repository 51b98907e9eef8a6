using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

// Coverage questions asked of the tables a plan states it carries (`plan.CarriedTables`).
// The hole table lists every hole of its stated axis. The population is the model's own digest
// filtered to that axis, with the same grouping `DimensionCoverageExpectation` uses. When either
// the table or the model digest is absent, the checks decline and return nothing.
public static class CarriedTableCoverage
{
    /// <summary>The header row the hole table carries.</summary>
    private const int HeaderRows = 1;

    /// <summary>
    /// The diameters the stated hole table must list: the distinct diameters of the model's own
    /// digest at the axis the table states. Empty when either side is absent, that is, no hole
    /// table was stated or no model digest was supplied.
    /// </summary>
    public static IReadOnlyList<double> HoleDiametersTheTableLists(
        DrawingPlan plan,
        ModelContextSummary? model)
    {
        // A plan that carries no hole table, or a hole table with no stated axis, yields a null
        // axis, and the method returns an empty list.
        var axis = plan.CarriedTables?.Of("hole")?.HoleAxis;
        var geometry = model?.Geometry;
        if (axis is null || geometry is null)
        {
            return Array.Empty<double>();
        }

        // Grouping goes through the shared helper so the table's population matches the dimension
        // coverage check; Distinct folds holes of one diameter that fall in separate groups into
        // one entry.
        return DimensionCoverageExpectation.HoleGroups(geometry)
            .Where(group => group.Key.Axis == axis.Value)
            .Select(group => group.Key.DiameterMm)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Whether the snapshot holds a table of the given kind that has at least one row beyond
    /// its header.
    /// </summary>
    public static bool Lists(DrawingLayoutSnapshot snapshot, string kind)
    {
        // A table that holds only its header row lists nothing, so with HeaderRows at 1 it needs a
        // RowCount of 2 or more to count.
        return snapshot.Tables.Any(table =>
            DrawingTableKinds.Is(table.Type, kind)
            && table.RowCount >= HeaderRows + 1);
    }
}
