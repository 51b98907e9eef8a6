using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The view-space rules of orthographic projection, in one place.
///
/// A child view's frame is composed directly from its parent's frame instead of by rotation, so the
/// model's probes, the checker and the preview derive from one definition instead of restating the
/// formulas per representation.
/// </summary>
public static class ProjectionFrames
{
    /// <summary>The axis indices used by <see cref="FromDirection"/> and <see cref="PlacementLookingAlongAxis"/>.</summary>
    public const int AxisX = 0, AxisY = 1, AxisZ = 2;

    // The names of the side a child view lies on relative to its parent.

    /// <summary>A child's frame when it lies to the right of its parent.</summary>
    public const string RightOfParent = "right";
    /// <summary>A child's frame when it lies to the left of its parent.</summary>
    public const string LeftOfParent = "left";
    /// <summary>A child's frame when it lies above its parent.</summary>
    public const string AboveParent = "above";
    /// <summary>A child's frame when it lies below its parent.</summary>
    public const string BelowParent = "below";

    /// <summary>
    /// The six named principals: front, back, top, bottom, right and left.
    /// </summary>
    public static IReadOnlyCollection<string> PrincipalNames => Canonical.Keys.ToList();

    /// <summary>
    /// The frame named by an orientation, or null for a name that is none of them. Surrounding whitespace and
    /// a leading asterisk are stripped and the name is matched case-insensitively.
    /// </summary>
    public static ViewFrame? Named(string orientationOrRole)
    {
        // Null, empty and whitespace-only names are rejected before trimming, so they never reach
        // the lookup.
        if (string.IsNullOrWhiteSpace(orientationOrRole))
            return null;
        // Lowering is needed because Canonical uses ordinal comparison; the asterisk is stripped
        // so a model view name such as "*Front" resolves to the same frame as "front".
        var name = orientationOrRole.Trim().TrimStart('*').ToLowerInvariant();
        return Canonical.TryGetValue(name, out var frame) ? frame : null;
    }

    /// <summary>The canonical name of the direction a frame looks along, or null when it matches none.</summary>
    public static string? DirectionName(ViewFrame frame) =>
        Canonical.FirstOrDefault(c => c.Value.LooksAlong(frame)).Key;

    /// <summary>The name a generated viewpoint is addressed by: the capitalised canonical name with a leading asterisk, *Front by default.</summary>
    public static string ModelViewName(ViewFrame frame) =>
        DirectionName(frame) is { } name ? "*" + char.ToUpperInvariant(name[0]) + name[1..] : "*Front";

    /// <summary>
    /// The frame whose viewing direction is the given signed X, Y or Z axis.
    /// </summary>
    public static ViewFrame FromDirection(int axis, int sign)
    {
        // The viewing direction points opposite the signed axis: axis X with sign +1 gives (-1, 0,
        // 0), the "right" frame, which looks from +X back toward the origin.
        var direction = axis switch
        {
            AxisX => (-sign, 0, 0),
            AxisY => (0, -sign, 0),
            _ => (0, 0, -sign)
        };
        // First throws if no canonical frame has the direction; every signed axis has exactly one
        // match in Canonical, so an axis index other than X or Y is treated as Z.
        return Canonical.Values.First(c => c.Direction == direction);
    }

    /// <summary>
    /// The view frame of a child of a parent on the given side, in first- or third-angle projection.
    /// </summary>
    public static ViewFrame Child(ViewFrame parent, ViewPlacement placement, bool firstAngle)
    {
        // A side child turns about the parent's up axis, so up is kept and the parent's right
        // axis, possibly negated, becomes the new viewing direction.
        var right = parent.Right;
        switch (placement)
        {
            // The two placements share a formula; only the sign differs between sides and
            // projection families.
            case ViewPlacement.Right or ViewPlacement.Left:
            {
                // This parses as (placement == Right) == !firstAngle: in third angle a right child
                // gets -1, in first angle it gets +1, and Left inverts both.
                var sx = placement == ViewPlacement.Right == !firstAngle ? -1 : 1;
                return new ViewFrame(sx * right.Item1, sx * right.Item2, sx * right.Item3, parent.Ux, parent.Uy, parent.Uz);
            }
            // Above and Below, and any other value, take this branch.
            default:
            {
                // Same parse as for the sides: in third angle an Above child gets -1, so its
                // direction is the parent's negated up, and first angle flips it.
                var sy = placement == ViewPlacement.Above == !firstAngle ? -1 : 1;
                // The child looks along the parent's up axis, signed, and its up is the parent's
                // direction with the opposite sign, which keeps the pair perpendicular.
                return new ViewFrame(
                    sy * parent.Ux, sy * parent.Uy, sy * parent.Uz,
                    -sy * parent.Dx, -sy * parent.Dy, -sy * parent.Dz);
            }
        }
    }

