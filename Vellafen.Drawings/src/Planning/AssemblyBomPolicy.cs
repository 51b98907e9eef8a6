using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Which rows count when a drawing lists an assembly's parts, and what a request with nothing
/// prescribed draws: the assembly's own listing.
///
/// An assembly's parts list defaults to its top level when it has subassemblies — a model's
/// subassembly is already that model's own assembly drawing, so listing it again as a part
/// restates a drawing that exists. With no subassembly the listing is parts only.
///
/// No SolidWorks here.
/// </summary>
public static class AssemblyBomPolicy
{
    /// <summary>The listing the drawing will carry: the prescribed type when there is one,
    /// otherwise the top level when the assembly has a subassembly, and parts only when it has
    /// none.</summary>
    public static string ResolveType(string? learnedType, ModelGeometryIndex geometry)
    {
        // A blank or missing learned type counts as none and falls back to the geometry rule.
        if (Supplied.Text(learnedType) is not { } type)
        {
            // A null geometry shows no subassembly, so it yields parts_only.
            return geometry is not null && geometry.Components.Any(component => component.IsSubAssembly)
                ? "top_level"
                : "parts_only";
        }

        return type;
    }

    /// <summary>
    /// The listing kind asked for, and whether the request prescribed it.
    /// </summary>
    public static PartsListAsked Asked(string? prescribedType, ModelGeometryIndex geometry)
        => new(ResolveType(prescribedType, geometry), Supplied.Text(prescribedType) is not null);

    /// <summary>
    /// Picks the listing kind the drawing carries and names what that choice leaves out.
    ///
    /// <paramref name="fits"/> is the capacity read: whether a listing of a kind FITS the sheet the
    /// deterministic path would pick. The asked kind is taken when it fits, otherwise the top level
    /// when that fits, otherwise none.
    /// </summary>
    public static PartsListChoice Choose(
        PartsListAsked asked,
        ModelGeometryIndex? geometry,
        string? sheetSize,
        Func<string, bool> fits)
    {
        ArgumentNullException.ThrowIfNull(asked);
        ArgumentNullException.ThrowIfNull(fits);

        // When the asked kind is top_level, the list holds it once, so the fallback is not tried
        // twice.
        IReadOnlyList<string> candidates = Candidates(asked.Kind);

        // The kind the deterministic path would draw: the asked one if it fits, the top level when
        // it does not.
        string? drawn = candidates.FirstOrDefault(fits);

        return new PartsListChoice(drawn, Unfit(asked, drawn, candidates, geometry, sheetSize));
    }

    /// <summary>The kinds a request may settle on, in the order they would be chosen.</summary>
    private static IReadOnlyList<string> Candidates(string wanted) =>
        new[] { wanted, "top_level" }.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// What the chosen listing will OMIT, to name it before the run starts — null when there is no
    /// geometry, when the kind settled on is the one asked for, or when a kind nobody prescribed
    /// still found a listing that fits.
    /// </summary>
    private static PartsListFit? Unfit(
        PartsListAsked asked,
        string? drawn,
        IReadOnlyList<string> candidates,
        ModelGeometryIndex? geometry,
        string? sheetSize)
    {
        // Without geometry no row count can be stated, so nothing is reported even when nothing
        // fits.
        if (geometry is null || string.Equals(asked.Kind, drawn, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A kind nobody prescribed that still settles on a listing that fits loses nothing worth
        // naming.
        if (drawn is not null && !asked.Prescribed)
        {
            return null;
        }

        // The rows stated are those of the kind that was asked for; when nothing fits, the rows of
        // the smallest candidate listing.
        string countedKind = drawn is null
            ? candidates.OrderBy(type => BomFootprint.Listed(geometry, type).Count).First()
            : asked.Kind;

        return new PartsListFit
        {
            Wanted = asked.Kind,
            Drawn = drawn,
            Rows = BomFootprint.Listed(geometry, countedKind).Count,
            SheetSize = sheetSize,
        };
    }
}

/// <summary>The listing kind a run is asked for, and whether the request prescribed it.</summary>
public sealed record PartsListAsked(string Kind, bool Prescribed);

/// <summary>
/// What a run's parts list is about to carry (<see cref="Type"/>) and what the requester's answer
/// left out of it (<see cref="Unfit"/>), null when nothing is lost — no listing at all, or the kind
/// the run settles on is the one asked for.
/// </summary>
public sealed record PartsListChoice(string? Type, PartsListFit? Unfit);
