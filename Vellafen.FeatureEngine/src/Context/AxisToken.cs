using System.Collections.Generic;
using System.Globalization;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Parses an agent-supplied <b>axis token</b>: a world axis named as <c>"x"</c> / <c>"y"</c> /
/// <c>"z"</c>, a signed axis or named direction, or three vector components.
/// <para>
/// Deliberately a pure, dependency-free parser: it reads no context. "No axis token" is the
/// caller's business; this type only answers "is this one?" and "which direction does it name".
/// </para>
/// </summary>
public static class AxisToken
{
    /// <summary>What to tell the agent an axis token must look like.</summary>
    public const string NamedForms = "'x', 'y' or 'z', a signed axis ('+z', '-y'), or a named direction ('top', 'front')";
    /// <summary>
    /// What to tell the agent when an axis may be given either as a name or as its own three
    /// components.
    /// </summary>
    public const string AnyForms = $"{NamedForms}, or the three components as [x,y,z] or \"x,y,z\"";

    private const int Components = 3;

    /// <summary>The separators a vector may be spelled with.</summary>
    private static readonly char[] VectorSeparators = { ',', ';', ' ', '\t' };

    /// <summary>The brackets an agent may wrap a vector in.</summary>
    private static readonly char[] VectorBrackets = { '[', ']', '(', ')', '{', '}', '<', '>' };

    // ---- SIGNED directions ------------------------------------------------

    /// <summary>
    /// Parse a <b>signed</b> direction token: a signed axis (<c>"+z"</c>, <c>"z-"</c>) or a
    /// named direction (<c>"front"</c>, <c>"back"</c>, <c>"top"</c>, <c>"bottom"</c>,
    /// <c>"right"</c>, <c>"left"</c> and their synonyms).
    /// </summary>
    /// <remarks>
    /// <c>"front"</c> and <c>"frontmost"</c> map to <b>+Z</b>, <c>"top"</c> to <b>+Y</b> and
    /// <c>"right"</c> to <b>+X</b>. Returns <c>false</c> for a null, blank or unrecognized token.
    /// </remarks>
    public static bool TrySigned(string token, out Vec3 direction)
    {
        // The out value is reset first, so a false return always leaves the default vector.
        direction = default;
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // Matching is case- and padding-insensitive, so " Top " and "Z+" are accepted.
        switch (token.Trim().ToLowerInvariant())
        {
            case "front":
            case "frontmost":
            case "+z":
            case "z+":
                direction = new Vec3(0, 0, 1);
                return true;
            case "back":
            case "rear":
            case "-z":
            case "z-":
                direction = new Vec3(0, 0, -1);
                return true;
            case "top":
            case "upper":
            case "+y":
            case "y+":
                direction = new Vec3(0, 1, 0);
                return true;
            case "bottom":
            case "bot":
            case "lower":
            case "-y":
            case "y-":
                direction = new Vec3(0, -1, 0);
                return true;
            case "right":
            case "+x":
            case "x+":
                direction = new Vec3(1, 0, 0);
                return true;
            case "left":
            case "-x":
            case "x-":
                direction = new Vec3(-1, 0, 0);
                return true;
            default:
                return false;
        }
    }

    // ---- the named axes ---------------------------------------------------

    /// <summary>
    /// Parse one of the named axes. Returns <c>false</c> for a null, blank or unrecognized token.
    /// </summary>
    /// <remarks>
    /// Any token <see cref="TrySigned"/> accepts is taken too, keeping its sign, so
    /// <c>"-z"</c>, <c>"front"</c> and <c>"top"</c> also yield a direction.
    /// </remarks>
    public static bool TryAxis(string token, out Vec3 axis)
    {
        axis = default;
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        switch (token.Trim().ToLowerInvariant())
        {
            case "x":
                axis = new Vec3(1, 0, 0);
                return true;
            case "y":
                axis = new Vec3(0, 1, 0);
                return true;
            case "z":
                axis = new Vec3(0, 0, 1);
                return true;
            default:
                // Signed axes and named directions keep their sign.
                return TrySigned(token, out axis);
        }
    }

    /// <summary>
    /// Parse an axis the agent may give either by <b>name</b> (<c>"x"</c>, <c>"+z"</c>,
    /// <c>"top"</c>) or by its <b>three components</b>
    /// (<c>[0, 0, 1]</c>, <c>"1, 0, 0"</c>).
    /// </summary>
    /// <remarks>
    /// Returns <c>false</c> for a token that is neither.
    /// </remarks>
    public static bool TryAnyAxis(string token, out Vec3 axis)
    {
        // Names are tried first, so a token such as "z" or "top" never reaches the numeric parser.
        return TryAxis(token, out axis) || TryComponents(token, out axis);
    }

    /// <summary>
    /// Take a structured <c>[x, y, z]</c> component array, unit-normalized. Returns
    /// <c>false</c> for anything that is not exactly three finite components, or whose length
    /// makes it no direction.
    /// </summary>
    public static bool TryComponents(IReadOnlyList<double?>? components, out Vec3 axis)
    {
        axis = default;
        if (components is null || components.Count != Components)
        {
            return false;
        }

        var raw = new double[Components];
        for (var i = 0; i < Components; i++)
        {
            var c = components[i];
            // A null entry counts as missing and fails the whole vector; no component is ever
            // defaulted to zero.
            if (c is not { } finite || !double.IsFinite(finite))
            {
                return false;
            }
            raw[i] = finite;
        }

        var direction = new Vec3(raw[0], raw[1], raw[2]);
        // An all-zero vector has no direction, so it is refused rather than normalized; for
        // example [0, 0, 0] returns false.
        if (direction.Length <= 0)
        {
            return false;
        }

        // Non-unit input is scaled to length one, so [0, 0, 5] yields (0, 0, 1) and [3, 4, 0]
        // yields (0.6, 0.8, 0).
        axis = direction.Normalized();
        return true;
    }

    /// <summary>
    /// Parse three components given as text — <c>"1, 0, 0"</c>, an array's JSON spelling
    /// <c>"[1, 0, 0]"</c>, or whitespace-separated. Returns <c>false</c> for anything that is
    /// not exactly three finite numbers, or whose length makes it no direction.
    /// </summary>
    public static bool TryComponents(string? token, out Vec3 axis)
    {
        axis = default;
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // Outer brackets are stripped before splitting, so "[1, 0, 0]" and "(1 0 0)" both split
        // into three parts; mixed separators such as "1, 0 0" also work because empty entries are
        // dropped.
        var parts = token.Trim()
            .Trim(VectorBrackets)
            .Split(VectorSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != Components)
        {
            return false;
        }

        var raw = new double?[Components];
        for (var i = 0; i < Components; i++)
        {
            // A bracket left on a part, as in "[1,0,0" after an unbalanced trim, is stripped here
            // as well so the number still parses.
            var text = parts[i].Trim().Trim(VectorBrackets);
            // Invariant culture means the decimal point is always '.', and a comma always
            // separates components, so "0,5" is never read as one half. NumberStyles.Float also
            // admits exponents like "1e-3".
            raw[i] = double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value)
                ? value
                : null;
        }

        // Non-finite values such as "NaN" or "Infinity" parse successfully but are refused by the
        // array overload's finiteness check.
        return TryComponents(raw, out axis);
    }
}