    /// <summary>
    /// The side name of a placement.
    /// </summary>
    public static string Name(ViewPlacement placement) => placement switch
    {
        ViewPlacement.Right => RightOfParent,
        ViewPlacement.Left => LeftOfParent,
        ViewPlacement.Above => AboveParent,
        _ => BelowParent
    };

    /// <summary>The placement a side name gives, or null for a name that gives none.</summary>
    public static ViewPlacement? PlacedBy(string? placement) => placement switch
    {
        RightOfParent => ViewPlacement.Right,
        LeftOfParent => ViewPlacement.Left,
        AboveParent => ViewPlacement.Above,
        BelowParent => ViewPlacement.Below,
        _ => null
    };

    /// <summary>
    /// Where a view lies relative to a parent, by the dominant component of its offset from the parent;
    /// null when there is no offset.
    /// </summary>
    public static ViewPlacement? PlacementFrom(double dx, double dy) =>
        dx == 0 && dy == 0 ? null :
        Math.Abs(dx) >= Math.Abs(dy) ? (dx > 0 ? ViewPlacement.Right : ViewPlacement.Left) :
        dy > 0 ? ViewPlacement.Above : ViewPlacement.Below;

    // The placements searched, in this order, when a placement is inferred from a frame.
    public static IEnumerable<ViewPlacement> Placements { get; } =
        [ViewPlacement.Above, ViewPlacement.Right, ViewPlacement.Left, ViewPlacement.Below];

    /// <summary>
    /// The placement under which a child of the parent looks along a wanted direction, or null when none does.
    /// </summary>
    public static ViewPlacement? PlacementLookingAlong(
        ViewFrame parent, ViewFrame wanted, bool firstAngle) =>
        Placements.Cast<ViewPlacement?>().FirstOrDefault(p => Child(parent, p!.Value, firstAngle).LooksAlong(wanted));

    /// <summary>As <see cref="PlacementLookingAlong"/>, when only the direction's axis is known.</summary>
    public static ViewPlacement? PlacementLookingAlongAxis(ViewFrame parent, int axis, bool firstAngle) =>
        Placements.Cast<ViewPlacement?>().FirstOrDefault(p => Child(parent, p!.Value, firstAngle).DirectionAxis == axis);

    /// <summary>
    /// The kind name of the principal view at a placement in the given projection family.
    /// </summary>
    public static string PlacementKind(ViewPlacement placement, bool firstAngle) => placement switch
    {
        ViewPlacement.Above => firstAngle ? "bottom" : "top",
        ViewPlacement.Below => firstAngle ? "top" : "bottom",
        ViewPlacement.Right => firstAngle ? LeftOfParent : RightOfParent,
        _ => firstAngle ? RightOfParent : LeftOfParent
    };

    /// <summary>The placement of a view kind in the given projection family, or null for any other kind.</summary>
    public static ViewPlacement? PlacementOfKind(string? kind, bool firstAngle) =>
        kind?.Trim().ToLowerInvariant() switch
        {
            "top" => firstAngle ? ViewPlacement.Below : ViewPlacement.Above,
            "bottom" => firstAngle ? ViewPlacement.Above : ViewPlacement.Below,
            RightOfParent => firstAngle ? ViewPlacement.Left : ViewPlacement.Right,
            LeftOfParent => firstAngle ? ViewPlacement.Right : ViewPlacement.Left,
            _ => null
        };

    /// <summary>
    /// The frame a view given by its kind would have relative to a parent, or null for kinds that give no placement.
    /// </summary>
    public static ViewFrame? ChildOfKind(ViewFrame parent, string? kind, bool firstAngle) =>
        PlacementOfKind(kind, firstAngle) is { } placement ? Child(parent, placement, firstAngle) : null;

    /// <summary>
    /// Each entry is direction (Dx, Dy, Dz) followed by up (Ux, Uy, Uz); the directions are the six
    /// unit axes, negated from the side they are seen from. The insertion order also sets which
    /// name DirectionName and PrincipalNames yield first.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ViewFrame> Canonical = new Dictionary<string, ViewFrame>(StringComparer.Ordinal)
    {
        ["front"] = new(0, 0, -1, 0, 1, 0),
        ["back"] = new(0, 0, 1, 0, 1, 0),
        ["top"] = new(0, -1, 0, 0, 0, -1),
        ["bottom"] = new(0, 1, 0, 0, 0, 1),
        ["right"] = new(-1, 0, 0, 0, 1, 0),
        ["left"] = new(1, 0, 0, 0, 1, 0)
    };
}
