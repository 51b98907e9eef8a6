using System.Globalization;

using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations;

/// <summary>The public contract's valid half-open revolution domain: meaningful angles up to a full turn.</summary>
public static class RevolveAngleRange
{
    /// <summary>Maximum meaningful revolution angle — a full turn about the axis.</summary>
    public const double MaxDegrees = 360;

    /// <summary>
    /// Default angle a revolve must request when the caller supplies none: a full revolution about
    /// the axis, the only choice that is meaningful without being asked for.
    /// </summary>
    public const double DefaultDegrees = MaxDegrees;

    /// <summary>Concrete type-domain display text, derived from <see cref="MaxDegrees" /> so a refusal cannot drift from it.</summary>
    public static readonly string Text =
        $"(0, {MaxDegrees.ToString("0", CultureInfo.InvariantCulture)}]";

    /// <summary>True when the degrees value is finite and within the valid half-open revolution domain.</summary>
    public static bool Contains(double degrees)
    {
        // NaN and infinities fail the finite check; zero is excluded and 360 included, matching
        // the displayed "(0, 360]" text.
        return double.IsFinite(degrees) && degrees > 0 && degrees <= MaxDegrees;
    }

    /// <summary>
    /// Returns the <c>InvalidInput</c> result naming the valid domain for an out-of-range angle, or
    /// <see langword="null"/> when the value is in range (the shared check-then-continue shape every
    /// driver validates the resolved angle with).
    /// </summary>
    /// <remarks>
    /// <paramref name="qualifier"/> is a role prefix (e.g. <c>"First"</c> for a cut's first angle);
    /// empty for the single-angle and fixed (<c>360°</c>) cases.
    /// </remarks>
    public static OperationResult? Validate(string fieldName, double degrees, string qualifier = "")
    {
        if (Contains(degrees))
        {
            return null;
        }

        // The qualifier and its space are added only when given, so an empty qualifier leaves no
        // leading space.
        string prefix = string.IsNullOrEmpty(qualifier) ? "" : qualifier + " ";
        return OperationResult.PreconditionFailed(
            $"{prefix}{fieldName} {degrees.ToString("F2", CultureInfo.InvariantCulture)}° is outside the " +
            $"valid range {Text}. Use {MaxDegrees.ToString("0", CultureInfo.InvariantCulture)} for a " +
            $"full revolve, 90 for a quarter-turn, etc.",
            $"Provide {fieldName} in the range {Text}.");
    }
}
