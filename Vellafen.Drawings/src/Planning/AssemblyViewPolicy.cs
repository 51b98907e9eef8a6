using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The pictorial policy an assembly's main sheet is drawn under.
/// </summary>
public static class AssemblyViewPolicy
{
    public const string ExplodedIsometricReason =
        "the assembly carries an exploded view, and an exploded pictorial is where a reader matches balloons to parts";

    public const string RequestedExplodedIsometricReason =
        "you asked for the assembly exploded, so the pictorial carries the exploded state and the balloons point at it";

    public const string ExplodedSheetReason =
        "an exploded assembly is read from its exploded pictorial alone — it is drawn as large as the free area allows and carries every balloon";

    public const string ReferenceExplodedSheetReason =
        "the reference this follows draws its assembly exploded on a sheet of its own, so the pictorial carries the exploded state and the balloons point at it";

    public const string EveryPartReason =
        "an assembly drawing needs a view that draws every part, hidden ones too, so each item of its parts list can carry a balloon";

    /// <summary>
    /// Turns an exploded assembly's pictorial into the whole of its sheet.
    /// </summary>
    /// <remarks>
    /// The isometric carries the exploded state and the balloons. Unless the chosen
    /// views are kept, or the assembly neither carries an exploded view nor can be
    /// exploded, it becomes the only view on the sheet.
    /// </remarks>
    public static List<DrawingViewSpec> ApplyExplodedSheet(
        List<DrawingViewSpec> views,
        ModelGeometryIndex? geometry,
        bool requested,
        bool keepsTheChosenViews,
        bool? drawnExploded = null,
        double? namedScale = null)
    {
        ArgumentNullException.ThrowIfNull(views);

        var exploded = geometry?.HasExplodedView == true;

        // A known drawn state decides in place of the model's own exploded view;
        // an explicit ask always makes the drawing exploded.
        var explodeAnyway = drawnExploded == true && !requested;
        // A known drawn state overrides the model: drawnExploded false leaves the views untouched
        // even when the model carries an exploded view, unless the user asked.
        if (!((drawnExploded ?? exploded) || requested))
            return views;

        // The reference reason wins only when the drawn state, not the user, forced the explosion;
        // a user's ask with a model that carries an exploded view still gets the model's reason.
        var reason = explodeAnyway
            ? ReferenceExplodedSheetReason
            : exploded
                ? ExplodedIsometricReason
                : RequestedExplodedIsometricReason;

        // The kept views stay the user's arrangement, and so do the views of an
        // assembly that can be neither read nor made exploded: only the isometric
        // is marked exploded, added when asked for, and fills the sheet when it is
        // the only view.
        var index = views.FindIndex(view => DrawingViewKinds.Is(view.Kind, "isometric"));
        // Kept views, or an assembly with no exploded view that CanBeExploded rejects, are only
        // marked, never cut down to one view.
        if (keepsTheChosenViews || !exploded && !CanBeExploded(geometry))
        {
            if (index >= 0)
                views[index] = Exploded(views[index], reason);
            else if (requested && keepsTheChosenViews)
                views.Add(Exploded(IsometricAmong(views), reason));

            // A lone exploded view still fills the sheet even on this path, e.g. a kept list
            // holding only the isometric.
            return views is [{ Exploded: true }]
                ? [Alone(views[0], namedScale)]
                : views;
        }

        // Every other view is dropped; with no isometric one is built, so the result always holds
        // exactly one view.
        return [Alone(Exploded(index >= 0 ? views[index] : IsometricAmong(views), reason), namedScale)];
    }

    /// <summary>
    /// Whether an assembly's extents may be read in its exploded state: not when
    /// the model is known to carry no exploded view.
    /// </summary>
    public static bool ExtentsMayBeReadExploded(ModelGeometryIndex? geometry) =>
        geometry?.HasExplodedView != false;

    /// <summary>
    /// The view a drawing's balloons point at: the exploded pictorial, or none
    /// when no view was drawn exploded.
    /// </summary>
    public static string? BalloonTarget(IReadOnlyList<DrawingViewSpec> views) =>
        views.FirstOrDefault(view => view.Exploded)?.Id;

