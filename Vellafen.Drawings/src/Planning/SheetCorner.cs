/*
 * Reads a corner from a token such as "top_right" and places a box of a given width and height
 * flush against that corner of an inset area.
 */
using System;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>One of the four corners of the sheet's margin.</summary>
public readonly record struct SheetCorner(bool Top, bool Right)
{
    public static SheetCorner? Parse(string? token)
    {
        // Case and surrounding whitespace are ignored, and null, a missing underscore, extra
        // segments or unknown words all give null.
        var normalized = (token ?? "").Trim().ToLowerInvariant();
        var parts = normalized.Split('_');
        if (parts.Length != 2 || parts[0] is not (Upper or Lower) || parts[1] is not (RightSide or LeftSide))
        {
            return null;
        }

        return new SheetCorner(parts[0] == Upper, parts[1] == RightSide);
    }

    private const string Upper = "top";
    private const string Lower = "bottom";
    private const string RightSide = "right";
    private const string LeftSide = "left";

    private const char Joint = '_';

    public string Named => (Top ? Upper : Lower) + " " + (Right ? RightSide : LeftSide);

    public double[] Box(double[] area, double width, double height, double inset)
    {
        var clear = RectGeometry.Inset(area, inset);
        // The result is [left, bottom, right, top]; for example, a top-right box 20 by 10 in an
        // inset area of [5, 5, 95, 45] is [75, 35, 95, 45].
        return [Right ? clear[2] - width : clear[0], Top ? clear[3] - height : clear[1],
            Right ? clear[2] : clear[0] + width, Top ? clear[3] : clear[1] + height];
    }
}
