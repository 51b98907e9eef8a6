using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Builds the datum scheme plan for a part's sheet. Assemblies get none, and neither do parts
/// when geometric tolerancing is off or no scheme can be solved.
/// </summary>
public static class DatumSchemePlanBuilder
{
    public static DatumSchemePlan? Build(ModelGeometryIndex? geometry, bool isAssembly)
    {
        // The tolerance switch is checked before solving, so the solver never runs for assemblies
        // or when tolerancing is off.
        if (isAssembly || !GeometricTolerancePolicy.IsEnabled())
        {
            return null;
        }

        var scheme = Vellafen.Drawings.Model.DatumSchemeSolver.Solve(geometry);
        if (scheme is null)
        {
            return null;
        }

        // Features keep the solver's order, which sets the order of the datum labels on the sheet.
        return new DatumSchemePlan
        {
            Reason = scheme.Reason,
            Features = scheme.Ordered.Select(feature => new DatumFeaturePlan
            {
                Label = feature.Label,
                NormalAxis = feature.NormalAxis,
                Reason = feature.Reason,
            }).ToList(),
        };
    }
}
