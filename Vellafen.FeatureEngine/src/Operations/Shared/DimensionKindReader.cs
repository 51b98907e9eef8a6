// File: DimensionKindReader.cs
// Purpose: Classify a SOLIDWORKS dimension's value domain.

using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Reads the native parameter type that decides whether a dimension's value is
/// linear, angular or a count.
/// </summary>
/// <remarks>
/// The parameter type is read first: one for linear dimensions, two for angular
/// dimensions, three for integers.  The display type is a second signal, used only
/// when the parameter type does not classify.
/// </remarks>
public static class DimensionKindReader
{
    /// <summary>
    /// Reads the dimension's parameter type; <c>null</c> when it cannot be read.
    /// </summary>
    public static int? TryReadParameterType(IDimension? dimension)
    {
        if (dimension is null)
        {
            return null;
        }

        try
        {
            var type = dimension.GetType();
            // Minus one is treated as "no parameter type", so Classify falls through to the
            // display type instead of reporting a bogus kind.
            return type == -1 ? null : type;
        }
        catch
        {
            // Any COM failure is treated the same as an unreadable type, never as a
            // classification.
            return null;
        }
    }

    /// <summary>
    /// Classifies the unit's value domain from its native parameter type alone.
    /// </summary>
    public static DimensionKind FromParameterType(int? parameterType) =>
        parameterType switch
        {
            1 => DimensionKind.Linear,
            2 => DimensionKind.Angular,
            3 => DimensionKind.Count,
            _ => DimensionKind.Unknown,
        };

    /// <summary>
    /// Classifies the unit from its display type alone: display type 3 is
    /// angular, zero or an unreadable type is Unknown, and any other type is
    /// linear.
    /// </summary>
    public static DimensionKind FromDisplayType(int? displayType) =>
        displayType switch
        {
            null => DimensionKind.Unknown,
            0 => DimensionKind.Unknown,
            3 => DimensionKind.Angular,
            _ => DimensionKind.Linear,
        };

    /// <summary>
    /// The native parameter type when it classifies; otherwise the display type:
    /// an angular display decides Angular, any other concrete display type leaves
    /// the dimension linear, and <c>swString</c> is Unknown.
    /// </summary>
    public static DimensionKind Classify(int? parameterType, int? displayType)
    {
        // The parameter type wins whenever it is 1, 2 or 3; the display type is consulted only for
        // every other value, including null.
        var kind = FromParameterType(parameterType);
        return kind is DimensionKind.Unknown ? FromDisplayType(displayType) : kind;
    }

    /// <summary>
    /// Classifies a dimension by its native parameter type, falling back to its
    /// display type only when that type is unreadable.
    /// </summary>
    /// <param name="displayType">
    /// The dimension's display type, or null when it is not known.
    /// </param>
    public static DimensionKind Classify(IDimension? dimension, int? displayType) =>
        Classify(TryReadParameterType(dimension), displayType);

    /// <summary>
    /// Classifies a dimension entirely from its own native facts, locating its
    /// display type through <see cref="OwnerDisplayDimension"/>.
    /// </summary>
    public static DimensionKind Classify(IDimension dimension) =>
        Classify(dimension, DisplayTypeOf(OwnerDisplayDimension.Of(dimension)));

    /// <summary>
    /// The display type read off <paramref name="display"/>, or null when the
    /// display cannot answer.
    /// </summary>
    public static int? DisplayTypeOf(IDisplayDimension? display)
    {
        if (display is null)
        {
            return null;
        }

        try
        {
            // Type2 can throw on a stale display object; the catch turns that into null rather
            // than failing the classification.
            var type = display.Type2;
            // Zero is folded into null here, so FromDisplayType sees the same Unknown for "cannot
            // read" and "type zero".
            return type == 0 ? null : type;
        }
        catch
        {
            return null;
        }
    }
}