    /// <summary>
    /// Gives an orthographic assembly sheet a full-geometry host view.
    /// </summary>
    /// <remarks>
    /// An assembly drawing's balloons need a view that draws every part. When no
    /// view does, and no orthographic view is drawn in its own right, the front
    /// view is turned into one, or a front view is added.
    /// </remarks>
    public static List<DrawingViewSpec> WithAViewThatDrawsEveryPart(List<DrawingViewSpec> views, ModelContextSummary model)
    {
        ArgumentNullException.ThrowIfNull(views);
        ArgumentNullException.ThrowIfNull(model);

        // A view that draws every part, or an orthographic view the drawing bears,
        // already hosts the balloons.
        if (views.Any(view => DrawsEveryPart(view) || IsAnOrthographicBalloonHost(view)))
            return views;

        // Otherwise the front view becomes the host, drawn with hidden lines
        // visible, and one is added when there is none.
        var front = views.FindIndex(view => DrawingViewKinds.Is(view.Kind, "front"));
        if (front >= 0)
        {
            // The front view is made a real view with hidden lines visible, so it now satisfies
            // DrawsEveryPart.
            views[front] = views[front] with { ReferenceOnly = false, DisplayMode = "hlv", Reason = EveryPartReason };
            return views;
        }

        // Ids are compared ignoring case, so the new id differs from every existing one regardless
        // of case.
        var used = views.Select(view => view.Id).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The added front goes first in the list.
        views.Insert(0, new DrawingViewSpec
        {
            Id = ViewSpecBuilder.MakeViewId("front", used),
            Kind = "front",
            CreationIntent = "named_model_view",
            ModelViewName = ViewSpecBuilder.AssemblyMainViewName(model),
            DisplayMode = "hlv",
            Required = true,
            Reason = EveryPartReason
        });

        return views;
    }

    /// <summary>
    /// An orthographic view the drawing bears rather than only references.
    /// </summary>
    private static bool IsAnOrthographicBalloonHost(DrawingViewSpec view) =>
        !view.ReferenceOnly && DrawingViewKinds.IsOrthographic(view.Kind);

    /// <summary>
    /// Whether a view draws every part its sheet carries.
    /// </summary>
    /// <remarks>
    /// An exploded view draws them all. Any other view does only in wireframe or
    /// with hidden lines visible.
    /// </remarks>
    private static bool DrawsEveryPart(DrawingViewSpec view)
    {
        if (view.Exploded)
            return true;

        // A display mode that does not resolve counts as not drawing every part.
        return ViewDisplayModes.TryResolve(view.DisplayMode, out var mode, out _)
            && (swDisplayMode_e)mode is swDisplayMode_e.swWIREFRAME or swDisplayMode_e.swHIDDEN_GREYED;
    }

    /// <summary>
    /// Whether an assembly could be exploded on the sheet.
    /// </summary>
    /// <remarks>
    /// It can when it holds between two and forty unsuppressed component
    /// instances.
    /// </remarks>
    public static bool CanBeExploded(ModelGeometryIndex? geometry)
    {
        if (geometry is null)
            return false;

        // Each unsuppressed component counts at least once, so an instance count of zero still
        // adds 1; e.g. counts 3, 0 and a suppressed 5 give 4 members.
        var members = geometry.Components.Where(component => !component.Suppressed)
            .Sum(component => Math.Max(1, component.InstanceCount));

        // Both ends are inclusive: 2 and 40 members can be exploded, 1 and 41 cannot.
        return members is >= 2 and <= 40;
    }

    /// <summary>
    /// Marks a view as the exploded pictorial, drawn in its own right, for the given reason.
    /// </summary>
    private static DrawingViewSpec Exploded(DrawingViewSpec spec, string reason) =>
        spec with { Reason = reason, Exploded = true, ReferenceOnly = false };

    /// <summary>
    /// Makes an exploded pictorial the only view a drawing draws, and fills the
    /// sheet with it.
    /// </summary>
    /// <remarks>
    /// A named scale is kept as it is; without one the view fills the sheet.
    /// </remarks>
    private static DrawingViewSpec Alone(DrawingViewSpec pictorial, double? namedScale)
    {
        // Position and parent links are cleared, since a view alone on its sheet is placed by
        // itself.
        var alone = pictorial with { Required = true, NormalizedCenter = null, CenterSource = null, PositionHint = null, ParentViewId = null };

        // A named scale drops any scale-to-sheet setting and keeps the caller's reason; only the
        // fill branch takes the sheet reason.
        return namedScale is { } scale
            ? alone with { Scale = scale, ScaleToSheet = null }
            : alone with { FillsTheSheet = true, Reason = ExplodedSheetReason, Scale = null };
    }

    private static DrawingViewSpec IsometricAmong(IReadOnlyList<DrawingViewSpec> views)
    {
        // The new isometric id avoids every id already in the list, compared ignoring case.
        var used = views.Select(view => view.Id).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new()
        {
            Id = ViewSpecBuilder.MakeViewId("isometric", used),
            Kind = "isometric",
            CreationIntent = "named_model_view",
            ModelViewName = DrawingAddViewKinds.NamedOrientation("isometric"),
            Required = false
        };
    }
}
