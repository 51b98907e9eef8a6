using System;
using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// The mold pull direction a manufacturability read judges draft and undercut
/// against, resolved once per call and never guessed in deeper code.
/// </summary>
/// <remarks>
/// The input is an axis name such as "+Y" and/or an explicit vector that
/// overrides it. A null result means neither could be read as a unit direction.
/// </remarks>
public static class PullDirection
{
    /// <summary>The axis used when no axis name is given.</summary>
    public const string DefaultAxisName = "+Y";

    /// <summary>The sign put in front of a one-letter axis name.</summary>
    private const string PositiveSign = "+";

    /// <summary>
    /// The arrays stored here are shared; they go out only through Copy, so a caller changing a
    /// returned direction cannot change the table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double[]> Axes =
        new Dictionary<string, double[]>(StringComparer.Ordinal)
        {
            ["+X"] = new[] { 1.0, 0.0, 0.0 },
            ["-X"] = new[] { -1.0, 0.0, 0.0 },
            ["+Y"] = new[] { 0.0, 1.0, 0.0 },
            ["-Y"] = new[] { 0.0, -1.0, 0.0 },
            ["+Z"] = new[] { 0.0, 0.0, 1.0 },
            ["-Z"] = new[] { 0.0, 0.0, -1.0 },
        };

    /// <summary>
    /// The default pull direction: a fresh unit array per call, safe to keep.
    /// </summary>
    public static double[] Default => Copy(Axes[DefaultAxisName]);

    /// <summary>
    /// Resolves the caller's input to a unit direction, or null when it cannot be
    /// read as one.
    /// </summary>
    /// <remarks>
    /// An explicit vector wins over an axis name; a vector that cannot be
    /// normalized is treated as not given, and the axis name decides.
    /// </remarks>
    public static double[]? Resolve(string axisName, double[]? explicitVector)
    {
        // A vector with fewer than three entries is ignored and the axis name decides; entries
        // beyond the third are ignored.
        if (explicitVector is { Length: >= 3 })
        {
            double[]? normalized = FromVector(explicitVector[0], explicitVector[1], explicitVector[2]);
            if (normalized is not null)
            {
                return normalized;
            }
        }

        // An empty or blank name falls back to "+Y", but an unknown name gives null rather than
        // the default.
        return FromAxisName(string.IsNullOrWhiteSpace(axisName) ? DefaultAxisName : axisName);
    }

    /// <summary>
    /// "+Z", "-z" or "z" style names; anything that is not one of the six axes
    /// reads back as null.
    /// </summary>
    public static double[]? FromAxisName(string axisName)
    {
        // For example, "z" becomes "+Z" and " -y " becomes "-Y"; "XY" stays two letters and is not
        // found.
        string normalized = axisName.Trim().ToUpperInvariant();
        if (normalized.Length == 1)
        {
            normalized = PositiveSign + normalized;
        }

        return Axes.TryGetValue(normalized, out double[]? axis) ? Copy(axis) : null;
    }

    /// <returns>
    /// The normalized direction, or null when the three components cannot be
    /// normalized as a unit direction.
    /// </returns>
    public static double[]? FromVector(double x, double y, double z) =>
        SurfaceClassificationReader.NormalizeOrNull(new[] { x, y, z });

    /// <summary>
    /// Each call returns a new array, so a caller may change or keep it freely.
    /// </summary>
    private static double[] Copy(double[] axis) => new[] { axis[0], axis[1], axis[2] };
}
