using System;
using System.Collections.Generic;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Which convention a drawing's sheets are drawn under.
/// <para>
/// Its own type, and not more of <see cref="DrawingTypes"/>: that set is a description of
/// the drawing (why it exists), and this is a property of its sheets that the standards
/// register folds separately. Reading one object's own note to tell a description to
/// display from a preference to apply is what this keeps apart.
/// </para>
/// </summary>
/// <remarks>
/// A convention of the sheet, not of the part: the sheets a first-angle drawing carries do
/// not say which projection they are in, so converting one means working out the new
/// placements.
/// </remarks>
public static class DrawingProjections
{
    /// <summary>
    /// Lowercase with an underscore; Canonical maps any casing back to these exact strings.
    /// </summary>
    public const string FirstAngle = "first_angle";
    public const string ThirdAngle = "third_angle";

    /// Every projection the log names, in the order it names them. What may be passed to
    /// the projection parameter, and what a plan-level sheet.projection may say.
    public static readonly IReadOnlyList<string> All = new[] { FirstAngle, ThirdAngle };

    /// Whether the log recognises the name of a projection.
    public static bool IsKnown(string? projection) => Canonical(projection) is not null;

    /// <summary>
    /// The name the log uses for the projection this one names, or null for a name it
    /// does not recognise. first_angle and third_angle are taken in any case.
    /// </summary>
    public static string? Canonical(string? projection)
    {
        // Compared ordinally with case ignored, so "First_Angle" is accepted, but "first-angle"
        // with a hyphen, or a name with spaces around it, is not.
        if (string.Equals(projection, FirstAngle, StringComparison.OrdinalIgnoreCase))
            return FirstAngle;
        if (string.Equals(projection, ThirdAngle, StringComparison.OrdinalIgnoreCase))
            return ThirdAngle;
        // Null for null, empty, or unrecognised input, which is what makes IsKnown false.
        return null;
    }

    /// The name the log uses for the projection a drawer's flag names.
    public static string Of(bool firstAngle) => firstAngle ? FirstAngle : ThirdAngle;

    /// Whether a projection names the first-angle convention. Of anything that is not,
    /// the drafting default stands: the sheets the engine derives are third-angle.
    public static bool IsFirstAngle(string? projection)
        => string.Equals(projection, FirstAngle, StringComparison.OrdinalIgnoreCase);
}
