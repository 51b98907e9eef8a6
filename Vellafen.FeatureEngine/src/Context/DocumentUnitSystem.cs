namespace Vellafen.FeatureEngine.Context;

using Vellafen.FeatureEngine.Base;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using System.Runtime.InteropServices;

/// <summary>
/// Reads and writes a document's length unit through its user preferences.
/// </summary>
public static class DocumentUnitSystem
{
    /// <summary>
    /// Passed as the options argument of SetUserPreferenceInteger so the unit setting applies to
    /// the whole document rather than to one detailing scope.
    /// </summary>
    private const int DocumentWide = 0;

    /// <summary>The SolidWorks length unit that denotes a Vellafen unit.</summary>
    public static swLengthUnit_e LengthUnitOf(LinearUnit unit) => unit switch
    {
        LinearUnit.Millimeters => swLengthUnit_e.swMM,
        LinearUnit.Centimeters => swLengthUnit_e.swCM,
        LinearUnit.Meters => swLengthUnit_e.swMETER,
        LinearUnit.Inches => swLengthUnit_e.swINCHES,
        LinearUnit.Feet => swLengthUnit_e.swFEET,
        _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null),
    };

    /// <summary>
    /// Returns null for any length unit outside the five Vellafen names, so callers see an
    /// unsupported document unit as unknown rather than as a wrong unit.
    /// </summary>
    private static LinearUnit? LinearUnitOf(int swLengthUnit)
    {
        return swLengthUnit switch
        {
            (int)swLengthUnit_e.swMM => LinearUnit.Millimeters,
            (int)swLengthUnit_e.swCM => LinearUnit.Centimeters,
            (int)swLengthUnit_e.swMETER => LinearUnit.Meters,
            (int)swLengthUnit_e.swINCHES => LinearUnit.Inches,
            (int)swLengthUnit_e.swFEET => LinearUnit.Feet,
            _ => null,
        };
    }

    /// <summary>The document's own length unit, or null when no model document is open.</summary>
    public static LinearUnit? ReadLengthUnit(IModelDoc2? doc)
    {
        if (doc is null)
        {
            return null;
        }

        try
        {
            // A COM failure or a released document reads as "no unit" instead of throwing, which
            // lets Apply compare the result with the requested unit without guarding.
            return LinearUnitOf(doc.GetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swUnitsLinear));
        }
        catch (COMException) { return null; }
        catch (InvalidComObjectException) { return null; }
    }

    /// <summary>Whether the document's angles are in radians, or null when none is open.</summary>
    public static bool? ReadAnglesInRadians(IModelDoc2? doc)
    {
        if (doc is null)
        {
            return null;
        }

        try
        {
            // Any angular unit other than degrees or radians, such as degrees-minutes, yields null
            // rather than a guess.
            return doc.GetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swUnitsAngular) switch
            {
                (int)swAngleUnit_e.swDEGREES => false,
                (int)swAngleUnit_e.swRADIANS => true,
                _ => null,
            };
        }
        catch (COMException) { return null; }
        catch (InvalidComObjectException) { return null; }
    }

    /// <summary>
    /// Assigns the named unit system for the unit and, when the length unit does not read back as
    /// the requested one, switches to the custom system and sets the length unit directly. Returns
    /// whether the document's length unit reads back as the requested unit afterwards.
    /// </summary>
    /// <remarks>
    /// The length unit is read back rather than assumed: the document's own unit is the contract,
    /// regardless of what Vellafen asked for.
    /// </remarks>
    public static bool Apply(IModelDoc2 doc, LinearUnit unit)
    {
        ModelDocExtension extension = doc.Extension;
        // The return code is discarded; success is decided only by reading the length unit back
        // afterwards.
        _ = extension.SetUserPreferenceInteger(
            (int)swUserPreferenceIntegerValue_e.swUnitSystem, DocumentWide, (int)NamedSystemFor(unit));

        /*
         * When the named system did not land on the requested unit, the custom system is set and the
         * length unit overridden. Skipped when the named system already landed us on the unit, so
         * re-applying the same unit changes nothing. The read-back below decides the answer rather
         * than a return code.
         */
        if (ReadLengthUnit(doc) != unit)
        {
            // The custom system must be selected first, because a named system fixes its own
            // length unit and the direct override below would not stand under it.
            _ = extension.SetUserPreferenceInteger(
                (int)swUserPreferenceIntegerValue_e.swUnitSystem, DocumentWide, (int)swUnitSystem_e.swUnitSystem_Custom);
            _ = extension.SetUserPreferenceInteger(
                (int)swUserPreferenceIntegerValue_e.swUnitsLinear, DocumentWide, (int)LengthUnitOf(unit));
        }

        // A null read-back, from a COM failure, never equals a unit, so a failure to read counts
        // as a failure to apply.
        return ReadLengthUnit(doc) == unit;
    }

    /// <summary>
    /// Inches and feet share IPS, so feet never lands from the named system alone and always takes
    /// the custom-system path in Apply.
    /// </summary>
    private static swUnitSystem_e NamedSystemFor(LinearUnit unit) => unit switch
    {
        LinearUnit.Millimeters => swUnitSystem_e.swUnitSystem_MMGS,
        LinearUnit.Centimeters => swUnitSystem_e.swUnitSystem_CGS,
        LinearUnit.Meters => swUnitSystem_e.swUnitSystem_MKS,
        LinearUnit.Inches or LinearUnit.Feet => swUnitSystem_e.swUnitSystem_IPS,
        _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null),
    };
}
