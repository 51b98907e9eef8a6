using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Second route for the mechanical mate types AddMate5 cannot be handed as selected, but the old
/// entity-pair route can still ask SolidWorks to create.
/// </summary>
/// <remarks>
/// This is deliberately bounded. If a request carries more structure than the legacy route has
/// arguments for, it says so.
/// </remarks>
public static class MechanicalMateFallback
{
    /// <summary>
    /// On success, unexpressible is empty; on failure, request is default and unexpressible tells
    /// the caller why. Types not marked EntityPairFallback never reach the reverse check.
    /// </summary>
    public static bool TryExpress(MateTypeDefinition definition, in AdvancedMateOptions options,
        out PairMateRequest request, out string unexpressible)
    {
        request = default;
        unexpressible = "";
        if (!definition.EntityPairFallback)
        {
            unexpressible = "A " + definition.WireName + " mate carries values AddMate5 has no argument for, "
                          + "so there is no second route to try. Create this mate in SolidWorks, or use the mate "
                          + "types that do not need a mate-data object.";
            return false;
        }
        // The legacy route has no flip argument, so taking it would silently invert the coupling
        // direction rather than honour reverse.
        if (options.Reverse)
        {
            unexpressible = "AddMate5 has no argument for reverse=true, so the second route would build the coupling "
                          + "turning the other way. Re-send without reverse to take it.";
            return false;
        }
        // The zeroed limits and the false flag are fixed; only alignment, lock rotation and the
        // ratio come from the options.
        request = new PairMateRequest(
            definition.SwType,
            options.Alignment,
            0, 0, 0, 0, 0, 0,              // limits belong to the primary route; this route has no limit surface.
            false,
            options.LockRotation,
            Ratio(options.RatioNumerator),
            Ratio(options.RatioDenominator));
        return true;
    }

    /// <summary>
    /// Zero, negative or unset ratio terms become 1, so a missing side reads as a 1:1 ratio term
    /// rather than a zero or negative one.
    /// </summary>
    private static double Ratio(double supplied) => supplied > 0 ? supplied : 1;
}
