using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The defaults that make an ASSEMBLY drawing what an assembly drawing is, shared by command
/// authoring and run execution so an absent request field means the same thing to both: whether
/// its parts list and balloons are drawn, which views it keeps, and which learned rules own its
/// balloon numbering.
/// </summary>
public static class AssemblyDrawingPolicy
{
    /// <summary>
    /// The reason given when an assembly drawing is reduced to balloonable views.
    /// </summary>
    public const string BalloonsOnlyReason = "an assembly drawing carries the views its balloons need — no section, detail or auxiliary views and no dimensions, callouts or datums";

    /// <summary>
    /// The rules that, once learned, own an assembly drawing's balloon numbering, in the order they
    /// are asked.
    /// </summary>
    public static readonly IReadOnlyList<string> RulesThatOutrankIt =
    [
        "learn.dimensions.perView",
        "learn.dimensions.records",
        "learn.dimensions.reference_scheme",
        "learn.views.detail_targets",
    ];

    /// <summary>Whether this drawing characterises an assembled result at all.</summary>
    public static bool Applies(string? drawingTypeOrPartType)
        => string.Equals(drawingTypeOrPartType, "assembly", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Which rule owns an assembly drawing's balloon numbering, or null when none was learned and
    /// the default numbering is what the drawing means.
    /// </summary>
    /// <param name="learned">The model's reading of one rule file, or null when it made none.</param>
    public static string? OutrankedBy(Func<string, StandardRule?> learned)
    {
        ArgumentNullException.ThrowIfNull(learned);
        // The first rule in list order that was learned owns the numbering. Later rules are not
        // consulted once one is found.
        return RulesThatOutrankIt.FirstOrDefault(path => learned(path) is not null);
    }

    /// <summary>
    /// Whether the drawing carries a parts list: not when the request drops it, nor when the sheet
    /// leaves it out.
    /// </summary>
    public static bool DrawsAPartsList(ReferenceSheet reference, DrawingRequest request)
        => !DrawingRequestOverlay.DropsBom(request) && !LeavesOutThePartsList(reference, request);

    /// <summary>
    /// Whether the parts list is left out: the request does not drop it, yet names no listing type,
    /// and the reference is an assembly sheet that carries none.
    /// </summary>
    public static bool LeavesOutThePartsList(ReferenceSheet reference, DrawingRequest request)
        => !DrawingRequestOverlay.DropsBom(request)
           && IsAnAssemblySheetWithoutAPartsList(reference)
           && DrawingRequestOverlay.BomType(request) is null;

    /// <summary>Whether the drawing carries balloons: never when the request drops them; on an
    /// assembly sheet without a parts list only when the request asks for balloons or names a
    /// listing type.</summary>
    public static bool DrawsBalloons(ReferenceSheet reference, DrawingRequest request)
        => !DrawingRequestOverlay.DropsBalloons(request)
           && (!IsAnAssemblySheetWithoutAPartsList(reference)
               || request?.Assembly?.Balloons is true
               || DrawingRequestOverlay.BomType(request) is not null);

    /// <summary>
    /// Whether the reference is a sheet drawn unexploded, whose layout holds at least one sheet and
    /// shows no parts list.
    /// </summary>
    public static bool IsAnAssemblySheetWithoutAPartsList(ReferenceSheet reference)
        => reference is { DrawnExploded: false, Layout: { Sheets.Count: > 0 } layout }
            && !layout.ShowsAPartsList;

    /// <summary>
    /// The views left once section, detail and auxiliary views are dropped: such a view is a view
    /// of one part and stops characterising the assembly.
    /// </summary>
    public static List<DrawingViewSpec> KeepOnlyBalloonableViews(IReadOnlyList<DrawingViewSpec> views)
    {
        ArgumentNullException.ThrowIfNull(views);
        return views.Where(v => !IsDerived(v.Kind)).ToList();
    }

    /// <summary>
    /// The views a part's balloons cannot pass over, or every view when none would be left.
    /// </summary>
    public static IReadOnlyList<DrawingViewSpec> KeptWhateverTheBalloons(IReadOnlyList<DrawingViewSpec> views)
    {
        ArgumentNullException.ThrowIfNull(views);
        List<DrawingViewSpec> needed = views.Where(view => !GoesWithoutABalloon(view)).ToList();
        // If every view could go without a balloon, all are kept so the drawing never loses every
        // view.
        return needed.Count > 0 ? needed : views;
    }

    /// <summary>
    /// The ids of views no balloon lands on, that are not the parts list's host, and that a
    /// balloon can pass over. Empty when nothing was ballooned, or when every view with an id
    /// would be named.
    /// </summary>
    public static IReadOnlyList<string> ViewsWithoutBalloons(
        IReadOnlyList<DrawingViewSpec> views,
        IReadOnlySet<string> balloonHostIds,
        string? bomHostId)
    {
        ArgumentNullException.ThrowIfNull(views);
        ArgumentNullException.ThrowIfNull(balloonHostIds);
        // With no balloons placed, no view is singled out as lacking one.
        if (balloonHostIds.Count == 0)
        {
            return [];
        }

        var ids = new List<string>();
        foreach (DrawingViewSpec view in views)
        {
            string? id = view.Id;
            // Views without an id cannot be named and are skipped. The parts list's host is
            // excluded because it has a reason to be there.
            if (id is null || id.Length == 0 || balloonHostIds.Contains(id)
                || string.Equals(id, bomHostId, StringComparison.OrdinalIgnoreCase) || !GoesWithoutABalloon(view))
            {
                continue;
            }

            ids.Add(id);
        }

        // Every view named would be no reason at all.
        return ids.Count == views.Count(v => v.Id is { Length: > 0 }) ? [] : ids;
    }

    /// <summary>Whether a view is derived from another: a section, detail or auxiliary view.</summary>
    public static bool IsDerived(string kind)
        => DrawingViewKinds.Is(kind, "section")
            || DrawingViewKinds.Is(kind, "detail")
            || DrawingViewKinds.Is(kind, "auxiliary");

    /// <summary>
    /// A view a part's balloons can safely pass over without one: a projected view whose centre
    /// the requester did not hold.
    /// </summary>
    private static bool GoesWithoutABalloon(DrawingViewSpec view)
        => IsProjected(view)
           && !ViewCenterSources.IsHeld(view.CenterSource);

    /// <summary>An orthographic view other than the front that was not created as a named model
    /// view.</summary>
    private static bool IsProjected(DrawingViewSpec view)
        => DrawingViewKinds.IsOrthographic(view.Kind)
           && !DrawingViewKinds.Is(view.Kind, "front")
           && !ViewCreationIntents.IsNamedModelView(view.CreationIntent);
}
