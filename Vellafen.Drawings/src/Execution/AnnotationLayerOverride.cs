namespace Vellafen.Drawings.Execution;

using Vellafen.Drawings.Contracts.Ddm;

/// <summary>
/// Which facets of a note are set to a chosen value rather than to its built-in default.
/// The flags are the store's: <see cref="IDdmLayered.LayerOverride"/> as the design
/// database holds it.
/// </summary>
public static class AnnotationLayerOverride
{
    /// <summary>
    /// Bit one of the store's override flags; other bits are left alone, so a colour override is
    /// seen even when other facets are overridden too.
    /// </summary>
    public const int Colour = 1;

    /// <summary>
    /// Whether a note's colour was chosen rather than defaulted.
    /// </summary>
    public static bool OverridesColour(int flags) => (flags & Colour) != 0;

    /// <summary>
    /// The colour a note was GIVEN, or none when it kept the built-in default. A default
    /// colour is no proof of intent, so only an overridden colour is reported.
    /// </summary>
    public static int? ExplicitColour(IDdmLayered layered)
    {
        // A note with no override flags at all is treated as defaulted, so its stored colour is
        // never reported.
        if (layered.LayerOverride is int flags && OverridesColour(flags))
            return layered.Color;

        return null;
    }
}
